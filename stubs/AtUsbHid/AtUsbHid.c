/*
 * Stand-in for AtUsbHid.dll and the device behind it: one Mini Joystick (VID 0x20C7, PID 0x0007,
 * organization 0x1001, type 0x0007) that answers the configurator's HID protocol from its own
 * table of lists and parameters. Built as libAtUsbHid.so, which Mono loads for
 * [DllImport("AtUsbHid.dll")]. Only the functions that the program calls are exported.
 */
#include <string.h>

#define VENDOR_ID 0x20C7
#define PRODUCT_ID 0x0007
#define REPORT_LENGTH 32

enum { T_NUMBER = 1, T_BOOL = 3, T_FLASHCODE = 4 };
#define TYPE(t, read, write, step) ((t) | ((read) << 4) | ((write) << 6) | ((step) << 8))

struct list { unsigned char type, first, last; const char *name; };
struct parameter { unsigned short value, def, min, max, type; const char *name; };

/* MCUListType: 0 Regular, 1 DeviceInfo, 2 ErrorInfo, 3 RegularPresetNotAllowed */
static const struct list lists[] = {
    { 1, 0, 1, "Device" },
    { 2, 2, 3, "Errors" },
    { 0, 4, 10, "Joystick" },
    { 3, 11, 11, "Buttons" },
};
#define LIST_COUNT (sizeof lists / sizeof lists[0])

/* Levels: 0 Dealer, 1 Oem, 2 Engineer, 3 Protected */
static const struct parameter table[] = {
    { 1234, 0, 0, 65535, TYPE(T_NUMBER, 0, 3, 1), "Operating hours (h)" },
    { 17, 0, 0, 65535, TYPE(T_NUMBER, 0, 3, 1), "Start count" },
    { 3, 0, 0, 255, TYPE(T_NUMBER, 0, 3, 1), "Overcurrent" },
    { 0, 0, 0, 255, TYPE(T_NUMBER, 0, 3, 1), "Overheat" },
    { 50, 50, 0, 100, TYPE(T_NUMBER, 0, 0, 5), "Speed (mm/s)" },
    { 1, 1, 0, 2, TYPE(T_NUMBER, 0, 0, 1), "Report rate;{125 Hz|250 Hz|500 Hz}" },
    { 1, 1, 0, 1, TYPE(T_BOOL, 0, 0, 1), "Beep" },
    { 2, 2, 0, 20, TYPE(T_NUMBER, 0, 0, 1), "Dead zone (mm);Movement ignored around the centre" },
    { 3, 3, 0, 10, TYPE(T_NUMBER, 1, 1, 1), "Acceleration" },
    { 512, 512, 0, 1000, TYPE(T_NUMBER, 0, 2, 1), "Calibration" },
    { 0x1234, 0, 0, 65535, TYPE(T_FLASHCODE, 0, 0, 1), "Firmware code" },
    { 100, 100, 0, 500, TYPE(T_NUMBER, 0, 0, 10), "Button delay (ms)" },
};
#define PARAMETER_COUNT (sizeof table / sizeof table[0])

static unsigned short values[PARAMETER_COUNT], stored[PARAMETER_COUNT];
static int initialised, open;
static unsigned char reply[3 + 127];
static int replyLength, replySent;

static void start(void)
{
    unsigned i;
    for (i = 0; i < PARAMETER_COUNT; ++i)
        values[i] = stored[i] = table[i].value;
    initialised = 1;
}

static void put16(unsigned short v)
{
    reply[replyLength++] = v & 0xFF;
    reply[replyLength++] = v >> 8;
}

static void putText(const char *text)
{
    size_t n = strlen(text);
    memcpy(reply + replyLength, text, n);
    replyLength += n;
}

static void answer(const unsigned char *cmd)
{
    unsigned char offset = cmd[1];
    unsigned i;
    int error = 0;

    reply[0] = cmd[0];
    reply[1] = offset;
    replyLength = 3;
    replySent = 0;

    switch (cmd[0]) {
    case 0x00:
        if (offset != 0) { error = 2; break; }
        put16(0x5678); put16(0x1234);           /* serial number */
        put16(PRODUCT_ID); put16(0x1001);       /* type, organization */
        put16(0x0100); put16(0x0102);           /* hardware, software version */
        reply[replyLength++] = LIST_COUNT;
        reply[replyLength++] = PARAMETER_COUNT;
        putText("AT90USB;Mini Joystick");
        break;
    case 0x10:
    case 0x11:
        if (offset >= LIST_COUNT) { error = 2; break; }
        if (cmd[0] == 0x11) {
            for (i = lists[offset].first; i <= lists[offset].last; ++i)
                stored[i] = values[i];
            break;
        }
        reply[replyLength++] = lists[offset].type;
        reply[replyLength++] = lists[offset].last - lists[offset].first + 1;
        reply[replyLength++] = lists[offset].first;
        reply[replyLength++] = lists[offset].last;
        putText(lists[offset].name);
        reply[replyLength++] = 0;
        break;
    case 0x20:
    case 0x21:
    case 0x22:
        if (offset >= PARAMETER_COUNT) { error = 2; break; }
        if (cmd[0] == 0x22) {
            unsigned short v = cmd[3] | (cmd[4] << 8);
            if (v < table[offset].min || v > table[offset].max) { error = 3; break; }
            values[offset] = v;
        }
        put16(values[offset]);
        if (cmd[0] == 0x20) {
            put16(table[offset].def); put16(table[offset].min); put16(table[offset].max);
            put16(table[offset].type);
            putText(table[offset].name);
        }
        break;
    case 0x80:
        for (i = 0; i < PARAMETER_COUNT; ++i)
            values[i] = stored[i];
        replyLength = 0;                        /* a restart sends no reply */
        return;
    default:
        error = 1;
    }
    if (error) {
        replyLength = 3;
        reply[2] = 0x80 | error;
    } else
        reply[2] = replyLength - 3;
}

int findHidDevice(unsigned vendorId, unsigned productId)
{
    if (!initialised)
        start();
    open = vendorId == VENDOR_ID && productId == PRODUCT_ID;
    return open;
}

void closeDevice(void)
{
    open = 0;
    replyLength = 0;
}

int writeData(const unsigned char *buffer)
{
    unsigned char cmd[5] = { 0 };
    if (!open)
        return 0;
    memcpy(cmd, buffer, buffer[0] == 0x22 ? 5 : 2);
    answer(cmd);
    return 1;
}

int readData(unsigned char *buffer)
{
    int n = replyLength - replySent;
    if (!open || n <= 0)
        return 0;
    if (n > REPORT_LENGTH)
        n = REPORT_LENGTH;
    memset(buffer, 0, REPORT_LENGTH);
    memcpy(buffer, reply + replySent, n);
    replySent += n;
    return 1;
}

int getInputReportLength(void)
{
    return REPORT_LENGTH;
}

int hidRegisterDeviceNotification(void *hWnd)
{
    return 1;
}

int hidUnregisterDeviceNotification(void *hWnd)
{
    return 1;
}
