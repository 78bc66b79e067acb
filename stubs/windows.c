/* Stand-in for the Windows system calls that SolreTor makes by DllImport (kernel32, user32, shell32,
   powrprof), so that the program runs under Mono on Linux. Built into libkernel32.so, libuser32.so,
   libshell32.so and libpowrprof.so; each call writes itself with its arguments to standard error. */
#include <stdint.h>
#include <stdio.h>

static uint32_t state;

/* kernel32: keeps the state and returns the previous one, as Windows does */
uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = state;
    state = flags;
    fprintf(stderr, "SetThreadExecutionState(0x%08x)\n", flags);
    return previous;
}

int SetProcessWorkingSetSize(void *process, intptr_t min, intptr_t max)
{
    fprintf(stderr, "SetProcessWorkingSetSize(%p, %ld, %ld)\n", process, (long)min, (long)max);
    return 1;
}

/* user32 */
int DestroyIcon(void *icon)
{
    fprintf(stderr, "DestroyIcon(%p)\n", icon);
    return 1;
}

/* shell32: the id comes as UTF-16 */
int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id)
{
    fputs("SetCurrentProcessExplicitAppUserModelID(", stderr);
    for (; id && *id; id++) fputc(*id < 128 ? *id : '?', stderr);
    fputs(")\n", stderr);
    return 0;
}

/* powrprof */
int SetSuspendState(int hibernate, int force, int disableWake)
{
    fprintf(stderr, "SetSuspendState(%d, %d, %d)\n", hibernate, force, disableWake);
    return 1;
}
