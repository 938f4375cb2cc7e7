/*
 * Stand-in for the kernel32 and User32 functions that Comm64 calls, for Mono on systems
 * without Windows. It is no driver and touches no hardware: it plays four serial ports,
 * COM1 to COM4, joined in pairs by virtual null-modem cables inside this process (COM1 with
 * COM2, COM3 with COM4). Comm64.dll.config maps kernel32, kernel32.dll and User32.dll here.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define PORTS 4
#define HANDLE_BASE 256
#define QUEUE_MAX 32768

#define F_OUTX_CTS_FLOW 0x4u
#define F_NULL 0x800u
#define CE_RXOVER 0x1u
#define CE_FRAME 0x8u
#define CE_BREAK 0x10u
#define MS_CTS_ON 0x10u
#define MS_DSR_ON 0x20u
#define MS_RLSD_ON 0x80u

typedef struct {
    uint32_t DCBlength, BaudRate, fBitFields;
    uint16_t wReserved1, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits, XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved2;
} DCB;

typedef struct {
    uint32_t ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
    uint32_t WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct {
    uint32_t fBitFields, cbInQue, cbOutQue;
} COMSTAT;

typedef struct {
    int open, dtr, rts, brk;
    DCB dcb;
    COMMTIMEOUTS timeouts;
    uint32_t errors, mask;
    int capacity, head, count;
    unsigned char queue[QUEUE_MAX];
} Port;

static Port ports[PORTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

static int port_number(const char *name)
{
    if (name == NULL || strncmp(name, "COM", 3) != 0)
        return -1;
    char *end;
    long n = strtol(name + 3, &end, 10);
    return (*end == '\0' && n >= 1 && n <= PORTS) ? (int)n - 1 : -1;
}

static Port *open_port(int handle)
{
    int i = handle - HANDLE_BASE;
    return (i >= 0 && i < PORTS && ports[i].open) ? &ports[i] : NULL;
}

static Port *peer_of(Port *p)
{
    return &ports[(p - ports) ^ 1];
}

static int cts(Port *p)
{
    Port *peer = peer_of(p);
    return peer->open && peer->rts;
}

/* DTR and RTS follow fDtrControl (bits 4-5) and fRtsControl (bits 12-13): on when non-zero. */
static void drive_lines(Port *p)
{
    p->dtr = (p->dcb.fBitFields >> 4 & 3) != 0;
    p->rts = (p->dcb.fBitFields >> 12 & 3) != 0;
}

/* The moment ms milliseconds from now, for pthread_cond_timedwait. */
static struct timespec deadline(uint32_t ms)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += ms / 1000;
    until.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) {
        until.tv_sec++;
        until.tv_nsec -= 1000000000L;
    }
    return until;
}

