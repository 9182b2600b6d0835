/* Stand-in de user32.dll para EscudoInteraccion en Linux (no es la user32 de Windows): enumera las
 * ventanas de primer nivel del servidor X con su título (_NET_WM_NAME, si no WM_NAME; UTF-8 a UTF-16)
 * y guarda el estado habilitado/deshabilitado que fija EnableWindow (no bloquea la entrada de X).
 * gcc -shared -fPIC -o libuser32.dll.so user32.c -lX11 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*EnumWindowsProc)(void *hwnd, void *lparam);

static Display *dpy;
static unsigned long deshabilitadas[1024];
static int ndeshabilitadas;

static Display *pantalla(void) {
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

/* Ventanas de primer nivel: solo los hijos directos de la raíz. */
int EnumWindows(EnumWindowsProc proc, void *lparam) {
    Display *d = pantalla();
    if (!d) return 0;
    Window raiz, padre, *hijos = NULL;
    unsigned int n = 0;
    if (!XQueryTree(d, DefaultRootWindow(d), &raiz, &padre, &hijos, &n)) return 0;
    int seguir = 1;
    for (unsigned int i = 0; i < n && seguir; i++)
        seguir = proc((void *)(uintptr_t)hijos[i], lparam);
    if (hijos) XFree(hijos);
    return 1;
}

static char *titulo_utf8(Window w) {
    Display *d = pantalla();
    Atom net = XInternAtom(d, "_NET_WM_NAME", False), utf8 = XInternAtom(d, "UTF8_STRING", False);
    Atom tipo; int formato; unsigned long nitems, resto; unsigned char *prop = NULL;
    if (XGetWindowProperty(d, w, net, 0, 4096, False, utf8, &tipo, &formato, &nitems, &resto, &prop) == Success && prop && nitems)
        return (char *)prop;
    if (prop) XFree(prop);
    char *nombre = NULL;
    if (XFetchName(d, w, &nombre) && nombre) return nombre;
    return NULL;
}

int GetWindowTextW(void *hwnd, uint16_t *buf, int max) {
    if (!pantalla() || max <= 0) return 0;
    char *s = titulo_utf8((Window)(uintptr_t)hwnd);
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)s; s && *p && n < max - 2;) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= (*p++ & 0x3F); }
        else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*p++ & 0x3F) << 6; c |= (*p++ & 0x3F); }
        else if (c >= 0xC0) { c = (c & 31) << 6; c |= (*p++ & 0x3F); }
        if (c >= 0x10000) { c -= 0x10000; buf[n++] = 0xD800 | (c >> 10); buf[n++] = 0xDC00 | (c & 0x3FF); }
        else buf[n++] = (uint16_t)c;
    }
    buf[n] = 0;
    if (s) XFree(s);
    return n;
}

int IsWindowVisible(void *hwnd) {
    XWindowAttributes a;
    if (!pantalla() || !XGetWindowAttributes(dpy, (Window)(uintptr_t)hwnd, &a)) return 0;
    return a.map_state == IsViewable;
}

static int buscar(unsigned long w) {
    for (int i = 0; i < ndeshabilitadas; i++) if (deshabilitadas[i] == w) return i;
    return -1;
}

int IsWindowEnabled(void *hwnd) { return buscar((uintptr_t)hwnd) < 0; }

/* Devuelve si la ventana estaba deshabilitada antes de la llamada, como la API original. */
int EnableWindow(void *hwnd, int habilitar) {
    unsigned long w = (uintptr_t)hwnd;
    int i = buscar(w), antes = i >= 0;
    if (habilitar && i >= 0) deshabilitadas[i] = deshabilitadas[--ndeshabilitadas];
    else if (!habilitar && i < 0 && ndeshabilitadas < 1024) deshabilitadas[ndeshabilitadas++] = w;
    return antes;
}
