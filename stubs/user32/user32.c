/* Stands in for Windows' hotkey service in user32.dll (RegisterHotKey, UnregisterHotKey) on X11.
 * Mono loads it as libuser32.so from AirClip.exe's folder. Each hotkey is a passive key grab on the
 * root window, made on our own XCB connection so a refused grab comes back as that request's error
 * (another client holds the combination, as Windows refuses a taken hotkey) without reaching Mono's
 * Xlib error handler. A thread on the same connection turns each grabbed press into WM_HOTKEY for
 * the registered window, sent as the ClientMessage Mono's X11 driver posts into the WndProc. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <xcb/xcb.h>
#include <xcb/xcb_keysyms.h>

#define MAX_HOTKEYS 64
#define MOD_MASK (XCB_MOD_MASK_SHIFT | XCB_MOD_MASK_CONTROL | XCB_MOD_MASK_1 | XCB_MOD_MASK_4)

typedef struct { uint32_t window; int id; xcb_keycode_t code; uint16_t mods; } hotkey_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static xcb_connection_t *conn;
static xcb_window_t root;
static xcb_key_symbols_t *syms;
static xcb_atom_t post_atom;
static hotkey_t keys[MAX_HOTKEYS];
static int count;
/* Lock and Mod2 (NumLock) are grabbed too, so Caps Lock or NumLock don't hide the press. */
static const uint16_t extra[4] = { 0, XCB_MOD_MASK_LOCK, XCB_MOD_MASK_2, XCB_MOD_MASK_LOCK | XCB_MOD_MASK_2 };

/* Windows virtual key (the Keys values HotkeyParser yields) to X keysym; 0 when not mapped. */
static xcb_keysym_t keysym_of(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return vk + 32;
    if (vk >= '0' && vk <= '9') return vk;
    if (vk >= 0x60 && vk <= 0x69) return 0xffb0 + vk - 0x60; /* NumPad0-9 -> KP_0-9 */
    if (vk >= 0x70 && vk <= 0x87) return 0xffbe + vk - 0x70; /* F1-F24 */
    switch (vk) {
    case 0x20: return 0x20;   case 0x0d: return 0xff0d; case 0x1b: return 0xff1b; case 0x09: return 0xff09;
    case 0x25: return 0xff51; case 0x26: return 0xff52; case 0x27: return 0xff53; case 0x28: return 0xff54;
    case 0x2d: return 0xff63; case 0x2e: return 0xffff; case 0x24: return 0xff50; case 0x23: return 0xff57;
    case 0x21: return 0xff55; case 0x22: return 0xff56; case 0x13: return 0xff13;
    }
    return 0;
}

/* Delivers WM_HOTKEY (0x0312) with wParam = id to every window that registered the pressed combination. */
static void *event_loop(void *arg)
{
    xcb_generic_event_t *ev;
    while ((ev = xcb_wait_for_event(conn))) {
        if ((ev->response_type & 0x7f) == XCB_KEY_PRESS) {
            xcb_key_press_event_t *kp = (xcb_key_press_event_t *)ev;
            pthread_mutex_lock(&lock);
            for (int i = 0; i < count; i++) {
                if (keys[i].code != kp->detail || keys[i].mods != (kp->state & MOD_MASK)) continue;
                xcb_client_message_event_t cm = { .response_type = XCB_CLIENT_MESSAGE, .format = 32,
                    .window = keys[i].window, .type = post_atom,
                    .data.data32 = { keys[i].window, 0x0312, (uint32_t)keys[i].id, 0 } };
                xcb_send_event(conn, 0, keys[i].window, XCB_EVENT_MASK_NO_EVENT, (const char *)&cm);
            }
            pthread_mutex_unlock(&lock);
            xcb_flush(conn);
        }
        free(ev);
    }
    return arg;
}

/* Opens the connection and starts the event thread on first use; returns 0 without a display. */
static int connect_once(void)
{
    if (conn) return 1;
    int screen;
    xcb_connection_t *c = xcb_connect(NULL, &screen);
    if (xcb_connection_has_error(c)) { xcb_disconnect(c); return 0; }
    xcb_screen_iterator_t it = xcb_setup_roots_iterator(xcb_get_setup(c));
    while (screen-- > 0) xcb_screen_next(&it);
    root = it.data->root;
    syms = xcb_key_symbols_alloc(c);
    xcb_intern_atom_reply_t *atom = xcb_intern_atom_reply(c, xcb_intern_atom(c, 0, 20, "_SWF_PostMessageAtom"), NULL);
    post_atom = atom ? atom->atom : 0;
    free(atom);
    conn = c;
    pthread_t thread;
    pthread_create(&thread, NULL, event_loop, NULL);
    pthread_detach(thread);
    return 1;
}

static void ungrab(xcb_keycode_t code, uint16_t mods, int n)
{
    for (int i = 0; i < n; i++) xcb_ungrab_key(conn, code, root, mods | extra[i]);
    xcb_flush(conn);
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    xcb_keysym_t sym = keysym_of(vk);
    if (!sym || count == MAX_HOTKEYS || !connect_once()) goto done;
    xcb_keycode_t *codes = xcb_key_symbols_get_keycode(syms, sym);
    xcb_keycode_t code = codes ? codes[0] : XCB_NO_SYMBOL;
    free(codes);
    if (code == XCB_NO_SYMBOL) goto done;
    uint16_t mask = (mods & 1 ? XCB_MOD_MASK_1 : 0) | (mods & 2 ? XCB_MOD_MASK_CONTROL : 0)
        | (mods & 4 ? XCB_MOD_MASK_SHIFT : 0) | (mods & 8 ? XCB_MOD_MASK_4 : 0);
    /* X lets a client grab its own combination again, Windows does not: refuse it here. */
    for (int i = 0; i < count; i++)
        if (keys[i].code == code && keys[i].mods == mask) goto done;
    for (int i = 0; i < 4; i++) {
        xcb_generic_error_t *err = xcb_request_check(conn, xcb_grab_key_checked(conn, 1, root, mask | extra[i],
            code, XCB_GRAB_MODE_ASYNC, XCB_GRAB_MODE_ASYNC));
        if (err) { free(err); ungrab(code, mask, i); goto done; }
    }
    keys[count++] = (hotkey_t){ (uint32_t)(uintptr_t)hwnd, id, code, mask };
    ok = 1;
done:
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(void *hwnd, int id)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count && !ok; i++) {
        if (keys[i].window != (uint32_t)(uintptr_t)hwnd || keys[i].id != id) continue;
        ungrab(keys[i].code, keys[i].mods, 4);
        keys[i] = keys[--count];
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}
