/*
 * Managed copies of the library's native structures, passed by value or by ref to the delegates in
 * ADL.cs or read out of the buffers they return. With no StructLayout attribute, each struct uses
 * sequential layout. Field order and types, not names, therefore decide the native offsets, and
 * they must match the library's definitions. Nested structs such as ADLMode and ADLDisplayID are
 * stored inline, and each ByValTStr string is a fixed 256-character inline array, marshalled as
 * ANSI by default.
 */
using System.Runtime.InteropServices;

namespace EyefinityPro.ADL
{
    public struct ADLAdapterCaps
    {
        public int AdapterID;
        public int NumControllers;
        public int NumDisplays;
        public int NumOverlays;
        public int NumOfGLSyncConnectors;
        public int CapsMask;
        public int CapsValue;
    }

    public struct ADLAdapterInfo
    {
        /// <summary>
        /// Private but still marshalled; it holds the native size slot so every later field keeps
        /// its offset, and removing it would shift them all.
        /// </summary>
        private int Size;
        public int AdapterIndex;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string UDID;

        public int BusNumber;
        public int DriverNumber;
        public int FunctionNumber;
        public int VendorID;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AdapterName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DisplayName;

        public int Present;
        public int Exist;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DriverPath;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DriverPathExt;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string PNPString;

        public int OSDisplayIndex;
    }

    public struct ADLBezelTransientMode
    {
        public ADLMode DisplayMode;
    }

    public struct ADLDDCInfo2
    {
        public int PTMCx;
        public int PTMCy;
    }

    public struct ADLDisplayID
    {
        public int DisplayLogicalIndex;
        public int DisplayPhysicalIndex;
        public int DisplayLogicalAdapterIndex;
        public int DisplayPhysicalAdapterIndex;
    }

    public struct ADLDisplayInfo
    {
        public ADLDisplayID DisplayID;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DisplayName;

        public int DisplayType;
        public int DisplayInfoValue;
    }

    /// <summary>
    /// The two middle counts locate this map's targets in the separate target array from
    /// DisplayMapConfig_Get. With a first index of 2 and 3 targets, entries 2, 3 and 4 belong to
    /// this map.
    /// </summary>
    public struct ADLDisplayMap
    {
        public int DisplayMapIndex;
        public ADLMode ADLMode;
        public int iNumDisplayTarget;
        public int iFirstDisplayTargetArrayIndex;
        public int DisplayMapMask;
        public int DisplayMapValue;
    }

    public struct ADLDisplayTarget
    {
        public ADLDisplayID DisplayID;
        public int DisplayMapIndex;
        public int DisplayTargetMask;
        public int DisplayTargetValue;
    }

    /// <summary>
    /// Embedded inline in several structs, so adding or reordering a field here changes the size
    /// and offsets of every struct that contains it.
    /// </summary>
    public struct ADLMode
    {
        public int AdapterIndex;
        public int XPos;
        public int YPos;
        public int XRes;
        public int YRes;
        public int ColourDepth;
        public int RefreshRate;
        public int Orientation;
        public int ModeFlag;
    }

    public struct ADLSLSGrid
    {
        public int AdapterIndex;
        public int SLSGridIndex;
        public int SLSGridRow;
        public int SLSGridColumn;
        public int SLSGridMask;
        public int iSLSGridValue;
    }

    public struct ADLSLSMap
    {
        public int AdapterIndex;
        public ADLSLSGrid Grid;
        public int NumSLSTarget;
        public int Orientation;
        public int SLSMapValue;
    }

    public struct ADLSLSMode
    {
        public int AdapterIndex;
        public int SLSMapIndex;
        public int SLSModeIndex;
        public ADLMode displayMode;
        public int SLSNativeModeMask;
        public int SLSNativeModeValue;
    }

    public struct ADLSLSOffset
    {
        public int AdapterIndex;
        public int SLSMapIndex;
        public ADLDisplayID displayID;
        public int BezelModeIndex;
        public int BezelOffsetX;
        public int BezelOffsetY;
        public int DisplayWidth;
        public int DisplayHeight;
        public int BezelOffsetMask;
        public int BezelffsetValue;
    }

    /// <summary>
    /// Targets are found the same way as for ADLDisplayMap, by a count and a first index into a
    /// separate target array.
    /// </summary>
    public struct ADLSLSOverlappedMode
    {
        public ADLMode SLSMode;
        public int NumSLSTarget;
        public int FirstTargetArrayIndex;
    }

    public struct ADLSLSTarget
    {
        public int AdapterIndex;
        public ADLDisplayTarget DisplayTarget;
        public int SLSMapIndex;
        public int SLSGridPositionX;
        public int SLSGridPositionY;
        public ADLMode ViewSize;
        public int SLSTargetMask;
        public int SLSTargetValue;
    }
}
