/* Stand-in for winmm.dll's waveIn API (the Windows microphone), which this machine lacks.
 * The one input device "records" the WAV file named by SKIPPER_AGENT_MICROPHONE_WAV: its samples,
 * then silence, at real-time pace into the buffers the caller queued. It is opened without a
 * callback, so a buffer is handed back only by setting WHDR_DONE in its header, which the caller
 * polls. Without the variable there is no input device. Mono maps winmm.dll here (dllmap.config). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_NODRIVER 6
#define MMSYSERR_NOMEM 7
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_BADERRNUM 9
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_MAPPER 0xFFFFFFFFu
#define WAVE_FORMAT_PCM 1
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct wavehdr {
    unsigned char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    intptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    intptr_t reserved;
} WAVEHDR;

typedef struct {
    pthread_mutex_t lock;
    pthread_t thread;
    int running, closing;
    uint32_t rate, align;          /* bytes per second, bytes per sample frame */
    unsigned char *pcm, silence;
    size_t pcm_len, pos, start_pos; /* pos: bytes delivered so far; past pcm_len it is silence */
    double start_time;
    WAVEHDR *head, *tail;          /* queued buffers, linked through lpNext */
} WaveIn;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static uint32_t le(const unsigned char *p, int n)
{
    return n == 2 ? (uint32_t)(p[0] | p[1] << 8) : p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* Reads the WAV's fmt and data chunks; the device only records in the WAV's own format. */
static int load_wav(WaveIn *w, const WAVEFORMATEX *want)
{
    FILE *f = fopen(getenv("SKIPPER_AGENT_MICROPHONE_WAV"), "rb");
    unsigned char head[12], chunk[8], fmt[16];
    int have_fmt = 0;
    if (!f) return MMSYSERR_NODRIVER;
    if (fread(head, 1, 12, f) != 12 || memcmp(head, "RIFF", 4) || memcmp(head + 8, "WAVE", 4)) {
        fclose(f);
        return MMSYSERR_NODRIVER;
    }
    while (fread(chunk, 1, 8, f) == 8) {
        uint32_t size = le(chunk + 4, 4);
        if (!memcmp(chunk, "fmt ", 4) && size >= 16 && fread(fmt, 1, 16, f) == 16) {
            have_fmt = 1;
            fseek(f, (size - 16) + (size & 1), SEEK_CUR);
        } else if (!memcmp(chunk, "data", 4) && have_fmt) {
            if (want->wFormatTag != WAVE_FORMAT_PCM || want->nChannels != le(fmt + 2, 2) ||
                want->nSamplesPerSec != le(fmt + 4, 4) || want->wBitsPerSample != le(fmt + 14, 2)) {
                fclose(f);
                return WAVERR_BADFORMAT;
            }
            w->pcm = malloc(size ? size : 1);
            w->pcm_len = w->pcm ? fread(w->pcm, 1, size, f) : 0;
            fclose(f);
            return w->pcm ? MMSYSERR_NOERROR : MMSYSERR_NOMEM;
        } else {
            fseek(f, size + (size & 1), SEEK_CUR);
        }
    }
    fclose(f);
    return MMSYSERR_NODRIVER;
}

/* Hands the head buffer back to the caller: bytes first, then the flag the caller polls. */
static void finish_head(WaveIn *w)
{
    WAVEHDR *h = w->head;
    w->head = h->lpNext;
    if (!w->head) w->tail = NULL;
    h->lpNext = NULL;
    __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
}

/* Fills queued buffers up to the bytes due since waveInStart; with no buffer queued it waits. */
static void deliver(WaveIn *w)
{
    size_t due = w->start_pos + (size_t)((now() - w->start_time) * w->rate) / w->align * w->align;
    while (w->pos < due && w->head) {
        WAVEHDR *h = w->head;
        size_t n = h->dwBufferLength - h->dwBytesRecorded, from_file = 0;
        if (n > due - w->pos) n = due - w->pos;
        if (w->pos < w->pcm_len) from_file = w->pcm_len - w->pos < n ? w->pcm_len - w->pos : n;
        memcpy(h->lpData + h->dwBytesRecorded, w->pcm + w->pos, from_file);
        memset(h->lpData + h->dwBytesRecorded + from_file, w->silence, n - from_file);
        h->dwBytesRecorded += n;
        w->pos += n;
        if (h->dwBytesRecorded == h->dwBufferLength) finish_head(w);
    }
}

static void *device_thread(void *arg)
{
    WaveIn *w = arg;
    pthread_mutex_lock(&w->lock);
    while (!w->closing) {
        if (w->running) deliver(w);
        pthread_mutex_unlock(&w->lock);
        usleep(10000);
        pthread_mutex_lock(&w->lock);
    }
    pthread_mutex_unlock(&w->lock);
    return NULL;
}

uint32_t waveInGetNumDevs(void)
{
    const char *path = getenv("SKIPPER_AGENT_MICROPHONE_WAV");
    return path && *path ? 1 : 0;
}

uint32_t waveInGetErrorText(uint32_t error, char *text, uint32_t cch)
{
    static const struct { uint32_t code; const char *text; } texts[] = {
        {MMSYSERR_BADDEVICEID, "A device ID has been used that is out of range for your system."},
        {MMSYSERR_NODRIVER, "There is no driver installed on your system."},
        {MMSYSERR_NOMEM, "There is not enough memory available for this task."},
        {MMSYSERR_NOTSUPPORTED, "This function is not supported."},
        {MMSYSERR_INVALPARAM, "An invalid parameter was passed to a system function."},
        {WAVERR_BADFORMAT, "An attempt was made to open with an unsupported waveform-audio format."},
        {WAVERR_STILLPLAYING, "Cannot perform this operation while media data is still playing."},
        {WAVERR_UNPREPARED, "The wave header was not prepared."},
    };
    if (!text || !cch) return MMSYSERR_INVALPARAM;
    for (size_t i = 0; i < sizeof texts / sizeof texts[0]; i++) {
        if (texts[i].code == error) {
            snprintf(text, cch, "%s", texts[i].text);
            return MMSYSERR_NOERROR;
        }
    }
    return MMSYSERR_BADERRNUM;
}

uint32_t waveInOpen(WaveIn **phwi, uint32_t device, const WAVEFORMATEX *format, uintptr_t callback,
                    uintptr_t instance, uint32_t flags)
{
    WaveIn *w;
    int result;
    (void)callback;
    (void)instance;
    if (!waveInGetNumDevs() || (device != 0 && device != WAVE_MAPPER)) return MMSYSERR_BADDEVICEID;
    if (flags != 0) return MMSYSERR_NOTSUPPORTED; /* only CALLBACK_NULL: the caller polls WHDR_DONE */
    if (!(w = calloc(1, sizeof *w))) return MMSYSERR_NOMEM;
    if ((result = load_wav(w, format)) != MMSYSERR_NOERROR) {
        free(w);
        return result;
    }
    w->rate = format->nSamplesPerSec * format->nChannels * (format->wBitsPerSample / 8);
    w->align = format->nChannels * (format->wBitsPerSample / 8);
    w->silence = format->wBitsPerSample == 8 ? 0x80 : 0;
    pthread_mutex_init(&w->lock, NULL);
    pthread_create(&w->thread, NULL, device_thread, w);
    *phwi = w;
    return MMSYSERR_NOERROR;
}

uint32_t waveInPrepareHeader(WaveIn *w, WAVEHDR *h, uint32_t cbwh)
{
    (void)w;
    if (!h || cbwh < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveInUnprepareHeader(WaveIn *w, WAVEHDR *h, uint32_t cbwh)
{
    (void)w;
    if (!h || cbwh < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (__atomic_load_n(&h->dwFlags, __ATOMIC_ACQUIRE) & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveInAddBuffer(WaveIn *w, WAVEHDR *h, uint32_t cbwh)
{
    if (!h || cbwh < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&w->lock);
    h->dwBytesRecorded = 0;
    h->lpNext = NULL;
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    if (w->tail) w->tail->lpNext = h; else w->head = h;
    w->tail = h;
    pthread_mutex_unlock(&w->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveInStart(WaveIn *w)
{
    pthread_mutex_lock(&w->lock);
    if (!w->running) {
        w->running = 1;
        w->start_time = now();
        w->start_pos = w->pos;
    }
    pthread_mutex_unlock(&w->lock);
    return MMSYSERR_NOERROR;
}

/* Stops recording; a partly filled buffer is handed back, empty ones stay queued. */
uint32_t waveInStop(WaveIn *w)
{
    pthread_mutex_lock(&w->lock);
    if (w->running) deliver(w);
    w->running = 0;
    if (w->head && w->head->dwBytesRecorded > 0) finish_head(w);
    pthread_mutex_unlock(&w->lock);
    return MMSYSERR_NOERROR;
}

/* Stops recording and hands back every queued buffer. */
uint32_t waveInReset(WaveIn *w)
{
    pthread_mutex_lock(&w->lock);
    if (w->running) deliver(w);
    w->running = 0;
    while (w->head) finish_head(w);
    pthread_mutex_unlock(&w->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveInClose(WaveIn *w)
{
    pthread_mutex_lock(&w->lock);
    if (w->head) {
        pthread_mutex_unlock(&w->lock);
        return WAVERR_STILLPLAYING;
    }
    w->closing = 1;
    pthread_mutex_unlock(&w->lock);
    pthread_join(w->thread, NULL);
    pthread_mutex_destroy(&w->lock);
    free(w->pcm);
    free(w);
    return MMSYSERR_NOERROR;
}
