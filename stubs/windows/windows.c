/*
 * Stand-in for the Windows API DLLs under Mono on Linux (not Windows code): the desktop host's
 * DllImports of user32, kernel32, gdi32, shell32, dwmapi, oleacc, iphlpapi, wlanapi and advapi32
 * land here through the dllmap config beside the exe, and mscorlib's COM activation reaches
 * CoCreateInstance through a copy named libole32.so. This machine has no shell, no other
 * programs' windows and no radios, so the answers are neutral: nothing to enumerate or find,
 * registrations succeed with a handle, DPI 96, HRESULT calls fail with E_NOTIMPL, WLAN reports its
 * service not running. Window requests are accepted and change nothing. Real answers only where
 * the host needs them: GetWindowRect reads the X11 window of a Mono control, window longs read
 * back what was set, the app-bar state is kept, and CoCreateInstance hands back an object that
 * answers only IUnknown (Mono aborts when activation fails), so casts to shell interfaces fail.
 * Failures set errno, which Mono reports as the last Win32 error (SetLastError = true).
 */
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INVALID_MENU_HANDLE 1401
#define ERROR_INVALID_CURSOR_HANDLE 1402

static intptr_t fail(int code) { errno = code; return 0; }

/* Handles made up here start at 0x20000000: X11 resource ids keep their top three bits clear,
   so a made-up handle is never taken for a Mono window. */
static intptr_t next_handle = 0x20000000;
static void *fake_handle(void) { return (void *)__atomic_add_fetch(&next_handle, 16, __ATOMIC_RELAXED); }

/* A stable value per name (ASCII case folded, as Windows compares them) in 0xC000..0xFFFF. */
static uint32_t name_value(const WCHAR *name) {
    uint32_t hash = 2166136261u;
    for (; *name; name++) hash = (hash ^ (*name < 128 && *name >= 'A' && *name <= 'Z' ? *name + 32 : *name)) * 16777619u;
    return 0xC000 + hash % 0x4000;
}

/* ---- window longs: what SetWindowLong(Ptr) stored per (window, index) reads back; 0 frees. ---- */
static struct { void *hwnd; int index; intptr_t value; } longs[256];
static pthread_mutex_t longs_lock = PTHREAD_MUTEX_INITIALIZER;
static intptr_t window_long(void *hwnd, int index, int set, intptr_t value) {
    intptr_t old = 0; int slot = -1, free_slot = -1;
    if (!hwnd) return fail(ERROR_INVALID_WINDOW_HANDLE);
    pthread_mutex_lock(&longs_lock);
    for (int i = 0; i < 256; i++) {
        if (longs[i].hwnd == hwnd && longs[i].index == index) slot = i;
        else if (!longs[i].hwnd && free_slot < 0) free_slot = i;
    }
    if (slot >= 0) old = longs[slot].value;
    if (set && slot < 0 && value) slot = free_slot;
    if (set && slot >= 0) { longs[slot].hwnd = value ? hwnd : NULL; longs[slot].index = index; longs[slot].value = value; }
    pthread_mutex_unlock(&longs_lock);
    errno = set && value && slot < 0 ? 8 /* ERROR_NOT_ENOUGH_MEMORY */ : 0;
    return old;
}

