/*
 * Stand-in for dwc.dll, the maker's native driver scan library (DriverAgentAPI in
 * 002_ValleMex/src/DriverAgent/DriverAgentAPI.cs), which can't be had here. Built as libdwc.so
 * by 002_ValleMex/dwc.targets and mapped to "dwc.dll" by DriverScanner.dll.config.
 *
 * It lists this machine's PCI and USB devices and their bound drivers from sysfs, matches them by
 * hardware id against the database file given to dwcInitialize, and keeps the result text for
 * dwcGetScanXML.
 *
 * Devices: $DWC_SYSFS_ROOT (default /sys), bus/pci/devices/<name> and bus/usb/devices/<name> (USB
 * interfaces, names with ':', are not devices). Each device's "uevent" gives DRIVER, PCI_ID and
 * PCI_CLASS (PCI), PRODUCT=vid/pid/bcd and TYPE=class/sub/proto (USB); a USB device bound to the
 * generic "usb" driver takes driver and class from its first interface (<name>:1.0/uevent, INTERFACE).
 * The installed version is module/<driver, '-' as '_'>/version under the root, else the kernel
 * release; the installed date is that file's (or the module folder's) date. sysfs lists only
 * devices that are present, so every device is present="1".
 *
 * Database file: one package a line, '|' separated; empty lines and lines starting with '#' are
 * skipped:
 *   hardware id|name|version|yyyy-MM-dd|url|type|promoted|repack|branded|aid|instructions
 * hardware id as Windows writes it (PCI\VEN_8086&DEV_100E, USB\VID_046D&PID_C52B; compared
 * without case); type zip, exe, cab or web; promoted, repack, branded 0 or 1; url absolute or a
 * path on the maker's server; instructions ';'-separated "action,command,param" (action 0 comment,
 * 1 special, 2 command).
 *
 * Scan options (dwcSetScanOptions) bits: 1 include unplugged devices (none here), 2 include
 * system devices (category SY), 4 only branded packages (branded=1).
 *
 * dwcPerformScan calls back (percentage, 3=DrvChk) after each device, then once more with the
 * result: 0=Ok, 1=Stopped (the callback returned 1), 2=Error (no device tree), 4=NoDb.
 *
 * Scan result (dwcGetScanXML), the text DriversScanner parses (attribute values XML-escaped):
 *   <scan id="..." computer="...">
 *     <device id="hardware id" name="..." category="NT" driver="e1000" version="..."
 *             date="yyyy-MM-dd" present="1">
 *       <match aid="..." name="..." version="..." date="yyyy-MM-dd" url="..." type="zip"
 *              promoted="0" repack="0">
 *         <instruction action="2" command="..." param="..."/>
 *       </match>
 *     </device>
 *   </scan>
 * category is the two-letter code of DriverCategory; driver is empty when none is bound.
 */
#include <dirent.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/utsname.h>
#include <time.h>
#include <unistd.h>

typedef unsigned char (*scan_callback)(unsigned char percentage, int status);
enum { ST_OK = 0, ST_STOPPED = 1, ST_ERROR = 2, ST_DRVCHK = 3, ST_NODB = 4 };

static char db_file[4096];
static int scan_options;
static char scan_id[64];
static char *result;
static size_t result_len, result_cap;

static void append(const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    if (result_len + n + 1 > result_cap) {
        result_cap = (result_len + n + 1) * 2;
        result = realloc(result, result_cap);
    }
    va_start(ap, fmt);
    vsnprintf(result + result_len, n + 1, fmt, ap);
    va_end(ap);
    result_len += n;
}

static void append_attr(const char *name, const char *value)
{
    append(" %s=\"", name);
    for (; *value; value++) {
        switch (*value) {
        case '&': append("&amp;"); break;
        case '<': append("&lt;"); break;
        case '>': append("&gt;"); break;
        case '"': append("&quot;"); break;
        default: append("%c", *value);
        }
    }
    append("\"");
}

/* Reads the first line of a file; empty when missing */
static void read_line(const char *path, char *out, size_t size)
{
    out[0] = 0;
    FILE *f = fopen(path, "r");
    if (!f)
        return;
    if (fgets(out, size, f))
        out[strcspn(out, "\r\n")] = 0;
    fclose(f);
}

/* Reads KEY=value from a uevent file; empty when missing */
static void uevent_value(const char *dir, const char *key, char *out, size_t size)
{
    char path[4096], line[512];
    size_t keylen = strlen(key);
    out[0] = 0;
    snprintf(path, sizeof path, "%s/uevent", dir);
    FILE *f = fopen(path, "r");
    if (!f)
        return;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (strncmp(line, key, keylen) == 0 && line[keylen] == '=') {
            snprintf(out, size, "%s", line + keylen + 1);
            break;
        }
    }
    fclose(f);
}

