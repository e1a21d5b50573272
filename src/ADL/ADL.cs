/*
 * Binds the driver's display library at run time and exposes its exports as static delegate
 * fields. LoadLibrary tries one DLL name and falls back to a second. For each delegate field
 * except the allocator, Bind looks up an export named after the delegate type and wraps it.
 * Callers invoke the fields directly and must check for null first, since any export may be
 * absent. Buffers the library allocates come from the ADL_Main_Memory_Alloc callback, whose type
 * ADL_Main_Control_Create takes, and are released with ADL_Main_Memory_Free, so the two must stay
 * paired.
 */
using System;
using System.Runtime.InteropServices;

namespace EyefinityPro.ADL
{
    public enum ADLThreadingModel
    {
        ADL_THREADING_UNLOCKED = 0,
        ADL_THREADING_LOCKED = 1
    }

    /// <summary>
    /// Bind looks each export up by the delegate type's name, so these names must match the
    /// library's exports exactly; renaming one leaves its field null. Each of these returns the
    /// library's int status, with ADL_OK as success.
    /// </summary>
    public delegate int ADL_Adapter_ASICFamilyType_Get(int iAdapterIndex, ref int lpAsicTypes, ref int lpValids);
    public delegate int ADL_Adapter_Active_Get(int adapterIndex, ref int active);
    public delegate int ADL_Adapter_Active_Set(int adapterIndex, int adapterStatus, ref int newlyActivate);
    /// <summary>
    /// The out pointer receives a buffer that the library allocates and fills; the caller marshals
    /// the structures from it and then frees it with ADL_Main_Memory_Free.
    /// </summary>
    public delegate int ADL_Adapter_AdapterInfoX2_Get(out IntPtr info);
    public delegate int ADL_Adapter_Caps(int AdapterIndex, ref ADLAdapterCaps lpAdapterCaps);
    /// <summary>
    /// availableDisplays is a caller-owned input buffer, while slsGrid comes back as a library
    /// buffer holding numSLSGrid entries.
    /// </summary>
    public delegate int ADL_Adapter_Desktop_SupportedSLSGridTypes_Get(int adapterIndex, int numOfAvailableDisplays, IntPtr availableDisplays, ref int numSLSGrid, out IntPtr slsGrid, int option);
    public delegate int ADL_Adapter_NumberOfAdapters_Get(ref int numAdapters);
    public delegate int ADL_Display_BezelOffset_Set(int adapterIndex, int slsMapIndex, int numSLSOffset, IntPtr slsOffsets, ADLSLSMap SLSMap, int option);
    public delegate int ADL_Display_DDCInfo2_Get(int adapterIndex, int displayIndex, out ADLDDCInfo2 lpInfo);
    public delegate int ADL_Display_DisplayInfo_Get(int adapterIndex, ref int numDisplays, out IntPtr displayInfoArray, int forceDetect);
    public delegate int ADL_Display_DisplayMapConfig_Get(int adapterIndex, ref int displayMaps, out IntPtr displayMapArray, ref int numDisplayTargets, out IntPtr displayTargetArray, int option);
    public delegate int ADL_Display_DisplayMapConfig_Set(int adapterIndex, int displayMaps, IntPtr displayMapArray, int numDisplayTargets, IntPtr displayTargetArray);
    /// <summary>
    /// nint and IntPtr are the same type in C#, so the mixed spelling across these signatures does
    /// not change marshalling.
    /// </summary>
    public delegate int ADL_Display_Modes_Get(int adapterIndex, int displayIndex, ref int numModes, out nint modeInfo);
    public delegate int ADL_Display_Modes_Set(int adapterIndex, int displayIndex, int numModes, IntPtr modeInfo);
    public delegate int ADL_Display_Overlap_Set(int adapterIndex, int slsMapIndex, int numOverlappedModes, IntPtr overlappedModes, int numTargetOffsets, IntPtr targetOffsets, ADLSLSMap SLSMap);
    public delegate int ADL_Display_PossibleMode_Get(int adapterIndex, ref int numModes, out IntPtr modeInfo);
    /// <summary>
    /// Each ref count is paired with the out pointer after it: the count says how many structures
    /// that buffer holds, and each returned buffer needs its own free. slsMap is a caller-owned
    /// buffer passed by address rather than a struct by value.
    /// </summary>
    public delegate int ADL_Display_SLSMapConfigX2_Get(int adapterIndex, int slsMapIndex, nint slsMap, ref int numSLSTarget, out nint slsTargets, ref int numStandardMode, out nint standardModes, ref int numStandardModeOffsets, out nint standardModeOffsets, ref int numBezelMode, out nint bezelModes, ref int numTransientMode, out nint TransientModes, ref int numBezelOffset, out nint bezelOffset, int options);
    /// <summary>
    /// The map is passed by value, and slsMapIndex is written back with the index the library
    /// assigns.
    /// </summary>
    public delegate int ADL_Display_SLSMapConfig_Create(int adapterIndex, ADLSLSMap SLSMap, int numSLSTarget, IntPtr slsTargets, int bezelModePercent, ref int slsMapIndex, int options);
    public delegate int ADL_Display_SLSMapConfig_SetState(int adapterIndex, int slsMapIndex, int state);
    public delegate int ADL_Display_SLSMapConfig_Valid(int adapterIndex, ADLSLSMap slsMap, int numDisplayTarget, nint slsTarget, ref int supportedSLSLSLayoutImageMode, ref int reasonForNotSupportSLS, int option);
    public delegate int ADL_Display_SLSMapIndexList_Get(int adapterIndex, ref int numSLSMapIndex, out IntPtr slsMapIndexList, int options);

