/*
 * Stand-in for FTDI's D2XX driver (ftd2xx.dll) and the boards behind it, for running and testing
 * WrapperChameleon where neither the driver nor a board can be had. Mono loads it as libftd2xx.so.
 *
 * Each subfolder of the folder named by FTD2XX_BOARDS is one attached board, its name the serial,
 * listed in name order. The file rx in it holds what the board sends, pending from its start when
 * the board is opened; what is written to the board is appended to the file tx. The variable is
 * read at each call. Only the entry points that ClsChameleon calls are here, with the types that
 * Chameleon.cs declares; handles are 32 bits.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define FT_IO_ERROR 4
#define FT_INVALID_PARAMETER 6
#define FT_LIST_NUMBER_ONLY 0x80000000u
#define FT_LIST_BY_INDEX 0x40000000u
/* What FT_W32_CreateFile gives when it fails, as Win32's CreateFile does: all bits set. */
#define INVALID_HANDLE_VALUE 0xFFFFFFFFu

#define MAX_BOARDS 64
#define SERIAL_SIZE 64

/* Version numbers of this stand-in, not of any real driver. */
#define STUB_DRIVER_VERSION 0x00010000
#define STUB_LIBRARY_VERSION 0x00010001

/* One open board: its serial and how much of rx has been read; slot i is handle i + 1. */
static struct
{
    int m_InUse;
    char m_Serial[SERIAL_SIZE];
    long m_RxRead;
} m_Open[MAX_BOARDS];

static int is_board(const struct dirent *entry)
{
    const char *dir = getenv("FTD2XX_BOARDS");
    char path[4096];
    struct stat st;

    if (entry->d_name[0] == '.' || dir == NULL)
        return 0;
    snprintf(path, sizeof path, "%s/%s", dir, entry->d_name);
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* The attached boards' folders, sorted by name; the caller frees the list. */
static int list_boards(struct dirent ***boards)
{
    const char *dir = getenv("FTD2XX_BOARDS");
    int count;

    *boards = NULL;
    if (dir == NULL)
        return 0;
    count = scandir(dir, boards, is_board, alphasort);
    return count < 0 ? 0 : count;
}

static void free_boards(struct dirent **boards, int count)
{
    for (int i = 0; i < count; i++)
        free(boards[i]);
    free(boards);
}

static void board_file(char *path, size_t size, const char *serial, const char *name)
{
    const char *dir = getenv("FTD2XX_BOARDS");
    snprintf(path, size, "%s/%s/%s", dir ? dir : ".", serial, name);
}

static int valid(uint32_t handle)
{
    return handle >= 1 && handle <= MAX_BOARDS && m_Open[handle - 1].m_InUse;
}

static long rx_pending(uint32_t handle)
{
    char path[4096];
    struct stat st;

    board_file(path, sizeof path, m_Open[handle - 1].m_Serial, "rx");
    if (stat(path, &st) != 0 || st.st_size <= m_Open[handle - 1].m_RxRead)
        return 0;
    return st.st_size - m_Open[handle - 1].m_RxRead;
}

/* With FT_LIST_NUMBER_ONLY the first argument points to the count; with FT_LIST_BY_INDEX it is
   the index itself, passed by value, and the serial is copied into buffer. */
uint32_t FT_ListDevices(void *arg, char *buffer, uint32_t flags)
{
    struct dirent **boards;
    int count = list_boards(&boards);
    uint32_t status = FT_OK;

    if (flags & FT_LIST_NUMBER_ONLY)
        *(int *)arg = count;
    else if (flags & FT_LIST_BY_INDEX)
    {
        uint32_t index = (uint32_t)(uintptr_t)arg;
        if (index < (uint32_t)count)
        {
            strncpy(buffer, boards[index]->d_name, SERIAL_SIZE - 1);
            buffer[SERIAL_SIZE - 1] = '\0';
        }
        else
            status = FT_DEVICE_NOT_FOUND;
    }
    else
        status = FT_INVALID_PARAMETER;
    free_boards(boards, count);
    return status;
}

uint32_t FT_W32_CreateFile(const char *name, uint32_t access, uint32_t share, uint32_t security,
    uint32_t create, uint32_t flags, uint32_t model)
{
    struct dirent **boards;
    int count = list_boards(&boards);
    int attached = 0;

    for (int i = 0; i < count && name != NULL; i++)
        if (strcmp(boards[i]->d_name, name) == 0)
            attached = 1;
    free_boards(boards, count);
    if (!attached)
        return INVALID_HANDLE_VALUE;
    for (int slot = 0; slot < MAX_BOARDS; slot++)
        if (!m_Open[slot].m_InUse)
        {
            m_Open[slot].m_InUse = 1;
            m_Open[slot].m_RxRead = 0;
            strncpy(m_Open[slot].m_Serial, name, SERIAL_SIZE - 1);
            m_Open[slot].m_Serial[SERIAL_SIZE - 1] = '\0';
            return slot + 1;
        }
    return INVALID_HANDLE_VALUE;
}

uint16_t FT_W32_CloseHandle(uint32_t handle)
{
    if (!valid(handle))
        return 0;
    m_Open[handle - 1].m_InUse = 0;
    return 1;
}

uint16_t FT_W32_WriteFile(uint32_t handle, const char *buffer, int count, uint32_t *written,
    uint32_t overlapped)
{
    char path[4096];
    FILE *tx;
    size_t done;

    if (!valid(handle) || count < 0)
        return 0;
    board_file(path, sizeof path, m_Open[handle - 1].m_Serial, "tx");
    tx = fopen(path, "ab");
    if (tx == NULL)
        return 0;
    done = fwrite(buffer, 1, (size_t)count, tx);
    fclose(tx);
    *written = (uint32_t)done;
    return done == (size_t)count;
}

uint32_t FT_GetStatus(uint32_t handle, int *rxQueue, int *txQueue, int *eventStatus)
{
    if (!valid(handle))
        return FT_INVALID_HANDLE;
    *rxQueue = (int)rx_pending(handle);
    *txQueue = 0;
    *eventStatus = 0;
    return FT_OK;
}

uint32_t FT_Read(uint32_t handle, char *buffer, int count, int *read)
{
    char path[4096];
    FILE *rx;
    size_t done;

    *read = 0;
    if (!valid(handle))
        return FT_INVALID_HANDLE;
    board_file(path, sizeof path, m_Open[handle - 1].m_Serial, "rx");
    rx = fopen(path, "rb");
    if (rx == NULL)
        return FT_IO_ERROR;
    fseek(rx, m_Open[handle - 1].m_RxRead, SEEK_SET);
    done = count > 0 ? fread(buffer, 1, (size_t)count, rx) : 0;
    fclose(rx);
    m_Open[handle - 1].m_RxRead += (long)done;
    *read = (int)done;
    return FT_OK;
}

uint32_t FT_GetDriverVersion(uint32_t handle, int *version)
{
    if (!valid(handle))
        return FT_INVALID_HANDLE;
    *version = STUB_DRIVER_VERSION;
    return FT_OK;
}

uint32_t FT_GetLibraryVersion(int *version)
{
    *version = STUB_LIBRARY_VERSION;
    return FT_OK;
}
