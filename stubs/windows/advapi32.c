/*
 * Windows shutdown stand-in for advapi32.dll: the token and privilege calls that taking the
 * shutdown privilege makes. Each is recorded and succeeds.
 */
#include <stdint.h>
#include "record.h"

typedef struct { int32_t low; int32_t high; } LUID;

int32_t OpenProcessToken(void *process, uint32_t access, void **token)
{
    record("OpenProcessToken access=0x%x", access);
    *token = (void *)1;
    return 1;
}

int32_t LookupPrivilegeValueW(const uint16_t *system, const uint16_t *name, LUID *luid)
{
    char text[64];
    int i;
    for (i = 0; name && name[i] && i < 63; i++)
        text[i] = (char)name[i];
    text[i] = 0;
    record("LookupPrivilegeValue name=%s", text);
    luid->low = 19; /* the number Windows gives the shutdown privilege */
    luid->high = 0;
    return 1;
}

int32_t AdjustTokenPrivileges(void *token, int32_t disableAll, const uint8_t *state,
                              uint32_t length, void *previous, void *returnLength)
{
    const int32_t *fields = (const int32_t *)state;
    record("AdjustTokenPrivileges count=%d luid=%d attributes=0x%x",
           fields[0], fields[1], fields[3]);
    return 1;
}