/* ---- X11 (loaded at run time, no headers): the screen rectangle of a Mono window. ---- */
typedef struct _XDisplay Display;
typedef unsigned long XID;
typedef int (*XErrorHandler)(Display *, void *);
static struct {
    Display *(*OpenDisplay)(const char *);
    int (*GetGeometry)(Display *, XID, XID *, int *, int *, unsigned *, unsigned *, unsigned *, unsigned *);
    int (*TranslateCoordinates)(Display *, XID, XID, int, int, int *, int *, XID *);
    int (*QueryTree)(Display *, XID, XID *, XID *, XID **, unsigned *);
    int (*Free)(void *);
    XErrorHandler (*SetErrorHandler)(XErrorHandler);
    int (*Sync)(Display *, int);
} x;
static Display *display;
static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static int ignore_error(Display *d, void *event) { (void)d; (void)event; return 0; }
static Display *x_display(void) {
    static int tried;
    if (tried++) return display;
    void *lib = dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL);
    if (!lib) return NULL;
    x.OpenDisplay = dlsym(lib, "XOpenDisplay"); x.GetGeometry = dlsym(lib, "XGetGeometry");
    x.TranslateCoordinates = dlsym(lib, "XTranslateCoordinates"); x.QueryTree = dlsym(lib, "XQueryTree");
    x.Free = dlsym(lib, "XFree"); x.SetErrorHandler = dlsym(lib, "XSetErrorHandler"); x.Sync = dlsym(lib, "XSync");
    if (x.OpenDisplay && x.GetGeometry && x.TranslateCoordinates && x.QueryTree && x.Free && x.SetErrorHandler && x.Sync)
        display = x.OpenDisplay(NULL);
    return display;
}
/* Mono's Control.Handle is the control's client X window; the window rectangle is that of its
   parent, the whole window (frame and menu included), unless the parent is the root. */
static BOOL x_window_rect(XID window, RECT *rect) {
    XID root, parent, *children = NULL, child; int x0, y0, sx, sy; unsigned w, h, border, depth, count; BOOL ok = 0;
    pthread_mutex_lock(&x_lock);
    Display *d = x_display();
    if (d) {
        XErrorHandler previous = x.SetErrorHandler(ignore_error);
        if (x.QueryTree(d, window, &root, &parent, &children, &count)) {
            if (children) x.Free(children);
            if (parent && parent != root) window = parent;
            ok = x.GetGeometry(d, window, &root, &x0, &y0, &w, &h, &border, &depth)
                && x.TranslateCoordinates(d, window, root, 0, 0, &sx, &sy, &child);
        }
        x.Sync(d, 0);
        x.SetErrorHandler(previous);
    }
    pthread_mutex_unlock(&x_lock);
    if (ok) { rect->left = sx; rect->top = sy; rect->right = sx + (int)w; rect->bottom = sy + (int)h; }
    return ok;
}

