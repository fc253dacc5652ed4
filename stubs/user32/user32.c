/* Stand-in for the one user32.dll call the launcher makes (Program.Main), for Mono on Linux,
   which has no user32. There is no DPI scaling to switch off there, so it only reports success. */
int SetProcessDPIAware(void)
{
    return 1;
}
