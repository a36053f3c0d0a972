/* Stand-in for the host's user32.dll: built into libuser32.so beside author_share.exe, where Mono
   finds it for "user32.dll". Raising a window is left to the window manager. */
int SetForegroundWindow(void *window)
{
    return window != 0;
}