/* ---- user32: no other windows to find; own requests are accepted and change nothing. ---- */
BOOL EnumWindows(void *callback, intptr_t data) { (void)callback; (void)data; return 1; }
void *FindWindowW(const WCHAR *kind, const WCHAR *title) { (void)kind; (void)title; return NULL; }
void *FindWindowExW(void *parent, void *after, const WCHAR *kind, const WCHAR *title) { (void)parent; (void)after; (void)kind; (void)title; return NULL; }
void *GetShellWindow(void) { return NULL; }
void *GetForegroundWindow(void) { return NULL; }
void *WindowFromPoint(POINT point) { (void)point; return NULL; }
void *GetAncestor(void *hwnd, uint32_t flags) { (void)hwnd; (void)flags; return NULL; }
void *GetWindow(void *hwnd, uint32_t command) { (void)hwnd; (void)command; return NULL; }
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *process) { (void)hwnd; if (process) *process = 0; return 0; }
int GetClassNameW(void *hwnd, WCHAR *text, int length) { (void)hwnd; if (text && length > 0) text[0] = 0; return 0; }
int GetWindowTextLengthW(void *hwnd) { (void)hwnd; return 0; }
BOOL IsWindowVisible(void *hwnd) { (void)hwnd; return 0; }
BOOL IsIconic(void *hwnd) { (void)hwnd; return 0; }
BOOL ShowWindow(void *hwnd, int command) { (void)hwnd; (void)command; return 0; /* was hidden */ }
BOOL SetForegroundWindow(void *hwnd) { (void)hwnd; return 1; }
BOOL AllowSetForegroundWindow(uint32_t process) { (void)process; return 1; }
BOOL ReleaseCapture(void) { return 1; }
BOOL SetWindowPos(void *hwnd, void *after, int x0, int y0, int w, int h, uint32_t flags) { (void)hwnd; (void)after; (void)x0; (void)y0; (void)w; (void)h; (void)flags; return 1; }
BOOL GetWindowRect(void *hwnd, RECT *rect) {
    memset(rect, 0, sizeof *rect);
    if (!hwnd || (uintptr_t)hwnd >= 0x20000000 || !x_window_rect((XID)(uintptr_t)hwnd, rect)) return (BOOL)fail(ERROR_INVALID_WINDOW_HANDLE);
    return 1;
}
BOOL GetClientRect(void *hwnd, RECT *rect) { (void)hwnd; memset(rect, 0, sizeof *rect); return (BOOL)fail(ERROR_INVALID_WINDOW_HANDLE); }
BOOL ClientToScreen(void *hwnd, POINT *point) { (void)hwnd; (void)point; return (BOOL)fail(ERROR_INVALID_WINDOW_HANDLE); }
uint32_t GetDpiForWindow(void *hwnd) { (void)hwnd; return 96; }
int GetWindowLongW(void *hwnd, int index) { return (int)window_long(hwnd, index, 0, 0); }
int SetWindowLongW(void *hwnd, int index, int value) { return (int)window_long(hwnd, index, 1, value); }
intptr_t GetWindowLongPtrW(void *hwnd, int index) { return window_long(hwnd, index, 0, 0); }
intptr_t SetWindowLongPtrW(void *hwnd, int index, intptr_t value) { return window_long(hwnd, index, 1, value); }
/* Only SPI_GETWHEELSCROLLCHARS (108) is known: 3 characters, the Windows default. */
BOOL SystemParametersInfoA(uint32_t action, uint32_t parameter, void *value, uint32_t flags) {
    (void)parameter; (void)flags;
    if (action == 108 && value) { *(uint32_t *)value = 3; return 1; }
    return (BOOL)fail(ERROR_CALL_NOT_IMPLEMENTED);
}
BOOL SystemParametersInfoForDpi(uint32_t action, uint32_t parameter, void *value, uint32_t flags, uint32_t dpi) { (void)dpi; return SystemParametersInfoA(action, parameter, value, flags); }
void *SetWinEventHook(uint32_t first, uint32_t last, void *module, void *callback, uint32_t process, uint32_t thread, uint32_t flags) { (void)first; (void)last; (void)module; (void)callback; (void)process; (void)thread; (void)flags; return fake_handle(); }
BOOL UnhookWinEvent(void *hook) { return hook != NULL; }
void *SetWindowsHookExA(int id, void *callback, void *module, uint32_t thread) { (void)id; (void)callback; (void)module; (void)thread; return fake_handle(); }
BOOL UnhookWindowsHookEx(void *hook) { return hook != NULL; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t w, intptr_t l) { (void)hook; (void)code; (void)w; (void)l; return 0; }
BOOL RegisterHotKey(void *hwnd, int id, uint32_t modifiers, uint32_t key) { (void)hwnd; (void)id; (void)modifiers; (void)key; return 1; }
BOOL UnregisterHotKey(void *hwnd, int id) { (void)hwnd; (void)id; return 1; }
uint32_t RegisterWindowMessageW(const WCHAR *name) { return name && *name ? name_value(name) : (uint32_t)fail(ERROR_INVALID_PARAMETER); }
/* WNDCLASSW, 64-bit layout: the class name pointer sits at offset 64. */
typedef struct { uint32_t style; void *procedure; int class_extra, window_extra; void *instance, *icon, *cursor, *background; const WCHAR *menu, *name; } WNDCLASSW;
uint16_t RegisterClassW(const WNDCLASSW *c) { return c && c->name && *c->name ? (uint16_t)name_value(c->name) : (uint16_t)fail(ERROR_INVALID_PARAMETER); }
BOOL UnregisterClassW(const WCHAR *name, void *instance) { (void)name; (void)instance; return 1; }
void *CreateWindowExW(uint32_t ex, const WCHAR *kind, const WCHAR *name, uint32_t style, int x0, int y0, int w, int h, void *parent, void *menu, void *instance, void *param) { (void)ex; (void)kind; (void)name; (void)style; (void)x0; (void)y0; (void)w; (void)h; (void)parent; (void)menu; (void)instance; (void)param; return fake_handle(); }
BOOL DestroyWindow(void *hwnd) { return hwnd ? 1 : (BOOL)fail(ERROR_INVALID_WINDOW_HANDLE); }
intptr_t DefWindowProcA(void *hwnd, uint32_t message, intptr_t w, intptr_t l) { (void)hwnd; (void)message; (void)w; (void)l; return 0; }
intptr_t SendMessageTimeoutA(void *hwnd, uint32_t message, intptr_t w, intptr_t l, uint32_t flags, uint32_t timeout, intptr_t *result) { (void)hwnd; (void)message; (void)w; (void)l; (void)flags; (void)timeout; if (result) *result = 0; return fail(ERROR_INVALID_WINDOW_HANDLE); }
BOOL PostMessageA(void *hwnd, uint32_t message, intptr_t w, intptr_t l) { (void)hwnd; (void)message; (void)w; (void)l; return 1; }
void *CopyIcon(void *icon) { (void)icon; return (void *)fail(ERROR_INVALID_CURSOR_HANDLE); }
BOOL DestroyIcon(void *icon) { (void)icon; return (BOOL)fail(ERROR_INVALID_CURSOR_HANDLE); }
/* With count 0 the text argument receives a pointer into the module; no module is ever loaded. */
int LoadStringW(void *module, uint32_t id, void *text, int count) { (void)module; (void)id; if (count == 0) *(void **)text = NULL; else if (count > 0) *(WCHAR *)text = 0; return (int)fail(ERROR_INVALID_HANDLE); }
void *CreatePopupMenu(void) { return fake_handle(); }
BOOL DestroyMenu(void *menu) { return menu ? 1 : (BOOL)fail(ERROR_INVALID_MENU_HANDLE); }
int GetMenuItemCount(void *menu) { (void)menu; errno = ERROR_INVALID_MENU_HANDLE; return -1; }
BOOL GetMenuItemInfoW(void *menu, uint32_t index, BOOL by_position, void *info) { (void)menu; (void)index; (void)by_position; (void)info; return (BOOL)fail(ERROR_INVALID_MENU_HANDLE); }

