/* Stand-in for Windows' user32.dll on X: the functions the program's Native class imports, done
   through the X server on $DISPLAY so that the program runs on this machine. Not part of the
   program itself; Mono loads it as libuser32.so for [DllImport("user32.dll")]. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/XInput2.h>
#include <pthread.h>
#include <poll.h>

typedef struct { int x, y; unsigned data, flags, time; unsigned long extra; } MSLLHOOKSTRUCT;
typedef struct { int left, top, right, bottom; } RECT;
typedef long (*HOOKPROC)(int, unsigned long, long);
typedef int (*WNDENUMPROC)(Window, long);

static Display *dpy;
static Window root;
static int fixes, xi, failed;
static unsigned seq;
static char keys[32];
static HOOKPROC hook;
static XErrorHandler older;
static struct { Window hwnd; int id, code; unsigned mask; } hotkeys[16];
static pthread_once_t once = PTHREAD_ONCE_INIT;
/* One thread at a time talks to the X server: with Xlib's own locking alone, replies and errors
   went to the wrong thread. */
static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

static KeySym sym(unsigned vk) {
  switch (vk) {
    case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;
    case 0x12: return XK_Alt_L;
    case 0x2D: return XK_Insert;
    case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;
  }
  return vk >= 'A' && vk <= 'Z' ? vk + 32 : vk;
}

static int code(KeySym s) { return XKeysymToKeycode(dpy, s); }

static int down(KeySym s) { int c = code(s); return c && (keys[c / 8] >> (c % 8) & 1); }

static int onerror(Display *d, XErrorEvent *e) {
  if (d == dpy) failed = 1;
  else if (older) older(d, e);
  return 0;
}

static void hotkey(XKeyEvent *k) {
  for (int i = 0; i < 16; i++)
    if (hotkeys[i].hwnd && hotkeys[i].code == (int)k->keycode && hotkeys[i].mask == (k->state & (ShiftMask | ControlMask | Mod1Mask))) {
      XEvent e = { 0 };
      e.xclient.type = ClientMessage;
      e.xclient.window = hotkeys[i].hwnd;
      e.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
      e.xclient.format = 32;
      e.xclient.data.l[0] = hotkeys[i].hwnd;
      e.xclient.data.l[1] = 0x0312;                   /* WM_HOTKEY */
      e.xclient.data.l[2] = hotkeys[i].id;
      XSendEvent(dpy, hotkeys[i].hwnd, False, NoEventMask, &e);
      XFlush(dpy);
    }
}

static struct { HOOKPROC proc; unsigned msg; MSLLHOOKSTRUCT info; } event;

/* The hook is called on a thread that ends after the call, so the runtime it enters never waits for
   it when the program exits. */
static void *call(void *arg) { event.proc(0, event.msg, (long)&event.info); return arg; }

static void button(int type, int detail) {
  static const unsigned msgs[] = { 0x201, 0x207, 0x204 };  /* left, middle, right down; up is +1 */
  Window r, c;
  int wx, wy;
  unsigned m;
  pthread_t t;
  if (!(event.proc = hook) || detail < 1 || detail > 3) return;
  XQueryPointer(dpy, root, &r, &c, &event.info.x, &event.info.y, &wx, &wy, &m);
  event.msg = msgs[detail - 1] + (type == XI_RawButtonRelease);
  pthread_mutex_unlock(&lock);                          /* the hook calls back into this file */
  pthread_create(&t, NULL, call, NULL);
  pthread_join(t, NULL);
  pthread_mutex_lock(&lock);
}

static void handle(XEvent *e) {
  if (e->type == fixes + XFixesSelectionNotify) seq++;
  else if (e->type == KeyPress) hotkey(&e->xkey);
  else if (e->type == GenericEvent && e->xcookie.extension == xi && XGetEventData(dpy, &e->xcookie)) {
    int type = e->xcookie.evtype, detail = ((XIRawEvent *)e->xcookie.data)->detail;
    XFreeEventData(dpy, &e->xcookie);
    if (type == XI_RawKeyPress || type == XI_RawKeyRelease) {
      if (type == XI_RawKeyPress) keys[detail / 8] |= 1 << detail % 8;
      else keys[detail / 8] &= ~(1 << detail % 8);
    } else button(type, detail);
  }
}

static void *loop(void *arg) {
  struct pollfd fd = { ConnectionNumber(dpy), POLLIN, 0 };
  XEvent e;
  for (;;) {
    poll(&fd, 1, 20);                                   /* wakes now and then for events another call read */
    pthread_mutex_lock(&lock);
    while (XPending(dpy)) {
      XNextEvent(dpy, &e);
      handle(&e);
    }
    pthread_mutex_unlock(&lock);
  }
  return arg;
}

