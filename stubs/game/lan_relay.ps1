# Stand-in placeholder: not the real script; the launcher uses its own NativeRelay and only checks that this file exists.
