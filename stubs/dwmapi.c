/* Stand-in for Windows' dwmapi.dll, which Linux lacks: the window frame attributes are
   Windows-only, so the call does nothing and reports success (S_OK). */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size) {
    return 0;
}