/* ---- kernel32: no Windows programs, modules or processes to reach. ---- */
uint32_t SearchPathW(const WCHAR *path, const WCHAR *file, const WCHAR *extension, uint32_t length, WCHAR *buffer, void *file_part) { (void)path; (void)file; (void)extension; (void)file_part; if (buffer && length) buffer[0] = 0; return (uint32_t)fail(ERROR_FILE_NOT_FOUND); }
void *GetModuleHandleW(const WCHAR *name) { return name ? (void *)fail(ERROR_MOD_NOT_FOUND) : dlopen(NULL, RTLD_LAZY); /* the program itself */ }
void *LoadLibraryExW(const WCHAR *path, void *file, uint32_t flags) { (void)path; (void)file; (void)flags; return (void *)fail(ERROR_MOD_NOT_FOUND); }
BOOL FreeLibrary(void *module) { (void)module; return (BOOL)fail(ERROR_INVALID_HANDLE); }
void *OpenProcess(uint32_t access, BOOL inherit, uint32_t id) { (void)access; (void)inherit; (void)id; return (void *)fail(ERROR_CALL_NOT_IMPLEMENTED); }
BOOL QueryFullProcessImageNameW(void *process, int flags, WCHAR *text, int *size) { (void)process; (void)flags; (void)text; if (size) *size = 0; return (BOOL)fail(ERROR_INVALID_HANDLE); }
BOOL CloseHandle(void *handle) { (void)handle; return (BOOL)fail(ERROR_INVALID_HANDLE); }

/* ---- gdi32: no device contexts or fonts. ---- */
void *CreateFontIndirectW(const void *font) { (void)font; return (void *)fail(ERROR_CALL_NOT_IMPLEMENTED); }
void *CreateCompatibleDC(void *dc) { (void)dc; return (void *)fail(ERROR_CALL_NOT_IMPLEMENTED); }
void *SelectObject(void *dc, void *value) { (void)dc; (void)value; return (void *)fail(ERROR_INVALID_HANDLE); }
BOOL GetTextMetricsW(void *dc, void *metrics) { (void)dc; (void)metrics; return (BOOL)fail(ERROR_INVALID_HANDLE); }
int GetDIBits(void *dc, void *bitmap, uint32_t start, uint32_t lines, void *pixels, void *info, uint32_t usage) { (void)dc; (void)bitmap; (void)start; (void)lines; (void)pixels; (void)info; (void)usage; return (int)fail(ERROR_INVALID_HANDLE); }
BOOL DeleteObject(void *value) { (void)value; return (BOOL)fail(ERROR_INVALID_HANDLE); }
BOOL DeleteDC(void *dc) { (void)dc; return (BOOL)fail(ERROR_INVALID_HANDLE); }
uint32_t GetObjectType(void *handle) { (void)handle; return (uint32_t)fail(ERROR_INVALID_HANDLE); }

