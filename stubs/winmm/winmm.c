/*
 * Stand-in for the Windows audio output device (winmm.dll) that NAudio's WaveOutEvent opens, so the
 * playback engines run unchanged on Linux. Built with gcc into winmm.dll.so beside the test
 * assemblies (see tests/Ixtalin.Tests/Ixtalin.Tests.csproj); never part of a Windows build.
 * It accepts any format, plays nothing aloud and hands every written buffer straight back as
 * played (in-queue flag cleared, done flag set). WaveOutEvent then refills the buffers at its next
 * latency tick, so its reader advances at about real-time speed. Signatures follow NAudio 1.10.0's
 * WaveInterop declarations; on 64-bit Linux the Windows calling convention is the plain C one.
 */
#include <stdint.h>
#include <stdlib.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11

#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10

/* Layout of NAudio.Wave.WaveHeader (WAVEHDR), 48 bytes on 64-bit. */
typedef struct wave_header
{
    char *data;
    int32_t buffer_length;
    int32_t bytes_recorded;
    intptr_t user;
    int32_t flags;
    int32_t loops;
    struct wave_header *next;
    intptr_t reserved;
} wave_header;

/* The handle only marks an open device: nothing is queued, so there is no state to keep. */
typedef struct wave_out
{
    int32_t open;
} wave_out;

int waveOutOpen(wave_out **handle, intptr_t device, const void *format, intptr_t callback, intptr_t instance, int32_t flags)
{
    (void)device; (void)callback; (void)instance; (void)flags;
    if (handle == NULL || format == NULL) return MMSYSERR_INVALPARAM;
    *handle = calloc(1, sizeof(wave_out));
    if (*handle == NULL) return MMSYSERR_NOMEM;
    (*handle)->open = 1;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(wave_out *handle, wave_header *header, int32_t size)
{
    if (handle == NULL) return MMSYSERR_INVALHANDLE;
    if (header == NULL || size < (int32_t)sizeof(wave_header)) return MMSYSERR_INVALPARAM;
    header->flags = (header->flags | WHDR_PREPARED) & ~WHDR_DONE;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(wave_out *handle, wave_header *header, int32_t size)
{
    if (handle == NULL) return MMSYSERR_INVALHANDLE;
    if (header == NULL || size < (int32_t)sizeof(wave_header)) return MMSYSERR_INVALPARAM;
    header->flags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

/* The buffer counts as played at once; the caller's latency tick sets the pace. */
int waveOutWrite(wave_out *handle, wave_header *header, int32_t size)
{
    if (handle == NULL) return MMSYSERR_INVALHANDLE;
    if (header == NULL || size < (int32_t)sizeof(wave_header)) return MMSYSERR_INVALPARAM;
    header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    return MMSYSERR_NOERROR;
}

/* Pause, restart and reset find nothing queued: every buffer was handed back when written. */
int waveOutPause(wave_out *handle)
{
    return handle == NULL ? MMSYSERR_INVALHANDLE : MMSYSERR_NOERROR;
}

int waveOutRestart(wave_out *handle)
{
    return handle == NULL ? MMSYSERR_INVALHANDLE : MMSYSERR_NOERROR;
}

int waveOutReset(wave_out *handle)
{
    return handle == NULL ? MMSYSERR_INVALHANDLE : MMSYSERR_NOERROR;
}

int waveOutClose(wave_out *handle)
{
    if (handle == NULL) return MMSYSERR_INVALHANDLE;
    free(handle);
    return MMSYSERR_NOERROR;
}
