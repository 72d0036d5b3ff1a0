/*
 * Declares P/Invoke bindings to Xlib, SHAPE, RandR and XScreenSaver, plus libc poll. Its structs
 * are laid out to match the native 64-bit ABI, so calls pass them directly through out and ref
 * parameters. Constants mirror the codes that Xlib defines for event types, event masks and
 * window-attribute bits. Buffers and resources these calls return stay raw handles (nint), and the
 * caller releases each one with the matching free call.
 */
using System.Runtime.InteropServices;

namespace DeskPet.Linux;

/// The parts of Xlib, SHAPE, RandR and XScreenSaver the app calls, with their native layouts
/// (x86-64 and Arm64 LP64: C long is 64 bits).
internal static class X11
{
    /// <summary>
    /// Sonames carry their major versions, so the runtime can load the installed libraries without
    /// development symlinks.
    /// </summary>
    private const string lib = "libX11.so.6", ext = "libXext.so.6", randr = "libXrandr.so.2", xss = "libXss.so.1";

    /// <summary>
    /// Core event type codes, compared against XEvent.type.
    /// </summary>
    public const int ButtonPress = 4, ButtonRelease = 5, MotionNotify = 6, LeaveNotify = 8, Expose = 12;
    /// <summary>
    /// Event mask bits for XSetWindowAttributes.event_mask; they are long because the C field is a
    /// long.
    /// </summary>
    public const long ButtonPressMask = 1L << 2, ButtonReleaseMask = 1L << 3, LeaveWindowMask = 1L << 5,
        PointerMotionMask = 1L << 6, ExposureMask = 1L << 15;
    /// Button1Mask to Button5Mask of an event's state; its other bits are modifiers and locks.
    public const uint AllButtonsMask = 0x1F00;
    /// <summary>
    /// Value-mask bits that tell XCreateWindow which XSetWindowAttributes fields to read; it
    /// ignores any field whose bit is clear.
    /// </summary>
    public const ulong CWBackPixel = 1 << 1, CWBorderPixel = 1 << 3, CWOverrideRedirect = 1 << 9,
        CWEventMask = 1 << 11, CWColormap = 1 << 13;
    public const int CopyFromParent = 0, InputOutput = 1, ZPixmap = 2, TrueColor = 4;
    /// <summary>
    /// ShapeBounding clips what is drawn, ShapeInput limits where pointer events land, ShapeSet
    /// replaces the existing region, and Unsorted means the rectangles come in no particular order.
    /// </summary>
    public const int ShapeBounding = 0, ShapeInput = 2, ShapeSet = 0, Unsorted = 0;

    public enum MapState { IsUnmapped, IsUnviewable, IsViewable }

