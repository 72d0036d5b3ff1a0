/*
 * Owns one override-redirect X11 window and a zeroed native pixel buffer used three ways: Skia
 * draws into it, an XImage points at it, and present uploads it with XPutImage. draw clears and
 * paints the surface, then calls present, which swaps in a faded copy when opacity is below 255
 * and refreshes the input and bounding masks from the frame it sent. ApplyInput chooses the input
 * region from hitArea, clickThrough or the pixels, and resize rebuilds buffer, image and surface
 * and reapplies it. Pointer events reach OnEvent through XDisplay and go to the callbacks in root
 * coordinates.
 */
using System.Runtime.InteropServices;
using DeskPet.Shell;
using SkiaSharp;

namespace DeskPet.Linux;

// 桌宠的单张透明窗口(X11)。每个窗口拿一块 32 位帧缓冲,Skia(CPU raster)直接往上画,
// X11 用 ZPixmap 搬过去 —— 不需要 GPU。
// 透明背景靠 32 位 ARGB visual;检测不到 ARGB visual 时回退默认 visual 与 depth,
// 并按 alpha 设置 bounding 形状。
// 点击穿透在 pixels 模式下按像素生成输入掩码(alpha==0 的像素透传给下方窗口),
// 否则用一个 XShape 输入矩形。
public sealed class LayeredWindow : IDisposable
{
    public nint handle { get; private set; }
    public int width { get; private set; }
    public int height { get; private set; }
    public int x { get; private set; }
    public int y { get; private set; }
    public bool isVisible { get; private set; }
    /// <summary>
    /// Starts true to match the empty input region the constructor applies, so a new window passes
    /// every click through.
    /// </summary>
    public bool clickThrough { get; private set; } = true;

    public Action<int, int>? onLeftDown; // 屏幕物理像素坐标
    public Action<int, int>? onLeftUp;
    public Action<int, int>? onMouseMove;
    public Action<int, int>? onRightDown;
    public Action? onMouseLeave;

    private readonly nint dpy;
    private readonly bool argb;
    /// <summary>
    /// At 255 present sends pixels as is; below that it sends the scaled copy in faded.
    /// </summary>
    private byte opacity = 255;
    private nint gc;
    private nint image;
    private unsafe byte* pixels;
    private unsafe byte* faded; // 淡化显示时的整帧缓冲区
    private SKSurface? surface;
    private PixelRect? hitArea; // 输入矩形
    /// <summary>
    /// Last rectangle sent to the input shape, letting SetInputRect skip repeats; set to null
    /// whenever the shape is replaced another way so the next rectangle is sent again.
    /// </summary>
    private PixelRect? appliedInputRect;
    private bool inputByPixels;
    private readonly nint visualUsed;
    private readonly int depthUsed;
    public static LayeredWindow? alwaysAbove; // 置顶时始终压在其它宠物窗口之上的窗口

    public LayeredWindow(int width, int height)
    {
        if (!XDisplay.open()) throw new InvalidOperationException("No X11 display");
        dpy = XDisplay.dpy;
        argb = XDisplay.hasArgb;
        // These assign the parameters, which shadow the properties; the properties stay 0 until
        // resize below sets them.
        width = Math.Max(1, width);
        height = Math.Max(1, height);

        var attrs = new X11.XSetWindowAttributes
        {
            override_redirect = 1, // 不被 WM 装饰(相当于无边框浮窗)
            background_pixel = 0,
            border_pixel = 0,
            event_mask = X11.ExposureMask | X11.PointerMotionMask | X11.ButtonPressMask | X11.ButtonReleaseMask | X11.LeaveWindowMask,
        };
        ulong attrmask = X11.CWOverrideRedirect | X11.CWBackPixel | X11.CWBorderPixel | X11.CWEventMask;
        nint v;
        int depth;
        // An ARGB visual differs from the root's, so the window also needs depth 32 and a colormap
        // for that visual.
        if (argb)
        {
            attrs.colormap = XDisplay.argbColormap;
            attrmask |= X11.CWColormap;
            v = XDisplay.argb.visual;
            depth = 32;
        }
        else
        {
            v = X11.XDefaultVisual(dpy, XDisplay.screen);
            depth = X11.XDefaultDepth(dpy, XDisplay.screen);
        }
        handle = X11.XCreateWindow(dpy, XDisplay.root, 0, 0, (uint)width, (uint)height, 0, depth,
            X11.InputOutput, v, attrmask, ref attrs);
        if (handle == 0) throw new InvalidOperationException("XCreateWindow failed");
        visualUsed = v;
        depthUsed = depth;

        gc = X11.XCreateGC(dpy, handle, 0, 0);
        // Routes this handle's events to OnEvent; Dispose removes the route with forget.
        XDisplay.listen(handle, OnEvent);
        SetInputRect(PixelRect.empty);
        // Allocates the buffers, sizes the window and applies the input region for the first time.
        resize(width, height);
    }

