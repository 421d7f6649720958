/* Stand-in for Windows' user32.dll (the window manager), built as user32.dll.so off Windows.
 * Only EnumThreadWindows, as ProcessInfo declares it. This machine shows no desktop windows:
 * it enumerates none (the callback is never called) and returns TRUE. */
typedef int (*EnumThreadDelegate)(void *hWnd, void *lParam);

int EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, void *lParam)
{
    (void)dwThreadId;
    (void)lpfn;
    (void)lParam;
    return 1;
}
