/*
 * Stand-in for Windows' setupapi.dll, hid.dll and kernel32.dll, and for the drive behind them.
 * Not the real API: it serves only the calls SelsaVan's P/Invokes make, so the project's own code
 * runs unchanged under Mono on Linux (SelsaVan.dll.config maps the three DLLs to this library).
 *
 * Two HID interfaces are present: a keyboard, and the drive (VID 0x0483 / PID 0x5750). The drive
 * takes one 65-byte output report laid out as FRAMEUSB (report ID, then the Modbus 0x2B SDO block
 * with big-endian fields) and prepares one reply for the next ReadFile. It keeps a table of
 * entries keyed by Index and SubIndex, up to 40 data bytes each, that starts empty.
 * While the environment variable WINHID_UNPLUGGED is set, only the keyboard is listed.
 *
 * Build: gcc -shared -fPIC -o stubs/libwinhid.so stubs/winhid.c
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    uint32_t Data1;
    uint16_t Data2, Data3;
    uint8_t Data4[8];
} GUID;

typedef struct
{
    int32_t cbSize;
    GUID InterfaceClassGuid;
    int32_t Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct
{
    int32_t Size;
    uint16_t VendorID, ProductID, VersionNumber;
} HIDD_ATTRIBUTES;

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define REPORT_SIZE 65
#define DATA_SIZE 40
#define MAX_ENTRIES 256
#define MAX_HANDLES 16

static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

static const struct
{
    const char *path;
    uint16_t vid, pid;
} interfaces[] = {
    { "\\\\?\\hid#vid_046d&pid_c31c#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", 0x046D, 0xC31C },
    { "\\\\?\\hid#vid_0483&pid_5750#7&2b3c4d5e&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", 0x0483, 0x5750 },
};
#define INTERFACE_COUNT 2
#define DRIVE 1

/* Open handles: slot i is handle i + 1 and holds the interface index + 1, or 0 when closed. */
static int handles[MAX_HANDLES];

static struct
{
    uint16_t index;
    uint8_t subindex;
    uint16_t size;
    uint8_t data[DATA_SIZE];
} entries[MAX_ENTRIES];
static int entry_count;

static uint8_t reply[REPORT_SIZE];
static int reply_ready;

static int interface_of(void *handle)
{
    intptr_t slot = (intptr_t)handle - 1;
    if (slot < 0 || slot >= MAX_HANDLES)
        return -1;
    return handles[slot] - 1;
}

/* ---- hid.dll ---- */

void HidD_GetHidGuid(GUID *guid)
{
    *guid = hid_guid;
}

uint8_t HidD_GetAttributes(void *handle, HIDD_ATTRIBUTES *attributes)
{
    int i = interface_of(handle);
    if (i < 0)
        return 0;
    attributes->VendorID = interfaces[i].vid;
    attributes->ProductID = interfaces[i].pid;
    attributes->VersionNumber = 0x0200;
    return 1;
}

/* ---- setupapi.dll ---- */

void *SetupDiGetClassDevs(const GUID *guid, void *enumerator, void *parent, int32_t flags)
{
    int *set;
    if (memcmp(guid, &hid_guid, sizeof(GUID)) != 0)
        return INVALID_HANDLE_VALUE;
    set = malloc(sizeof(int));
    *set = getenv("WINHID_UNPLUGGED") ? DRIVE : INTERFACE_COUNT;
    return set;
}

int32_t SetupDiDestroyDeviceInfoList(void *set)
{
    if (set == NULL || set == INVALID_HANDLE_VALUE)
        return 0;
    free(set);
    return 1;
}

int32_t SetupDiEnumDeviceInterfaces(void *set, void *info, const GUID *guid, int32_t member, SP_DEVICE_INTERFACE_DATA *data)
{
    if (set == NULL || set == INVALID_HANDLE_VALUE || member < 0 || member >= *(int *)set)
        return 0;
    data->InterfaceClassGuid = *guid;
    data->Flags = 1; /* SPINT_ACTIVE */
    data->Reserved = (uintptr_t)member;
    return 1;
}

