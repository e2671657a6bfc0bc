/* Stand-in for the Windows waveform audio API (winmm.dll), which Mono does not have. It offers
   one file-backed microphone and one file-backed speaker: the microphone reads raw 16 kHz mono
   16-bit samples from the file named by WINMM_CAPTURE (silence after its end, or when unset),
   the speaker appends what it plays to the file named by WINMM_PLAYBACK. Only the functions
   that IxtaRio's WinMM class declares, with their structure layouts. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define BADDEVICEID 2
#define INVALPARAM 11
#define BADFORMAT 32
#define STILLPLAYING 33
#define UNPREPARED 34
#define DONE 1u
#define PREPARED 2u
#define INQUEUE 16u
#define MAPPER 0xFFFFFFFFu

#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, bytes_per_sec; uint16_t align, bits, extra; } Format;
#pragma pack(pop)
typedef struct Header { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct Header *next; uintptr_t reserved; } Header;
typedef struct { uint16_t mid, pid; uint32_t version; uint16_t name[32]; uint32_t formats; uint16_t channels, reserved; } InCaps;
typedef struct { uint16_t mid, pid; uint32_t version; uint16_t name[32]; uint32_t formats; uint16_t channels, reserved; uint32_t support; } OutCaps;

typedef struct {
    pthread_mutex_t lock;
    FILE *file;
    Header *queue[64];
    int count, running;
    pthread_t thread;
} Device;

static void set_name(uint16_t *name, const char *text) {
    int i = 0;
    for (; text[i] && i < 31; i++) name[i] = (uint16_t)text[i];
    name[i] = 0;
}

uint32_t waveInGetNumDevs(void) { return 1; }
uint32_t waveOutGetNumDevs(void) { return 1; }

uint32_t waveInGetDevCapsW(uintptr_t id, InCaps *caps, uint32_t size) {
    if (id != 0) return BADDEVICEID;
    if (size < sizeof(InCaps)) return INVALPARAM;
    memset(caps, 0, sizeof(InCaps));
    caps->channels = 1;
    set_name(caps->name, "Datei-Mikrofon (WINMM_CAPTURE)");
    return 0;
}

uint32_t waveOutGetDevCapsW(uintptr_t id, OutCaps *caps, uint32_t size) {
    if (id != 0) return BADDEVICEID;
    if (size < sizeof(OutCaps)) return INVALPARAM;
    memset(caps, 0, sizeof(OutCaps));
    caps->channels = 1;
    set_name(caps->name, "Datei-Lautsprecher (WINMM_PLAYBACK)");
    return 0;
}

static uint32_t open_device(Device **handle, uint32_t id, const Format *f, const char *variable, const char *mode) {
    if (id != 0 && id != MAPPER) return BADDEVICEID;
    if (f->tag != 1 || f->channels != 1 || f->rate != 16000 || f->bits != 16 || f->align != 2 || f->bytes_per_sec != 32000) return BADFORMAT;
    Device *d = calloc(1, sizeof(Device));
    pthread_mutex_init(&d->lock, NULL);
    const char *path = getenv(variable);
    if (path && *path) d->file = fopen(path, mode);
    *handle = d;
    return 0;
}

uint32_t waveInOpen(Device **handle, uint32_t id, const Format *f, void *callback, void *instance, uint32_t flags) {
    return open_device(handle, id, f, "WINMM_CAPTURE", "rb");
}

uint32_t waveOutOpen(Device **handle, uint32_t id, const Format *f, void *callback, void *instance, uint32_t flags) {
    return open_device(handle, id, f, "WINMM_PLAYBACK", "ab");
}

static uint32_t prepare(Header *h) { h->flags |= PREPARED; return 0; }

static uint32_t unprepare(Header *h) {
    if (h->flags & INQUEUE) return STILLPLAYING;
    h->flags &= ~PREPARED;
    return 0;
}

uint32_t waveInPrepareHeader(Device *d, Header *h, uint32_t size) { return prepare(h); }
uint32_t waveOutPrepareHeader(Device *d, Header *h, uint32_t size) { return prepare(h); }
uint32_t waveInUnprepareHeader(Device *d, Header *h, uint32_t size) { return unprepare(h); }
uint32_t waveOutUnprepareHeader(Device *d, Header *h, uint32_t size) { return unprepare(h); }

uint32_t waveInAddBuffer(Device *d, Header *h, uint32_t size) {
    if (!(h->flags & PREPARED)) return UNPREPARED;
    pthread_mutex_lock(&d->lock);
    uint32_t result = STILLPLAYING;
    if (d->count < 64) {
        h->flags = (h->flags & ~DONE) | INQUEUE;
        d->queue[d->count++] = h;
        result = 0;
    }
    pthread_mutex_unlock(&d->lock);
    return result;
}

/* Hands the oldest queued buffer back, done; the caller holds the lock. */
static void finish_oldest(Device *d) {
    Header *h = d->queue[0];
    memmove(d->queue, d->queue + 1, --d->count * sizeof(Header *));
    __atomic_store_n(&h->flags, (h->flags & ~INQUEUE) | DONE, __ATOMIC_RELEASE);
}

static void *record(void *arg) {
    Device *d = arg;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    for (;;) {
        next.tv_nsec += 20000000;
        if (next.tv_nsec >= 1000000000) { next.tv_nsec -= 1000000000; next.tv_sec++; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        pthread_mutex_lock(&d->lock);
        if (!d->running) { pthread_mutex_unlock(&d->lock); return NULL; }
        if (d->count > 0) {
            Header *h = d->queue[0];
            size_t have = d->file ? fread(h->data, 1, h->length, d->file) : 0;
            memset(h->data + have, 0, h->length - have);
            h->recorded = h->length;
            finish_oldest(d);
        }
        pthread_mutex_unlock(&d->lock);
    }
}

uint32_t waveInStart(Device *d) {
    pthread_mutex_lock(&d->lock);
    if (!d->running) { d->running = 1; pthread_create(&d->thread, NULL, record, d); }
    pthread_mutex_unlock(&d->lock);
    return 0;
}

static void stop(Device *d) {
    pthread_mutex_lock(&d->lock);
    int was = d->running;
    d->running = 0;
    pthread_mutex_unlock(&d->lock);
    if (was) pthread_join(d->thread, NULL);
}

uint32_t waveInReset(Device *d) {
    stop(d);
    pthread_mutex_lock(&d->lock);
    while (d->count > 0) finish_oldest(d);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

uint32_t waveOutWrite(Device *d, Header *h, uint32_t size) {
    if (!(h->flags & PREPARED)) return UNPREPARED;
    pthread_mutex_lock(&d->lock);
    if (d->file) { fwrite(h->data, 1, h->length, d->file); fflush(d->file); }
    h->flags = (h->flags & ~INQUEUE) | DONE;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

uint32_t waveOutReset(Device *d) { return 0; }

static uint32_t close_device(Device *d) {
    pthread_mutex_lock(&d->lock);
    int queued = d->count;
    pthread_mutex_unlock(&d->lock);
    if (queued > 0) return STILLPLAYING;
    stop(d);
    if (d->file) fclose(d->file);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return 0;
}

uint32_t waveInClose(Device *d) { return close_device(d); }
uint32_t waveOutClose(Device *d) { return close_device(d); }