    public unsafe void resize(int w, int h)
    {
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        // Same size with a surface already in place: nothing to rebuild.
        if (w == width && h == height && surface != null) return;
        FreeBuffer();
        width = w;
        height = h;
        // 字节序无所谓:Skia 与 ZPixmap 都是「小端 32 位整数」,即每像素内存字节为 B,G,R,A。
        nuint sz = (nuint)(w * h * 4);
        pixels = (byte*)NativeMemory.AllocZeroed(sz);
        // Same size as pixels because present writes a full scaled frame into it.
        faded = (byte*)NativeMemory.AllocZeroed(sz);
        // The XImage uses pixels as its data, 32 bits per pixel and w * 4 bytes per row, the same
        // layout as the Skia surface below.
        image = X11.XCreateImage(dpy, visualUsed, (uint)depthUsed, X11.ZPixmap, 0,
            (nint)pixels, (uint)w, (uint)h, 32, w * 4);
        var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        surface = SKSurface.Create(info, (nint)pixels, w * 4);
        X11.XMoveResizeWindow(dpy, handle, x, y, (uint)w, (uint)h);
        // A new size makes the old input shape stale, so ApplyInput is forced to send it again.
        appliedInputRect = null;
        inputByPixels = false;
        ApplyInput();
        X11.XFlush(dpy);
    }

    private unsafe void FreeBuffer()
    {
        surface?.Dispose();
        surface = null;
        if (image != 0)
        {
            Marshal.WriteIntPtr(image, 16, 0); // 清掉对 pixels 的指针,避免 XFree 之后还引用我们自管的缓冲区
            X11.XFree(image);
            image = 0;
        }
        if ((nint)pixels != 0) { NativeMemory.Free(pixels); pixels = null; }
        if ((nint)faded != 0) { NativeMemory.Free(faded); faded = null; }
    }

    // 画一帧。painter 的坐标系是本窗口的物理像素,(0,0) 为窗口左上角。
    // 画之前重置变换并清成透明,画完立即提交。
    public void draw(Action<SKCanvas> painter)
    {
        // Nothing to draw into before resize has run or after Dispose.
        if (surface == null) return;
        var c = surface.Canvas;
        c.ResetMatrix();
        c.Clear(SKColors.Transparent);
        painter(c);
        c.Flush();
        present();
    }

