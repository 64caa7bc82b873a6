/* Stand-in for the Windows shell and window manager behind user32.dll, so that the program runs under
 * Mono off Windows. Built as libuser32.so beside Dalnono.exe, where Mono looks for "user32.dll".
 * It exports only what DesktopHost declares and keeps a small table of windows: the shell's Progman
 * with its SHELLDLL_DefView child (and the WorkerW that message 0x052C makes), and every other handle
 * the program passes in. Nothing is drawn; the table only records what a window manager would. */
#include <errno.h>
#include <stdint.h>

typedef uint16_t wchar; /* strings from CharSet.Unicode imports are UTF-16 */
typedef struct { intptr_t h, parent; int style, exstyle, left, top, right, bottom, visible, alpha; const char *cls, *caption; } Window;
typedef struct { int Left, Top, Right, Bottom; } Rect;
typedef struct { int X, Y; } Point;
typedef int (*EnumProc)(intptr_t h, intptr_t param);

static Window windows[512];
static int count;
static intptr_t foreground;
static struct { intptr_t h; int id; unsigned mod, key; } hotkeys[64];
static int hotkeyCount;
enum { PROGMAN = 0x10010, DEFVIEW = 0x10020, WORKERW = 0x10030 };

static Window *add(intptr_t h, intptr_t parent, const char *cls, const char *caption) {
  Window *w = &windows[count++];
  w->h = h; w->parent = parent; w->cls = cls; w->caption = caption; w->visible = parent != 0; w->alpha = 255;
  return w;
}

static void shell(void) {
  if (count) return;
  add(PROGMAN, 0, "Progman", "Program Manager")->visible = 1;
  add(DEFVIEW, PROGMAN, "SHELLDLL_DefView", "");
}

/* The window with handle h; one the table lacks is added when create is set (a form of the program). */
static Window *find(intptr_t h, int create) {
  shell();
  if (!h) return 0;
  for (int i = 0; i < count; i++) if (windows[i].h == h) return &windows[i];
  return create && count < 512 ? add(h, 0, "", "") : 0;
}

static int same(const wchar *text, const char *ascii) {
  if (!text) return 1;
  while (*text && *text == (unsigned char)*ascii) { text++; ascii++; }
  return *text == 0 && *ascii == 0;
}

intptr_t FindWindowExW(intptr_t parent, intptr_t after, const wchar *cls, const wchar *caption) {
  shell();
  int i = 0;
  if (after) { while (i < count && windows[i].h != after) i++; i++; }
  for (; i < count; i++)
    if (windows[i].parent == parent && same(cls, windows[i].cls) && same(caption, windows[i].caption)) return windows[i].h;
  return 0;
}

intptr_t FindWindowW(const wchar *cls, const wchar *caption) { return FindWindowExW(0, 0, cls, caption); }

int EnumWindows(EnumProc callback, intptr_t param) {
  shell();
  for (int i = 0; i < count; i++) if (!windows[i].parent && !callback(windows[i].h, param)) break;
  return 1;
}

/* 0x052C to Progman makes the WorkerW behind the icons, once, as the shell does. */
intptr_t SendMessageTimeout(intptr_t h, unsigned msg, intptr_t w, intptr_t l, unsigned flags, unsigned timeout, intptr_t *result) {
  if (result) *result = 0;
  if (!find(h, 0)) return 0;
  if (h == PROGMAN && msg == 0x052C && !find(WORKERW, 0)) add(WORKERW, PROGMAN, "WorkerW", "");
  return 1;
}

intptr_t SetParent(intptr_t child, intptr_t parent) {
  Window *w = find(child, 1);
  if (!w) return 0;
  intptr_t old = w->parent;
  w->parent = parent;
  errno = 0;
  return old;
}

intptr_t GetParent(intptr_t h) { Window *w = find(h, 0); return w ? w->parent : 0; }
int IsWindow(intptr_t h) { return find(h, 0) != 0; }

