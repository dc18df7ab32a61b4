/* Stand-in for kernel32.dll under Mono on Linux: SetDllDirectory accepts the folder. Nothing
   native reads it, since the WebView2 stand-in loads no native code. */
int SetDllDirectory(const char *path)
{
    (void)path;
    return 1;
}
