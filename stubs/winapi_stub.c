/*
 * Stand-in for Windows' kernel32.dll and setupapi.dll, so that SetConnection runs on Linux under
 * Mono. It is not Windows: it answers only the calls that NativeApi.WinApi and NativeApi.SetupApi
 * declare.
 *
 * USB: one host controller with one root hub. The devices behind it are read, at each
 * SetupDiGetClassDevs (so at each scan), from the text file named by USB_DEVICES, one a line:
 *   port path;VID;PID;class;product string;MAC
 * e.g. "2.3;0745;0326;00;36XX BT Adapter;00D0175A002A" is port 3 of the hub on root port 2.
 * VID, PID and class are hex; class 09 is a hub, class 03 has a HID interface; the MAC (string
 * descriptor 4) may be empty.
 * Blank lines and lines starting with # are skipped.
 *
 * Serial ports: CreateFile of \\.\COMn opens the file or pty named COMn in the folder named by
 * COM_PORT_DIR.
 *
 * Built as libsetupapi.so (see Makefile) and preloaded into mono: see README.md.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;

#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

#define ERROR_INVALID_FUNCTION 1
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

#define IOCTL_USB_GET_ROOT_HUB_NAME 0x220408
#define IOCTL_USB_GET_NODE_INFORMATION 0x220408
#define IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION 0x220410
#define IOCTL_USB_GET_NODE_CONNECTION_NAME 0x220414
#define IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME 0x220420
#define IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX 0x220448

#define DEVICE_PATH_PREFIX "\\\\?\\"
#define SERIAL_PATH_PREFIX "\\\\.\\"
#define CONTROLLER_PATH DEVICE_PATH_PREFIX "STUB#USB_HOST_CONTROLLER#{3abf6f2d-71c4-462a-8a92-1e6861e6af27}"
#define ROOT_HUB_NAME "ROOT_HUB"
#define HUB_NAME_PREFIX "HUB_"
#define DESCRIPTOR_REQUEST_SIZE 12

/* GUID_DEVINTERFACE_USB_HOST_CONTROLLER as laid out in memory */
static const unsigned char HOST_CONTROLLER_GUID[16] = {
    0x2d, 0x6f, 0xbf, 0x3a, 0xc4, 0x71, 0x2a, 0x46, 0x8a, 0x92, 0x1e, 0x68, 0x61, 0xe6, 0xaf, 0x27};

struct device {
    char path[32];
    unsigned vid, pid, cls;
    char product[128];
    char mac[64];
};

struct sp_device_interface_data {
    DWORD cbSize;
    unsigned char guid[16];
    DWORD flags;
    uintptr_t reserved;
};

struct sp_devinfo_data {
    DWORD cbSize;
    unsigned char guid[16];
    DWORD devInst;
    uintptr_t reserved;
};

enum handle_type { H_FREE, H_DEVINFO, H_CONTROLLER, H_HUB, H_SERIAL };

struct handle {
    enum handle_type type;
    int fd;
    char hub[32]; /* port path of the hub, "" for the root hub */
};

#define MAX_DEVICES 64
#define MAX_HANDLES 64
#define HANDLE_BASE 0x1000

static struct device devices[MAX_DEVICES];
static int device_count;
static struct handle handles[MAX_HANDLES];
static __thread DWORD last_error;

/* Mono reads errno after a call declared with SetLastError, so both carry the error. */
static BOOL fail(DWORD error)
{
    last_error = error;
    errno = (int)error;
    return FALSE;
}

DWORD GetLastError(void)
{
    return last_error;
}

static void load_devices(void)
{
    const char *name = getenv("USB_DEVICES");
    FILE *file = name ? fopen(name, "r") : NULL;
    char line[512];

    device_count = 0;
    if (!file) {
        return;
    }
    while (device_count < MAX_DEVICES && fgets(line, sizeof line, file)) {
        char *fields[6] = {0};
        char *p = line;
        int n = 0;
        struct device *d = &devices[device_count];

        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0' || line[0] == '#') {
            continue;
        }
        fields[n++] = p;
        while (n < 6 && (p = strchr(p, ';')) != NULL) {
            *p++ = '\0';
            fields[n++] = p;
        }
        if (n < 5) {
            continue;
        }
        snprintf(d->path, sizeof d->path, "%s", fields[0]);
        d->vid = (unsigned)strtoul(fields[1], NULL, 16);
        d->pid = (unsigned)strtoul(fields[2], NULL, 16);
        d->cls = (unsigned)strtoul(fields[3], NULL, 16);
        snprintf(d->product, sizeof d->product, "%s", fields[4]);
        snprintf(d->mac, sizeof d->mac, "%s", n > 5 ? fields[5] : "");
        device_count++;
    }
    fclose(file);
}