/* The detail buffer is cbSize (4 bytes) followed by the path as UTF-8, as Mono reads it. */
int32_t SetupDiGetDeviceInterfaceDetail(void *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, int32_t size, int32_t *required, void *info)
{
    const char *path = interfaces[data->Reserved].path;
    int32_t needed = 4 + (int32_t)strlen(path) + 1;
    if (required != NULL)
        *required = needed;
    if (detail == NULL || size < needed)
        return 0;
    memcpy(detail + 4, path, needed - 4);
    return 1;
}

/* ---- kernel32.dll ---- */

void *CreateFile(const char *path, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
    int i, slot;
    for (i = 0; i < INTERFACE_COUNT; i++)
    {
        if (strcmp(path, interfaces[i].path) != 0)
            continue;
        for (slot = 0; slot < MAX_HANDLES; slot++)
        {
            if (handles[slot] == 0)
            {
                handles[slot] = i + 1;
                return (void *)(intptr_t)(slot + 1);
            }
        }
    }
    return INVALID_HANDLE_VALUE;
}

int32_t CloseHandle(void *handle)
{
    if (interface_of(handle) < 0)
        return 0;
    handles[(intptr_t)handle - 1] = 0;
    return 1;
}

static void exception_reply(uint8_t function, uint8_t code)
{
    memset(reply + 1, 0, REPORT_SIZE - 1);
    reply[1] = function | 0x80;
    reply[2] = code;
}

/* Report byte 0 is the report ID, 1 the function, 3 ProtocolCtrl, 6-7 Index, 8 SubIndex,
 * 11-12 NumberofBytes and 13 on the data. */
int32_t WriteFile(void *handle, const uint8_t *buffer, uint32_t length, uint32_t *written, void *overlapped)
{
    uint16_t index, size;
    uint8_t subindex;
    int e;

    if (interface_of(handle) != DRIVE || length != REPORT_SIZE)
        return 0;
    *written = length;

    index = (uint16_t)(buffer[6] << 8 | buffer[7]);
    subindex = buffer[8];
    size = (uint16_t)(buffer[11] << 8 | buffer[12]);
    for (e = 0; e < entry_count; e++)
    {
        if (entries[e].index == index && entries[e].subindex == subindex)
            break;
    }

    memset(reply, 0, sizeof(reply));
    memcpy(reply, buffer, 13);
    reply[3] = 0;
    reply_ready = 1;

    if (buffer[1] != 0x2B)
        exception_reply(buffer[1], 0x01);
    else if (buffer[3] == 0x80)
    {
        if (size > DATA_SIZE)
            exception_reply(buffer[1], 0x03);
        else if (e == MAX_ENTRIES)
            exception_reply(buffer[1], 0x04);
        else
        {
            if (e == entry_count)
                entry_count++;
            entries[e].index = index;
            entries[e].subindex = subindex;
            entries[e].size = size;
            memcpy(entries[e].data, buffer + 13, size);
        }
    }
    else if (buffer[3] == 0)
    {
        if (e == entry_count)
            exception_reply(buffer[1], 0x02);
        else
        {
            reply[11] = (uint8_t)(entries[e].size >> 8);
            reply[12] = (uint8_t)entries[e].size;
            memcpy(reply + 13, entries[e].data, entries[e].size);
        }
    }
    else
        exception_reply(buffer[1], 0x01);
    return 1;
}

int32_t ReadFile(void *handle, uint8_t *buffer, uint32_t length, uint32_t *read, void *overlapped)
{
    if (interface_of(handle) != DRIVE || length < REPORT_SIZE || !reply_ready)
        return 0;
    memcpy(buffer, reply, REPORT_SIZE);
    *read = REPORT_SIZE;
    reply_ready = 0;
    return 1;
}
