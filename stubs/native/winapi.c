/*
 * Stand-in for the parts of gdi32.dll, user32.dll and rstrtmgr.dll that Gdi.cs and
 * FileLocks.cs call, which Linux lacks. Text is drawn and measured through libgdiplus,
 * the GDI+ that Mono's System.Drawing runs on; the Restart Manager's list of processes
 * holding a file comes from /proc. build.sh compiles it and writes the Mono config that
 * maps the three DLL names to it.
 */
#include <dirent.h>
#include <limits.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { float X, Y, Width, Height; } RectF;
typedef struct { int32_t left, top, right, bottom; } RECT;

int GdipCreateFontFamilyFromName(const WCHAR *name, void *collection, void **family);
int GdipGetGenericFontFamilySansSerif(void **family);
int GdipDeleteFontFamily(void *family);
int GdipCreateFont(void *family, float size, int style, int unit, void **font);
int GdipNewPrivateFontCollection(void **collection);
int GdipPrivateAddMemoryFont(void *collection, const void *memory, int length);
int GdipGetDC(void *graphics, void **hdc);
int GdipReleaseDC(void *graphics, void *hdc);
int GdipStringFormatGetGenericTypographic(void **format);
int GdipCloneStringFormat(void *format, void **copy);
int GdipSetStringFormatFlags(void *format, int flags);
int GdipSetStringFormatAlign(void *format, int align);
int GdipSetStringFormatLineAlign(void *format, int align);
int GdipSetStringFormatTrimming(void *format, int trimming);
int GdipSetStringFormatHotkeyPrefix(void *format, int prefix);
int GdipDeleteStringFormat(void *format);
int GdipMeasureString(void *graphics, const WCHAR *text, int length, void *font, const RectF *layout,
                      void *format, RectF *box, int *fitted, int *lines);
int GdipDrawString(void *graphics, const WCHAR *text, int length, void *font, const RectF *layout,
                   void *format, void *brush);
int GdipCreateSolidFill(uint32_t argb, void **brush);
int GdipDeleteBrush(void *brush);

/* ---- gdi32: fonts and the state a device context keeps ---- */

static void *fonts_loaded;       /* the private collection AddFontMemResourceEx fills */
static void *selected_font;
static uint32_t text_color;      /* COLORREF: 0x00BBGGRR */
static int bk_mode = 2;          /* OPAQUE until set */

void *AddFontMemResourceEx(void *data, uint32_t length, void *reserved, uint32_t *count)
{
    if (!fonts_loaded && GdipNewPrivateFontCollection(&fonts_loaded) != 0) return NULL;
    if (GdipPrivateAddMemoryFont(fonts_loaded, data, (int)length) != 0) return NULL;
    *count = 1;
    return data;
}

/* The face from the loaded fonts, else the installed ones, else the sans-serif; the
   height in pixels, a negative one being the glyph height as GDI has it. */
void *CreateFont(int height, int width, int escapement, int orientation, int weight,
                 uint32_t italic, uint32_t underline, uint32_t strike, uint32_t charset,
                 uint32_t out_precision, uint32_t clip_precision, uint32_t quality,
                 uint32_t pitch, const WCHAR *face)
{
    void *family = NULL, *font = NULL;
    if (!fonts_loaded || GdipCreateFontFamilyFromName(face, fonts_loaded, &family) != 0)
        if (GdipCreateFontFamilyFromName(face, NULL, &family) != 0)
            GdipGetGenericFontFamilySansSerif(&family);
    int style = (weight >= 600 ? 1 : 0) | (italic ? 2 : 0);
    GdipCreateFont(family, (float)abs(height ? height : 16), style, 2 /* UnitPixel */, &font);
    GdipDeleteFontFamily(family);
    return font;
}

void *SelectObject(void *hdc, void *object)
{
    void *previous = selected_font;
    selected_font = object;
    return previous;
}

int SetTextColor(void *hdc, int color)
{
    int previous = (int)text_color;
    text_color = (uint32_t)color;
    return previous;
}

int SetBkMode(void *hdc, int mode)
{
    int previous = bk_mode;
    bk_mode = mode;
    return previous;
}

/* ---- user32: DrawTextW ---- */

#define DT_CENTER 0x1
#define DT_RIGHT 0x2
#define DT_VCENTER 0x4
#define DT_BOTTOM 0x8
#define DT_WORDBREAK 0x10
#define DT_SINGLELINE 0x20
#define DT_CALCRECT 0x400
#define DT_END_ELLIPSIS 0x8000

/* Mono's Graphics.GetHdc hands out the GpGraphics itself and marks it busy: it is freed
   for GDI+ while the text is drawn or measured, and taken again before returning. */