static const char *pci_category(unsigned cls)
{
    unsigned base = cls >> 16, sub = (cls >> 8) & 0xff;
    switch (base) {
    case 0x01: return sub == 0x00 ? "SC" : "HD";
    case 0x02: return "NT";
    case 0x03: return "DA";
    case 0x04: return "SO";
    case 0x05: case 0x06: case 0x08: return "SY";
    case 0x07: return sub == 0x03 ? "MD" : "PT";
    case 0x09: return "HI";
    case 0x0b: return "CP";
    case 0x0c: return sub == 0x00 ? "FW" : sub == 0x03 ? "US" : "SY";
    case 0x0d: return sub == 0x11 ? "BL" : "NT";
    default: return "";
    }
}

static const char *usb_category(unsigned cls)
{
    switch (cls) {
    case 0x01: return "SO";
    case 0x02: return "MD";
    case 0x03: return "HI";
    case 0x06: case 0x0e: return "IM";
    case 0x07: return "PR";
    case 0x08: return "DD";
    case 0x0b: return "SR";
    case 0xe0: return "BL";
    default: return "US";
    }
}

typedef struct {
    char id[128], name[256], category[4], driver[128], version[64], date[16];
} device;

/* Fills version and date of the bound driver from its module */
static void driver_version(const char *root, device *dev)
{
    char module[128], path[4096];
    struct stat st;
    snprintf(module, sizeof module, "%s", dev->driver);
    for (char *p = module; *p; p++)
        if (*p == '-')
            *p = '_';
    snprintf(path, sizeof path, "%s/module/%s/version", root, module);
    read_line(path, dev->version, sizeof dev->version);
    if (!dev->version[0]) {
        struct utsname u;
        uname(&u);
        snprintf(dev->version, sizeof dev->version, "%s", u.release);
        dev->version[strspn(dev->version, "0123456789.")] = 0;
        snprintf(path, sizeof path, "%s/module/%s", root, module);
    }
    if (stat(path, &st) == 0)
        strftime(dev->date, sizeof dev->date, "%Y-%m-%d", gmtime(&st.st_mtime));
}

/* Reads one device folder; 0 when it is not a device */
static int read_device(const char *root, const char *bus, const char *dir, const char *entry, device *dev)
{
    char value[256], path[4096];
    unsigned a = 0, b = 0, cls = 0;
    memset(dev, 0, sizeof *dev);
    uevent_value(dir, "DRIVER", dev->driver, sizeof dev->driver);
    if (strcmp(bus, "pci") == 0) {
        uevent_value(dir, "PCI_ID", value, sizeof value);
        if (sscanf(value, "%x:%x", &a, &b) != 2)
            return 0;
        snprintf(dev->id, sizeof dev->id, "PCI\\VEN_%04X&DEV_%04X", a, b);
        uevent_value(dir, "PCI_CLASS", value, sizeof value);
        sscanf(value, "%x", &cls);
        snprintf(dev->category, sizeof dev->category, "%s", pci_category(cls));
    } else {
        if (strchr(entry, ':'))
            return 0;
        uevent_value(dir, "PRODUCT", value, sizeof value);
        if (sscanf(value, "%x/%x", &a, &b) != 2)
            return 0;
        snprintf(dev->id, sizeof dev->id, "USB\\VID_%04X&PID_%04X", a, b);
        uevent_value(dir, "TYPE", value, sizeof value);
        sscanf(value, "%u", &cls);
        if (strcmp(dev->driver, "usb") == 0 || cls == 0) {
            char iface[4096];
            snprintf(iface, sizeof iface, "%s/%s:1.0", dir, entry);
            if (strcmp(dev->driver, "usb") == 0)
                uevent_value(iface, "DRIVER", dev->driver, sizeof dev->driver);
            uevent_value(iface, "INTERFACE", value, sizeof value);
            sscanf(value, "%u", &cls);
        }
        snprintf(dev->category, sizeof dev->category, "%s", usb_category(cls));
        snprintf(path, sizeof path, "%s/product", dir);
        read_line(path, dev->name, sizeof dev->name);
    }
    if (!dev->name[0])
        snprintf(dev->name, sizeof dev->name, "%s", dev->id);
    if (dev->driver[0])
        driver_version(root, dev);
    return 1;
}

/* Splits a database line in place on sep; returns the field count */
static int split(char *line, char sep, char **fields, int max)
{
    int n = 0;
    fields[n++] = line;
    for (char *p = line; *p && n < max; p++)
        if (*p == sep) {
            *p = 0;
            fields[n++] = p + 1;
        }
    return n;
}