static void init(void) {
  int event, error, major = 2, minor = 2;
  unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
  XIEventMask mask = { XIAllMasterDevices, sizeof bits, bits };
  pthread_t t;
  XInitThreads();
  dpy = XOpenDisplay(NULL);
  root = DefaultRootWindow(dpy);
  older = XSetErrorHandler(onerror);
  XQueryKeymap(dpy, keys);
  XFixesQueryExtension(dpy, &fixes, &error);
  XFixesSelectSelectionInput(dpy, root, XInternAtom(dpy, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask);
  XQueryExtension(dpy, "XInputExtension", &xi, &event, &error);
  XIQueryVersion(dpy, &major, &minor);
  XISetMask(bits, XI_RawKeyPress);
  XISetMask(bits, XI_RawKeyRelease);
  XISetMask(bits, XI_RawButtonPress);
  XISetMask(bits, XI_RawButtonRelease);
  XISelectEvents(dpy, root, &mask, 1);
  XSync(dpy, False);
  pthread_create(&t, NULL, loop, NULL);
}

static void unlock(int *locked) { pthread_mutex_unlock(&lock); }

#define START pthread_once(&once, init); pthread_mutex_lock(&lock); int locked __attribute__((cleanup(unlock))) = 1

int RegisterHotKey(Window hwnd, int id, unsigned mods, unsigned vk) {
  START;
  unsigned mask = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0);
  for (int i = 0; i < 16; i++)
    if (!hotkeys[i].hwnd) {
      failed = 0;
      XGrabKey(dpy, code(sym(vk)), mask, root, True, GrabModeAsync, GrabModeAsync);
      XSync(dpy, False);
      if (failed) return 0;                               /* another client holds it */
      hotkeys[i].id = id;
      hotkeys[i].code = code(sym(vk));
      hotkeys[i].mask = mask;
      hotkeys[i].hwnd = hwnd;
      return 1;
    }
  return 0;
}

int UnregisterHotKey(Window hwnd, int id) {
  START;
  for (int i = 0; i < 16; i++)
    if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
      hotkeys[i].hwnd = 0;
      XUngrabKey(dpy, hotkeys[i].code, hotkeys[i].mask, root);
      XFlush(dpy);
      return 1;
    }
  return 0;
}

short GetAsyncKeyState(int vk) {
  START;
  if (vk >= 0x10 && vk <= 0x12) {
    static const KeySym right[] = { XK_Shift_R, XK_Control_R, XK_Alt_R };
    if (down(right[vk - 0x10])) return (short)0x8000;
  }
  return down(sym(vk)) ? (short)0x8000 : 0;
}

unsigned MapVirtualKey(unsigned vk, unsigned type) { START; return code(sym(vk)) - 8; }

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, unsigned long extra) {
  START;
  XTestFakeKeyEvent(dpy, code(sym(vk)), !(flags & 2), CurrentTime);
  XFlush(dpy);
}

unsigned GetClipboardSequenceNumber(void) { START; return seq; }

static Window property(Window w, const char *name) {
  Atom type;
  int format;
  unsigned long n, left;
  unsigned char *data = NULL;
  Window v = 0;
  if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False, AnyPropertyType, &type, &format, &n, &left, &data) == Success && n)
    v = *(unsigned long *)data;
  if (data) XFree(data);
  return v;
}

Window GetForegroundWindow(void) {
  START;
  Window w = property(root, "_NET_ACTIVE_WINDOW");
  int revert;
  if (!w) XGetInputFocus(dpy, &w, &revert);
  return w > PointerRoot ? w : 0;
}

unsigned GetWindowThreadProcessId(Window w, int *pid) {
  START;
  Window r, parent, *children;
  unsigned n;
  for (*pid = 0; w && w != root && !(*pid = property(w, "_NET_WM_PID")); w = parent) {
    if (!XQueryTree(dpy, w, &r, &parent, &children, &n)) return 0;
    if (children) XFree(children);
  }
  return *pid ? 1 : 0;
}

void *SetWindowsHookEx(int id, HOOKPROC proc, void *module, unsigned thread) {
  START;
  if (id != 14) return NULL;                            /* WH_MOUSE_LL only */
  hook = proc;
  return &hook;
}

long CallNextHookEx(void *h, int code, unsigned long wParam, long lParam) { return 0; }

int UnhookWindowsHookEx(void *h) { hook = NULL; return 1; }

int EnumWindows(WNDENUMPROC proc, long lParam) {
  START;
  Window r, parent, *children;
  unsigned n;
  if (!XQueryTree(dpy, root, &r, &parent, &children, &n)) return 0;
  for (unsigned i = 0; i < n && proc(children[i], lParam); i++) { }
  if (children) XFree(children);
  return 1;
}

int IsWindowVisible(Window w) {
  START;
  XWindowAttributes a;
  return XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
}

int GetWindowRect(Window w, RECT *rect) {
  START;
  XWindowAttributes a;
  Window child;
  if (!XGetWindowAttributes(dpy, w, &a)) return 0;
  XTranslateCoordinates(dpy, w, root, 0, 0, &rect->left, &rect->top, &child);
  rect->right = rect->left + a.width;
  rect->bottom = rect->top + a.height;
  return 1;
}

int SetWindowPos(Window w, Window after, int x, int y, int cx, int cy, unsigned flags) {
  START;
  if (flags & 1) XMoveWindow(dpy, w, x, y);             /* SWP_NOSIZE */
  else XMoveResizeWindow(dpy, w, x, y, cx, cy);
  XFlush(dpy);
  return 1;
}