int DrawTextW(void *hdc, const WCHAR *text, int length, RECT *rect, uint32_t format)
{
    void *graphics = hdc, *string_format = NULL, *typographic = NULL, *again = NULL;
    if (!selected_font || length == 0) return 0;
    if (length < 0) for (length = 0; text[length]; length++) ;
    GdipReleaseDC(graphics, hdc);

    GdipStringFormatGetGenericTypographic(&typographic);
    GdipCloneStringFormat(typographic, &string_format);
    int flags = 0x800;                                   /* measure trailing spaces */
    if (!(format & DT_WORDBREAK)) flags |= 0x1000;       /* no wrap */
    GdipSetStringFormatFlags(string_format, flags);
    GdipSetStringFormatHotkeyPrefix(string_format, 0);
    GdipSetStringFormatAlign(string_format, format & DT_CENTER ? 1 : format & DT_RIGHT ? 2 : 0);
    /* like GDI, vertical placement only applies to a single line */
    if (format & DT_SINGLELINE)
        GdipSetStringFormatLineAlign(string_format, format & DT_VCENTER ? 1 : format & DT_BOTTOM ? 2 : 0);
    GdipSetStringFormatTrimming(string_format, format & DT_END_ELLIPSIS ? 3 : 0);

    int result;
    if (format & DT_CALCRECT)
    {
        RectF layout = { 0, 0, format & DT_WORDBREAK ? (float)(rect->right - rect->left) : 0, 0 }, box;
        int fitted, lines;
        GdipMeasureString(graphics, text, length, selected_font, &layout, string_format, &box, &fitted, &lines);
        rect->right = rect->left + (int)ceilf(box.Width);
        rect->bottom = rect->top + (int)ceilf(box.Height);
        result = rect->bottom - rect->top;
    }
    else
    {
        RectF layout = { (float)rect->left, (float)rect->top, (float)(rect->right - rect->left), (float)(rect->bottom - rect->top) };
        void *brush = NULL;
        uint32_t argb = 0xFF000000u | (text_color & 0xFF) << 16 | (text_color & 0xFF00) | (text_color >> 16 & 0xFF);
        GdipCreateSolidFill(argb, &brush);
        GdipDrawString(graphics, text, length, selected_font, &layout, string_format, brush);
        GdipDeleteBrush(brush);
        result = rect->bottom - rect->top;
    }
    GdipDeleteStringFormat(string_format);
    GdipDeleteStringFormat(typographic);
    GdipGetDC(graphics, &again);
    return result;
}

/* ---- rstrtmgr: which processes hold a file open ---- */

#define MAX_SESSIONS 16
#define ERROR_MORE_DATA 234

typedef struct
{
    uint32_t pid;
    uint32_t start_low, start_high;   /* FILETIME */
    WCHAR app_name[256];
    WCHAR service_name[64];
    int32_t application_type;
    uint32_t app_status;
    uint32_t ts_session_id;
    int32_t restartable;
} RM_PROCESS_INFO;

static struct { int used; int count; char **files; } sessions[MAX_SESSIONS];

static char *to_utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

int RmStartSession(uint32_t *handle, int flags, const WCHAR *key)
{
    for (uint32_t i = 0; i < MAX_SESSIONS; i++)
        if (!sessions[i].used)
        {
            sessions[i].used = 1;
            *handle = i;
            return 0;
        }
    return 353; /* ERROR_MAX_SESSIONS_REACHED */
}

int RmRegisterResources(uint32_t handle, uint32_t file_count, const WCHAR **files,
                        uint32_t app_count, void *apps, uint32_t service_count, const WCHAR **services)
{
    if (handle >= MAX_SESSIONS || !sessions[handle].used) return 87; /* ERROR_INVALID_PARAMETER */
    sessions[handle].files = realloc(sessions[handle].files, (sessions[handle].count + file_count) * sizeof(char *));
    for (uint32_t i = 0; i < file_count; i++)
    {
        char *path = to_utf8(files[i]), resolved[PATH_MAX];
        if (realpath(path, resolved)) { free(path); path = strdup(resolved); }
        sessions[handle].files[sessions[handle].count++] = path;
    }
    return 0;
}

static int holds(const char *pid, int session)
{
    char dir[300], link[PATH_MAX + 300], target[PATH_MAX];
    snprintf(dir, sizeof dir, "/proc/%s/fd", pid);
    DIR *fds = opendir(dir);
    if (!fds) return 0;
    struct dirent *fd;
    int found = 0;
    while (!found && (fd = readdir(fds)))
    {
        snprintf(link, sizeof link, "%s/%s", dir, fd->d_name);
        ssize_t n = readlink(link, target, sizeof target - 1);
        if (n <= 0) continue;
        target[n] = 0;
        for (int i = 0; i < sessions[session].count; i++)
            if (strcmp(target, sessions[session].files[i]) == 0) found = 1;
    }
    closedir(fds);
    return found;
}

int RmGetList(uint32_t handle, uint32_t *needed, uint32_t *count, RM_PROCESS_INFO *apps, uint32_t *reasons)
{
    if (handle >= MAX_SESSIONS || !sessions[handle].used) return 87;
    uint32_t pids[1024], n = 0;
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    while (proc && n < 1024 && (entry = readdir(proc)))
        if (entry->d_name[0] >= '0' && entry->d_name[0] <= '9' && holds(entry->d_name, (int)handle))
            pids[n++] = (uint32_t)atoi(entry->d_name);
    if (proc) closedir(proc);
    *needed = n;
    *reasons = 0;
    if (n > 0 && (!apps || *count < n)) { *count = 0; return ERROR_MORE_DATA; }
    for (uint32_t i = 0; i < n; i++)
    {
        char path[64], name[256] = "";
        memset(&apps[i], 0, sizeof apps[i]);
        apps[i].pid = pids[i];
        snprintf(path, sizeof path, "/proc/%u/comm", pids[i]);
        FILE *comm = fopen(path, "r");
        if (comm) { if (!fgets(name, sizeof name, comm)) name[0] = 0; fclose(comm); }
        for (int c = 0; name[c] && name[c] != '\n' && c < 255; c++) apps[i].app_name[c] = (unsigned char)name[c];
        apps[i].app_status = 1; /* running */
    }
    *count = n;
    return 0;
}

int RmEndSession(uint32_t handle)
{
    if (handle >= MAX_SESSIONS || !sessions[handle].used) return 87;
    for (int i = 0; i < sessions[handle].count; i++) free(sessions[handle].files[i]);
    free(sessions[handle].files);
    sessions[handle].files = NULL;
    sessions[handle].count = 0;
    sessions[handle].used = 0;
    return 0;
}
