/* Stand-in for Windows' user32.dll: no windows here. ShowWindow prints the command it got. */
#include <stdio.h>

void *GetActiveWindow(void) { return (void *)1; }

int ShowWindow(void *window, int command)
{
    printf("ShowWindow(%p, %d)\n", window, command);
    fflush(stdout);
    return 1;
}
