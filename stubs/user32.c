/* Bouchon de PrintWindow (user32.dll), qui n'existe pas sous Linux : pour --capture, Mono charge
   cette libuser32.so à sa place (LD_LIBRARY_PATH=stubs/bin). Sous Mono, hwnd est la fenêtre X11 et
   hdc le Graphics de GDI+ (libgdiplus) lui-même : on copie l'image X11 de la fenêtre dans ce Graphics.
   gcc -shared -fPIC -o bin/libuser32.so user32.c -lX11 -lgdiplus */
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef void *GpGraphics, *GpImage;
int GdipCreateBitmapFromScan0(int largeur, int hauteur, int pas, int format, unsigned char *pixels, GpImage *image);
int GdipDrawImageI(GpGraphics g, GpImage image, int x, int y);
int GdipDisposeImage(GpImage image);
int GdipGetDC(GpGraphics g, void **hdc);
int GdipReleaseDC(GpGraphics g, void *hdc);

/* une erreur X (fenêtre pas affichée) fait échouer l'appel au lieu d'arrêter le programme */
static int ignorer(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

int PrintWindow(Window hwnd, void *hdc, unsigned int flags)
{
    (void)flags;
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    XSetErrorHandler(ignorer);
    XWindowAttributes at;
    XImage *img = XGetWindowAttributes(d, hwnd, &at)
        ? XGetImage(d, hwnd, 0, 0, at.width, at.height, AllPlanes, ZPixmap) : NULL;
    int ok = 0;
    GpImage bmp;
    if (img && img->bits_per_pixel == 32)
    {
        /* le 4e octet des pixels X11 vaut 0 : opaque */
        for (int y = 0; y < img->height; y++)
            for (int x = 0; x < img->width; x++)
                img->data[y * img->bytes_per_line + x * 4 + 3] = (char)0xff;
        if (GdipCreateBitmapFromScan0(img->width, img->height, img->bytes_per_line, 0x0026200A /* 32bpp ARGB */,
                                      (unsigned char *)img->data, &bmp) == 0)
        {
            /* le Graphics est pris tant que son hdc est sorti : on le rend, on dessine, on le reprend */
            GdipReleaseDC(hdc, hdc);
            ok = GdipDrawImageI(hdc, bmp, 0, 0) == 0;
            GdipGetDC(hdc, &hdc);
            GdipDisposeImage(bmp);
        }
    }
    if (img) XDestroyImage(img);
    XCloseDisplay(d);
    return ok;
}
