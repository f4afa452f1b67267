/* Stand-in for Windows' user32.dll off Windows (libuser32.so beside hubtools.exe). */
int SetProcessDPIAware(void) { return 1; }