static struct device *find_device(const char *path)
{
    for (int i = 0; i < device_count; i++) {
        if (strcmp(devices[i].path, path) == 0) {
            return &devices[i];
        }
    }
    return NULL;
}

static struct device *find_child(const char *hub, int port)
{
    char path[64];
    if (hub[0] == '\0') {
        snprintf(path, sizeof path, "%d", port);
    } else {
        snprintf(path, sizeof path, "%s.%d", hub, port);
    }
    return find_device(path);
}

/* A hub has as many ports as the highest port number listed behind it. */
static int hub_ports(const char *hub)
{
    int ports = 0;
    size_t len = strlen(hub);
    for (int i = 0; i < device_count; i++) {
        const char *path = devices[i].path;
        const char *rest = (len == 0) ? path : path + len + 1;
        if (len > 0 && (strncmp(path, hub, len) != 0 || path[len] != '.')) {
            continue;
        }
        if (strchr(rest, '.') == NULL && atoi(rest) > ports) {
            ports = atoi(rest);
        }
    }
    return ports;
}

static void *new_handle(enum handle_type type, int fd, const char *hub)
{
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (handles[i].type == H_FREE) {
            handles[i].type = type;
            handles[i].fd = fd;
            snprintf(handles[i].hub, sizeof handles[i].hub, "%s", hub);
            return (void *)(intptr_t)(HANDLE_BASE + i);
        }
    }
    fail(ERROR_INVALID_HANDLE);
    return INVALID_HANDLE_VALUE;
}

static struct handle *lookup(void *h, enum handle_type type)
{
    intptr_t i = (intptr_t)h - HANDLE_BASE;
    if (i < 0 || i >= MAX_HANDLES || handles[i].type != type) {
        return NULL;
    }
    return &handles[i];
}

static int serial_fd(void *h)
{
    struct handle *handle = lookup(h, H_SERIAL);
    return handle ? handle->fd : -1;
}

void *CreateFile(const char *name, DWORD access, DWORD share, void *security, DWORD disposition,
                 DWORD flags, void *template_file)
{
    size_t device_prefix = strlen(DEVICE_PATH_PREFIX);
    const char *rest = name + device_prefix;

    if (strncmp(name, SERIAL_PATH_PREFIX "COM", strlen(SERIAL_PATH_PREFIX "COM")) == 0) {
        const char *dir = getenv("COM_PORT_DIR");
        char path[4096];
        int fd;
        snprintf(path, sizeof path, "%s/%s", dir ? dir : ".", name + strlen(SERIAL_PATH_PREFIX));
        fd = open(path, O_RDWR | O_NOCTTY);
        if (fd < 0) {
            fail((DWORD)errno);
            return INVALID_HANDLE_VALUE;
        }
        return new_handle(H_SERIAL, fd, "");
    }
    if (strcmp(name, CONTROLLER_PATH) == 0) {
        return new_handle(H_CONTROLLER, -1, "");
    }
    if (strncmp(name, DEVICE_PATH_PREFIX, device_prefix) == 0) {
        if (strcmp(rest, ROOT_HUB_NAME) == 0) {
            return new_handle(H_HUB, -1, "");
        }
        if (strncmp(rest, HUB_NAME_PREFIX, strlen(HUB_NAME_PREFIX)) == 0) {
            struct device *hub = find_device(rest + strlen(HUB_NAME_PREFIX));
            if (hub && hub->cls == 0x09) {
                return new_handle(H_HUB, -1, hub->path);
            }
        }
    }
    fail(ENOENT);
    return INVALID_HANDLE_VALUE;
}

BOOL CloseHandle(void *h)
{
    intptr_t i = (intptr_t)h - HANDLE_BASE;
    if (i < 0 || i >= MAX_HANDLES || handles[i].type == H_FREE) {
        return fail(ERROR_INVALID_HANDLE);
    }
    if (handles[i].type == H_SERIAL) {
        close(handles[i].fd);
    }
    handles[i].type = H_FREE;
    return TRUE;
}

static void put_int(unsigned char *p, int value)
{
    memcpy(p, &value, sizeof value);
}

