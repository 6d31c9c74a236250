/* Stand-in for the Windows API calls that the VM (VM/src/Form1.cs) makes through DllImport:
 * timeGetTime (winmm.dll); GetWindowLong, AdjustWindowRect, GetCursorPos, SetCursorPos and
 * GetForegroundWindow (user32.dll); GetPrivateProfileString (kernel32). None exists on Linux; the
 * <dllmap> entries in VM.exe.config send the three DLL names to this library, built with gcc as
 * libwinapi.so beside VM.exe. It does the work on X11 and on the file system. */
#include <X11/Xlib.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define GWL_STYLE (-16)
#define WS_CAPTION 0x00C00000
#define WS_THICKFRAME 0x00040000

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

static Display *display(void)
{
    static Display *d;
    if (!d) d = XOpenDisplay(NULL);
    return d;
}

/* Milliseconds since the first call, on the monotonic clock. */
int32_t timeGetTime(void)
{
    static struct timespec start;
    static int started;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    if (!started) { start = now; started = 1; }
    return (int32_t)((now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000);
}

int32_t GetCursorPos(POINT *pt)
{
    Window root, child;
    int wx, wy;
    unsigned int mask;
    if (!display()) return 0;
    return XQueryPointer(display(), DefaultRootWindow(display()), &root, &child, &pt->x, &pt->y, &wx, &wy, &mask) ? 1 : 0;
}

int32_t SetCursorPos(int32_t x, int32_t y)
{
    if (!display()) return 0;
    XWarpPointer(display(), None, DefaultRootWindow(display()), 0, 0, 0, 0, x, y);
    XFlush(display());
    return 1;
}

/* Under Mono a form is two X windows: an outer one that carries the title, which a window manager
 * focuses, and inside it the form's own window (its Handle). GetWindowLong keeps the pair of the
 * last window it measured. */
static Window form, outer;

/* The window that holds the X input focus; while that is the form's outer window, the form's own
 * window, as Windows answers with the form's top-level window. */
void *GetForegroundWindow(void)
{
    Window w;
    int revert;
    if (!display()) return NULL;
    XGetInputFocus(display(), &w, &revert);
    return (void *)(outer && w == outer ? form : w);
}

/* Mono counts a frame of its own in a form's size: the form's client X window gets the form's
 * whole size, and the parent window that shows it has the size of the client area, the frame being
 * left to a window manager. GetWindowLong measures the frame from the two sizes (the caption on
 * top, the rest shared by the four sides), and AdjustWindowRect grows a rectangle by the frame of
 * the last window measured. */
static RECT frame;

int32_t GetWindowLong(void *hwnd, int32_t index)
{
    Window client = (Window)hwnd, root, parent, *children;
    unsigned int n, cw, ch, pw, ph, border, depth;
    int cx, cy, px, py, dx, dy;
    if (index != GWL_STYLE || !display()) return 0;
    if (!XQueryTree(display(), client, &root, &parent, &children, &n)) return 0;
    if (children) XFree(children);
    memset(&frame, 0, sizeof frame);
    if (parent == root) return 0;
    form = client;
    outer = parent;
    XGetGeometry(display(), client, &root, &cx, &cy, &cw, &ch, &border, &depth);
    XGetGeometry(display(), parent, &root, &px, &py, &pw, &ph, &border, &depth);
    dx = (int)cw - (int)pw;
    dy = (int)ch - (int)ph;
    if (dx <= 0 && dy <= 0) return 0;
    frame.left = dx / 2;
    frame.right = dx - dx / 2;
    frame.bottom = dx / 2;
    frame.top = dy - frame.bottom;
    return WS_CAPTION | WS_THICKFRAME;
}

int32_t AdjustWindowRect(RECT *rc, int32_t style, int32_t menu)
{
    if (style & (WS_CAPTION | WS_THICKFRAME)) {
        rc->left -= frame.left;
        rc->top -= frame.top;
        rc->right += frame.right;
        rc->bottom += frame.bottom;
    }
    return 1;
}

/* UTF-16 (the marshalled strings) to UTF-8 (the file system and the file), and back. */
static void to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* Copies at most size - 1 UTF-16 units of s into out, terminated; returns how many. */
static int32_t to_utf16(const char *s, uint16_t *out, int32_t size)
{
    const unsigned char *p = (const unsigned char *)s;
    int32_t n = 0;
    while (*p && n < size - 1) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (n + 2 > size - 1) break;
            out[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            out[n++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else out[n++] = (uint16_t)c;
    }
    if (size > 0) out[n] = 0;
    return n;
}

static char *trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t') s++;
    e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n')) *--e = 0;
    return s;
}

/* Reads key in [section] of an INI file (names compared without case); copies its value, or the
 * default where the file, the section or the key is missing, into buf, cut to size - 1. */
int32_t GetPrivateProfileString(const uint16_t *section, const uint16_t *key, const uint16_t *def, uint16_t *buf, int32_t size, const uint16_t *fileName)
{
    char path[4096], want_section[256], want_key[256], line[1024], value[1024], *p;
    char *eq;
    int in_section = 0, found = 0;
    FILE *f;
    to_utf8(fileName, path, sizeof path);
    for (p = path; *p; p++) if (*p == '\\') *p = '/';
    to_utf8(section, want_section, sizeof want_section);
    to_utf8(key, want_key, sizeof want_key);
    to_utf8(def, value, sizeof value);
    f = fopen(path, "r");
    while (f && !found && fgets(line, sizeof line, f)) {
        p = trim(line);
        if (*p == '[') {
            char *close = strchr(p, ']');
            if (close) *close = 0;
            in_section = strcasecmp(trim(p + 1), want_section) == 0;
        } else if (in_section && (eq = strchr(p, '=')) != NULL) {
            *eq = 0;
            if (strcasecmp(trim(p), want_key) == 0) {
                snprintf(value, sizeof value, "%s", trim(eq + 1));
                found = 1;
            }
        }
    }
    if (f) fclose(f);
    return to_utf16(value, buf, size);
}