    /// <summary>
    /// enumConnectedAdapters crosses to native code as a plain int, not a bool, like the other flag
    /// parameters here.
    /// </summary>
    internal delegate int ADL_Main_Control_Create(ADL_Main_Memory_Alloc callback, int enumConnectedAdapters);
    internal delegate int ADL_Main_Control_Destroy();

    public delegate int ADL_Main_Control_Initialize();
    public delegate int ADL_Main_Control_Refresh();
    /// <summary>
    /// Signature of the allocator that the library calls to obtain the buffers it hands back to
    /// callers.
    /// </summary>
    internal delegate IntPtr ADL_Main_Memory_Alloc(int size);

    /// <summary>
    /// The driver's display library, bound at run time. An entry point that the library does not
    /// export, or every one when no library is found, stays null.
    /// </summary>
    internal static class ADL
    {
        public const int ADL_OK = 0;

        /// <summary>
        /// Zero when neither DLL loads. Static initializers run in textual order, so this field
        /// must stay above the bound delegates; otherwise Bind would see a zero handle and bind
        /// nothing.
        /// </summary>
        private static readonly IntPtr Library_ = LoadLibrary();

        /// <summary>
        /// Kept in a static field so the callback stays referenced while the library is loaded.
        /// </summary>
        public static readonly ADL_Main_Memory_Alloc ADL_Main_Memory_Alloc = Marshal.AllocCoTaskMem;

