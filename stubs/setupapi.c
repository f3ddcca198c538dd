/* Stand-in for Windows' SetupAPI (setupapi.dll), built into libsetupapi.so; only the functions that the
 * helper calls. The devices live in the text file named by SETUPAPI_DEVICES, one a line:
 * "<class GUID> <instance ID> enabled|disabled"; each change of state is written back to that file.
 * SetupUninstallOEMInf deletes the INF, and its .pnf, from %windir%/inf. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define MAX_DEVICES 64
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize, InstallFunction, StateChange, Scope, HwProfile; } SP_PROPCHANGE_PARAMS;
typedef struct { char guid[64], id[192], state[16]; } Device;
typedef struct { GUID guid; int member[MAX_DEVICES]; int count; uint32_t stateChange; } DeviceInfoSet;

static int read_devices(Device *devices)
{
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    int n = 0;
    if (!f)
        return 0;
    while (n < MAX_DEVICES && fscanf(f, "%63s %191s %15s", devices[n].guid, devices[n].id, devices[n].state) == 3)
        n++;
    fclose(f);
    return n;
}

static int write_devices(const Device *devices, int n)
{
    FILE *f = fopen(getenv("SETUPAPI_DEVICES"), "w");
    if (!f)
        return 0;
    for (int i = 0; i < n; i++)
        fprintf(f, "%s %s %s\n", devices[i].guid, devices[i].id, devices[i].state);
    return fclose(f) == 0;
}

void *SetupDiGetClassDevs(const GUID *classGuid, const char *enumerator, void *hwndParent, uint32_t flags)
{
    Device devices[MAX_DEVICES];
    char guid[64];
    DeviceInfoSet *set = calloc(1, sizeof *set);
    int n = read_devices(devices);
    const uint8_t *d4 = classGuid->Data4;
    snprintf(guid, sizeof guid, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", classGuid->Data1,
             classGuid->Data2, classGuid->Data3, d4[0], d4[1], d4[2], d4[3], d4[4], d4[5], d4[6], d4[7]);
    set->guid = *classGuid;
    for (int i = 0; i < n; i++)
        if (strcasecmp(devices[i].guid, guid) == 0)
            set->member[set->count++] = i;
    return set;
}

int SetupDiEnumDeviceInfo(DeviceInfoSet *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (index >= (uint32_t)set->count)
        return 0;
    data->ClassGuid = set->guid;
    data->DevInst = set->member[index] + 1;
    return 1;
}

int SetupDiSetClassInstallParams(DeviceInfoSet *set, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *params, uint32_t size)
{
    if (params->InstallFunction != DIF_PROPERTYCHANGE)
        return 0;
    set->stateChange = params->StateChange;
    return 1;
}

int SetupDiCallClassInstaller(uint32_t installFunction, DeviceInfoSet *set, SP_DEVINFO_DATA *data)
{
    Device devices[MAX_DEVICES];
    int n = read_devices(devices);
    if (installFunction != DIF_PROPERTYCHANGE || data->DevInst < 1 || data->DevInst > (uint32_t)n
        || (set->stateChange != DICS_ENABLE && set->stateChange != DICS_DISABLE))
        return 0;
    strcpy(devices[data->DevInst - 1].state, set->stateChange == DICS_ENABLE ? "enabled" : "disabled");
    return write_devices(devices, n);
}

int SetupDiDestroyDeviceInfoList(DeviceInfoSet *set)
{
    free(set);
    return 1;
}

/* DN_HAS_PROBLEM with CM_PROB_DISABLED for a disabled device, DN_STARTED for an enabled one. */
uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problemNumber, uint32_t devInst, uint32_t flags)
{
    Device devices[MAX_DEVICES];
    int n = read_devices(devices);
    if (devInst < 1 || devInst > (uint32_t)n)
        return 0x0D; /* CR_NO_SUCH_DEVNODE */
    int disabled = strcmp(devices[devInst - 1].state, "disabled") == 0;
    *status = disabled ? 0x400 : 0x8;
    *problemNumber = disabled ? 0x16 : 0;
    return 0;
}

int SetupUninstallOEMInf(const char *infFileName, uint32_t flags, void *reserved)
{
    char path[4096];
    const char *windir = getenv("windir");
    snprintf(path, sizeof path, "%s/inf/%s", windir ? windir : "", infFileName);
    if (unlink(path) != 0)
        return 0;
    size_t len = strlen(path);
    if (len > 4 && strcasecmp(path + len - 4, ".inf") == 0)
    {
        strcpy(path + len - 4, ".pnf");
        unlink(path);
    }
    return 1;
}
