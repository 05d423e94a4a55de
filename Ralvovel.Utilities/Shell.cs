/*
 * Produces file icons without asking the shell. GetIcon and GetIconImage read .ico files directly.
 * Everything else is drawn by Draw on a 16-unit grid scaled to 16 or 32 pixels, with the shape
 * chosen by a shell32-style index: folder, opened folder, program, shield or a plain page.
 * ExtractIcon turns the drawn bitmaps into Icon objects through ToIcon. The file argument of the
 * Extract methods is not used; only the index decides the picture.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Ralvovel.Utilities
{
    /// <summary>File icons: .ico files are read; other icons are drawn like the stock shell32 ones.</summary>
    public static class Shell
    {
        /// <summary>
        /// Only these indexes get their own shapes in Draw; any other index gives the plain page.
        /// </summary>
        private const int UnknownIndex = 0, ExecutableIndex = 2, FolderIndex = 3, OpenedFolderIndex = 4, ShieldIndex = 102;

        /// <summary>The icon of an .ico file, or null for any other file.</summary>
        public static Icon GetIcon(string path, IconSize size)
        {
            // Small gives 16 px; any other size gives 32 px.
            int pixels = size == IconSize.Small ? 16 : 32;
            return IsIconFile(path) ? new Icon(path, pixels, pixels) : null;
        }

        /// <summary>A new image for every call: the .ico itself, a folder, a program (.exe) or a document.</summary>
        public static Image GetIconImage(string path, IconSize size)
        {
            if (IsIconFile(path))
            {
                // The icon can be disposed once ToBitmap has made its separate bitmap.
                using (Icon icon = GetIcon(path, size))
                {
                    return icon.ToBitmap();
                }
            }
            // An existing directory counts as a folder even when its name ends in .exe; any other
            // path, existing or not, gives the page unless it ends in .exe.
            int index = Directory.Exists(path) ? FolderIndex
                : string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) ? ExecutableIndex
                : UnknownIndex;
            return Draw(index, size == IconSize.Small ? 16 : 32);
        }

        /// <summary>[0] large, [1] small image of the shell32 icon of the index.</summary>
        public static Image[] ExtractIconImage(string file, int index)
        {
            // Each call draws new bitmaps, which the caller owns and disposes.
            return new[] { Draw(index, 32), Draw(index, 16) };
        }

        public static void ExtractIconImage(string file, int index, out Image large, out Image small)
        {
            large = Draw(index, 32);
            small = Draw(index, 16);
        }

        /// <summary>[0] large, [1] small shell32 icon of the index.</summary>
        public static Icon[] ExtractIcon(string file, int index)
        {
            return new[] { ToIcon(Draw(index, 32)), ToIcon(Draw(index, 16)) };
        }

        /// <summary>An icon that owns a copy of the image: an icon from a handle does not own it, so the handle is released here.</summary>
        private static Icon ToIcon(Image image)
        {
            // The bitmap from Draw is disposed on return; the cloned icon no longer depends on it.
            using (Bitmap bitmap = (Bitmap)image)
            {
                IntPtr handle = bitmap.GetHicon();
                // The clone owns its own copy, so the handle can be released below.
                Icon icon = (Icon)Icon.FromHandle(handle).Clone();
                // A Windows icon handle; on Mono an image of libgdiplus.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    DestroyIcon(handle);
                }
                else
                {
                    GdipDisposeImage(handle);
                }
                return icon;
            }
        }

        public static void GetUnknownIconImage(out Image large, out Image small)
        {
            ExtractIconImage(null, UnknownIndex, out large, out small);
        }

        public static void GetExecutableIconImage(out Image large, out Image small)
        {
            ExtractIconImage(null, ExecutableIndex, out large, out small);
        }

        private static bool IsIconFile(string path)
        {
            // The extension is checked before File.Exists, so the disk is touched only for .ico
            // names; a null path throws here.
            return path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) && File.Exists(path);
        }

        private static Image Draw(int index, int pixels)
        {
            Bitmap bitmap = new Bitmap(pixels, pixels, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // Shapes are given in 16×16 units: at 32 pixels the scale is 2, so a rectangle 14
                // units wide is 28 px.
                g.ScaleTransform(pixels / 16f, pixels / 16f);
                switch (index)
                {
                    case ExecutableIndex:
                        g.FillRectangle(Brushes.White, 1, 2, 14, 12);
                        g.FillRectangle(Brushes.RoyalBlue, 1, 2, 14, 3);
                        g.DrawRectangle(Pens.DimGray, 1, 2, 14, 12);
                        break;
                    case FolderIndex:
                    case OpenedFolderIndex:
                        g.FillRectangle(Brushes.Goldenrod, 1, 2, 6, 2);
                        g.FillRectangle(Brushes.Gold, 1, 3, 14, 11);
                        if (index == OpenedFolderIndex)
                        {
                            // The lighter quadrilateral over the lower half draws the open flap of
                            // an opened folder.
                            g.FillPolygon(Brushes.Khaki, new[] { new PointF(4, 7), new PointF(15, 7), new PointF(13, 14), new PointF(1, 14) });
                        }
                        g.DrawRectangle(Pens.DarkGoldenrod, 1, 3, 14, 11);
                        break;
                    case ShieldIndex:
                        g.FillPolygon(Brushes.SteelBlue, new[] { new PointF(2, 2), new PointF(8, 0), new PointF(14, 2), new PointF(13, 10), new PointF(8, 16), new PointF(3, 10) });
                        break;
                    default:
                        PointF[] page = { new PointF(3, 1), new PointF(10, 1), new PointF(13, 4), new PointF(13, 15), new PointF(3, 15) };
                        g.FillPolygon(Brushes.White, page);
                        g.DrawPolygon(Pens.DimGray, page);
                        g.DrawLines(Pens.DimGray, new[] { new PointF(10, 1), new PointF(10, 4), new PointF(13, 4) });
                        break;
                }
            }
            // The caller owns and disposes the returned bitmap.
            return bitmap;
        }

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        [DllImport("gdiplus.dll")]
        private static extern int GdipDisposeImage(IntPtr image);
    }

    /// <summary>
    /// Requested size of an icon: Small is 16 px, Large is 32 px.
    /// </summary>
    public enum IconSize
    {
        Small,
        Large,
    }
}
