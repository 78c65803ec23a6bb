/* Stand-in for the one Windows user32.dll call the program makes (GetGuiResources, used by --uitest).
   Mono has no per-process GDI/USER handle table, so there is nothing to count: it reports none.
   Built into libuser32.so beside the program; WarhoundsModEditor.exe.config maps user32.dll to it. */
unsigned int GetGuiResources(void *process, unsigned int flags)
{
    (void)process;
    (void)flags;
    return 0;
}
