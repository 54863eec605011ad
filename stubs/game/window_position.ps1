# Stand-in placeholder: not the real script; Launch runs it through powershell.exe when present (a failure to start is ignored).
