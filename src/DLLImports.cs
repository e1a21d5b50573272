/*
 * Declares the native GDI calls and DEVMODE layout that Helper uses to read the screen DPI:
 * CreateDC opens a device context for the display, GetDeviceCaps is queried with LOGPIXELSX, and
 * DeleteDC releases the context.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;

namespace EyefinityPro
{
    public abstract class DLLImports
    {
        /// <summary>
        /// Sequential field order mirrors the native DEVMODE so it can be passed by reference; the
        /// two string fields are marshaled inline as fixed 32-character buffers.
        /// </summary>
        public struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public short dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        };

        [DllImport("gdi32.dll")]
        internal static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, ref DEVMODE lpInitData);
        [DllImport("gdi32.dll")]
        internal static extern bool DeleteDC(IntPtr hDC);
        [DllImport("gdi32.dll")]
        internal static extern int GetDeviceCaps(IntPtr hDC, int mode);

        /// <summary>
        /// Index for GetDeviceCaps that returns logical pixels per inch across the screen's width;
        /// LOGPIXELSY is the same along its height.
        /// </summary>
        public const int LOGPIXELSX = 88;
        public const int LOGPIXELSY = 90;
    }
}