        /// <summary>
        /// Null when the library is missing or lacks the export. Calling a null field throws
        /// NullReferenceException, so test it before use.
        /// </summary>
        public static readonly ADL_Main_Control_Create ADL_Main_Control_Create = Bind<ADL_Main_Control_Create>();
        public static readonly ADL_Main_Control_Destroy ADL_Main_Control_Destroy = Bind<ADL_Main_Control_Destroy>();
        public static readonly ADL_Main_Control_Refresh ADL_Main_Control_Refresh = Bind<ADL_Main_Control_Refresh>();
        public static readonly ADL_Adapter_NumberOfAdapters_Get ADL_Adapter_NumberOfAdapters_Get = Bind<ADL_Adapter_NumberOfAdapters_Get>();
        public static readonly ADL_Adapter_AdapterInfoX2_Get ADL_Adapter_AdapterInfoX2_Get = Bind<ADL_Adapter_AdapterInfoX2_Get>();
        public static readonly ADL_Adapter_Active_Get ADL_Adapter_Active_Get = Bind<ADL_Adapter_Active_Get>();
        public static readonly ADL_Adapter_Active_Set ADL_Adapter_Active_Set = Bind<ADL_Adapter_Active_Set>();
        public static readonly ADL_Adapter_Caps ADL_Adapter_Caps = Bind<ADL_Adapter_Caps>();
        public static readonly ADL_Adapter_ASICFamilyType_Get ADL_Adapter_ASICFamilyType_Get = Bind<ADL_Adapter_ASICFamilyType_Get>();
        public static readonly ADL_Adapter_Desktop_SupportedSLSGridTypes_Get ADL_Adapter_Desktop_SupportedSLSGridTypes_Get = Bind<ADL_Adapter_Desktop_SupportedSLSGridTypes_Get>();
        public static readonly ADL_Display_DisplayInfo_Get ADL_Display_DisplayInfo_Get = Bind<ADL_Display_DisplayInfo_Get>();
        public static readonly ADL_Display_DDCInfo2_Get ADL_Display_DDCInfo2_Get = Bind<ADL_Display_DDCInfo2_Get>();
        public static readonly ADL_Display_Modes_Get ADL_Display_Modes_Get = Bind<ADL_Display_Modes_Get>();
        public static readonly ADL_Display_Modes_Set ADL_Display_Modes_Set = Bind<ADL_Display_Modes_Set>();
        public static readonly ADL_Display_PossibleMode_Get ADL_Display_PossibleMode_Get = Bind<ADL_Display_PossibleMode_Get>();
        public static readonly ADL_Display_DisplayMapConfig_Get ADL_Display_DisplayMapConfig_Get = Bind<ADL_Display_DisplayMapConfig_Get>();
        public static readonly ADL_Display_DisplayMapConfig_Set ADL_Display_DisplayMapConfig_Set = Bind<ADL_Display_DisplayMapConfig_Set>();
        public static readonly ADL_Display_SLSMapIndexList_Get ADL_Display_SLSMapIndexList_Get = Bind<ADL_Display_SLSMapIndexList_Get>();
        public static readonly ADL_Display_SLSMapConfigX2_Get ADL_Display_SLSMapConfigX2_Get = Bind<ADL_Display_SLSMapConfigX2_Get>();
        public static readonly ADL_Display_SLSMapConfig_SetState ADL_Display_SLSMapConfig_SetState = Bind<ADL_Display_SLSMapConfig_SetState>();
        public static readonly ADL_Display_SLSMapConfig_Valid ADL_Display_SLSMapConfig_Valid = Bind<ADL_Display_SLSMapConfig_Valid>();
        public static readonly ADL_Display_SLSMapConfig_Create ADL_Display_SLSMapConfig_Create = Bind<ADL_Display_SLSMapConfig_Create>();
        public static readonly ADL_Display_BezelOffset_Set ADL_Display_BezelOffset_Set = Bind<ADL_Display_BezelOffset_Set>();
        public static readonly ADL_Display_Overlap_Set ADL_Display_Overlap_Set = Bind<ADL_Display_Overlap_Set>();

        /// <summary>
        /// Frees a buffer that the library allocated through ADL_Main_Memory_Alloc.
        /// </summary>
        public static void ADL_Main_Memory_Free(IntPtr buffer)
        {
            // A zero pointer is skipped, so callers can free every out buffer without checking it
            // first.
            if (IntPtr.Zero != buffer)
            {
                // Matches the Marshal.AllocCoTaskMem allocator above; a buffer from any other
                // allocator must not be passed here.
                Marshal.FreeCoTaskMem(buffer);
            }
        }

        private static IntPtr LoadLibrary()
        {
            IntPtr library = IntPtr.Zero;

            // TryLoad leaves library as zero on failure. If the second name also fails, the method
            // returns IntPtr.Zero and every binding stays null.
            if (!NativeLibrary.TryLoad("atiadlxx.dll", out library))
            {
                NativeLibrary.TryLoad("atiadlxy.dll", out library);
            }

            return library;
        }

        /// <summary>
        /// Each delegate type is named after the export it binds to.
        /// </summary>
        private static T Bind<T>() where T : Delegate
        {
            IntPtr entryPoint = IntPtr.Zero;

            // The zero check runs first because TryGetExport throws on a zero handle instead of
            // returning false.
            if (IntPtr.Zero != Library_ && NativeLibrary.TryGetExport(Library_, typeof(T).Name, out entryPoint))
            {
                // The delegate type's parameters drive the marshalling of every call, so a
                // signature that differs from the native export corrupts arguments rather than
                // failing here.
                return Marshal.GetDelegateForFunctionPointer<T>(entryPoint);
            }

            return null;
        }
    }
}
