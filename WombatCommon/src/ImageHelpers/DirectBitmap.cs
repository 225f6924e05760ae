/*
 * Allocates a managed pixel buffer, pins it and builds a GDI+ Bitmap over that memory, so writes
 * to Bits show in Bitmap without any copying. Dispose releases the Bitmap before it unpins the
 * buffer the Bitmap points at.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace WombatCommon.ImageHelpers {
    public class DirectBitmap : IDisposable {
        public Bitmap Bitmap { get; private set; }
        public Byte[] Bits { get; private set; }
        public bool Disposed { get; private set; }
        public int Height { get; private set; }
        public int Width { get; private set; }

        /// <summary>
        /// Keeps Bits pinned so the garbage collector cannot move the array while Bitmap points
        /// into it.
        /// </summary>
        protected System.Runtime.InteropServices.GCHandle BitsHandle { get; private set; }

        public DirectBitmap(int width, int height, bool alpha) {
            Width = width;
            Height = height;
            // The buffer holds every padded row. For example, a 3×2 RGB image has rows 12 bytes
            // apart, so it takes 24 bytes.
            int stride = width * (alpha ? 4 : 3);
            if (stride % 4 != 0)
                stride += (4 - (stride % 4)); // Make sure stride is a multiple of 4
            Bits = new byte[stride * height];
            BitsHandle = System.Runtime.InteropServices.GCHandle.Alloc(Bits, System.Runtime.InteropServices.GCHandleType.Pinned);
            Bitmap = new Bitmap(width, height, stride, alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb, BitsHandle.AddrOfPinnedObject());
        }

        public void Dispose() {
            if (Disposed)
                return;
            Disposed = true;
            // Disposed first because the bitmap reads from the pinned memory that is freed next.
            Bitmap.Dispose();
            BitsHandle.Free();
        }
    }
}
