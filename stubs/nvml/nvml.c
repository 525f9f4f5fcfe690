/*
 * Stand-in for the NVIDIA management library (NVML): two GPUs whose state lives in memory, and
 * only the functions that LightMiner.Core calls. Each set call is appended to the file named by
 * NVML_STUB_LOG, where that is set. Built to libnvml.so by the test project on Linux.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SUCCESS 0
#define ERROR_UNINITIALIZED 1
#define ERROR_INVALID_ARGUMENT 2
#define ERROR_NOT_FOUND 6
#define GPU_COUNT 2
#define FAN_COUNT 2

typedef struct {
    const char *name;
    const char *uuid;
    unsigned int power_limit, default_limit, min_limit, max_limit;
    unsigned int fan_speed[FAN_COUNT];
    int fan_manual[FAN_COUNT];
    int clock_offset;
} gpu_t;

static gpu_t gpus[GPU_COUNT] = {
    { "NVIDIA GeForce RTX 3060 (stand-in)", "GPU-00000000-0000-0000-0000-000000000001", 170000, 170000, 100000, 200000 },
    { "NVIDIA GeForce RTX 3070 (stand-in)", "GPU-00000000-0000-0000-0000-000000000002", 220000, 220000, 125000, 240000 },
};
static int init_count;

static void log_call(const char *format, gpu_t *gpu, long a, long b)
{
    const char *path = getenv("NVML_STUB_LOG");
    FILE *file = path ? fopen(path, "a") : NULL;
    if (!file) return;
    fprintf(file, "%s ", gpu->uuid);
    fprintf(file, format, a, b);
    fputc('\n', file);
    fclose(file);
}

static gpu_t *device(void *handle)
{
    gpu_t *gpu = handle;
    return init_count > 0 && gpu >= gpus && gpu < gpus + GPU_COUNT ? gpu : NULL;
}

int nvmlInit_v2(void) { init_count++; return SUCCESS; }
int nvmlShutdown(void) { if (init_count == 0) return ERROR_UNINITIALIZED; init_count--; return SUCCESS; }

const char *nvmlErrorString(int result)
{
    switch (result) {
    case SUCCESS: return "Success";
    case ERROR_UNINITIALIZED: return "Uninitialized";
    case ERROR_INVALID_ARGUMENT: return "Invalid Argument";
    case ERROR_NOT_FOUND: return "Not Found";
    default: return "Unknown Error";
    }
}

int nvmlDeviceGetCount_v2(unsigned int *count)
{
    if (init_count == 0) return ERROR_UNINITIALIZED;
    *count = GPU_COUNT;
    return SUCCESS;
}

int nvmlDeviceGetHandleByIndex_v2(unsigned int index, void **handle)
{
    if (init_count == 0) return ERROR_UNINITIALIZED;
    if (index >= GPU_COUNT) return ERROR_INVALID_ARGUMENT;
    *handle = &gpus[index];
    return SUCCESS;
}

int nvmlDeviceGetHandleByUUID(const char *uuid, void **handle)
{
    if (init_count == 0) return ERROR_UNINITIALIZED;
    for (int i = 0; i < GPU_COUNT; i++)
        if (strcmp(gpus[i].uuid, uuid) == 0) { *handle = &gpus[i]; return SUCCESS; }
    return ERROR_NOT_FOUND;
}

static int copy_text(const char *text, char *buffer, unsigned int length)
{
    if (strlen(text) >= length) return ERROR_INVALID_ARGUMENT;
    strcpy(buffer, text);
    return SUCCESS;
}

int nvmlDeviceGetName(void *handle, char *name, unsigned int length)
{
    gpu_t *gpu = device(handle);
    return gpu ? copy_text(gpu->name, name, length) : ERROR_INVALID_ARGUMENT;
}

int nvmlDeviceGetUUID(void *handle, char *uuid, unsigned int length)
{
    gpu_t *gpu = device(handle);
    return gpu ? copy_text(gpu->uuid, uuid, length) : ERROR_INVALID_ARGUMENT;
}

int nvmlDeviceGetPowerManagementLimit(void *handle, unsigned int *limit)
{
    gpu_t *gpu = device(handle);
    if (!gpu) return ERROR_INVALID_ARGUMENT;
    *limit = gpu->power_limit;
    return SUCCESS;
}

int nvmlDeviceGetPowerManagementLimitConstraints(void *handle, unsigned int *min_limit, unsigned int *max_limit)
{
    gpu_t *gpu = device(handle);
    if (!gpu) return ERROR_INVALID_ARGUMENT;
    *min_limit = gpu->min_limit;
    *max_limit = gpu->max_limit;
    return SUCCESS;
}

int nvmlDeviceGetPowerManagementDefaultLimit(void *handle, unsigned int *limit)
{
    gpu_t *gpu = device(handle);
    if (!gpu) return ERROR_INVALID_ARGUMENT;
    *limit = gpu->default_limit;
    return SUCCESS;
}

/* Like the real library, a limit outside the GPU's constraints is refused. */
int nvmlDeviceSetPowerManagementLimit(void *handle, unsigned int limit)
{
    gpu_t *gpu = device(handle);
    if (!gpu || limit < gpu->min_limit || limit > gpu->max_limit) return ERROR_INVALID_ARGUMENT;
    gpu->power_limit = limit;
    log_call("power %ld mW", gpu, limit, 0);
    return SUCCESS;
}

int nvmlDeviceGetNumFans(void *handle, unsigned int *count)
{
    if (!device(handle)) return ERROR_INVALID_ARGUMENT;
    *count = FAN_COUNT;
    return SUCCESS;
}

int nvmlDeviceSetFanSpeed_v2(void *handle, unsigned int fan, unsigned int speed)
{
    gpu_t *gpu = device(handle);
    if (!gpu || fan >= FAN_COUNT || speed > 100) return ERROR_INVALID_ARGUMENT;
    gpu->fan_speed[fan] = speed;
    gpu->fan_manual[fan] = 1;
    log_call("fan %ld speed %ld", gpu, fan, speed);
    return SUCCESS;
}

int nvmlDeviceSetDefaultFanSpeed_v2(void *handle, unsigned int fan)
{
    gpu_t *gpu = device(handle);
    if (!gpu || fan >= FAN_COUNT) return ERROR_INVALID_ARGUMENT;
    gpu->fan_manual[fan] = 0;
    log_call("fan %ld auto", gpu, fan, 0);
    return SUCCESS;
}

int nvmlDeviceSetGpcClkVfOffset(void *handle, int offset)
{
    gpu_t *gpu = device(handle);
    if (!gpu) return ERROR_INVALID_ARGUMENT;
    gpu->clock_offset = offset;
    log_call("offset %ld MHz", gpu, offset, 0);
    return SUCCESS;
}
