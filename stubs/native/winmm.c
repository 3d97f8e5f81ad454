/* Stand-in for Windows' winmm.dll (audio output), for running K-YOU under Mono without a sound device.
   Only the waveOut calls that NAudio's WaveOutEvent makes. Each buffer written counts as played at once;
   when SPEAKER_FILE names a file, its bytes are appended there. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };

typedef struct {
    char *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    void *next;
    uintptr_t reserved;
} WaveHeader;

static uintptr_t opened;

int waveOutOpen(void **handle, uintptr_t device, const void *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    *handle = (void *)++opened;
    return 0;
}

int waveOutPrepareHeader(void *handle, WaveHeader *h, uint32_t size) { h->flags |= WHDR_PREPARED; return 0; }
int waveOutUnprepareHeader(void *handle, WaveHeader *h, uint32_t size) { h->flags &= ~WHDR_PREPARED; return 0; }

int waveOutWrite(void *handle, WaveHeader *h, uint32_t size)
{
    const char *path = getenv("SPEAKER_FILE");
    FILE *f = path && *path ? fopen(path, "ab") : NULL;
    if (f) {
        fwrite(h->data, 1, h->length, f);
        fclose(f);
    }
    h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    return 0;
}

int waveOutPause(void *handle) { return 0; }
int waveOutRestart(void *handle) { return 0; }
int waveOutReset(void *handle) { return 0; }
int waveOutClose(void *handle) { return 0; }
