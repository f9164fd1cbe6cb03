/*
 * A plain stand-in for the user32.dll and gdi32.dll functions the program calls, used when it
 * runs under Mono off Windows, where there is no Windows window manager. It holds exactly the
 * imported functions, with matching argument lists. Calls succeed; no window is ever found or
 * changed. Window messages are registered by a hash of the name, so every process gets the same
 * number; window longs are remembered per window and index; a DIB section is a zeroed buffer.
 * The build compiles it with gcc into libuser32.so beside the program.
 */
#include <stdint.h>
#include <stdlib.h>

typedef intptr_t HANDLE;
typedef uint16_t WCHAR;

typedef struct { uint32_t size; int32_t width, height; uint16_t planes, bits; } BITMAPHEADER;
typedef struct { HANDLE window; int index; int value; } LONGENTRY;
typedef struct { void *bits; } DIB;
typedef struct { HANDLE selected; } DC;

static LONGENTRY longs[256];
static int longCount;

int RegisterWindowMessage(const WCHAR *name)
{
    uint32_t hash = 2166136261u;
    for (; name && *name; name++) hash = (hash ^ *name) * 16777619u;
    return 0xC000 + (int)(hash % 0x3FFF);
}

HANDLE FindWindow(const WCHAR *cls, const WCHAR *title) { return 0; }

int GetWindowLong(HANDLE window, int index)
{
    for (int i = 0; i < longCount; i++)
        if (longs[i].window == window && longs[i].index == index) return longs[i].value;
    return 0;
}

int SetWindowLong(HANDLE window, int index, int value)
{
    int i = 0;
    while (i < longCount && !(longs[i].window == window && longs[i].index == index)) i++;
    if (i == longCount) {
        if (longCount == 256) return 0;
        longs[longCount++] = (LONGENTRY){ window, index, 0 };
    }
    int previous = longs[i].value;
    longs[i].value = value;
    return previous;
}

int SetLayeredWindowAttributes(HANDLE window, uint32_t color, uint8_t alpha, uint32_t flags) { return 1; }
int SetWindowPos(HANDLE window, HANDLE after, int x, int y, int w, int h, uint32_t flags) { return 1; }
int RegisterHotKey(HANDLE window, int id, uint32_t modifiers, int key) { return 1; }
int UnregisterHotKey(HANDLE window, int id) { return 1; }
int PostMessage(HANDLE window, int msg, HANDLE w, HANDLE l) { return 1; }
HANDLE SendMessage(HANDLE window, int msg, HANDLE w, HANDLE l) { return 0; }
int ReleaseCapture(void) { return 1; }
HANDLE GetForegroundWindow(void) { return 0; }
HANDLE GetWindow(HANDLE window, uint32_t command) { return 0; }
int GetWindowRect(HANDLE window, int *rect) { return 0; }
int SetWindowDisplayAffinity(HANDLE window, uint32_t flags) { return 1; }
int UpdateLayeredWindow(HANDLE window, HANDLE screen, void *location, void *size, HANDLE memory,
                        void *source, uint32_t key, void *blend, uint32_t flags) { return 1; }

/* The screen's DC is a fixed non-zero handle; a memory DC remembers its selected object. */
HANDLE GetDC(HANDLE window) { return 1; }
int ReleaseDC(HANDLE window, HANDLE dc) { return 1; }
HANDLE CreateCompatibleDC(HANDLE dc) { return (HANDLE)calloc(1, sizeof(DC)); }
int DeleteDC(HANDLE dc) { free((DC *)dc); return 1; }

HANDLE SelectObject(HANDLE dc, HANDLE object)
{
    DC *context = (DC *)dc;
    HANDLE previous = context->selected;
    context->selected = object;
    return previous;
}

HANDLE CreateDIBSection(HANDLE dc, const BITMAPHEADER *info, uint32_t usage, void **bits, HANDLE section, uint32_t offset)
{
    int64_t height = info->height < 0 ? -(int64_t)info->height : info->height;
    DIB *dib = calloc(1, sizeof(DIB));
    if (dib) dib->bits = calloc((size_t)info->width * (size_t)height, 4);
    if (!dib || !dib->bits) { free(dib); *bits = 0; return 0; }
    *bits = dib->bits;
    return (HANDLE)dib;
}

int DeleteObject(HANDLE object)
{
    DIB *dib = (DIB *)object;
    free(dib->bits);
    free(dib);
    return 1;
}
