# Stand-in placeholder: not the real script; the launcher only checks that this file exists.
