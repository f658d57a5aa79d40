/* Stand-in for the FTDI D2XX driver (FTD2XX.dll) and the devices behind it, built as
 * libFTD2XX.so so that Mono resolves DllImport("FTD2XX.dll") to it. Only the functions CommFTDI
 * calls. The devices are files in the folder named by FTD2XX_STANDIN_DIR: SERIAL.rx holds the
 * bytes device SERIAL sends, appended by whoever plays the device; what is written to it is
 * appended to SERIAL.tx. Every device reports the ID 0x04038960. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

enum { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR };
#define MAX_DEVICES 16

static char listed[MAX_DEVICES][64];
static unsigned listed_count;
static struct { int open; char serial[64]; long read_at; } handles[MAX_DEVICES + 1];

static void device_path(char *path, const char *serial, const char *ending)
{
    const char *dir = getenv("FTD2XX_STANDIN_DIR");
    snprintf(path, 512, "%s/%s.%s", dir ? dir : ".", serial, ending);
}

static long rx_size(unsigned h)
{
    char path[512];
    struct stat st;
    device_path(path, handles[h].serial, "rx");
    return stat(path, &st) == 0 ? st.st_size : -1;
}

static int valid(unsigned h) { return h >= 1 && h <= MAX_DEVICES && handles[h].open; }

static int by_name(const void *a, const void *b) { return strcmp(a, b); }

int FT_CreateDeviceInfoList(unsigned *count)
{
    const char *dir = getenv("FTD2XX_STANDIN_DIR");
    DIR *d = opendir(dir ? dir : ".");
    struct dirent *e;
    listed_count = 0;
    while (d && (e = readdir(d)) && listed_count < MAX_DEVICES) {
        size_t n = strlen(e->d_name);
        if (n > 3 && n < 64 && strcmp(e->d_name + n - 3, ".rx") == 0) {
            memcpy(listed[listed_count], e->d_name, n - 3);
            listed[listed_count++][n - 3] = 0;
        }
    }
    if (d) closedir(d);
    qsort(listed, listed_count, sizeof listed[0], by_name);
    *count = listed_count;
    return FT_OK;
}

int FT_GetDeviceInfoDetail(unsigned index, unsigned *flags, unsigned *type, unsigned *id,
                           unsigned *loc_id, char *serial, char *description, unsigned *handle)
{
    if (index >= listed_count) return FT_DEVICE_NOT_FOUND;
    *flags = 0; *type = 0; *loc_id = index; *handle = 0;
    *id = 0x04038960;
    strcpy(serial, listed[index]);
    strcpy(description, "FTDI stand-in");
    return FT_OK;
}

int FT_OpenEx(const char *serial, unsigned flags, unsigned *handle)
{
    char path[512];
    struct stat st;
    device_path(path, serial, "rx");
    if (strlen(serial) >= 64 || stat(path, &st) != 0) return FT_DEVICE_NOT_FOUND;
    for (unsigned h = 1; h <= MAX_DEVICES; h++)
        if (!handles[h].open) {
            handles[h].open = 1;
            strcpy(handles[h].serial, serial);
            handles[h].read_at = 0;
            *handle = h;
            return FT_OK;
        }
    return FT_DEVICE_NOT_OPENED;
}

int FT_Close(unsigned h)
{
    if (!valid(h)) return FT_INVALID_HANDLE;
    handles[h].open = 0;
    return FT_OK;
}

int FT_SetTimeouts(unsigned h, unsigned rd, unsigned wr) { return valid(h) ? FT_OK : FT_INVALID_HANDLE; }
int FT_SetLatencyTimer(unsigned h, unsigned char ms) { return valid(h) ? FT_OK : FT_INVALID_HANDLE; }
int FT_SetUSBParameters(unsigned h, unsigned in, unsigned out) { return valid(h) ? FT_OK : FT_INVALID_HANDLE; }

/* Purging the receive side (bit 1) skips the bytes the device has sent so far. */
int FT_Purge(unsigned h, unsigned mask)
{
    if (!valid(h)) return FT_INVALID_HANDLE;
    if (mask & 1) handles[h].read_at = rx_size(h);
    return FT_OK;
}

int FT_GetStatus(unsigned h, unsigned *rx, unsigned *tx, unsigned *events)
{
    long size;
    if (!valid(h)) return FT_INVALID_HANDLE;
    if ((size = rx_size(h)) < 0) return FT_IO_ERROR;
    *rx = size > handles[h].read_at ? size - handles[h].read_at : 0;
    *tx = 0; *events = 0;
    return FT_OK;
}

int FT_Read(unsigned h, void *buffer, unsigned wanted, unsigned *got)
{
    char path[512];
    FILE *f;
    if (!valid(h)) return FT_INVALID_HANDLE;
    device_path(path, handles[h].serial, "rx");
    if (!(f = fopen(path, "rb"))) return FT_IO_ERROR;
    fseek(f, handles[h].read_at, SEEK_SET);
    *got = fread(buffer, 1, wanted, f);
    handles[h].read_at += *got;
    fclose(f);
    return FT_OK;
}

int FT_Write(unsigned h, const void *buffer, unsigned length, unsigned *written)
{
    char path[512];
    FILE *f;
    if (!valid(h)) return FT_INVALID_HANDLE;
    device_path(path, handles[h].serial, "tx");
    if (!(f = fopen(path, "ab"))) return FT_IO_ERROR;
    *written = fwrite(buffer, 1, length, f);
    fclose(f);
    return FT_OK;
}