    private unsafe void present()
    {
        // A hidden window skips the upload; show calls present again, and Expose events also
        // trigger it.
        if (handle == 0 || image == 0 || !isVisible) return;
        byte* src = pixels;
        if (opacity < 255) // 整体淡化:逐字节乘 opacity,预乘颜色与 alpha 一起变淡。
        {
            int n = width * height * 4, a = opacity;
            // For example opacity 128 turns a byte of 200 into 200 * 128 / 255 = 100.
            for (int i = 0; i < n; i++) faded[i] = (byte)(pixels[i] * a / 255);
            src = faded;
        }
        // Points the XImage's data at src for this one upload, so a faded frame needs no second
        // XImage.
        Marshal.WriteIntPtr(image, 16, (nint)src);
        X11.XPutImage(dpy, handle, gc, image, 0, 0, 0, 0, (uint)width, (uint)height);
        Marshal.WriteIntPtr(image, 16, (nint)pixels); // 恢复 pixels 指针
        // The per-pixel input mask follows the frame actually shown, so pixels faded to alpha 0
        // also pass clicks through.
        if (inputByPixels) ApplyPixelInput(src);
        // ARGB 且有合成器时由合成器按 alpha 合成;其余情况按 alpha 设 bounding(可见)形状。
        if (!argb || !XDisplay.compositing) ApplyBoundingMask(src);
        X11.XFlush(dpy);
    }

    public void setOpacity(double a)
    {
        // For example 0.5 gives 128; values outside 0..1 are clamped first.
        opacity = (byte)Math.Round(255 * Math.Clamp(a, 0, 1));
        present();
    }

    public void moveTo(int px, int py)
    {
        if (px == x && py == y) return;
        x = px; y = py;
        X11.XMoveWindow(dpy, handle, x, y);
        X11.XFlush(dpy); // 立即发出,移动不留在输出缓冲里
    }

    public void show()
    {
        if (isVisible) return;
        isVisible = true;
        // 先按当前坐标再定一次位,再映射并置顶。
        X11.XMoveWindow(dpy, handle, x, y);
        X11.XMapRaised(dpy, handle);
        present();
    }

    public void hide()
    {
        if (!isVisible) return;
        isVisible = false;
        X11.XUnmapWindow(dpy, handle);
        X11.XFlush(dpy);
    }

    public void bringToTop()
    {
        X11.XRaiseWindow(dpy, handle);
        var above = alwaysAbove;
        // Raising this window first and alwaysAbove after it keeps that window above this one.
        if (above != null && above != this && above.isVisible) X11.XRaiseWindow(dpy, above.handle);
        X11.XFlush(dpy);
    }

    // XRestackWindows 按数组顺序从上到下排列窗口。
    public void placeBelow(LayeredWindow other)
    {
        // Result: other on top, this window directly beneath it.
        X11.XRestackWindows(dpy, [other.handle, handle], 2);
        X11.XFlush(dpy);
    }

    public void placeAbove(LayeredWindow other)
    {
        X11.XRestackWindows(dpy, [handle, other.handle], 2);
        X11.XFlush(dpy);
    }

    public void setClickThrough(bool through)
    {
        if (through == clickThrough) return;
        clickThrough = through;
        ApplyInput();
    }

    public void setHitArea(PixelRect? area)
    {
        // A repeated area sends nothing to X.
        if (area == hitArea) return;
        hitArea = area;
        ApplyInput();
    }

    /// <summary>
    /// Precedence: an explicit hit area wins, then click-through with an empty input region, and
    /// only otherwise the per-pixel mask, which present refreshes on every frame.
    /// </summary>
    private unsafe void ApplyInput()
    {
        if (hitArea is { } r)
        {
            inputByPixels = false;
            SetInputRect(r);
        }
        else if (clickThrough)
        {
            inputByPixels = false;
            SetInputRect(PixelRect.empty);
        }
        else
        {
            inputByPixels = true;
            // The pixel mask replaces any rectangle, so a later SetInputRect with the same
            // rectangle must send it again.
            appliedInputRect = null;
            // Uses whichever buffer present would send, faded or not.
            if ((nint)pixels != 0) ApplyPixelInput(opacity < 255 ? faded : pixels);
        }
        X11.XFlush(dpy);
    }

