/* Stand-in for Windows' shell32.dll under Mono, which has none: only the call that TelnoDex.Run
   makes. It does nothing and answers S_OK. Built into libshell32.so beside the exe off Windows. */
int SetCurrentProcessExplicitAppUserModelID(const void *id)
{
    (void)id;
    return 0;
}