int CreateFile(const char *name, uint32_t access, int share, int security, int disposition,
               int flags, int templ)
{
    int i = port_number(name), handle = -1;
    pthread_mutex_lock(&lock);
    if (i >= 0 && !ports[i].open) {
        Port *p = &ports[i];
        p->open = 1;
        drive_lines(p);
        p->brk = 0;
        p->errors = 0;
        p->head = p->count = 0;
        if (p->capacity == 0)
            p->capacity = 4096;
        handle = HANDLE_BASE + i;
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

int CloseHandle(int handle)
{
    pthread_mutex_lock(&lock);
    Port *p = open_port(handle);
    if (p != NULL) {
        p->open = 0;
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int GetDefaultCommConfig(const char *name, void *config, int *size)
{
    return port_number(name) >= 0;
}

int GetCommState(int handle, DCB *dcb)
{
    pthread_mutex_lock(&lock);
    Port *p = open_port(handle);
    if (p != NULL)
        *dcb = p->dcb;
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

/* As on Windows: a parity code above 4 (space), 5 data bits with 2 stop bits, and 6 to 8 data
 * bits with 1.5 stop bits are refused. */
static int dcb_usable(const DCB *dcb)
{
    return dcb->Parity <= 4 && !(dcb->ByteSize == 5 && dcb->StopBits == 2)
        && !(dcb->ByteSize > 5 && dcb->StopBits == 1);
}

int SetCommState(int handle, const DCB *dcb)
{
    pthread_mutex_lock(&lock);
    Port *p = dcb_usable(dcb) ? open_port(handle) : NULL;
    if (p != NULL) {
        p->dcb = *dcb;
        drive_lines(p);
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int SetCommTimeouts(int handle, const COMMTIMEOUTS *timeouts)
{
    pthread_mutex_lock(&lock);
    Port *p = open_port(handle);
    if (p != NULL)
        p->timeouts = *timeouts;
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int SetupComm(int handle, int inSize, int outSize)
{
    pthread_mutex_lock(&lock);
    Port *p = open_port(handle);
    if (p != NULL) {
        p->capacity = inSize < 1 ? 1 : inSize > QUEUE_MAX ? QUEUE_MAX : inSize;
        p->head = p->count = 0;
    }
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int SetCommMask(int handle, int mask)
{
    pthread_mutex_lock(&lock);
    Port *p = open_port(handle);
    if (p != NULL)
        p->mask = (uint32_t)mask;
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int PurgeComm(int handle, int flags)
{
    pthread_mutex_lock(&lock);
    Port *p = open_port(handle);
    if (p != NULL)
        p->head = p->count = 0;
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int EscapeCommFunction(int handle, int function)
{
    pthread_mutex_lock(&lock);
    Port *p = open_port(handle);
    int ok = p != NULL;
    if (ok) {
        Port *peer = peer_of(p);
        switch (function) {
        case 3: p->rts = 1; break;
        case 4: p->rts = 0; break;
        case 5: p->dtr = 1; break;
        case 6: p->dtr = 0; break;
        case 8:
            p->brk = 1;
            if (peer->open)
                peer->errors |= CE_BREAK;
            break;
        case 9: p->brk = 0; break;
        default: ok = 0; break;
        }
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int GetCommModemStatus(int handle, uint32_t *status)
{
    pthread_mutex_lock(&lock);
    Port *p = open_port(handle);
    if (p != NULL) {
        Port *peer = peer_of(p);
        *status = 0;
        if (peer->open && peer->dtr)
            *status |= MS_DSR_ON | MS_RLSD_ON;
        if (cts(p))
            *status |= MS_CTS_ON;
    }
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int ClearCommError(int handle, uint32_t *errors, COMSTAT *stat)
{
    pthread_mutex_lock(&lock);
    Port *p = open_port(handle);
    if (p != NULL) {
        *errors = p->errors;
        p->errors = 0;
        memset(stat, 0, sizeof *stat);
        stat->cbInQue = (uint32_t)p->count;
    }
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int WriteFile(int handle, const unsigned char *buffer, int count, int *written, int overlapped)
{
    pthread_mutex_lock(&lock);
    Port *p = open_port(handle);
    int ok = p != NULL;
    *written = 0;
    if (ok && (p->dcb.fBitFields & F_OUTX_CTS_FLOW)) {
        struct timespec until = deadline(p->timeouts.WriteTotalTimeoutConstant);
        while (p->open && !cts(p) && pthread_cond_timedwait(&changed, &lock, &until) != ETIMEDOUT)
            ;
        ok = p->open && cts(p);
    }
    if (ok) {
        Port *peer = peer_of(p);
        if (peer->open) {
            for (int i = 0; i < count; i++) {
                if (buffer[i] == 0 && (peer->dcb.fBitFields & F_NULL))
                    continue;
                if (peer->count == peer->capacity) {
                    peer->errors |= CE_RXOVER;
                    continue;
                }
                peer->queue[(peer->head + peer->count++) % peer->capacity] = buffer[i];
            }
            if (count > 0 && (p->dcb.BaudRate != peer->dcb.BaudRate || p->dcb.ByteSize != peer->dcb.ByteSize
                    || p->dcb.Parity != peer->dcb.Parity || p->dcb.StopBits != peer->dcb.StopBits))
                peer->errors |= CE_FRAME;
            pthread_cond_broadcast(&changed);
        }
        *written = count;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int ReadFile(int handle, unsigned char *buffer, int count, int *read, int overlapped)
{
    pthread_mutex_lock(&lock);
    Port *p = open_port(handle);
    *read = 0;
    if (p != NULL) {
        struct timespec until = deadline(p->timeouts.ReadTotalTimeoutConstant);
        while (p->open && p->count < count && pthread_cond_timedwait(&changed, &lock, &until) != ETIMEDOUT)
            ;
        while (*read < count && p->count > 0) {
            buffer[(*read)++] = p->queue[p->head];
            p->head = (p->head + 1) % p->capacity;
            p->count--;
        }
    }
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int Sleep(int ms)
{
    usleep((useconds_t)ms * 1000);
    return 0;
}

int FindWindow(const char *className, const char *windowName)
{
    return 0;
}
