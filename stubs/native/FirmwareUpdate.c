/* Stand-in for the maker's FirmwareUpdate.dll: reads .fwu headers, keeps the added paths and, on
 * StartUpdate, walks a whole update on its own thread through the registered callbacks; then the
 * simulated base takes the file's build and restarts.
 * .fwu header: "FWU1", deviceId (u32 LE), name (32 bytes), variant (32 bytes), build time (5 bytes). */
#include <pthread.h>
#include <stdlib.h>
#include <unistd.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef void (*notify_cb)(int present);
typedef void (*status_cb)(uint16_t deviceNr, uint8_t status);
typedef void (*progress_cb)(uint16_t deviceNr, uint8_t progress, uint8_t percent);

enum { DS_UP_TO_DATE = 0, DS_NO_FILES_FOUND = 1, DS_UPDATE_PENDING = 3, DS_UPDATE_IN_PROGRESS = 4 };
enum { PS_CHECKING = 1, PS_WRITING = 2, PS_VERIFYING = 3, PS_ERASING = 4 };

#define MAX_PATHS 16
static char paths[MAX_PATHS][1024];
static int path_count;
static char serial[64];
static notify_cb on_notify;
static status_cb on_status;
static progress_cb on_progress;
static pthread_t worker;
static int running;
static volatile int stop_requested;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct { uint32_t id; char name[33]; char variant[33]; uint8_t build[5]; } header_t;

static int read_header(const char *path, header_t *h)
{
    uint8_t raw[77];
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t n = fread(raw, 1, sizeof raw, f);
    fclose(f);
    if (n != sizeof raw || memcmp(raw, "FWU1", 4) != 0) return 0;
    h->id = raw[4] | (raw[5] << 8) | (raw[6] << 16) | ((uint32_t)raw[7] << 24);
    memcpy(h->name, raw + 8, 32); h->name[32] = 0;
    memcpy(h->variant, raw + 40, 32); h->variant[32] = 0;
    memcpy(h->build, raw + 72, 5);
    return 1;
}

static int step_ms(void)
{
    const char *s = getenv("FWU_STEP_MS");
    return s ? atoi(s) : 100;
}

static int pause_step(void)
{
    usleep(step_ms() * 1000);
    return !stop_requested;
}

/* The updated base restarts, as on Restart: its file (stubs/HsHid/SimulatedBase.cs) is away for
 * 1.5 s, as a restarting base is away from USB, and comes back with the update file's build. */
static char updating_serial[64];
static uint8_t updating_build[5];
static char base_path[1024], restarting_path[1024];

static void *replug(void *arg)
{
    usleep(1500 * 1000);
    rename(restarting_path, base_path);
    return NULL;
}

static void restart_base(void)
{
    const char *dir = getenv("HSBASE_DIR"), *tmp = getenv("TMPDIR");
    const uint8_t *b = updating_build;
    char folder[900], line[1024];
    pthread_t thread;
    if (dir) snprintf(folder, sizeof folder, "%s", dir);
    else snprintf(folder, sizeof folder, "%s/hsbase", tmp ? tmp : "/tmp");
    snprintf(base_path, sizeof base_path, "%s/%s.base", folder, updating_serial);
    snprintf(restarting_path, sizeof restarting_path, "%s/%s.restarting", folder, updating_serial);
    FILE *in = fopen(base_path, "r"), *out = in ? fopen(restarting_path, "w") : NULL;
    if (!out) {
        if (in) fclose(in);
        return;
    }
    while (fgets(line, sizeof line, in))
        if (strncmp(line, "build=", 6) == 0)
            fprintf(out, "build=%02X%02X%02X%02X%02X\n", b[0], b[1], b[2], b[3], b[4]);
        else
            fputs(line, out);
    fclose(in);
    fclose(out);
    unlink(base_path);
    if (pthread_create(&thread, NULL, replug, NULL) == 0) pthread_detach(thread);
    else replug(NULL);
}

static void *update(void *arg)
{
    static const uint8_t phases[] = { PS_CHECKING, PS_ERASING, PS_WRITING, PS_VERIFYING };
    on_status(0, DS_UPDATE_PENDING);
    if (!pause_step()) return NULL;
    on_status(0, DS_UPDATE_IN_PROGRESS);
    for (int p = 0; p < 4; p++)
        for (int percent = 0; percent <= 100; percent += 25) {
            if (!pause_step()) return NULL;
            on_progress(0, phases[p], (uint8_t)percent);
        }
    if (!pause_step()) return NULL;
    on_status(0, DS_UP_TO_DATE);
    restart_base();
    return NULL;
}

uint32_t FirmwareUpdate_Constructor(const char *serialNumber)
{
    snprintf(serial, sizeof serial, "%s", serialNumber ? serialNumber : "");
    return 0;
}

int FirmwareUpdate_StopUpdate(void)
{
    pthread_mutex_lock(&lock);
    if (running) {
        stop_requested = 1;
        if (!pthread_equal(pthread_self(), worker)) pthread_join(worker, NULL);
        else pthread_detach(worker);
        running = 0;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

uint32_t FirmwareUpdate_Destructor(void)
{
    FirmwareUpdate_StopUpdate();
    serial[0] = 0;
    return 0;
}

int FirmwareUpdate_StartUpdate(void)
{
    header_t h;
    int ok = 0;
    for (int i = 0; i < path_count && !ok; i++) ok = read_header(paths[i], &h);
    if (!ok || !on_status || !on_progress || !serial[0]) {
        if (on_status && serial[0]) on_status(0, DS_NO_FILES_FOUND);
        return 0;
    }
    FirmwareUpdate_StopUpdate();
    pthread_mutex_lock(&lock);
    snprintf(updating_serial, sizeof updating_serial, "%s", serial);
    memcpy(updating_build, h.build, sizeof updating_build);
    stop_requested = 0;
    running = pthread_create(&worker, NULL, update, NULL) == 0;
    pthread_mutex_unlock(&lock);
    return running;
}

int FirmwareUpdate_GetFileInfo(const char *path, uint32_t *deviceId, char *deviceName, char *deviceVariant, uint8_t *buildTime)
{
    header_t h;
    *deviceId = 0;
    if (!read_header(path, &h)) return 0;
    *deviceId = h.id;
    /* the callers' buffers hold at least 16 characters */
    snprintf(deviceName, 16, "%.15s", h.name);
    snprintf(deviceVariant, 16, "%.15s", h.variant);
    memcpy(buildTime, h.build, 5);
    return 1;
}

int FirmwareUpdate_AddPath(const char *path, int enabled, int addToSetup)
{
    if (!enabled || path_count == MAX_PATHS || access(path, R_OK) != 0) return 0;
    snprintf(paths[path_count++], sizeof paths[0], "%s", path);
    return 1;
}

int FirmwareUpdate_RemovePath(const char *path)
{
    for (int i = 0; i < path_count; i++)
        if (strcmp(paths[i], path) == 0) {
            memmove(paths[i], paths[i + 1], (size_t)(path_count - i - 1) * sizeof paths[0]);
            path_count--;
            return 1;
        }
    return 0;
}

int FirmwareUpdate_RemoveAllPaths(void)
{
    path_count = 0;
    return 1;
}

int FirmwareUpdate_RegisterForEvents(notify_cb notify, status_cb status, progress_cb progress)
{
    on_notify = notify; on_status = status; on_progress = progress;
    return 1;
}
