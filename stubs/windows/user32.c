/*
 * Windows shutdown stand-in for user32.dll: ExitWindowsEx records its flags and restarts nothing.
 */
#include <stdint.h>
#include "record.h"

int32_t ExitWindowsEx(uint32_t flags, uint32_t reason)
{
    record("ExitWindowsEx flags=0x%x reason=0x%x", flags, reason);
    return 1;
}
