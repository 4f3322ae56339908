/* Stand-in for the Windows API that the launcher calls (kernel32.dll and user32.dll). Mono reaches
   it through the dllmap entries of the generated mono config (see ../Makefile): INI files, a process
   handle and its image path from /proc, the window that holds the X input focus, and a plain
   stand-in monitor sized to the X screen. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <ctype.h>
#include <errno.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;

/* UTF-16 from the runtime to a malloc'd UTF-8 string; NULL stays NULL. */
static char *to_utf8(const WCHAR *text)
{
    if (!text) return NULL;
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return out;
}

/* UTF-8 into a UTF-16 buffer of size units, cut to fit and always ended; returns the units written. */
static int to_utf16(const char *text, size_t length, WCHAR *out, int size)
{
    int n = 0;
    if (size <= 0) return 0;
    for (size_t i = 0; i < length && n < size - 1; ) {
        unsigned char b = text[i];
        uint32_t c; int extra = b >= 0xF0 ? 3 : b >= 0xE0 ? 2 : b >= 0xC0 ? 1 : 0;
        c = extra == 3 ? b & 7 : extra == 2 ? b & 15 : extra == 1 ? b & 31 : b;
        for (i++; extra-- > 0 && i < length; i++) c = c << 6 | (text[i] & 63);
        if (c >= 0x10000) {
            if (n + 2 > size - 1) break;
            out[n++] = 0xD800 + ((c - 0x10000) >> 10); out[n++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else out[n++] = c;
    }
    out[n] = 0;
    return n;
}

static char *read_all(const char *path, size_t *length)
{
    FILE *file = fopen(path, "rb");
    *length = 0;
    if (!file) return NULL;
    size_t capacity = 4096;
    char *data = malloc(capacity);
    for (size_t read; (read = fread(data + *length, 1, capacity - *length, file)) > 0; ) {
        *length += read;
        if (*length == capacity) data = realloc(data, capacity *= 2);
    }
    fclose(file);
    return data;
}

/* One line of an INI text: where it starts, its length without the line break, and with it. */
typedef struct { const char *text; size_t length, full; } Line;

static size_t split_lines(const char *data, size_t size, Line **lines)
{
    size_t count = 0, capacity = 16;
    *lines = malloc(capacity * sizeof(Line));
    for (size_t at = 0; at < size; count++) {
        if (count == capacity) *lines = realloc(*lines, (capacity *= 2) * sizeof(Line));
        const char *end = memchr(data + at, '\n', size - at);
        size_t full = end ? (size_t)(end - data) + 1 - at : size - at;
        size_t length = full;
        while (length > 0 && (data[at + length - 1] == '\n' || data[at + length - 1] == '\r')) length--;
        (*lines)[count] = (Line){ data + at, length, full };
        at += full;
    }
    return count;
}

static void trim(const char **text, size_t *length)
{
    while (*length && isspace((unsigned char)**text)) { (*text)++; (*length)--; }
    while (*length && isspace((unsigned char)(*text)[*length - 1])) (*length)--;
}

static int same(const char *text, size_t length, const char *name)
{
    return strlen(name) == length && strncasecmp(text, name, length) == 0;
}

/* A section header gives 1 and sets *inside to whether it names section; a key line gives 2 and
   sets value when its key is key; anything else gives 0. Both names match without case. */
static int classify(Line line, const char *section, const char *key, int *inside, const char **value, size_t *value_length)
{
    const char *text = line.text; size_t length = line.length;
    trim(&text, &length);
    if (length && text[0] == '[') {
        const char *close = memchr(text, ']', length);
        const char *name = text + 1; size_t name_length = close ? (size_t)(close - name) : length - 1;
        trim(&name, &name_length);
        *inside = same(name, name_length, section);
        return 1;
    }
    const char *equals = memchr(text, '=', length);
    if (!*inside || !equals) return 0;
    const char *name = text; size_t name_length = equals - text;
    trim(&name, &name_length);
    if (!same(name, name_length, key)) return 0;
    *value = equals + 1; *value_length = length - (equals + 1 - text);
    trim(value, value_length);
    return 2;
}

uint32_t GetPrivateProfileStringW(const WCHAR *section16, const WCHAR *key16, const WCHAR *fallback16,
    WCHAR *out, uint32_t size, const WCHAR *path16)
{
    char *section = to_utf8(section16), *key = to_utf8(key16), *fallback = to_utf8(fallback16), *path = to_utf8(path16);
    size_t length; char *data = read_all(path, &length);
    const char *value = fallback ? fallback : ""; size_t value_length = strlen(value);
    Line *lines; size_t count = split_lines(data ? data : "", length, &lines);
    int inside = 0;
    for (size_t i = 0; i < count; i++) {
        const char *found; size_t found_length;
        if (classify(lines[i], section, key, &inside, &found, &found_length) == 2) { value = found; value_length = found_length; break; }
    }
    uint32_t written = to_utf16(value, value_length, out, size);
    free(lines); free(data); free(section); free(key); free(fallback); free(path);
    return written;
}

BOOL WritePrivateProfileStringW(const WCHAR *section16, const WCHAR *key16, const WCHAR *value16, const WCHAR *path16)
{
    char *section = to_utf8(section16), *key = to_utf8(key16), *value = to_utf8(value16), *path = to_utf8(path16);
    size_t length; char *data = read_all(path, &length);
    Line *lines; size_t count = split_lines(data ? data : "", length, &lines);
    const char *eol = data && memmem(data, length, "\r\n", 2) ? "\r\n" : data && memchr(data, '\n', length) ? "\n" : "\r\n";
    /* The section's header, its key line, and its last non-blank line, where a new key goes. */
    long header = -1, found = -1, last = -1;
    int inside = 0;
    for (size_t i = 0; i < count; i++) {
        const char *ignored; size_t ignored_length;
        int kind = classify(lines[i], section, key, &inside, &ignored, &ignored_length);
        if (kind == 1 && inside && header < 0) header = last = i;
        else if (kind == 1) inside = inside && header < 0;
        else if (inside && header >= 0) {
            if (kind == 2 && found < 0) found = i;
            const char *text = lines[i].text; size_t text_length = lines[i].length;
            trim(&text, &text_length);
            if (text_length) last = i;
        }
    }
    char *temporary = malloc(strlen(path) + 16);
    sprintf(temporary, "%s.ini-%d", path, (int)getpid());
    FILE *file = fopen(temporary, "wb");
    BOOL ok = file != NULL;
    if (file) {
        for (size_t i = 0; i < count; i++) {
            if ((long)i == found) fprintf(file, "%s=%s%s", key, value, lines[i].full > lines[i].length ? eol : "");
            else fwrite(lines[i].text, 1, lines[i].full, file);
            if ((long)i == last && found < 0) {
                if (lines[i].full == lines[i].length) fputs(eol, file);
                fprintf(file, "%s=%s%s", key, value, eol);
            }
        }
        if (header < 0) {
            if (length && data[length - 1] != '\n') fputs(eol, file);
            fprintf(file, "[%s]%s%s=%s%s", section, eol, key, value, eol);
        }
        ok = fclose(file) == 0 && rename(temporary, path) == 0;
        if (!ok) unlink(temporary);
    }
    free(temporary); free(lines); free(data); free(section); free(key); free(value); free(path);
    return ok;
}

/* A process handle holds the pid it was opened for; the tag tells it from any other pointer. */
typedef struct { uint32_t tag; int pid; } Process;
#define PROCESS_TAG 0x50524F43u

void *OpenProcess(uint32_t access, BOOL inherit, uint32_t pid)
{
    (void)access; (void)inherit;
    if (pid == 0 || (kill((pid_t)pid, 0) != 0 && errno != EPERM)) { errno = 87; return NULL; }
    Process *process = malloc(sizeof(Process));
    process->tag = PROCESS_TAG; process->pid = (int)pid;
    return process;
}

BOOL QueryFullProcessImageNameW(void *handle, uint32_t flags, WCHAR *out, uint32_t *size)
{
    (void)flags;
    Process *process = handle;
    if (!process || process->tag != PROCESS_TAG) { errno = 6; return 0; }
    char link[64], target[PATH_MAX];
    snprintf(link, sizeof link, "/proc/%d/exe", process->pid);
    ssize_t length = readlink(link, target, sizeof target);
    if (length < 0) { errno = 5; return 0; }
    /* The buffer must hold the whole path and its terminator, as on Windows. */
    if ((size_t)length >= *size) { errno = 122; return 0; }
    *size = to_utf16(target, length, out, *size);
    return 1;
}

BOOL CloseHandle(void *handle)
{
    Process *process = handle;
    if (!process || process->tag != PROCESS_TAG) { errno = 6; return 0; }
    process->tag = 0;
    free(process);
    return 1;
}

static Display *display(void)
{
    static Display *shared;
    if (!shared) shared = XOpenDisplay(NULL);
    return shared;
}

/* Mono's WinForms names a form by its client window, the first child of the top-level X window that
   takes the focus. With PointerRoot focus, the top-level window under the pointer holds it. */
void *GetForegroundWindow(void)
{
    Display *x = display();
    if (!x) return NULL;
    Window focus, root, parent, *children = NULL, client = None;
    int state, x1, y1, x2, y2; unsigned int count, mask;
    XGetInputFocus(x, &focus, &state);
    if (focus == PointerRoot && !XQueryPointer(x, DefaultRootWindow(x), &root, &focus, &x1, &y1, &x2, &y2, &mask))
        focus = None;
    if (focus != None && focus != PointerRoot && XQueryTree(x, focus, &root, &parent, &children, &count) && count)
        client = children[0];
    if (children) XFree(children);
    return (void *)(uintptr_t)client;
}

/* The fields of DEVMODEW that a display mode fills, at their Windows offsets. */
typedef struct {
    WCHAR dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t rest[8];
} DEVMODEW;

BOOL EnumDisplaySettingsW(const WCHAR *device, uint32_t mode, DEVMODEW *out)
{
    (void)device;
    static const int common[][2] = { { 800, 600 }, { 1024, 768 }, { 1280, 720 }, { 1280, 800 }, { 1280, 1024 },
        { 1366, 768 }, { 1440, 900 }, { 1600, 900 }, { 1680, 1050 }, { 1920, 1080 }, { 1920, 1200 },
        { 2560, 1440 }, { 3840, 2160 } };
    Display *x = display();
    if (!x) return 0;
    int width = DisplayWidth(x, DefaultScreen(x)), height = DisplayHeight(x, DefaultScreen(x));
    /* The common sizes that fit the screen, then the screen's own size unless it is one of them. */
    int modes[16][2], count = 0, listed = 0;
    for (size_t i = 0; i < sizeof common / sizeof common[0]; i++)
        if (common[i][0] <= width && common[i][1] <= height) {
            modes[count][0] = common[i][0]; modes[count][1] = common[i][1];
            listed |= common[i][0] == width && common[i][1] == height;
            count++;
        }
    if (!listed) { modes[count][0] = width; modes[count][1] = height; count++; }
    if (mode >= (uint32_t)count) return 0;
    out->dmBitsPerPel = 32;
    out->dmPelsWidth = modes[mode][0];
    out->dmPelsHeight = modes[mode][1];
    out->dmDisplayFrequency = 60;
    out->dmFields = 0x40000 | 0x80000 | 0x100000 | 0x400000;
    return 1;
}