    /// The event union, 24 longs. Offsets are those of XButtonEvent; `state` is XCrossingEvent's.
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    public struct XEvent
    {
        [FieldOffset(0)] public int type;
        /// <summary>
        /// Offset 32 follows the fields every event shares: type with its padding, serial,
        /// send_event and the display pointer.
        /// </summary>
        [FieldOffset(32)] public nint window;
        /// <summary>
        /// XMotionEvent shares these root coordinates at the same offsets as button events.
        /// </summary>
        [FieldOffset(72)] public int x_root;
        [FieldOffset(76)] public int y_root;
        /// <summary>
        /// Meaningful only for ButtonPress and ButtonRelease, where 1 is the primary button.
        /// </summary>
        [FieldOffset(84)] public uint button;
        [FieldOffset(96)] public uint state;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XVisualInfo
    {
        /// <summary>
        /// Sequential layout adds the same padding a C compiler does, such as four bytes after
        /// c_class before red_mask.
        /// </summary>
        public nint visual;
        public nuint visualid;
        public int screen, depth, c_class;
        public nuint red_mask, green_mask, blue_mask;
        public int colormap_size, bits_per_rgb;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XSetWindowAttributes
    {
        public nint background_pixmap;
        /// <summary>
        /// Pixel and mask fields are C unsigned long, so they are 64 bits here.
        /// </summary>
        public ulong background_pixel;
        public nint border_pixmap;
        public ulong border_pixel;
        public int bit_gravity, win_gravity, backing_store;
        public ulong backing_planes, backing_pixel;
        public int save_under;
        public long event_mask, do_not_propagate_mask;
        /// <summary>
        /// A nonzero override_redirect keeps window managers from reparenting or placing the
        /// window.
        /// </summary>
        public int override_redirect;
        public nint colormap, cursor;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XWindowAttributes
    {
        public int x, y, width, height, border_width, depth;
        public nint visual, root;
        public int c_class, bit_gravity, win_gravity, backing_store;
        public ulong backing_planes, backing_pixel;
        public int save_under;
        public nint colormap;
        /// <summary>
        /// map_state holds a MapState value; IsViewable requires the window and all its ancestors
        /// to be mapped.
        /// </summary>
        public int map_installed, map_state;
        public long all_event_masks, your_event_mask, do_not_propagate_mask;
        public int override_redirect;
        public nint screen;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XRectangle { public short x, y; public ushort width, height; }

    [StructLayout(LayoutKind.Sequential)]
    public struct XRRMonitorInfo
    {
        /// <summary>
        /// name is an Atom; the x, y, width and height fields are root-window pixels, and mwidth
        /// and mheight are millimetres.
        /// </summary>
        public nint name;
        public int primary, automatic, noutput;
        public int x, y, width, height, mwidth, mheight;
        public nint outputs;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PollFd { public int fd; public short events, revents; }

    /// Offsets 8 and 16 of XErrorEvent hold the display and resource; the codes follow the serial.
    [StructLayout(LayoutKind.Sequential)]
    public struct XErrorEvent
    {
        public int type;
        public nint display, resourceid;
        public ulong serial;
        public byte error_code, request_code, minor_code;
    }

    /// <summary>
    /// timeout is in milliseconds, and -1 waits forever; SetLastError keeps errno, such as EINTR,
    /// readable after a failure.
    /// </summary>
    [DllImport("libc", SetLastError = true)] public static extern int poll(ref PollFd fds, nuint nfds, int timeout);

    /// <summary>
    /// This has to be the first Xlib call when several threads share a display.
    /// </summary>
    [DllImport(lib)] public static extern int XInitThreads();
    /// <summary>
    /// A null name uses the DISPLAY environment variable; the call returns 0 when no server can be
    /// reached.
    /// </summary>
    [DllImport(lib)] public static extern nint XOpenDisplay(string? name);
    [DllImport(lib)] public static extern int XDefaultScreen(nint dpy);
    [DllImport(lib)] public static extern nint XRootWindow(nint dpy, int screen);
    /// <summary>
    /// The handler must be a static UnmanagedCallersOnly method. Xlib then calls it for protocol
    /// errors instead of its default handler, which exits the process. The call returns the
    /// previous handler.
    /// </summary>
    [DllImport(lib)] public static extern unsafe nint XSetErrorHandler(delegate* unmanaged<nint, XErrorEvent*, int> handler);
    [DllImport(lib)] public static extern int XMatchVisualInfo(nint dpy, int screen, int depth, int c_class, out XVisualInfo info);
    [DllImport(lib)] public static extern nint XCreateColormap(nint dpy, nint w, nint visual, int alloc);
    /// <summary>
    /// The socket descriptor that poll waits on, so reading events need not block.
    /// </summary>
    [DllImport(lib)] public static extern int XConnectionNumber(nint dpy);
    [DllImport(lib)] public static extern int XEventsQueued(nint dpy, int mode);
    [DllImport(lib)] public static extern int XPending(nint dpy);
    [DllImport(lib)] public static extern int XNextEvent(nint dpy, out XEvent ev);
    /// <summary>
    /// With onlyIfExists true, the call returns 0 instead of creating an atom the server lacks.
    /// </summary>
    [DllImport(lib)] public static extern nint XInternAtom(nint dpy, string name, [MarshalAs(UnmanagedType.Bool)] bool onlyIfExists);
    /// <summary>
    /// offset and length count 32-bit units. data must be released with XFree, and with format 32
    /// each item occupies a C long, which is 8 bytes here.
    /// </summary>
    [DllImport(lib)] public static extern int XGetWindowProperty(nint dpy, nint w, nint property, nint offset, nint length,
        [MarshalAs(UnmanagedType.Bool)] bool delete, nint reqType, out nint actualType, out int format, out nuint nItems, out nuint bytesAfter, out nint data);
    [DllImport(lib)] public static extern int XFree(nint data);
    /// <summary>
    /// Format-32 property data is passed as C longs, which is why the array is nint[]; n counts
    /// elements, not bytes.
    /// </summary>
    [DllImport(lib)] public static extern int XChangeProperty(nint dpy, nint w, nint property, nint type, int format, int mode, nint[] data, int n);
    /// <summary>
    /// Returns 0 when no client owns the selection.
    /// </summary>
    [DllImport(lib)] public static extern nint XGetSelectionOwner(nint dpy, nint selection);
    [DllImport(lib)] public static extern int XDisplayWidth(nint dpy, int screen);
    [DllImport(lib)] public static extern int XDisplayHeight(nint dpy, int screen);
    /// <summary>
    /// Returns false when the pointer is on a different screen from w; mask has the same button and
    /// modifier bits as an event's state.
    /// </summary>
    [DllImport(lib)] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool XQueryPointer(nint dpy, nint w, out nint root, out nint child, out int rootX, out int rootY, out int winX, out int winY, out uint mask);
    [DllImport(lib)] public static extern int XGetWindowAttributes(nint dpy, nint w, out XWindowAttributes attributes);
    /// <summary>
    /// Returns false when the two windows are on different screens; child is the child of dst that
    /// contains the point, or 0.
    /// </summary>
    [DllImport(lib)] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool XTranslateCoordinates(nint dpy, nint src, nint dst, int x, int y, out int dx, out int dy, out nint child);
    /// <summary>
    /// A depth or visual that differs from the parent's also needs a colormap and a border pixel in
    /// valueMask, or the server rejects the window.
    /// </summary>
    [DllImport(lib)] public static extern nint XCreateWindow(nint dpy, nint parent, int x, int y, uint width, uint height, uint border,
        int depth, uint c_class, nint visual, ulong valueMask, ref XSetWindowAttributes attributes);
    [DllImport(lib)] public static extern nint XDefaultVisual(nint dpy, int screen);
    [DllImport(lib)] public static extern int XDefaultDepth(nint dpy, int screen);
    [DllImport(lib)] public static extern nint XCreateGC(nint dpy, nint drawable, ulong mask, nint values);
    [DllImport(lib)] public static extern nint XCreateImage(nint dpy, nint visual, uint depth, int format, int offset, nint data,
        uint width, uint height, int pad, int bytesPerLine);
    /// <summary>
    /// Copies the width×height region at sx, sy of the image to dx, dy of drawable d.
    /// </summary>
    [DllImport(lib)] public static extern int XPutImage(nint dpy, nint d, nint gc, nint image, int sx, int sy, int dx, int dy, uint width, uint height);
    [DllImport(lib)] public static extern int XMoveWindow(nint dpy, nint w, int x, int y);
    [DllImport(lib)] public static extern int XMoveResizeWindow(nint dpy, nint w, int x, int y, uint width, uint height);
    [DllImport(lib)] public static extern int XMapRaised(nint dpy, nint w);
    [DllImport(lib)] public static extern int XUnmapWindow(nint dpy, nint w);
    [DllImport(lib)] public static extern int XRaiseWindow(nint dpy, nint w);
    /// <summary>
    /// Stacks each window directly below the one before it in the array.
    /// </summary>
    [DllImport(lib)] public static extern int XRestackWindows(nint dpy, nint[] windows, int n);
    [DllImport(lib)] public static extern int XDestroyWindow(nint dpy, nint w);
    [DllImport(lib)] public static extern int XFreeGC(nint dpy, nint gc);
    /// <summary>
    /// Sends buffered requests without waiting for the server to handle them.
    /// </summary>
    [DllImport(lib)] public static extern int XFlush(nint dpy);
    /// <summary>
    /// data is XBM-style: one bit per pixel, least significant bit first, with each row padded to a
    /// whole byte.
    /// </summary>
    [DllImport(lib)] public static extern nint XCreateBitmapFromData(nint dpy, nint drawable, byte[] data, uint width, uint height);
    [DllImport(lib)] public static extern int XFreePixmap(nint dpy, nint pixmap);

    /// <summary>
    /// Returns false when the server lacks the SHAPE extension.
    /// </summary>
    [DllImport(ext)] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool XShapeQueryExtension(nint dpy, out int eventBase, out int errorBase);
    /// <summary>
    /// An empty rects array with ShapeInput leaves the window no input area, so pointer events pass
    /// to whatever lies below.
    /// </summary>
    [DllImport(ext)] public static extern void XShapeCombineRectangles(nint dpy, nint w, int kind, int x, int y, XRectangle[] rects, int n, int op, int ordering);
    /// <summary>
    /// A pixmap of 0 removes that kind of shape, restoring the plain rectangle.
    /// </summary>
    [DllImport(ext)] public static extern void XShapeCombineMask(nint dpy, nint w, int kind, int x, int y, nint pixmap, int op);

    /// <summary>
    /// With active true, only monitors with enabled outputs are listed; count gives the number of
    /// XRRMonitorInfo entries at the returned pointer, which is freed with XRRFreeMonitors.
    /// </summary>
    [DllImport(randr)] public static extern nint XRRGetMonitors(nint dpy, nint w, [MarshalAs(UnmanagedType.Bool)] bool active, out int count);
    [DllImport(randr)] public static extern void XRRFreeMonitors(nint monitors);

    [DllImport(xss)] public static extern nint XScreenSaverAllocInfo();
    /// Fills an XScreenSaverInfo, whose idle milliseconds (unsigned long) sit at offset 24.
    [DllImport(xss)] public static extern int XScreenSaverQueryInfo(nint dpy, nint drawable, nint info);
}