/* Writes the device with the database packages for its hardware id */
static void write_device(FILE *db, const device *dev)
{
    char line[4096], *f[11], *steps[32], *parts[3];
    int matched = 0;
    rewind(db);
    append("<device");
    append_attr("id", dev->id);
    /* the first package's name names the device */
    while (fgets(line, sizeof line, db)) {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || split(line, '|', f, 11) < 11 || strcasecmp(f[0], dev->id) != 0)
            continue;
        if ((scan_options & 4) && strcmp(f[8], "1") != 0)
            continue;
        if (!matched++) {
            append_attr("name", f[1]);
            append_attr("category", dev->category);
            append_attr("driver", dev->driver);
            append_attr("version", dev->version);
            append_attr("date", dev->date);
            append(" present=\"1\">\n");
        }
        append("  <match");
        append_attr("aid", f[9]);
        append_attr("name", f[1]);
        append_attr("version", f[2]);
        append_attr("date", f[3]);
        append_attr("url", f[4]);
        append_attr("type", f[5]);
        append_attr("promoted", f[6]);
        append_attr("repack", f[7]);
        append(">\n");
        int n = f[10][0] ? split(f[10], ';', steps, 32) : 0;
        for (int i = 0; i < n; i++) {
            if (split(steps[i], ',', parts, 3) < 3)
                continue;
            append("   <instruction");
            append_attr("action", parts[0]);
            append_attr("command", parts[1]);
            append_attr("param", parts[2]);
            append("/>\n");
        }
        append("  </match>\n");
    }
    if (!matched) {
        append_attr("name", dev->name);
        append_attr("category", dev->category);
        append_attr("driver", dev->driver);
        append_attr("version", dev->version);
        append_attr("date", dev->date);
        append(" present=\"1\">\n");
    }
    append(" </device>\n");
}

void dwcInitialize(const char *dataBaseFile)
{
    snprintf(db_file, sizeof db_file, "%s", dataBaseFile ? dataBaseFile : "");
}

void dwcSetScanOptions(int option)
{
    scan_options = option;
}

void dwcPerformScan(scan_callback callback)
{
    const char *root = getenv("DWC_SYSFS_ROOT") ? getenv("DWC_SYSFS_ROOT") : "/sys";
    static const char *buses[] = { "pci", "usb" };
    static char paths[512][1024], entries[512][256];
    static const char *bus_of[512];
    char computer[256] = "";
    int total = 0;

    result_len = 0;
    snprintf(scan_id, sizeof scan_id, "%lx-%x", (unsigned long) time(NULL), (unsigned) getpid());
    FILE *db = fopen(db_file, "r");
    if (!db) {
        callback(0, ST_NODB);
        return;
    }
    for (int b = 0; b < 2; b++) {
        char dir[4096];
        snprintf(dir, sizeof dir, "%s/bus/%s/devices", root, buses[b]);
        DIR *d = opendir(dir);
        struct dirent *e;
        while (d && (e = readdir(d)) && total < 512) {
            if (e->d_name[0] == '.')
                continue;
            snprintf(paths[total], sizeof paths[total], "%s/%s", dir, e->d_name);
            snprintf(entries[total], sizeof entries[total], "%s", e->d_name);
            bus_of[total++] = buses[b];
        }
        if (d)
            closedir(d);
    }
    if (total == 0) {
        fclose(db);
        callback(0, ST_ERROR);
        return;
    }

    gethostname(computer, sizeof computer - 1);
    append("<scan");
    append_attr("id", scan_id);
    append_attr("computer", computer);
    append(">\n");
    for (int i = 0; i < total; i++) {
        device dev;
        if (read_device(root, bus_of[i], paths[i], entries[i], &dev) &&
            ((scan_options & 2) || strcmp(dev.category, "SY") != 0))
            write_device(db, &dev);
        if (callback((unsigned char) ((i + 1) * 100 / total), ST_DRVCHK) == 1) {
            append("</scan>\n");
            fclose(db);
            callback((unsigned char) ((i + 1) * 100 / total), ST_STOPPED);
            return;
        }
    }
    append("</scan>\n");
    fclose(db);
    callback(100, ST_OK);
}

/* Copies the scan result into buffer (at most bufferSize - 1 chars); returns its full length */
int dwcGetScanXML(char *buffer, int bufferSize)
{
    if (bufferSize > 0) {
        size_t n = result_len < (size_t) bufferSize - 1 ? result_len : (size_t) bufferSize - 1;
        memcpy(buffer, result ? result : "", n);
        buffer[n] = 0;
    }
    return (int) result_len;
}

/* Replaces the scan result with the given text */
void dwcSetScanXML(const char *source, int length)
{
    result_len = 0;
    append("%.*s", length, source);
}

int dwcGetScanID(char *buffer, int bufferSize)
{
    snprintf(buffer, bufferSize, "%s", scan_id);
    return (int) strlen(scan_id);
}

int dwcGetComputername(char *buffer, int bufferSize)
{
    if (gethostname(buffer, bufferSize) != 0)
        return 0;
    buffer[bufferSize - 1] = 0;
    return (int) strlen(buffer);
}

/* The caller frees the returned text */
char *dwcVersion(void)
{
    return strdup("1.0 (stand-in)");
}