    private void SetInputRect(PixelRect r)
    {
        // Without the SHAPE extension nothing is done.
        if (!XDisplay.hasShape || r == appliedInputRect) return;
        appliedInputRect = r;
        // Clamped to the window: x = -10, width 30 on a 100-wide window becomes columns 0 to 20.
        // An empty result sends zero rectangles, which empties the input region.
        int x0 = Math.Clamp(r.x, 0, width), y0 = Math.Clamp(r.y, 0, height);
        int x1 = Math.Clamp(r.x + r.width, 0, width), y1 = Math.Clamp(r.y + r.height, 0, height);
        var rects = x1 > x0 && y1 > y0
            ? new[] { new X11.XRectangle { x = (short)x0, y = (short)y0, width = (ushort)(x1 - x0), height = (ushort)(y1 - y0) } }
            : Array.Empty<X11.XRectangle>();
        X11.XShapeCombineRectangles(dpy, handle, X11.ShapeInput, 0, 0, rects, rects.Length, X11.ShapeSet, X11.Unsorted);
    }

    private unsafe void ApplyPixelInput(byte* src)
    {
        if (!XDisplay.hasShape) return;
        SetMask(X11.ShapeInput, src, 0);
    }

    private unsafe void ApplyBoundingMask(byte* src) // alpha>127 为可见
    {
        if (!XDisplay.hasShape) return;
        SetMask(X11.ShapeBounding, src, 127);
    }

    private unsafe void SetMask(int kind, byte* src, int threshold)
    {
        // One bit per pixel with rows padded to whole bytes: a 13-pixel row takes 2 bytes; bit x &
        // 7 of byte x >> 3, least significant bit first as X bitmap data expects.
        int stride = (width + 7) / 8;
        var bits = new byte[stride * height];
        for (int y = 0; y < height; y++)
        {
            byte* row = src + y * width * 4;
            int boff = y * stride;
            for (int x = 0; x < width; x++)
                if (row[x * 4 + 3] > threshold) bits[boff + (x >> 3)] |= (byte)(1 << (x & 7));
        }
        var pm = X11.XCreateBitmapFromData(dpy, handle, bits, (uint)width, (uint)height);
        // When the pixmap cannot be created the previous shape stays in place.
        if (pm == 0) return;
        X11.XShapeCombineMask(dpy, handle, kind, 0, 0, pm, X11.ShapeSet);
        X11.XFreePixmap(dpy, pm);
    }

    public void captureMouse() { } // X11 下不做鼠标捕获
    public void releaseMouse() { }

    private void OnEvent(X11.XEvent ev)
    {
        switch (ev.type)
        {
            case X11.ButtonPress:
                // Button 1 is the left button and 3 the right; others, wheel buttons included, are
                // ignored.
                if (ev.button == 1) onLeftDown?.Invoke(ev.x_root, ev.y_root);
                else if (ev.button == 3) onRightDown?.Invoke(ev.x_root, ev.y_root);
                break;
            case X11.ButtonRelease:
                if (ev.button == 1) onLeftUp?.Invoke(ev.x_root, ev.y_root);
                break;
            case X11.MotionNotify:
                // x_root and y_root are relative to the root window, not to this window.
                onMouseMove?.Invoke(ev.x_root, ev.y_root);
                break;
            case X11.LeaveNotify:
                // A held button means a drag, which reports no leave; modifier and lock bits, such
                // as NumLock's, don't count.
                if ((ev.state & X11.AllButtonsMask) == 0) onMouseLeave?.Invoke();
                break;
            case X11.Expose:
                // Repaints from the existing buffer, so the caller does not have to draw again.
                present();
                break;
        }
    }

    public void Dispose()
    {
        // After the first call handle is 0, so the X calls are not repeated; FreeBuffer checks and
        // clears each pointer, so repeating it does nothing.
        if (handle != 0)
        {
            // Stops event delivery for this handle before the window is destroyed.
            XDisplay.forget(handle);
            if (gc != 0) X11.XFreeGC(dpy, gc);
            X11.XDestroyWindow(dpy, handle);
            X11.XFlush(dpy);
            handle = 0;
        }
        FreeBuffer();
        GC.SuppressFinalize(this);
    }
}
