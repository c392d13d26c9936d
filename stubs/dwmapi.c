/* Stand-in for Windows' dwmapi.dll, which LoaderWindow.OnHandleCreated calls to ask for a dark
   title bar. Mono finds it as libdwmapi.so through LD_LIBRARY_PATH. There is no window manager
   setting to change here, so the call is accepted and does nothing. */
int DwmSetWindowAttribute(void *handle, int attribute, const void *value, int length)
{
    return 0;
}
