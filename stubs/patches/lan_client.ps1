# Stand-in patch file served by stubs/server: not the real script; PatchSync copies it to the game folder.
