/*
 * Renders and measures launcher text with GDI's DrawText instead of GDI+, using UiFont handles
 * whose size is fixed in pixels. LoadFonts copies each embedded resource whose name starts with
 * "fonts." into unmanaged memory, registers it for this process, and then sets Family. Draw and
 * Measure both borrow the Graphics object's HDC, select the font into it, call DrawTextW, put the
 * earlier font back and release the HDC. Draw converts WinForms flags through Format, while
 * Measure builds its own flags with DT_CALCRECT so that DrawText fills in the rectangle instead of
 * painting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    /// <summary>
    /// Draws and measures text through GDI with fonts of an exact pixel height, and loads the
    /// launcher's bundled fonts.
    /// </summary>
    internal static class Gdi
    {
        /// <summary>
        /// DrawText format flags, with the Win32 names. DT_CALCRECT makes DrawText compute the
        /// rectangle without drawing anything.
        /// </summary>
        private const uint DtCalcRect = 0x0400;
        private const uint DtNoPrefix = 0x0800;
        private const uint DtSingleLine = 0x0020;
        private const uint DtWordBreak = 0x0010;
        private const uint DtVCenter = 0x0004;

        // The face to draw with: "Aller" whenever it is available, otherwise "Torus" once bundled
        // fonts were loaded
        public static string Family = "Segoe UI";

        // The buffers handed to AddFontMemResourceEx
        private static readonly List<IntPtr> loadedMemory = new List<IntPtr>();

        public static void LoadFonts()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            int loaded = 0;
            bool fromResources = false;
            // Only resource names that start with "fonts." are read; any other embedded resource
            // is skipped.
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (name.StartsWith("fonts.", StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        byte[] data = memory.ToArray();
                        // AddFontMemResourceEx takes an unmanaged pointer, so the bytes are copied
                        // out of the managed array first.
                        IntPtr buffer = Marshal.AllocCoTaskMem(data.Length);
                        Marshal.Copy(data, 0, buffer, data.Length);
                        uint installed = 0;
                        // A nonzero return means the font was registered, and installed receives
                        // how many fonts the resource held. Memory fonts are private to this
                        // process and are not enumerated, so InstalledFontCollection cannot see
                        // them.
                        if (AddFontMemResourceEx(buffer, (uint)data.Length, IntPtr.Zero, ref installed) != IntPtr.Zero)
                        {
                            // Buffers that registered are kept in the list; a buffer that failed
                            // is freed straight away in the else branch.
                            loadedMemory.Add(buffer);
                            loaded++;
                            // An Aller resource is tracked here because IsInstalled cannot find a
                            // memory font. Without this flag, a bundled Aller would be missed.
                            if (name.StartsWith("fonts.aller.", StringComparison.OrdinalIgnoreCase))
                                fromResources = true;
                        }
                        else
                            Marshal.FreeCoTaskMem(buffer);
                    }
                }
            }
            // For example, if only a Torus resource loads and Aller is not installed, then loaded
            // is 1 and Family becomes "Torus". If nothing loads, Family stays "Segoe UI".
            if (fromResources || IsInstalled("Aller"))
                Family = "Aller";
            else if (loaded > 0)
                Family = "Torus";
        }

        /// <summary>
        /// Matches family names without regard to case and disposes of the collection after the
        /// scan.
        /// </summary>
        private static bool IsInstalled(string family)
        {
            using (System.Drawing.Text.InstalledFontCollection collection = new System.Drawing.Text.InstalledFontCollection())
            {
                foreach (System.Drawing.FontFamily installed in collection.Families)
                {
                    if (string.Equals(installed.Name, family, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFont(
            int height, int width, int escapement, int orientation, int weight,
            uint italic, uint underline, uint strikeOut, uint charSet,
            uint outPrecision, uint clipPrecision, uint quality,
            uint pitchAndFamily, string face);

        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr font, uint length, IntPtr reserved, ref uint fonts);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        [DllImport("gdi32.dll")]
        private static extern int SetTextColor(IntPtr hdc, int color);

        [DllImport("gdi32.dll")]
        private static extern int SetBkMode(IntPtr hdc, int mode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int DrawTextW(IntPtr hdc, string text, int length, ref RECT rect, uint format);

        /// <summary>
        /// Same layout as the Win32 RECT. It is passed by ref so that DrawText can write the
        /// calculated bounds back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        public static void Draw(System.Drawing.Graphics g, string text, UiFont font, System.Drawing.Rectangle bounds, System.Drawing.Color color, TextFormatFlags flags)
        {
            if (string.IsNullOrEmpty(text))
                return;
            RECT rect = new RECT { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
            // GetHdc locks the Graphics object until ReleaseHdc is called, so the release sits in
            // finally.
            IntPtr hdc = g.GetHdc();
            try
            {
                IntPtr previous = SelectObject(hdc, font.Handle);
                // ToWin32 produces the COLORREF form that SetTextColor expects.
                SetTextColor(hdc, System.Drawing.ColorTranslator.ToWin32(color));
                SetBkMode(hdc, 1);   // TRANSPARENT
                DrawTextW(hdc, text, text.Length, ref rect, Format(flags));
                // The earlier font is selected back so that the HDC is returned to GDI+ as it was
                // lent.
                SelectObject(hdc, previous);
            }
            finally
            {
                g.ReleaseHdc(hdc);
            }
        }

        public static void Draw(System.Drawing.Graphics g, string text, UiFont font, System.Drawing.Point location, System.Drawing.Color color, TextFormatFlags flags)
        {
            Draw(g, text, font, location, color);
        }

        public static void Draw(System.Drawing.Graphics g, string text, UiFont font, System.Drawing.Point location, System.Drawing.Color color)
        {
            // The 10000-pixel box lets text start at the given point without being clipped in
            // practice.
            Draw(g, text, font, new System.Drawing.Rectangle(location.X, location.Y, 10000, 10000), color, TextFormatFlags.Default);
        }

        public static System.Drawing.Size Measure(System.Drawing.Graphics g, string text, UiFont font, int maxWidth)
        {
            // Empty text still reports the font's pixel height, so layouts keep a line's height.
            // For example, an empty string with a 14-pixel font gives 0×14.
            if (string.IsNullOrEmpty(text))
                return new System.Drawing.Size(0, font.PixelSize);
            // With no maximum width, the text is laid out on one line in a box 100000 wide. With a
            // maximum width, the text wraps at that width and DrawText grows Bottom to fit it.
            RECT rect = new RECT { Left = 0, Top = 0, Right = maxWidth > 0 ? maxWidth : 100000, Bottom = 0 };
            uint format = DtCalcRect | DtNoPrefix | (maxWidth > 0 ? DtWordBreak : DtSingleLine);
            IntPtr hdc = g.GetHdc();
            try
            {
                IntPtr previous = SelectObject(hdc, font.Handle);
                DrawTextW(hdc, text, text.Length, ref rect, format);
                SelectObject(hdc, previous);
            }
            finally
            {
                g.ReleaseHdc(hdc);
            }
            // After DT_CALCRECT, the rectangle holds the text's extent, so its width and height
            // are the size.
            return new System.Drawing.Size(rect.Right - rect.Left, rect.Bottom - rect.Top);
        }

        public static System.Drawing.Size Measure(System.Drawing.Graphics g, string text, UiFont font)
        {
            return Measure(g, text, font, 0);
        }

        public static System.Drawing.Size Measure(Control control, string text, UiFont font)
        {
            // Measured on the screen rather than through control.CreateGraphics, which makes the
            // control's window early: under Mono a control whose window exists before its
            // parent's, and that is hidden meanwhile, is never moved into that parent.
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                return Measure(graphics, text, font, 0);
        }

        private static uint Format(TextFormatFlags flags)
        {
            // The low 24 bits are where TextFormatFlags shares its values with the DT_ flags.
            // Higher WinForms-only bits are dropped before the value reaches DrawText.
            uint value = (uint)flags & 0xFFFFFF;
            value |= DtNoPrefix;
            // DT_VCENTER only centres single-line text. For example, VerticalCenter alone (0x4)
            // becomes 0x4 | 0x800 | 0x20 = 0x824.
            if ((value & DtVCenter) != 0 && (value & DtWordBreak) == 0)
                value |= DtSingleLine;
            return value;
        }
    }

    /// <summary>
    /// A GDI font, by pixel height: a negative height given to CreateFont is the glyph height,
    /// which is what makes the size exact.
    /// </summary>
    internal sealed class UiFont
    {
        public readonly string Face;
        public readonly int PixelSize;
        public readonly int Weight;
        public readonly bool Italic;
        private IntPtr handle = IntPtr.Zero;

        public UiFont(string face, int pixelSize, int weight, bool italic)
        {
            Face = face;
            PixelSize = pixelSize;
            Weight = weight;
            Italic = italic;
        }

        /// <summary>
        /// Created on first use and then reused. If CreateFont returns zero, the next access tries
        /// again.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                // Charset 1 is DEFAULT_CHARSET. Weight uses the CreateFont scale, for example 400
                // for normal and 700 for bold.
                if (handle == IntPtr.Zero)
                    handle = Gdi.CreateFont(-PixelSize, 0, 0, 0, Weight, (uint)(Italic ? 1 : 0), 0, 0, 1u, 0, 0, 5 /* ANTIALIASED_QUALITY */, 0, Face);
                return handle;
            }
        }
    }
}