/* ---- shell32: no shell namespace; the app bars are granted as asked. ---- */
typedef struct { uint32_t size; void *hwnd; uint32_t callback, edge; RECT rect; intptr_t param; } APPBARDATA;
static intptr_t appbar_state; /* taskbar state bits, as ABM_SETSTATE left them */
uintptr_t SHAppBarMessage(uint32_t message, APPBARDATA *data) {
    switch (message) {
    case 0: case 1: case 2: case 3: return 1; /* ABM_NEW, ABM_REMOVE, ABM_QUERYPOS, ABM_SETPOS */
    case 4: return (uintptr_t)__atomic_load_n(&appbar_state, __ATOMIC_RELAXED); /* ABM_GETSTATE */
    case 10: __atomic_store_n(&appbar_state, data->param, __ATOMIC_RELAXED); return 1; /* ABM_SETSTATE */
    default: return 0;
    }
}
void SHGetSetSettings(void *state, uint32_t mask, BOOL set) { (void)state; (void)mask; (void)set; }
uintptr_t SHGetFileInfoW(const void *pidl, uint32_t attributes, void *info, uint32_t size, uint32_t flags) { (void)pidl; (void)attributes; (void)flags; if (info) memset(info, 0, size); return 0; }
HRESULT SHGetIDListFromObject(void *item, void **pidl) { (void)item; *pidl = NULL; return E_NOTIMPL; }
HRESULT SHGetImageList(int size, const GUID *iid, void **images) { (void)size; (void)iid; *images = NULL; return E_NOTIMPL; }
HRESULT SHGetKnownFolderPath(const GUID *id, uint32_t flags, void *token, WCHAR **path) { (void)id; (void)flags; (void)token; *path = NULL; return E_NOTIMPL; }
HRESULT SHParseDisplayName(const WCHAR *path, void *context, void **pidl, uint32_t mask, uint32_t *attributes) { (void)path; (void)context; (void)mask; *pidl = NULL; if (attributes) *attributes = 0; return E_NOTIMPL; }
HRESULT SHCreateItemFromParsingName(const WCHAR *path, void *context, const GUID *iid, void **item) { (void)path; (void)context; (void)iid; *item = NULL; return E_NOTIMPL; }

/* ---- dwmapi: no compositor. ---- */
HRESULT DwmGetWindowAttribute(void *hwnd, uint32_t attribute, void *value, uint32_t size) { (void)hwnd; (void)attribute; if (value) memset(value, 0, size); return E_NOTIMPL; }
HRESULT DwmRegisterThumbnail(void *destination, void *source, intptr_t *thumbnail) { (void)destination; (void)source; *thumbnail = 0; return E_NOTIMPL; }
HRESULT DwmUnregisterThumbnail(intptr_t thumbnail) { (void)thumbnail; return E_NOTIMPL; }
HRESULT DwmUpdateThumbnailProperties(intptr_t thumbnail, const void *properties) { (void)thumbnail; (void)properties; return E_NOTIMPL; }

/* ---- oleacc: no accessibility tree. ---- */
HRESULT AccessibleObjectFromWindow(void *hwnd, uint32_t id, const GUID *iid, void **object) { (void)hwnd; (void)id; (void)iid; *object = NULL; return E_NOTIMPL; }
HRESULT AccessibleChildren(void *object, int start, int count, void *children, int *obtained) { (void)object; (void)start; (void)count; (void)children; *obtained = 0; return E_NOTIMPL; }

