using System;

namespace EyefinityPro.ADL
{
    /// <summary>
    /// Locked serialises the library's calls internally; unlocked leaves synchronisation to the
    /// caller.
    /// </summary>
    public enum ADLThreadingModel
    {
        ADL_THREADING_UNLOCKED = 0,
        ADL_THREADING_LOCKED = 1
    }

    public delegate int ADL_Adapter_ASICFamilyType_Get(int iAdapterIndex, ref int lpAsicTypes, ref int lpValids);
    public delegate int ADL_Adapter_Active_Get(int adapterIndex, ref int active);
    public delegate int ADL_Adapter_Active_Set(int adapterIndex, int adapterStatus, ref int newlyActivate);
    /// <summary>
    /// The returned pointer refers to memory allocated through the allocation callback, so the
    /// caller must read it with marshalling and free it.
    /// </summary>
    public delegate int ADL_Adapter_AdapterInfoX2_Get(out IntPtr info);
    public delegate int ADL_Adapter_Caps(int AdapterIndex, ref ADLAdapterCaps lpAdapterCaps);
    /// <summary>
    /// The returned grid array is allocated natively; numSLSGrid gives how many entries to read
    /// from it.
    /// </summary>
    public delegate int ADL_Adapter_Desktop_SupportedSLSGridTypes_Get(int adapterIndex, int numOfAvailableDisplays, IntPtr availableDisplays, ref int numSLSGrid, out IntPtr slsGrid, int option);
    public delegate int ADL_Adapter_NumberOfAdapters_Get(ref int numAdapters);
    public delegate int ADL_Display_BezelOffset_Set(int adapterIndex, int slsMapIndex, int numSLSOffset, IntPtr slsOffsets, ADLSLSMap SLSMap, int option);
    public delegate int ADL_Display_DDCInfo2_Get(int adapterIndex, int displayIndex, out ADLDDCInfo2 lpInfo);
    public delegate int ADL_Display_DisplayInfo_Get(int adapterIndex, ref int numDisplays, out IntPtr displayInfoArray, int forceDetect);
    /// <summary>
    /// Both out arrays are allocated natively, and their lengths come back in displayMaps and
    /// numDisplayTargets.
    /// </summary>
    public delegate int ADL_Display_DisplayMapConfig_Get(int adapterIndex, ref int displayMaps, out IntPtr displayMapArray, ref int numDisplayTargets, out IntPtr displayTargetArray, int option);
    public delegate int ADL_Display_DisplayMapConfig_Set(int adapterIndex, int displayMaps, IntPtr displayMapArray, int numDisplayTargets, IntPtr displayTargetArray);
    public delegate int ADL_Display_Modes_Get(int adapterIndex, int displayIndex, ref int numModes, out nint modeInfo);
    public delegate int ADL_Display_Modes_Set(int adapterIndex, int displayIndex, int numModes, IntPtr modeInfo);
    public delegate int ADL_Display_Overlap_Set(int adapterIndex, int slsMapIndex, int numOverlappedModes, IntPtr overlappedModes, int numTargetOffsets, IntPtr targetOffsets, ADLSLSMap SLSMap);
    public delegate int ADL_Display_PossibleMode_Get(int adapterIndex, ref int numModes, out IntPtr modeInfo);
    /// <summary>
    /// Every out pointer is paired with the ref count before it, which says how many records to
    /// read.
    /// </summary>
    public delegate int ADL_Display_SLSMapConfigX2_Get(int adapterIndex, int slsMapIndex, nint slsMap, ref int numSLSTarget, out nint slsTargets, ref int numStandardMode, out nint standardModes, ref int numStandardModeOffsets, out nint standardModeOffsets, ref int numBezelMode, out nint bezelModes, ref int numTransientMode, out nint TransientModes, ref int numBezelOffset, out nint bezelOffset, int options);
    public delegate int ADL_Display_SLSMapConfig_Create(int adapterIndex, ADLSLSMap SLSMap, int numSLSTarget, IntPtr slsTargets, int bezelModePercent, ref int slsMapIndex, int options);
    public delegate int ADL_Display_SLSMapConfig_SetState(int adapterIndex, int slsMapIndex, int state);
    public delegate int ADL_Display_SLSMapConfig_Valid(int adapterIndex, ADLSLSMap slsMap, int numDisplayTarget, nint slsTarget, ref int supportedSLSLSLayoutImageMode, ref int reasonForNotSupportSLS, int option);
    public delegate int ADL_Display_SLSMapIndexList_Get(int adapterIndex, ref int numSLSMapIndex, out IntPtr slsMapIndexList, int options);

    /// <summary>
    /// Must succeed before any other call; the callback delegate has to stay referenced while the
    /// library is loaded or the native side calls freed memory.
    /// </summary>
    internal delegate int ADL_Main_Control_Create(ADL_Main_Memory_Alloc callback, int enumConnectedAdapters);
    internal delegate int ADL_Main_Control_Destroy();

    public delegate int ADL_Main_Control_Initialize();
    public delegate int ADL_Main_Control_Refresh();
    /// <summary>
    /// Allocation callback handed to the library, which uses it to allocate every buffer it returns
    /// through out pointers.
    /// </summary>
    internal delegate IntPtr ADL_Main_Memory_Alloc(int size);
}