int GetWindowLong(intptr_t h, int index) {
  Window *w = find(h, 1);
  return !w ? 0 : index == -16 ? w->style : index == -20 ? w->exstyle : 0;
}

int SetWindowLong(intptr_t h, int index, int value) {
  Window *w = find(h, 1);
  if (!w) return 0;
  int *slot = index == -16 ? &w->style : index == -20 ? &w->exstyle : 0, old = slot ? *slot : 0;
  if (slot) *slot = value;
  return old;
}

/* Coordinates are relative to the parent, as for a child window; flags NOSIZE 1, NOMOVE 2, SHOWWINDOW 0x40, HIDEWINDOW 0x80. */
int SetWindowPos(intptr_t h, intptr_t after, int x, int y, int width, int height, unsigned flags) {
  Window *w = find(h, 1), *parent;
  if (!w) return 0;
  int width0 = w->right - w->left, height0 = w->bottom - w->top;
  if (!(flags & 2)) { parent = find(w->parent, 0); w->left = x + (parent ? parent->left : 0); w->top = y + (parent ? parent->top : 0); }
  if (!(flags & 1)) { width0 = width; height0 = height; }
  w->right = w->left + width0; w->bottom = w->top + height0;
  if (flags & 0x40) w->visible = 1;
  if (flags & 0x80) w->visible = 0;
  return 1;
}

int GetWindowRect(intptr_t h, Rect *r) {
  Window *w = find(h, 1);
  if (!w) return 0;
  r->Left = w->left; r->Top = w->top; r->Right = w->right; r->Bottom = w->bottom;
  return 1;
}

int ScreenToClient(intptr_t h, Point *p) {
  Window *w = find(h, 1);
  if (!w) return 0;
  p->X -= w->left; p->Y -= w->top;
  return 1;
}

intptr_t GetForegroundWindow(void) { return foreground; }
int SetForegroundWindow(intptr_t h) { if (!find(h, 1)) return 0; foreground = h; return 1; }

int GetClassNameW(intptr_t h, wchar *buffer, int size) {
  Window *w = find(h, 0);
  int n = 0;
  if (!w || size < 1) return 0;
  while (w->cls[n] && n < size - 1) { buffer[n] = (unsigned char)w->cls[n]; n++; }
  buffer[n] = 0;
  return n;
}

/* A modifier and key pair belongs to one registration at a time; MOD_NOREPEAT (0x4000) does not count. */
int RegisterHotKey(intptr_t h, int id, unsigned mod, unsigned key) {
  for (int i = 0; i < hotkeyCount; i++)
    if ((hotkeys[i].mod & ~0x4000u) == (mod & ~0x4000u) && hotkeys[i].key == key) { errno = 1409; return 0; }
  if (hotkeyCount == 64) { errno = 1409; return 0; }
  hotkeys[hotkeyCount].h = h; hotkeys[hotkeyCount].id = id; hotkeys[hotkeyCount].mod = mod; hotkeys[hotkeyCount++].key = key;
  errno = 0;
  return 1;
}

int UnregisterHotKey(intptr_t h, int id) {
  for (int i = 0; i < hotkeyCount; i++)
    if (hotkeys[i].h == h && hotkeys[i].id == id) { hotkeys[i] = hotkeys[--hotkeyCount]; return 1; }
  return 0;
}

int SetProcessDPIAware(void) { return 1; }

int ShowWindow(intptr_t h, int cmd) {
  Window *w = find(h, 1);
  if (!w) return 0;
  int was = w->visible;
  w->visible = cmd != 0;
  return was;
}

int IsWindowVisible(intptr_t h) { Window *w = find(h, 0); return w && w->visible; }

int SetLayeredWindowAttributes(intptr_t h, unsigned color, unsigned char alpha, unsigned flags) {
  Window *w = find(h, 1);
  if (!w) return 0;
  if (flags & 2) w->alpha = alpha;
  errno = 0;
  return 1;
}