/* ---- iphlpapi: no interface is known by GUID or LUID. ---- */
uint32_t ConvertInterfaceGuidToLuid(const GUID *guid, uint64_t *luid) { (void)guid; *luid = 0; return ERROR_NOT_FOUND; }
uint32_t GetIfEntry2(void *row) { (void)row; return ERROR_NOT_FOUND; }

/* ---- wlanapi: the WLAN service is not running. ---- */
uint32_t WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, void **client) { (void)version; (void)reserved; *negotiated = 0; *client = NULL; return ERROR_SERVICE_NOT_ACTIVE; }
uint32_t WlanCloseHandle(void *client, void *reserved) { (void)client; (void)reserved; return ERROR_SERVICE_NOT_ACTIVE; }
uint32_t WlanEnumInterfaces(void *client, void *reserved, void **list) { (void)client; (void)reserved; *list = NULL; return ERROR_SERVICE_NOT_ACTIVE; }
uint32_t WlanGetAvailableNetworkList(void *client, const GUID *id, uint32_t flags, void *reserved, void **list) { (void)client; (void)id; (void)flags; (void)reserved; *list = NULL; return ERROR_SERVICE_NOT_ACTIVE; }
uint32_t WlanScan(void *client, const GUID *id, void *ssid, void *ies, void *reserved) { (void)client; (void)id; (void)ssid; (void)ies; (void)reserved; return ERROR_SERVICE_NOT_ACTIVE; }
uint32_t WlanConnect(void *client, const GUID *id, const void *request, void *reserved) { (void)client; (void)id; (void)request; (void)reserved; return ERROR_SERVICE_NOT_ACTIVE; }
uint32_t WlanDisconnect(void *client, const GUID *id, void *reserved) { (void)client; (void)id; (void)reserved; return ERROR_SERVICE_NOT_ACTIVE; }
void WlanFreeMemory(void *memory) { (void)memory; }
uint32_t WlanRegisterNotification(void *client, uint32_t source, BOOL duplicates, void *callback, void *context, void *reserved, uint32_t *previous) { (void)client; (void)source; (void)duplicates; (void)callback; (void)context; (void)reserved; if (previous) *previous = 0; return ERROR_SERVICE_NOT_ACTIVE; }
uint32_t WlanReasonCodeToString(uint32_t reason, uint32_t size, WCHAR *text, void *reserved) { (void)reason; (void)reserved; if (text && size) text[0] = 0; return ERROR_SERVICE_NOT_ACTIVE; }

/* ---- advapi32: no registry change notifications. ---- */
int32_t RegNotifyChangeKeyValue(void *key, BOOL subtree, uint32_t filter, void *event, BOOL asynchronous) { (void)key; (void)subtree; (void)filter; (void)event; (void)asynchronous; return ERROR_CALL_NOT_IMPLEMENTED; }

/* ---- ole32: an object that answers only IUnknown, so that Mono's activation goes on and the
   cast to the real interface fails with InvalidCastException. ---- */
static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
typedef struct { const void *const *vtable; uint32_t references; } Unknown;
static uint32_t unknown_add_ref(Unknown *self) { return __atomic_add_fetch(&self->references, 1, __ATOMIC_RELAXED); }
static uint32_t unknown_release(Unknown *self) { uint32_t left = __atomic_sub_fetch(&self->references, 1, __ATOMIC_ACQ_REL); if (!left) free(self); return left; }
static HRESULT unknown_query(Unknown *self, const GUID *iid, void **out) {
    if (memcmp(iid, &IID_IUnknown, sizeof *iid)) { *out = NULL; return E_NOINTERFACE; }
    unknown_add_ref(self); *out = self; return 0;
}
static const void *const unknown_vtable[] = { (void *)unknown_query, (void *)unknown_add_ref, (void *)unknown_release };
HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
    (void)clsid; (void)outer; (void)context;
    *out = NULL;
    if (memcmp(iid, &IID_IUnknown, sizeof *iid)) return REGDB_E_CLASSNOTREG;
    Unknown *object = malloc(sizeof *object);
    if (!object) return (HRESULT)0x8007000E; /* E_OUTOFMEMORY */
    object->vtable = unknown_vtable; object->references = 1; *out = object;
    return 0;
}