/* Name structs: an int ActualLength at offset, then one-byte characters. */
static BOOL put_name(unsigned char *out, DWORD out_size, DWORD offset, const char *name, DWORD *returned)
{
    DWORD need = offset + (DWORD)strlen(name) + 1;
    if (out_size < need) {
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    put_int(out + offset - 4, (int)need);
    memcpy(out + offset, name, strlen(name) + 1);
    *returned = need;
    return TRUE;
}

static void put_device_descriptor(unsigned char *p, const struct device *d)
{
    const unsigned char descriptor[18] = {
        18, 1, 0x00, 0x02, (unsigned char)d->cls, 0, 0, 64,
        d->vid & 0xFF, d->vid >> 8, d->pid & 0xFF, d->pid >> 8,
        0x00, 0x01, 1, 2, 3, 1};
    memcpy(p, descriptor, sizeof descriptor);
}

static BOOL get_descriptor(const struct device *d, const unsigned char *in, unsigned char *out, DWORD out_size,
                           DWORD *returned)
{
    /* one configuration: one vendor-specific interface with a bulk IN and a bulk OUT endpoint */
    static const unsigned char configuration[32] = {
        9, 2, 32, 0, 1, 1, 0, 0x80, 50,
        9, 4, 0, 0, 2, 0xFF, 0, 0, 0,
        7, 5, 0x81, 2, 64, 0, 0,
        7, 5, 0x02, 2, 64, 0, 0};
    /* for class 03: one HID interface (no subclass), its HID descriptor and an interrupt IN endpoint */
    static const unsigned char hid_configuration[34] = {
        9, 2, 34, 0, 1, 1, 0, 0x80, 50,
        9, 4, 0, 0, 1, 3, 0, 0, 0,
        9, 0x21, 0x11, 0x01, 0, 1, 0x22, 63, 0,
        7, 5, 0x81, 3, 8, 0, 10};
    const unsigned char *config = d->cls == 0x03 ? hid_configuration : configuration;
    DWORD config_size = d->cls == 0x03 ? sizeof hid_configuration : sizeof configuration;
    int type = in[7];  /* wValue: descriptor type in the high byte, index in the low */
    int index = in[6];
    unsigned char *data = out + DESCRIPTOR_REQUEST_SIZE;
    DWORD room = out_size - DESCRIPTOR_REQUEST_SIZE;
    char serial[40];
    const char *text = NULL;

    if (type == 2) {
        if (room < config_size) {
            return fail(ERROR_INSUFFICIENT_BUFFER);
        }
        memcpy(data, config, config_size);
        *returned = DESCRIPTOR_REQUEST_SIZE + config_size;
        return TRUE;
    }
    snprintf(serial, sizeof serial, "PORT%s", d->path);
    if (type == 3) {
        switch (index) {
        case 1: text = "USB stand-in"; break;
        case 2: text = d->product; break;
        case 3: text = serial; break;
        case 4: text = d->mac; break;
        }
    }
    if (text == NULL || text[0] == '\0') {
        return fail(ERROR_GEN_FAILURE);
    }
    if (room < strlen(text) + 3) {
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    data[0] = (unsigned char)(strlen(text) + 2);
    data[1] = 3;
    memcpy(data + 2, text, strlen(text) + 1);
    *returned = DESCRIPTOR_REQUEST_SIZE + (DWORD)strlen(text) + 3;
    return TRUE;
}

BOOL DeviceIoControl(void *h, DWORD code, void *in, DWORD in_size, void *out_buffer, DWORD out_size,
                     DWORD *returned, void *overlapped)
{
    unsigned char *out = out_buffer;
    struct handle *hub = lookup(h, H_HUB);
    const struct device *d;
    int port;
    char name[64];

    *returned = 0;
    if (lookup(h, H_CONTROLLER) && code == IOCTL_USB_GET_ROOT_HUB_NAME) {
        return put_name(out, out_size, 4, ROOT_HUB_NAME, returned);
    }
    if (!hub) {
        return fail(ERROR_INVALID_FUNCTION);
    }
    if (code == IOCTL_USB_GET_NODE_INFORMATION) {
        if (out_size < 7) {
            return fail(ERROR_INSUFFICIENT_BUFFER);
        }
        out[4] = 9;    /* bDescriptorLength */
        out[5] = 0x29; /* hub descriptor */
        out[6] = (unsigned char)hub_ports(hub->hub);
        *returned = out_size;
        return TRUE;
    }
    if (in_size < 4) {
        return fail(ERROR_INVALID_PARAMETER);
    }
    memcpy(&port, in, sizeof port);
    d = find_child(hub->hub, port);
    switch (code) {
    case IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX:
        if (out_size < 35) {
            return fail(ERROR_INSUFFICIENT_BUFFER);
        }
        memset(out + 4, 0, 31);
        if (d) {
            put_device_descriptor(out + 4, d);
            out[22] = 1;                    /* CurrentConfigurationValue */
            out[23] = 1;                    /* full speed */
            out[24] = d->cls == 0x09;       /* DeviceIsHub */
            out[25] = (unsigned char)port;  /* DeviceAddress */
            put_int(out + 31, 1);           /* DeviceConnected */
        }
        *returned = 35;
        return TRUE;
    case IOCTL_USB_GET_NODE_CONNECTION_NAME:
        if (!d || d->cls != 0x09) {
            return fail(ERROR_INVALID_PARAMETER);
        }
        snprintf(name, sizeof name, HUB_NAME_PREFIX "%s", d->path);
        return put_name(out, out_size, 8, name, returned);
    case IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME:
        if (!d) {
            return fail(ERROR_INVALID_PARAMETER);
        }
        snprintf(name, sizeof name, "{36fc9e60-c465-11cf-8056-444553540000}\\%04d", (int)(d - devices));
        return put_name(out, out_size, 8, name, returned);
    case IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION:
        if (!d) {
            return fail(ERROR_INVALID_PARAMETER);
        }
        if (in_size < DESCRIPTOR_REQUEST_SIZE || out_size < DESCRIPTOR_REQUEST_SIZE) {
            return fail(ERROR_INSUFFICIENT_BUFFER);
        }
        return get_descriptor(d, in, out, out_size, returned);
    }
    return fail(ERROR_INVALID_FUNCTION);
}

/* ReadFile and WriteFile: one read or write on the port's file, the count it moved in *count. */
static BOOL transfer(void *h, void *buffer, DWORD size, DWORD *count, int writing)
{
    int fd = serial_fd(h);
    ssize_t n;
    *count = 0;
    if (fd < 0) {
        return fail(ERROR_INVALID_HANDLE);
    }
    n = writing ? write(fd, buffer, size) : read(fd, buffer, size);
    if (n < 0) {
        return fail((DWORD)errno);
    }
    *count = (DWORD)n;
    return TRUE;
}

BOOL ReadFile(void *h, void *buffer, DWORD size, DWORD *read_count, void *overlapped)
{
    return transfer(h, buffer, size, read_count, 0);
}

BOOL WriteFile(void *h, const void *buffer, DWORD size, DWORD *written, void *overlapped)
{
    return transfer(h, (void *)buffer, size, written, 1);
}

/* Modem lines and queue sizes mean nothing to a file or pty: these succeed on an open port. */
BOOL EscapeCommFunction(void *h, DWORD function)
{
    return serial_fd(h) < 0 ? fail(ERROR_INVALID_HANDLE) : TRUE;
}

BOOL SetupComm(void *h, DWORD in_queue, DWORD out_queue)
{
    return serial_fd(h) < 0 ? fail(ERROR_INVALID_HANDLE) : TRUE;
}

/* The port's state as a DCB (after its length): a tty's speed and character size, 9600 and 8 for
 * a plain file; binary mode, no parity, one stop bit. */
BOOL GetCommState(void *h, unsigned char *dcb)
{
    static const speed_t codes[] = {B1200, B2400, B4800, B9600, B19200, B38400, B57600, B115200};
    static const DWORD bauds[] = {1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200};
    int fd = serial_fd(h);
    struct termios settings;
    DWORD baud = 9600, binary = 1;
    if (fd < 0) {
        return fail(ERROR_INVALID_HANDLE);
    }
    memset(dcb + 4, 0, 24);
    dcb[18] = 8; /* ByteSize */
    if (tcgetattr(fd, &settings) == 0) {
        for (int i = 0; i < 8; i++) {
            if (cfgetospeed(&settings) == codes[i]) {
                baud = bauds[i];
            }
        }
        dcb[18] = (settings.c_cflag & CSIZE) == CS7 ? 7 : (settings.c_cflag & CSIZE) == CS6 ? 6 : 8;
    }
    memcpy(dcb + 4, &baud, 4);
    memcpy(dcb + 8, &binary, 4); /* fBinary */
    return TRUE;
}

/* As Windows does, a baud rate of 0 or a byte size outside 5 to 8 is refused. A tty is put in raw
 * mode, so bytes pass unchanged; the DCB's other settings are not applied. */
BOOL SetCommState(void *h, unsigned char *dcb)
{
    int fd = serial_fd(h);
    struct termios settings;
    DWORD baud;
    if (fd < 0) {
        return fail(ERROR_INVALID_HANDLE);
    }
    memcpy(&baud, dcb + 4, 4);
    if (baud == 0 || dcb[18] < 5 || dcb[18] > 8) {
        return fail(ERROR_INVALID_PARAMETER);
    }
    if (tcgetattr(fd, &settings) == 0) {
        cfmakeraw(&settings);
        tcsetattr(fd, TCSANOW, &settings);
    }
    return TRUE;
}

BOOL ClearCommError(void *h, DWORD *errors, void *comstat)
{
    if (serial_fd(h) < 0) {
        return fail(ERROR_INVALID_HANDLE);
    }
    *errors = 0;
    memset(comstat, 0, 3 * sizeof(DWORD));
    return TRUE;
}

BOOL PurgeComm(void *h, DWORD flags)
{
    int fd = serial_fd(h);
    if (fd < 0) {
        return fail(ERROR_INVALID_HANDLE);
    }
    if (isatty(fd) && (flags & 0x8)) { /* PURGE_RXCLEAR */
        tcflush(fd, TCIFLUSH);
    }
    if (isatty(fd) && (flags & 0x4)) { /* PURGE_TXCLEAR */
        tcflush(fd, TCOFLUSH);
    }
    return TRUE;
}

void *SetupDiGetClassDevs(const unsigned char *guid, const char *enumerator, void *parent, DWORD flags)
{
    load_devices();
    /* the handle remembers whether the class asked for is the host controllers' */
    return new_handle(H_DEVINFO, memcmp(guid, HOST_CONTROLLER_GUID, 16) == 0, "");
}

BOOL SetupDiEnumDeviceInterfaces(void *set, void *devinfo, const unsigned char *guid, DWORD index,
                                 struct sp_device_interface_data *data)
{
    struct handle *handle = lookup(set, H_DEVINFO);
    if (!handle) {
        return fail(ERROR_INVALID_HANDLE);
    }
    if (!handle->fd || index > 0) {
        return fail(ERROR_NO_MORE_ITEMS);
    }
    memcpy(data->guid, guid, 16);
    data->flags = 1; /* SPINT_ACTIVE */
    data->reserved = 0;
    return TRUE;
}

BOOL SetupDiGetDeviceInterfaceDetail(void *set, struct sp_device_interface_data *data, void *detail,
                                     DWORD size, DWORD *required, struct sp_devinfo_data *devinfo)
{
    DWORD need = 4 + (DWORD)strlen(CONTROLLER_PATH) + 1;
    if (!lookup(set, H_DEVINFO)) {
        return fail(ERROR_INVALID_HANDLE);
    }
    if (required) {
        *required = need;
    }
    if (!detail || size < need) {
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    memcpy((char *)detail + 4, CONTROLLER_PATH, need - 4);
    if (devinfo) {
        memcpy(devinfo->guid, HOST_CONTROLLER_GUID, 16);
        devinfo->devInst = 1;
    }
    return TRUE;
}

BOOL SetupDiGetDeviceRegistryProperty(void *set, struct sp_devinfo_data *devinfo, DWORD property,
                                      DWORD *type, unsigned char *buffer, DWORD size, DWORD *required)
{
    const char *text = NULL;
    DWORD need;
    if (!lookup(set, H_DEVINFO)) {
        return fail(ERROR_INVALID_HANDLE);
    }
    if (property == 0) { /* SPDRP_DEVICEDESC */
        text = "Stand-in USB Host Controller";
    } else if (property == 9) { /* SPDRP_DRIVER */
        text = "{36fc9e60-c465-11cf-8056-444553540000}\\0000";
    }
    if (!text) {
        return fail(ERROR_INVALID_DATA);
    }
    need = (DWORD)strlen(text) + 1;
    if (required) {
        *required = need;
    }
    if (size < need) {
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    memcpy(buffer, text, need);
    *type = 1; /* REG_SZ */
    return TRUE;
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
    return lookup(set, H_DEVINFO) ? CloseHandle(set) : fail(ERROR_INVALID_HANDLE);
}
