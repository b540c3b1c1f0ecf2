/* Stand-in for Windows' winmm.dll: the waveOut calls NativePcmOutput makes. It opens a pretend
   48 kHz device that plays each written buffer in turn on its own thread: it waits about the
   buffer's length, then sets WHDR_DONE. Where WAVEOUT_CAPTURE names a file, the PCM it played is
   appended to it (raw 16-bit stereo), so what was played can be measured. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

enum { DONE = 1, PREPARED = 2, INQUEUE = 16, BADFORMAT = 32, STILLPLAYING = 33, UNPREPARED = 34 };
#pragma pack(push, 2)
typedef struct { uint16_t format, channels; uint32_t rate, bytesPerSecond; uint16_t blockAlign, bits, extra; } WaveFormat;
#pragma pack(pop)
typedef struct Header { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct Header *next; uintptr_t reserved; } Header;
typedef struct { pthread_t thread; pthread_mutex_t lock; pthread_cond_t changed; Header *first, *last; uint32_t bytesPerSecond; int paused, closing; FILE *capture; } Device;

/* The managed side polls the flags without a lock, so they are stored atomically. */
static void SetFlags(Header *header, uint32_t flags) { __atomic_store_n(&header->flags, flags, __ATOMIC_RELEASE); }

static void *Play(void *argument) {
    Device *device = argument;
    pthread_mutex_lock(&device->lock);
    while (!device->closing) {
        Header *header = device->first;
        if (device->paused || !header) { pthread_cond_wait(&device->changed, &device->lock); continue; }
        struct timespec due; clock_gettime(CLOCK_REALTIME, &due);
        long long ns = due.tv_nsec + (long long)header->length * 1000000000LL / device->bytesPerSecond;
        due.tv_sec += ns / 1000000000LL; due.tv_nsec = ns % 1000000000LL;
        int waited = 0;
        while (waited != ETIMEDOUT && !device->closing && !device->paused && device->first == header) waited = pthread_cond_timedwait(&device->changed, &device->lock, &due);
        /* A pause, reset or close before the buffer's end means it was not played: a paused
           buffer starts over on restart. */
        if (waited != ETIMEDOUT || device->closing || device->paused || device->first != header) continue;
        if (device->capture) fwrite(header->data, 1, header->length, device->capture);
        device->first = header->next; if (!device->first) device->last = NULL;
        SetFlags(header, (header->flags & ~INQUEUE) | DONE);
    }
    pthread_mutex_unlock(&device->lock);
    return NULL;
}

uint32_t waveOutOpen(Device **handle, uint32_t id, const WaveFormat *format, void *callback, void *instance, uint32_t flags) {
    if (format->format != 1 || format->rate != 48000 || !format->bytesPerSecond) return BADFORMAT;
    Device *device = calloc(1, sizeof *device);
    device->bytesPerSecond = format->bytesPerSecond;
    const char *capture = getenv("WAVEOUT_CAPTURE");
    if (capture && *capture) device->capture = fopen(capture, "ab");
    pthread_mutex_init(&device->lock, NULL); pthread_cond_init(&device->changed, NULL);
    pthread_create(&device->thread, NULL, Play, device);
    *handle = device;
    return 0;
}

uint32_t waveOutPrepareHeader(Device *device, Header *header, uint32_t size) { SetFlags(header, header->flags | PREPARED); return 0; }

uint32_t waveOutUnprepareHeader(Device *device, Header *header, uint32_t size) {
    pthread_mutex_lock(&device->lock);
    uint32_t result = header->flags & INQUEUE ? STILLPLAYING : 0;
    if (!result) SetFlags(header, header->flags & ~PREPARED);
    pthread_mutex_unlock(&device->lock);
    return result;
}

uint32_t waveOutWrite(Device *device, Header *header, uint32_t size) {
    if (!(header->flags & PREPARED)) return UNPREPARED;
    pthread_mutex_lock(&device->lock);
    SetFlags(header, (header->flags & ~DONE) | INQUEUE); header->next = NULL;
    if (device->last) device->last->next = header; else device->first = header;
    device->last = header;
    pthread_cond_signal(&device->changed);
    pthread_mutex_unlock(&device->lock);
    return 0;
}

/* Returns every queued buffer as done, unplayed, and leaves the device unpaused. */
uint32_t waveOutReset(Device *device) {
    pthread_mutex_lock(&device->lock);
    for (Header *header = device->first; header; header = header->next) SetFlags(header, (header->flags & ~INQUEUE) | DONE);
    device->first = device->last = NULL; device->paused = 0;
    pthread_cond_signal(&device->changed);
    pthread_mutex_unlock(&device->lock);
    return 0;
}

static uint32_t SetPaused(Device *device, int paused) {
    pthread_mutex_lock(&device->lock);
    device->paused = paused; pthread_cond_signal(&device->changed);
    pthread_mutex_unlock(&device->lock);
    return 0;
}
uint32_t waveOutPause(Device *device) { return SetPaused(device, 1); }
uint32_t waveOutRestart(Device *device) { return SetPaused(device, 0); }

uint32_t waveOutClose(Device *device) {
    pthread_mutex_lock(&device->lock);
    if (device->first) { pthread_mutex_unlock(&device->lock); return STILLPLAYING; }
    device->closing = 1; pthread_cond_signal(&device->changed);
    pthread_mutex_unlock(&device->lock);
    pthread_join(device->thread, NULL);
    if (device->capture) fclose(device->capture);
    pthread_cond_destroy(&device->changed); pthread_mutex_destroy(&device->lock);
    free(device);
    return 0;
}
