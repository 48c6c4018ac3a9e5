/*
 * Stand-in for Windows' user32.dll on Linux: Mono loads it as libuser32.so from the exe's folder
 * for the one call the launcher makes. There is no display scaling to turn off here.
 */
int SetProcessDPIAware(void) { return 1; }
