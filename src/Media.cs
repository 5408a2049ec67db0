/*
 * Turns screen-capture bitmaps into an H.264 video file through Media Foundation's sink writer,
 * and adds two capture helpers: drawing the mouse pointer into a frame and excluding a window from
 * capture. The COM objects are reached through raw vtable calls: Fn looks up a method by slot, and
 * Check turns a failing HRESULT into an exception with a readable message. A recording runs as
 * CreateWriter, then WriteFrame for each frame, then Finish, all passing the same writer pointer.
 * The RGB32 input type declared in CreateWriter and the packed rows that WriteFrame copies must
 * agree on width, height and stride.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace TextSnap
{
    internal static class Media
    {
        /// <summary>
        /// These four imports are public so a caller can start COM and Media Foundation before
        /// CreateWriter and shut them down afterwards; Media Foundation objects can't be created
        /// before MFStartup.
        /// </summary>
        [DllImport("ole32.dll")] public static extern int CoInitializeEx(IntPtr reserved, int flags);
        [DllImport("ole32.dll")] public static extern void CoUninitialize();
        [DllImport("mfplat.dll")] public static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll")] public static extern int MFShutdown();
        [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out IntPtr type);
        [DllImport("mfplat.dll")] private static extern int MFCreateSample(out IntPtr sample);
        [DllImport("mfplat.dll")] private static extern int MFCreateMemoryBuffer(int length, out IntPtr buffer);
        [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
        private static extern int MFCreateSinkWriterFromURL(string url, IntPtr byteStream, IntPtr attributes, out IntPtr writer);
        /// <summary>
        /// The byte count is pointer-sized, so large frames don't truncate it.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void Copy(IntPtr dest, IntPtr src, IntPtr count);

        /// <summary>
        /// Attribute keys and value GUIDs that G, U32 and U64 write into the media types in
        /// CreateWriter.
        /// </summary>
        private static readonly Guid MT_MAJOR = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        private static readonly Guid MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        private static readonly Guid MT_BITRATE = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        private static readonly Guid MT_INTERLACE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        private static readonly Guid MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        private static readonly Guid MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        private static readonly Guid MT_PIXEL_ASPECT = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        private static readonly Guid MT_STRIDE = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
        private static readonly Guid VIDEO = new Guid("73646976-0000-0010-8000-00AA00389B71");
        private static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
        private static readonly Guid RGB32 = new Guid("00000016-0000-0010-8000-00AA00389B71");
        /// <summary>
        /// Vtable slot numbers for the methods called through Fn, one group per interface; the
        /// counts include the three IUnknown methods at slots 0 to 2.
        /// </summary>
        private const int SetUINT32 = 21, SetUINT64 = 22, SetGUID = 24;
        private const int AddStream = 3, SetInputMediaType = 4, BeginWriting = 5, WriteSample = 6, FinalizeWriter = 11;
        private const int SetSampleTime = 36, SetSampleDuration = 38, AddBuffer = 42;
        private const int Lock = 3, Unlock = 4, SetCurrentLength = 6;
        /// <summary>
        /// A COM object's first pointer-sized field points at its vtable, so the method in a given
        /// slot sits at slot times IntPtr.Size in that table; the pointer is then wrapped as the
        /// matching stdcall delegate.
        /// </summary>
        private static T Fn<T>(IntPtr obj, int slot) where T : class
        {
            var vtable = Marshal.ReadIntPtr(obj);
            return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(vtable, slot * IntPtr.Size), typeof(T)) as T;
        }
        /// <summary>
        /// Only negative HRESULTs count as failures; the hex form is the 32-bit pattern, e.g. an hr
        /// of -1 prints as FFFFFFFF.
        /// </summary>
        public static void Check(int hr, string what)
        {
            if (hr < 0) throw new Exception("Couldn't " + what + " (0x" + hr.ToString("X8") + ")");
        }
        private static void G(IntPtr t, Guid k, Guid v) { Check(Fn<SetGuidFn>(t, SetGUID)(t, ref k, ref v), "describe the video"); }
        private static void U32(IntPtr t, Guid k, int v) { Check(Fn<SetU32Fn>(t, SetUINT32)(t, ref k, v), "describe the video"); }
        private static void U64(IntPtr t, Guid k, long v) { Check(Fn<SetU64Fn>(t, SetUINT64)(t, ref k, v), "describe the video"); }
        /// <summary>
        /// Packs two 32-bit values into one 64-bit attribute, with a in the high half; the uint
        /// cast stops a negative b from filling the high bits with its sign. Pair(1920, 1080) gives
        /// 0x0000078000000438.
        /// </summary>
        private static long Pair(int a, int b) { return ((long)a << 32) | (uint)b; }

        /// <summary>
        /// Returns the writer with its reference owned by the caller. Finish only finalizes it and
        /// doesn't release it.
        /// </summary>
        public static IntPtr CreateWriter(string path, int w, int h, int fps, int bitrate)
        {
            IntPtr writer;
            Check(MFCreateSinkWriterFromURL(path, IntPtr.Zero, IntPtr.Zero, out writer), "create the video file");
            // A step that fails lets the writer go, so its file isn't left open.
            try
            {
                IntPtr outType;
                Check(MFCreateMediaType(out outType), "describe the video");
                try
                {
                    // The output type describes the encoded H.264 stream: bitrate, frame size,
                    // frame rate as fps/1, and square pixels.
                    G(outType, MT_MAJOR, VIDEO);
                    G(outType, MT_SUBTYPE, H264);
                    U32(outType, MT_BITRATE, bitrate);
                    U32(outType, MT_INTERLACE, 2);
                    U64(outType, MT_FRAME_SIZE, Pair(w, h));
                    U64(outType, MT_FRAME_RATE, Pair(fps, 1));
                    U64(outType, MT_PIXEL_ASPECT, Pair(1, 1));
                    int index;
                    // The returned index isn't used. WriteFrame and SetInputMediaType address
                    // stream 0, which is this first and only stream added.
                    Check(Fn<AddStreamFn>(writer, AddStream)(writer, outType, out index), "add the video stream");
                }
                finally { Marshal.Release(outType); }

                IntPtr inType;
                Check(MFCreateMediaType(out inType), "describe the frames");
                try
                {
                    // The input type describes the uncompressed frames WriteFrame supplies. Its
                    // stride of w*4 bytes is four bytes per pixel with no row padding, the same
                    // layout WriteFrame copies.
                    G(inType, MT_MAJOR, VIDEO);
                    G(inType, MT_SUBTYPE, RGB32);
                    U32(inType, MT_INTERLACE, 2);
                    U32(inType, MT_STRIDE, w * 4);
                    U64(inType, MT_FRAME_SIZE, Pair(w, h));
                    U64(inType, MT_FRAME_RATE, Pair(fps, 1));
                    U64(inType, MT_PIXEL_ASPECT, Pair(1, 1));
                    Check(Fn<SetInputFn>(writer, SetInputMediaType)(writer, 0, inType, IntPtr.Zero), "use Windows' video encoder");
                }
                finally { Marshal.Release(inType); }
                // Writing can only begin once both stream types are set.
                Check(Fn<PlainFn>(writer, BeginWriting)(writer), "start writing the video");
            }
            catch { Marshal.Release(writer); throw; }
            return writer;
        }

        /// <summary>
        /// The frame must match the w and h given to CreateWriter, since the input type fixes the
        /// size and stride. time and duration go to the sample as Media Foundation timestamps in
        /// 100-nanosecond units; at 30 fps a frame lasts about 333333.
        /// </summary>
        public static void WriteFrame(IntPtr writer, Bitmap frame, long time, long duration)
        {
            int w = frame.Width, h = frame.Height;
            // For 1920x1080 the stride is 7680 bytes and the buffer holds 8294400 bytes.
            int stride = w * 4, size = stride * h;
            IntPtr buffer;
            Check(MFCreateMemoryBuffer(size, out buffer), "make a frame");
            try
            {
                IntPtr data;
                int max, cur;
                Check(Fn<LockFn>(buffer, Lock)(buffer, out data, out max, out cur), "fill a frame");
                var bits = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                try
                {
                    // A bitmap whose rows have no padding is copied in one block. Otherwise each
                    // row is copied alone, stepping by the bitmap's own stride, which also handles
                    // a negative stride.
                    if (bits.Stride == stride) Copy(data, bits.Scan0, (IntPtr)size);
                    else for (int y = 0; y < h; y++) Copy((IntPtr)(data.ToInt64() + (long)y * stride), (IntPtr)(bits.Scan0.ToInt64() + (long)y * bits.Stride), (IntPtr)stride);
                }
                finally { frame.UnlockBits(bits); Fn<PlainFn>(buffer, Unlock)(buffer); }
                // The buffer's valid length must be set explicitly; it is only now marked as
                // holding a full frame.
                Check(Fn<IntFn>(buffer, SetCurrentLength)(buffer, size), "fill a frame");
                IntPtr sample;
                Check(MFCreateSample(out sample), "make a frame");
                try
                {
                    Check(Fn<PtrFn>(sample, AddBuffer)(sample, buffer), "make a frame");
                    Check(Fn<LongFn>(sample, SetSampleTime)(sample, time), "time a frame");
                    Check(Fn<LongFn>(sample, SetSampleDuration)(sample, duration), "time a frame");
                    Check(Fn<WriteFn>(writer, WriteSample)(writer, 0, sample), "write a frame");
                }
                finally { Marshal.Release(sample); }
            }
            finally { Marshal.Release(buffer); }
        }

        /// <summary>
        /// Completes the file. No frames can be written with this writer afterwards.
        /// </summary>
        public static void Finish(IntPtr writer)
        {
            Check(Fn<PlainFn>(writer, FinalizeWriter)(writer), "finish the video file");
        }

        // draws the mouse pointer into a capture (GDI capture misses it)
        private struct POINT { public int X, Y; }
        /// <summary>
        /// cbSize must hold the struct's size before GetCursorInfo is called, as set below.
        /// </summary>
        private struct CURSORINFO { public int cbSize; public int flags; public IntPtr hCursor; public POINT pt; }
        private struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public IntPtr hbmMask, hbmColor; }
        [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO info);
        [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);
        [DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr icon, int w, int h, int step, IntPtr brush, int flags);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// origin is the screen position of the capture's top-left corner, which maps the pointer
        /// into image coordinates. Any failure is swallowed so a capture still completes without
        /// the pointer.
        /// </summary>
        public static void DrawCursor(Graphics g, Point origin)
        {
            try
            {
                var info = new CURSORINFO();
                info.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
                // Nothing is drawn if the call fails, the low flag bit is clear, or there is no
                // cursor handle.
                if (!GetCursorInfo(ref info) || (info.flags & 1) == 0 || info.hCursor == IntPtr.Zero) return;
                ICONINFO ii;
                int hx = 0, hy = 0;
                // The reported position is the hotspot, so the icon is shifted back by it.
                // GetIconInfo creates bitmaps the caller must delete, which happens here right
                // away.
                if (GetIconInfo(info.hCursor, out ii))
                {
                    hx = ii.xHotspot; hy = ii.yHotspot;
                    if (ii.hbmMask != IntPtr.Zero) DeleteObject(ii.hbmMask);
                    if (ii.hbmColor != IntPtr.Zero) DeleteObject(ii.hbmColor);
                }
                IntPtr hdc = g.GetHdc();
                // Cursor at (500,300), origin (100,100) and hotspot (5,5) draw at (395,195).
                try { DrawIconEx(hdc, info.pt.X - origin.X - hx, info.pt.Y - origin.Y - hy, info.hCursor, 0, 0, 0, IntPtr.Zero, 0x3); }
                finally { g.ReleaseHdc(hdc); }
            }
            catch { }
        }

        // keeps overlay windows out of the screen capture (Windows 10 2004+)
        [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
        /// <summary>
        /// The return value is ignored, so a refusal just leaves the window capturable, and
        /// exceptions are swallowed.
        /// </summary>
        public static void HideFromCapture(IntPtr hwnd)
        {
            try { SetWindowDisplayAffinity(hwnd, 0x11 /* WDA_EXCLUDEFROMCAPTURE */); }
            catch { }
        }

        /// <summary>
        /// Each delegate takes the interface pointer as its first argument and returns the HRESULT,
        /// matching the COM stdcall method layout that Fn binds to.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetGuidFn(IntPtr self, ref Guid key, ref Guid value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetU32Fn(IntPtr self, ref Guid key, int value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetU64Fn(IntPtr self, ref Guid key, long value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int AddStreamFn(IntPtr self, IntPtr type, out int index);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetInputFn(IntPtr self, int index, IntPtr type, IntPtr parameters);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PlainFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PtrFn(IntPtr self, IntPtr arg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int LongFn(IntPtr self, long value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int IntFn(IntPtr self, int value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int LockFn(IntPtr self, out IntPtr data, out int max, out int current);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int WriteFn(IntPtr self, int index, IntPtr sample);
    }
}
