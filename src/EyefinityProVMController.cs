/*
 * Drives a wizard that joins several monitors into one spanned SLS desktop through the ADL driver
 * library and mirrors the hardware state into a MainViewModel. Initialize opens ADL once.
 * InitAdapters keeps adapters on qualifying buses, InitAvailableDisplays reads their displays and
 * active spans, and InitLayoutTypes asks the driver which grids those displays can form and
 * publishes them sorted. The view model's commands call back into the handlers here; CreateSLS
 * turns the placed displays into ADL SLS targets, creates and compensates the span, then rewrites
 * each bus's desktop map so the other displays stay extended. The adapter, display, grid and span
 * lists are shared state rebuilt on every Initialize, and ExtendAllDisplays and the retry and
 * disable commands end by calling Initialize again to re-read the driver. A timer periodically
 * forces garbage collection, and a cli.exe path derived from a running process named MOM is
 * started with shutdown during Initialize and with start on Destroy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace EyefinityPro
{
    /// <summary>
    /// One instance owns the ADL session flag, the timer, the external-tool path and the
    /// MainViewModel for the life of the wizard. The public entry points are the constructor,
    /// Initialize, Destroy and the MainVM property; everything else runs from those or from the
    /// view-model commands bound in CreateVM.
    /// </summary>
    internal sealed class EyefinityProVMController
    {
        #region Private variables

        /// <summary>
        /// Kind of edge offset requested in the grid: ViewModel_ToADLSLS maps a positive offset to
        /// Bezel and a negative one to Overlap, and one grid may use only one of the two.
        /// </summary>
        private enum CompensateType
        {
            None = 0,
            Bezel,
            Overlap
        };

        /// <summary>
        /// Workstation override read from settings. Null lets GetIsWorkstation query each adapter's
        /// ASIC family; true or false forces that answer for every adapter.
        /// </summary>
        private bool? wsBranded_ = null;
        /// <summary>
        /// Created by the first Initialize and disposed in Destroy; while it exists, TrimGCWS runs
        /// on a thread-pool thread.
        /// </summary>
        private Timer TrimWSTimer_ = null;
        /// <summary>
        /// Non-null only after EnsureNoCCC has built the tool path and tried the shutdown;
        /// RestartCCCIFNeeded uses it for the matching start and then clears it, so each shutdown
        /// is paired with at most one successful restart.
        /// </summary>
        private string CLIFullPath_ = null;
        /// <summary>
        /// Set once InitADL succeeds, so later Initialize calls skip ADL_Main_Control_Create; a
        /// failed open leaves it false and the next Initialize tries again.
        /// </summary>
        private bool adlOK_ = false;
        /// <summary>
        /// True only while Initialize(true) runs its adapter scan, which lets InitLayoutTypes
        /// attempt the automatic grid setup at the end of that chain.
        /// </summary>
        private bool intelligentSetup_ = false;
        /// <summary>
        /// Adapters on buses that passed the capability and workstation-or-flag test in
        /// InitAdapters; adapters on other buses are never stored here.
        /// </summary>
        private List<ADL.ADLAdapterInfo> AllAdapters_ = new List<ADL.ADLAdapterInfo>();
        /// <summary>
        /// Displays whose DisplayType is not 2, read through the first master adapter of each bus;
        /// these are the only displays offered for grids.
        /// </summary>
        private List<EProDisplay> AllDisplays_ = new List<EProDisplay>();
        /// <summary>
        /// Displays whose DisplayType is 2; they take no part in grid building but are put back as
        /// extended displays by ExtendAllDisplaysWithLCDAndKeepSLS.
        /// </summary>
        private List<EProDisplay> AllLCDDisplays_ = new List<EProDisplay>();
        /// <summary>
        /// Grid shapes the driver reported as buildable, one entry per column-by-row shape, each
        /// with the buses that support it.
        /// </summary>
        private List<EProGrid> AllGrids_ = new List<EProGrid>();
        /// <summary>
        /// Null until the first span is recorded; InitAvailableDisplays resets it to null so
        /// GetActiveSLSDisplays rebuilds it from the driver.
        /// </summary>
        private List<SLSTopology> AllEnabledSLSs_ = null;
        /// <summary>
        /// Bus numbers that held a single adapter entry during the GPU-enabling pass of
        /// InitAdapters; their adapters are relabelled and left out of MasterGPUAdIdxs_.
        /// </summary>
        private List<int> SlaveGPUs_ = new List<int>();
        /// <summary>
        /// Adapter indexes treated as masters. The per-bus scans in InitAvailableDisplays,
        /// InitLayoutTypes and CreateSLS act only on an adapter listed here, and only on the first
        /// such adapter per bus.
        /// </summary>
        private List<int> MasterGPUAdIdxs_ = new List<int>();
        private MainViewModel MainVM_ = null;
        /// <summary>
        /// Raised by SelectSLSGrid_Command_Execute while it clears the SLS list, so
        /// SLSDisplaysInit_Command_Execute skips its own PopulateAllDisplays call during that
        /// window.
        /// </summary>
        private bool avoidDoubleWork_ = false;

        /// <summary>
        /// Switches PopulateAllDisplays and InitLayoutTypes to fixed sample data; TestRoutine is
        /// the only code that sets it.
        /// </summary>
        private bool testMode_ = false;

        /// <summary>
        /// Snapshot of one display taken by InitAvailableDisplays: the ADL info, its bus number,
        /// the native resolution from DDC data, and the size, rotation and position of the desktop
        /// map that currently hosts it.
        /// </summary>
        private struct EProDisplay
        {
            public ADL.ADLDisplayInfo adlDisplayInfo;
            public int busNo;
            public XY nativeRes;
            public XY desktopRes;
            public Angle rotation;
            public XY desktopOffset;
        }

        /// <summary>
        /// slsGrid holds columns in X and rows in Y; supportedGPUs lists bus numbers and is grown
        /// in place by AddOneGrid.
        /// </summary>
        private struct EProGrid
        {
            public XY slsGrid;
            public List<int> supportedGPUs;
        }

        /// <summary>
        /// One active span: the driver's SLS map index, the desktop display map that hosts it, the
        /// bus number in gpuID and the desktop targets of that map. The desktop rewrite methods
        /// resubmit adlSlsMap and adlSlsTargets with only the position changed, so the span
        /// survives the rewrite.
        /// </summary>
        private struct SLSTopology
        {
            public int slsMapIdx;
            public ADL.ADLDisplayMap adlSlsMap;
            public int gpuID;
            public List<ADL.ADLDisplayTarget> adlSlsTargets;
        }

        #endregion

        #region Interface functions

        //Constructor.
        public EyefinityProVMController()
        {
            // The override is read before any scan, so GetIsWorkstation sees it on the first
            // adapter; no ADL call happens until Initialize.
            GetWSBranding();

            //Create a clean state
            CreateVM();
        }

        //Returns true if there are any candidate Grid can be chosen as starting setting.
        public bool Initialize(bool intelligentSetup)
        {
            // ADL is opened at most once per instance; if the open fails, adlOK_ stays false and
            // every later Initialize retries it.
            if (!adlOK_)
            {
                adlOK_ = InitADL();
            }

            // Read by InitLayoutTypes when it runs at the end of the InitAdapters chain started
            // below.
            intelligentSetup_ = intelligentSetup;

            // Without ADL nothing is scanned and the grid list keeps whatever it held, so the
            // success test below decides the page on its own.
            if (adlOK_)
            {
                InitAdapters(true); //Will call InitAvailableDisplays() and InitLayoutTypes() if things go well after this call
            }

            // Cleared so that anything running after this call, such as the command handlers, sees
            // automatic setup as off.
            intelligentSetup_ = false;

            // A session is usable when at least one grid shape was found; outside test mode, fewer
            // than two non-LCD displays means InitLayoutTypes finds none and the error page is
            // shown.
            bool success = MainVM_.GridsList.Count > 0;

            if (!success)
            {
                // The error text and all other user-facing strings come from application resources
                // looked up by key.
                MainVM_.ErrorText = (string)Application.Current.FindResource("StartupError");
                MainVM_.CurrentPage = EyefinityPage.Error;
            }
            else
            {
                MainVM_.ErrorText = null;

                // Runs only on success, so the external tool is left alone when the wizard cannot
                // proceed.
                EnsureNoCCC();

                if (intelligentSetup)
                {
                    // Automatic setup fills SLSDisplaysList only when one bus drives as many
                    // displays as some grid has cells; otherwise the user starts at grid selection
                    // with the first, and therefore largest, grid preselected.
                    if (null == MainVM_.SLSDisplaysList || 0 == MainVM_.SLSDisplaysList.Count)
                    {
                        MainVM_.Grid = MainVM_.GridsList[0];
                        MainVM_.CurrentPage = EyefinityPage.Step1;
                    }
                    else
                    {
                        // The displays were already placed on a grid by the automatic setup, so
                        // the wizard skips to the next step.
                        MainVM_.CurrentPage = EyefinityPage.Step2;
                    }
                }
            }

            // Initialize runs many times (retry, disable, refresh after extending), but the timer
            // is created once: first tick after 5000 ms, then every 30000 ms.
            if (null == TrimWSTimer_)
            {
                TrimWSTimer_ = new Timer(TrimGCWS, null, 5000, 30000);
            }

            return success;
        }

        //Destroy all temporary member variables.
        public void Destroy()
        {
            // The identify window was built from this view model's display list, so it is hidden
            // before the view model is dropped.
            if (null != identifyWindow_)
            {
                identifyWindow_.Hide();
            }

            // Command handlers read MainVM_ without null checks, so no command may run after
            // Destroy.
            MainVM_ = null;

            if (null != TrimWSTimer_)
            {
                // Disposing stops further ticks; a TrimGCWS run already in progress is not waited
                // for.
                TrimWSTimer_.Dispose();

                TrimWSTimer_ = null;
            }

            // Issues the start command only if EnsureNoCCC recorded a tool path.
            RestartCCCIFNeeded();
        }

        //Public view model access interface.
        internal MainViewModel MainVM { get => MainVM_; set => MainVM_ = value; }

        #endregion

        #region Test routine

        private void TestRoutine()
        {
            testMode_ = true;
        }

        #endregion

        #region Quick clean up

        private void GetWSBranding()
        {
            // Reads the OverrideIsWS value from the Dashboard settings section; a missing or empty
            // value leaves wsBranded_ null.
            string istr = Helper.ReadSetting(new string[] { "Dashboard" }, "OverrideIsWS");

            if (!string.IsNullOrEmpty(istr))
            {
                // Text that neither Helper.TRUE nor Helper.FALSE accepts also leaves wsBranded_
                // null, so detection falls back to the per-adapter hardware query.
                if (Helper.TRUE(istr))
                {
                    wsBranded_ = true;
                }
                else if (Helper.FALSE(istr))
                {
                    wsBranded_ = false;
                }
            }
        }

        #endregion

        #region VM init helpers

        //Creates the view model with all its commands.
        private void CreateVM()
        {
            // Each view-model command is bound to a handler in this class, so all ADL work
            // triggered from the UI runs here and sees the shared lists.
            MainVM_ = new MainViewModel(new Action<object>(SelectSLSGrid_Command_Execute),
                    new Action<object>(OpenArranger_Command_Execute),
                    new Action<object>(IdentifyDisplays_Command_Execute),
                    new Action<object>(HideIdentify_Command_Execute),
                    new Action<object>(SLSDisplaysInit_Command_Execute),
                    new Action<object>(ExtendDisplay_Command_Execute),
                    new Action<object>(CreateSLS_Command_Execute),
                    new Action<object>(Retry_Command_Execute),
                    new Action<object>(DisableSLS_Command_Execute));

            //As we don't know yet, we will just init with all
            LayoutMode[] allLayouts = new LayoutMode[] { LayoutMode.Fill, LayoutMode.Expand, LayoutMode.Fit };
            MainVM_.LayoutModesList = new ObservableCollection<LayoutMode>(allLayouts);
        }

        //Finds all the possible grids already setup, using the information acquired.
        private void PopulateAllGrids()
        {
            // Builds an insertion-sorted copy of AllGrids_: more cells first, and among equal cell
            // counts the wider grid (larger X) first. Example with input (2,1),(1,2),(3,1),(1,3):
            // (2,1) starts the list; (1,2) ties on area but is narrower, so it goes after; (3,1)
            // has area 3 and goes to the front; (1,3) ties with (3,1), moves past it, then beats
            // (2,1) on area, giving [(3,1),(1,3),(2,1),(1,2)].
            List<XY> unsortedGrids = new List<XY>();

            foreach (EProGrid oneEProGrid in AllGrids_)
            {
                XY newOne = new XY(oneEProGrid.slsGrid);
                int insertIdx = unsortedGrids.Count;

                for (int i = 0; i < unsortedGrids.Count; i++)
                {
                    if ((newOne.X * newOne.Y > unsortedGrids[i].X * unsortedGrids[i].Y)
                        || ((newOne.X * newOne.Y == unsortedGrids[i].X * unsortedGrids[i].Y) && (newOne.X > unsortedGrids[i].X)))
                    {
                        insertIdx = i;
                        break;
                    }
                    else if (newOne.X * newOne.Y == unsortedGrids[i].X * unsortedGrids[i].Y)
                    {
                        // For an equal-area but narrower grid the insertion point moves just past
                        // that entry; the loop keeps scanning because a later entry may have a
                        // smaller area.
                        if (newOne.X < unsortedGrids[i].X)
                        {
                            insertIdx = i + 1;
                        }
                    }
                }

                // If the new grid outranks no entry, insertIdx stays at the end and the grid is
                // placed last.
                unsortedGrids.Insert(insertIdx, newOne);
            }

            // Initialize and the automatic setup both take GridsList[0] as the default, which this
            // ordering makes the largest grid.
            MainVM_.GridsList = new ObservableCollection<XY>(unsortedGrids);
        }

        //Populates all displays available.
        private void PopulateAllDisplays()
        {
            List<DisplayViewModel> dvmList = new List<DisplayViewModel>();

            if (testMode_)
            {
                // Test mode fakes 24 displays, six per bus: display i gets adapter and bus i / 6
                // and logical index i % 6, so display 13 sits on bus 2 at index 1, all at
                // 1920x1080.
                int count = 24;
                for (int i = 0; i < count; i++)
                {
                    ADL.ADLDisplayID id = new ADL.ADLDisplayID();
                    id.DisplayLogicalAdapterIndex = i / 6;
                    id.DisplayLogicalIndex = i % 6;
                    int busNo = i / 6;
                    DisplayViewModel dvm = new DisplayViewModel(id, busNo);
                    dvm.GridLocation = new XY(0, 0);
                    dvm.Offset = new XY(0, 0);
                    dvm.Resolution = new XY(1920, 1080);
                    dvm.RotationList = new ObservableCollection<Angle>();
                    dvm.RotationList.Add(Angle.L);
                    dvm.RotationList.Add(Angle.LF);
                    dvm.RotationList.Add(Angle.P);
                    dvm.RotationList.Add(Angle.PF);
                    dvm.Rotation = Angle.L;
                    dvm.DisplayName = "Display " + i.ToString();
                    dvm.DisplayNumber = i;
                    if (MainVM_.SLSDisplaysList.Count > 0)
                    {
                        //This is mostly to see if we are rebuilding the current SLS grid containing >= display #11 for compensation type changes
                        dvm.Selectable = (i < 11);
                    }
                    else
                    {
                        dvm.Selectable = true;
                    }
                    dvmList.Add(dvm);
                }
            }
            else if (AllDisplays_.Count > 0)
            {
                // Decides which buses may contribute displays; an empty list leaves every display
                // selectable. Once the SLS list has an entry, only displays on the bus of its
                // first entry stay selectable.
                List<int> busesToSplit = new List<int>();

                if (MainVM_.SLSDisplaysList.Count > 0)
                {
                    busesToSplit.Add(MainVM_.SLSDisplaysList[0].BusNo);
                }
                else if (!MainVM_.Grid.Equals(new XY(0, 0)))
                {
                    foreach (EProGrid oneEProGrid in AllGrids_)
                    {
                        if (MainVM_.Grid.Equals(oneEProGrid.slsGrid))
                        {
                            // The grid's own list is used directly, not copied; it is only read
                            // here.
                            busesToSplit = oneEProGrid.supportedGPUs;
                            break;
                        }
                    }
                }

                // Numbers are 1-based in the order of AllDisplays_, which follows the adapter
                // order and the ADL display enumeration order.
                int displayNumber = 1;
                foreach (EProDisplay oneEProDisplay in AllDisplays_)
                {
                    EProDisplay oneAv = oneEProDisplay;
                    DisplayViewModel dvm = new DisplayViewModel(oneAv.adlDisplayInfo.DisplayID, oneAv.busNo);
                    dvm.DisplayName = oneAv.adlDisplayInfo.DisplayName;
                    dvm.Resolution = oneAv.nativeRes;
                    dvm.Rotation = oneAv.rotation;
                    dvm.DesktopOffset = oneAv.desktopOffset;
                    dvm.DesktopResolution = oneAv.desktopRes;
                    dvm.DisplayNumber = displayNumber;
                    // A display is selectable when no bus restriction applies or its bus is in the
                    // allowed list.
                    dvm.Selectable = (0 == busesToSplit.Count || busesToSplit.Contains(oneAv.busNo));
                    dvmList.Add(dvm);
                    ++displayNumber;
                }
            }

            // A new collection of freshly built DisplayViewModel objects replaces the old one, so
            // nothing of the previous entries carries over.
            MainVM_.AllDisplaysList = new ObservableCollection<DisplayViewModel>(dvmList);
        }

        #endregion

        #region Init our core ADL and ADLX

        //Call this once per VM.
        private bool InitADL()
        {
            bool success = false;

            // Each listed ADL entry point must be resolved before the session is opened; if any of
            // them is null, InitADL returns false without calling ADL.
            if (null != ADL.ADL.ADL_Main_Control_Create
                && null != ADL.ADL.ADL_Main_Control_Destroy
                && null != ADL.ADL.ADL_Main_Control_Refresh
                && null != ADL.ADL.ADL_Adapter_NumberOfAdapters_Get
                && null != ADL.ADL.ADL_Adapter_AdapterInfoX2_Get
                && null != ADL.ADL.ADL_Adapter_Active_Get
                && null != ADL.ADL.ADL_Adapter_Active_Set
                && null != ADL.ADL.ADL_Display_DisplayInfo_Get
                && null != ADL.ADL.ADL_Display_SLSMapIndexList_Get
                && null != ADL.ADL.ADL_Display_SLSMapConfigX2_Get
                && null != ADL.ADL.ADL_Display_SLSMapConfig_SetState
                && null != ADL.ADL.ADL_Display_Modes_Get
                && null != ADL.ADL.ADL_Display_Modes_Set
                && null != ADL.ADL.ADL_Display_DDCInfo2_Get
                && null != ADL.ADL.ADL_Adapter_Caps
                && null != ADL.ADL.ADL_Adapter_ASICFamilyType_Get
                && null != ADL.ADL.ADL_Display_DisplayMapConfig_Get
                && null != ADL.ADL.ADL_Display_DisplayMapConfig_Set
                && null != ADL.ADL.ADL_Adapter_Desktop_SupportedSLSGridTypes_Get
                && null != ADL.ADL.ADL_Display_SLSMapConfig_Valid
                && null != ADL.ADL.ADL_Display_SLSMapConfig_Create
                && null != ADL.ADL.ADL_Display_BezelOffset_Set
                && null != ADL.ADL.ADL_Display_Overlap_Set)
            {
                // Opens the ADL session with the managed allocation callback; on failure the
                // session is torn down at once and adlOK_ stays false.
                if (ADL.ADL.ADL_Main_Control_Create(ADL.ADL.ADL_Main_Memory_Alloc, 1) == ADL.ADL.ADL_OK)
                {
                    success = true;
                }
                else
                {
                    ADL.ADL.ADL_Main_Control_Destroy();
                }
            }

            return success;
        }

        //Inits all the adapter and what-not. Try doing this later if something fishy is detected.
        private void InitAdapters(bool attemptGPUEnabling)
        {
            // Rebuilds AllAdapters_, MasterGPUAdIdxs_ and SlaveGPUs_ from scratch. It ends either
            // by recursing once without GPU enabling, when an adapter was switched on, or by
            // calling InitAvailableDisplays; only one of the two runs, so displays are scanned
            // once per top-level call.
            int numAdapters = 0;
            IntPtr AdapterBuffer = IntPtr.Zero;
            int retryBusNo = 0;

            AllAdapters_.Clear();
            SlaveGPUs_.Clear();
            MasterGPUAdIdxs_.Clear();

            bool retry = false;

            for (; ; ) //Just some simple flow control
            {
                // Refreshing first lets adapters switched on by a previous pass show up in the
                // counts below.
                ADL.ADL.ADL_Main_Control_Refresh();

                // Per-call cache of bus verdicts: the first adapter seen on a bus decides the
                // whole bus, and later adapters on that bus reuse the verdict without further ADL
                // queries.
                List<int> masterBusNumbers = new List<int>();
                List<int> slaveBusNumbers = new List<int>();

                // A failed count or info query leaves the adapter lists empty and still falls
                // through to InitAvailableDisplays, which then finds no displays.
                if (ADL.ADL.ADL_Adapter_NumberOfAdapters_Get(ref numAdapters) != ADL.ADL.ADL_OK)
                {
                    break;
                }

                if (ADL.ADL.ADL_Adapter_AdapterInfoX2_Get(out AdapterBuffer) != ADL.ADL.ADL_OK)
                {
                    break;
                }

                try
                {
                    ADL.ADLAdapterInfo adapterInfo = new ADL.ADLAdapterInfo();

                    for (int i = 0; i < numAdapters; i++)
                    {
                        // AdapterInfoX2 returns a packed array; entry i is read at the base
                        // address plus i times the managed struct size.
                        adapterInfo = (ADL.ADLAdapterInfo)Marshal.PtrToStructure(new IntPtr(AdapterBuffer.ToInt64() + (i * Marshal.SizeOf(adapterInfo))), adapterInfo.GetType());

                        bool busOK = false;

                        if (masterBusNumbers.Contains(adapterInfo.BusNumber))
                        {
                            busOK = true;
                        }
                        else if (slaveBusNumbers.Contains(adapterInfo.BusNumber))
                        {
                            busOK = false;
                        }
                        else
                        {
                            //We need to get this busNumber deciphered
                            bool supported = false;
                            ADL.ADLAdapterCaps adapterCaps = new ADL.ADLAdapterCaps();
                            if (ADL.ADL.ADL_Adapter_Caps(adapterInfo.AdapterIndex, ref adapterCaps) == ADL.ADL.ADL_OK)
                            {
                                //It has to have eyefinity capability
                                supported = (32 == (32 & adapterCaps.CapsValue));
                            }

                            bool ws = false;
                            if (supported)
                            {
                                // Workstation detection is only queried for adapters that passed
                                // the capability bit test.
                                ws = GetIsWorkstation(adapterInfo.AdapterIndex);
                            }

                            // The per-user flag read here defaults to true when the key or the
                            // value is missing. The value goes through ToString and bool.TryParse,
                            // so only text such as True or False counts; anything else, including
                            // a numeric DWORD like 1, yields false.
                            RegistryKey mainKey = Registry.CurrentUser.OpenSubKey("Software\\AMD\\CN", true);

                            bool overrideON = false;
                            bool.TryParse((mainKey?.GetValue("EnableEyefinityPro", true) ?? true).ToString(), out overrideON);
                            mainKey?.Dispose();

                            // A bus qualifies when it is capable and either a workstation part or
                            // allowed by the flag; a capable non-workstation board with the flag
                            // absent therefore qualifies, because the default is true.
                            busOK = supported && (ws || overrideON);

                            if (busOK)
                            {
                                // The verdict is cached for the remaining adapters on this bus.
                                masterBusNumbers.Add(adapterInfo.BusNumber);
                            }
                            else
                            {
                                slaveBusNumbers.Add(adapterInfo.BusNumber);
                            }
                        }

                        // Only adapters on qualifying buses are kept; the others vanish from every
                        // later step.
                        if (busOK)
                        {
                            //Throw it in!
                            AllAdapters_.Add(adapterInfo);
                            MasterGPUAdIdxs_.Add(adapterInfo.AdapterIndex);
                        }
                    }

                    // The enabling pass runs only on the first call; the recursive call passes
                    // false, so it cannot recurse again.
                    if (attemptGPUEnabling && masterBusNumbers.Count > 0)
                    {
                        //Round robin for master GPU
                        foreach (int busNumber in masterBusNumbers)
                        {
                            //Find all adapter with the same bus number
                            List<int> adapterIndexList = new List<int>();
                            foreach (ADL.ADLAdapterInfo oneAdapter in AllAdapters_)
                            {
                                if (oneAdapter.BusNumber.Equals(busNumber))
                                {
                                    adapterIndexList.Add(oneAdapter.AdapterIndex);
                                }
                            }

                            // A bus with exactly one adapter entry is recorded as a slave bus and
                            // is never enabled.
                            if (1 == adapterIndexList.Count)
                            {
                                SlaveGPUs_.Add(busNumber);
                                continue;
                            }

                            //Record the bus number we are trying to bring up
                            retryBusNo = busNumber;

                            //Make sure we only do this is all those adapters are disabled
                            bool needEnabling = true;
                            // Enabling is tried only when no adapter on the bus reports active
                            // status 1; one active adapter is enough to skip the bus, and a failed
                            // Active_Get counts as inactive.
                            foreach (int adIdx in adapterIndexList)
                            {
                                int adStatus = -1;
                                if (ADL.ADL.ADL_Adapter_Active_Get(adIdx, ref adStatus) == ADL.ADL.ADL_OK)
                                {
                                    if (1 == adStatus)
                                    {
                                        needEnabling = false;
                                        break;
                                    }
                                }
                            }

                            if (false == needEnabling)
                            {
                                continue; //Round robbin!
                            }

                            int retVal = -1;

                            // Only the first adapter index of the bus is switched on; success sets
                            // retry, so the whole scan is repeated against the new driver state.
                            if (ADL.ADL.ADL_Adapter_Active_Set(adapterIndexList[0], 1, ref retVal) == ADL.ADL.ADL_OK)
                            {
                                //We are good!
                                retry = true;
                            }
                        }

                        //Rebuild the master adapter list.
                        if (AllAdapters_.Count > 0)
                        {
                            // Cleared only when adapters exist; the loop below refills it with
                            // every adapter whose bus is not a slave bus.
                            MasterGPUAdIdxs_.Clear();
                        }

                        // Adapters on slave buses are relabelled with retryBusNo, the last bus
                        // that got past the single-adapter check (0 if none did), so later per-bus
                        // loops treat them as part of that bus. Example: bus 3 with four adapter
                        // entries and bus 9 with one give SlaveGPUs_ = [9], and the bus 9 adapter
                        // is rewritten to bus 3 and left out of MasterGPUAdIdxs_. When retry is
                        // set this work is thrown away, because the recursive call rebuilds
                        // everything.
                        for (int i = 0; i < AllAdapters_.Count; ++i)
                        {
                            ADL.ADLAdapterInfo oneAdapter = AllAdapters_[i];

                            if (SlaveGPUs_.Contains(oneAdapter.BusNumber))
                            {
                                oneAdapter.BusNumber = retryBusNo;
                                AllAdapters_[i] = oneAdapter;
                            }
                            else
                            {
                                MasterGPUAdIdxs_.Add(oneAdapter.AdapterIndex);
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    // The adapter buffer comes from ADL and goes back through ADL_Main_Memory_Free
                    // even when parsing throws; buffers this class allocates itself are freed with
                    // FreeCoTaskMem instead.
                    if (IntPtr.Zero != AdapterBuffer)
                    {
                        ADL.ADL.ADL_Main_Memory_Free(AdapterBuffer);
                    }
                }

                break; //Just some simple flow control
            }

            // The recursive call re-enumerates after the enable and carries on to
            // InitAvailableDisplays itself, so it is not called here as well.
            if (retry)
            {
                //This is to force this to go through once more
                InitAdapters(false);
            }
            else
            {
                InitAvailableDisplays();
            }
        }

        //Use prior to InitAvailableDisplays() to build MasterGPUAdIdxs_ one by one
        private bool GetIsWorkstation(int adIdx)
        {
            bool isWorkstation = false;

            // A configured override wins for every adapter; otherwise any of ASIC family bits 4, 8
            // or 128 marks the adapter as workstation, and a failed or throwing query reports
            // false.
            if (wsBranded_.HasValue)
            {
                isWorkstation = wsBranded_.Value;
            }
            else
            {
                try
                {
                    int ASICFamilyType = 0;
                    int ASICFamilyFlags = 0;
                    if (ADL.ADL.ADL_Adapter_ASICFamilyType_Get(adIdx, ref ASICFamilyType, ref ASICFamilyFlags) == ADL.ADL.ADL_OK)
                    {
                        isWorkstation = ((4 == (ASICFamilyType & 4))
                            || (8 == (ASICFamilyType & 8))
                            || (128 == (ASICFamilyType & 128)));
                    }
                }
                catch { }
            }

            return isWorkstation;
        }

        //Checks all displays in AllAdapters_ and inits AllDisplays_ and AllGrids_
        private void InitAvailableDisplays()
        {
            // Both display lists and the span record are rebuilt from the driver each time, so
            // entries from a previous configuration never survive.
            if (AllDisplays_.Count > 0)
            {
                AllDisplays_.Clear();
            }

            if (AllLCDDisplays_.Count > 0)
            {
                AllLCDDisplays_.Clear();
            }

            bool slsDisabled = false;

            // Reset to null rather than cleared, so GetActiveSLSDisplays creates a fresh list on
            // the first span it finds.
            AllEnabledSLSs_ = null;

            if (AllAdapters_.Count > 0)
            {
                List<int> completedBuses = new List<int>();

                foreach (ADL.ADLAdapterInfo oneAdapter in AllAdapters_)
                {
                    // Each bus is scanned once, through its first adapter that is also in
                    // MasterGPUAdIdxs_.
                    if (!completedBuses.Contains(oneAdapter.BusNumber) && MasterGPUAdIdxs_.Contains(oneAdapter.AdapterIndex))
                    {
                        //Search all SLS, see which ones are part of the current display list
                        completedBuses.Add(oneAdapter.BusNumber);

                        List<ADL.ADLDisplayMap> adlDisplayMaps;
                        List<ADL.ADLDisplayTarget> adlDisplayTargets;
                        // The current desktop maps and targets supply the size, rotation and
                        // position of each display found below.
                        GetDisplayMapAndTargets(oneAdapter.AdapterIndex, out adlDisplayMaps, out adlDisplayTargets);

                        int numDisplays = 0;
                        IntPtr DisplayInfoBuffer = IntPtr.Zero;

                        try
                        {
                            // Records the active spans of this bus in AllEnabledSLSs_ before its
                            // displays are read; the returned index list is not needed here.
                            GetActiveSLSDisplays(oneAdapter.AdapterIndex, oneAdapter.BusNumber, ref slsDisabled);

                            if (slsDisabled)
                            {
                                //The strategy here to do a reset, which will bring things back to extended displays
                                continue;
                            }

                            // A failed display query skips this bus only; the finally block still
                            // frees any buffer.
                            if (ADL.ADL.ADL_Display_DisplayInfo_Get(oneAdapter.AdapterIndex, ref numDisplays, out DisplayInfoBuffer, 1) != ADL.ADL.ADL_OK)
                            {
                                continue;
                            }

                            ADL.ADLDisplayInfo oneDisplayInfo = new ADL.ADLDisplayInfo();

                            for (int i = 0; i < numDisplays; i++)
                            {
                                oneDisplayInfo = (ADL.ADLDisplayInfo)Marshal.PtrToStructure(new IntPtr(DisplayInfoBuffer.ToInt64() + (i * Marshal.SizeOf(oneDisplayInfo))), oneDisplayInfo.GetType());

                                // A display is kept only if bit 1 of DisplayInfoValue is set and
                                // its logical adapter index is not -1.
                                bool easySuspect = (1 == (1 & oneDisplayInfo.DisplayInfoValue));

                                if (easySuspect && oneDisplayInfo.DisplayID.DisplayLogicalAdapterIndex != -1)
                                {
                                    EProDisplay oneDisplay = new EProDisplay();

                                    oneDisplay.busNo = oneAdapter.BusNumber;
                                    oneDisplay.adlDisplayInfo = oneDisplayInfo;

                                    try
                                    {
                                        ADL.ADLDDCInfo2 ddcInfo;
                                        // The native resolution comes from the DDC preferred
                                        // timing fields; if the query fails or throws, nativeRes
                                        // stays 0x0.
                                        if (ADL.ADL.ADL_Display_DDCInfo2_Get(oneAdapter.AdapterIndex, oneDisplayInfo.DisplayID.DisplayLogicalIndex, out ddcInfo) == ADL.ADL.ADL_OK)
                                        {
                                            oneDisplay.nativeRes = new XY(ddcInfo.PTMCx, ddcInfo.PTMCy);
                                        }
                                    }
                                    catch { }

                                    try
                                    {
                                        // List.Find returns a zeroed struct when nothing matches,
                                        // so the index comparisons after each Find separate a real
                                        // hit from that default.
                                        var target = adlDisplayTargets.Find(delegate (ADL.ADLDisplayTarget o)
                                        {
                                            return o.DisplayID.DisplayLogicalIndex == oneDisplayInfo.DisplayID.DisplayLogicalIndex;
                                        });
                                        if (target.DisplayID.DisplayLogicalIndex == oneDisplayInfo.DisplayID.DisplayLogicalIndex)
                                        {
                                            var displayMap = adlDisplayMaps.Find(delegate (ADL.ADLDisplayMap o)
                                            {
                                                return o.DisplayMapIndex == target.DisplayMapIndex;
                                            });

                                            if (displayMap.DisplayMapIndex == target.DisplayMapIndex)
                                            {
                                                // Desktop size, rotation and position are taken from
                                                // the map that hosts the target, not from the
                                                // display itself.
                                                ADL.ADLMode mode = displayMap.ADLMode;
                                                oneDisplay.desktopRes = new XY(mode.XRes, mode.YRes);
                                                oneDisplay.rotation = (Angle)mode.Orientation;
                                                oneDisplay.desktopOffset = new XY(mode.XPos, mode.YPos);
                                            }
                                        }
                                    }
                                    catch { }

                                    // DisplayType 2 entries go to the LCD list and are never
                                    // offered for grids.
                                    if (2 != oneDisplayInfo.DisplayType)
                                    {
                                        AllDisplays_.Add(oneDisplay);
                                    }
                                    else
                                    {
                                        AllLCDDisplays_.Add(oneDisplay);
                                    }
                                }
                            }
                        }
                        catch { }
                        finally
                        {
                            if (IntPtr.Zero != DisplayInfoBuffer)
                            {
                                // The display info buffer is an ADL allocation and is freed once
                                // per bus.
                                ADL.ADL.ADL_Main_Memory_Free(DisplayInfoBuffer);
                            }
                        }
                    }
                }
            }

            if (slsDisabled)
            {
                //Doing reset
                Initialize(false);
            }
            else
            {
                // Displays are published before the layout step because the automatic setup in
                // InitLayoutTypes reads MainVM_.AllDisplaysList.
                PopulateAllDisplays();

                InitLayoutTypes();
            }
        }

        //Finds the grids we can setup and populate GPUs available should SLS be created that way.
        //If full support is not indicated, we will add the displayIDs back into Displays and remove them from the assigned grid types, but still keep the grid type support status.
        private List<int> GetActiveSLSDisplays(int adIdx, int gpuID, ref bool slsDisabled)
        {
            //Returns only those verified to be usable at this time

            List<int> desiredDisplays = new List<int>();

            int numSLSMaps = 0;
            IntPtr SLSMapIndexBuffer = IntPtr.Zero;

            try
            {
                // A span is accepted when a desktop map with the same target count contains all
                // its targets and one of the possible resolutions of a target matches a normal,
                // bezel or transient SLS mode. Accepted spans are appended to AllEnabledSLSs_ with
                // gpuID set to the bus number, and their logical display indexes are returned.
                if (ADL.ADL.ADL_Display_SLSMapIndexList_Get(adIdx, ref numSLSMaps, out SLSMapIndexBuffer, 1) == ADL.ADL.ADL_OK)
                {
                    //By default, we load all display map and targets to make sure we don't miss any displays with sls on
                    List<ADL.ADLDisplayMap> adlDisplayMaps;
                    List<ADL.ADLDisplayTarget> adlDisplayTargets;
                    GetDisplayMapAndTargets(adIdx, out adlDisplayMaps, out adlDisplayTargets);

                    int slsIdx = -1;

                    for (int mapListIdx = 0; mapListIdx < numSLSMaps; mapListIdx++)
                    {
                        // The index list is a packed int array, read one SizeOf(int) step at a
                        // time.
                        slsIdx = (int)Marshal.PtrToStructure(new IntPtr(SLSMapIndexBuffer.ToInt64() + mapListIdx * Marshal.SizeOf(slsIdx)), slsIdx.GetType());

                        IntPtr NullTest = IntPtr.Zero;

                        int numTargets = 0;
                        IntPtr slsTargetPtr = IntPtr.Zero;

                        int numModes = 0;
                        IntPtr slsModePtr = IntPtr.Zero;

                        int numModeOffset = 0;
                        IntPtr modeOffsetPtr = IntPtr.Zero;

                        int numBezelMode = 0;
                        IntPtr bezelModePtr = IntPtr.Zero;

                        int numTransientMode = 0;
                        IntPtr transientModePtr = IntPtr.Zero;

                        int numSLSOffset = 0;
                        IntPtr slsOffsetPtr = IntPtr.Zero;

                        int retStatus;

                        try
                        {
                            ADL.ADLSLSMap oneSLSMap = new ADL.ADLSLSMap();
                            // NullTest is a buffer owned here that receives the ADLSLSMap; it is
                            // freed with FreeCoTaskMem, while the six other outputs are ADL
                            // buffers.
                            NullTest = Marshal.AllocCoTaskMem(Marshal.SizeOf(oneSLSMap));

                            // The last argument is 2 here, whereas the compensation methods read
                            // the same config with 1.
                            if ((retStatus = ADL.ADL.ADL_Display_SLSMapConfigX2_Get(adIdx, slsIdx,
                                NullTest,
                                ref numTargets, out slsTargetPtr,
                                ref numModes, out slsModePtr,
                                ref numModeOffset, out modeOffsetPtr,
                                ref numBezelMode, out bezelModePtr,
                                ref numTransientMode, out transientModePtr,
                                ref numSLSOffset, out slsOffsetPtr,
                                2)) == ADL.ADL.ADL_OK)
                            {
                                oneSLSMap = (ADL.ADLSLSMap)Marshal.PtrToStructure(NullTest, oneSLSMap.GetType());

                                bool found = false;
                                foreach (ADL.ADLDisplayMap oneDisplayMap in adlDisplayMaps)
                                {
                                    bool displayMapMatch = false;
                                    // Only desktop maps with as many targets as the span are
                                    // candidates; the map loop stops at the first candidate that
                                    // passes the target check, whether or not a mode then matches.
                                    if (oneDisplayMap.iNumDisplayTarget == oneSLSMap.NumSLSTarget)
                                    {
                                        displayMapMatch = true;

                                        //We need to ensure all targets listed within this map can be found in adlDisplayTargets, or we are guilty of half-true
                                        ADL.ADLSLSTarget target = new ADL.ADLSLSTarget();
                                        // Each span target must appear among the targets of this
                                        // candidate map under the same logical index; one missing
                                        // target disqualifies the map.
                                        for (int i = 0; i < numTargets; i++)
                                        {
                                            target = (ADL.ADLSLSTarget)Marshal.PtrToStructure(new IntPtr(slsTargetPtr.ToInt64() + (i * Marshal.SizeOf(target))), target.GetType());

                                            bool foundSameDisplayMapIdx = false;
                                            foreach (ADL.ADLDisplayTarget oneDisplayTarget in adlDisplayTargets)
                                            {
                                                ADL.ADLDisplayTarget oneAv = oneDisplayTarget;
                                                if (oneAv.DisplayMapIndex.Equals(oneDisplayMap.DisplayMapIndex))
                                                {
                                                    if (oneAv.DisplayID.DisplayLogicalIndex.Equals(target.DisplayTarget.DisplayID.DisplayLogicalIndex))
                                                    {
                                                        foundSameDisplayMapIdx = true;

                                                        break;
                                                    }
                                                }
                                            }

                                            //This one will reject transient display target, which is what we want
                                            if (!foundSameDisplayMapIdx)
                                            {
                                                displayMapMatch = false;
                                                break;
                                            }
                                        }
                                    }

                                    if (displayMapMatch)
                                    {
                                        int numAdapterModes = 0;
                                        List<ADL.ADLMode> adlModes = new List<ADL.ADLMode>();

                                        // Walks every desktop target; for each target of the
                                        // matching map it reloads the possible modes of that
                                        // target's adapter, and the resolution comparison then
                                        // uses whatever mode list was loaded last.
                                        foreach (ADL.ADLDisplayTarget oneADLDisplayTarget in adlDisplayTargets)
                                        {
                                            ADL.ADLDisplayTarget oneAv = oneADLDisplayTarget;
                                            if (oneAv.DisplayMapIndex == oneDisplayMap.DisplayMapIndex)
                                            {
                                                GetAdapterAllPossibleModes(oneAv.DisplayID.DisplayLogicalAdapterIndex, ref numAdapterModes, ref adlModes);
                                            }

                                            if (numAdapterModes > 0)
                                            {
                                                ADL.ADLMode lastMode = new ADL.ADLMode();

                                                foreach (ADL.ADLMode oneAdapterMode in adlModes)
                                                {
                                                    // Consecutive modes with the same resolution are
                                                    // compared only once; because lastMode starts
                                                    // zeroed, the first mode is always compared unless
                                                    // it is 0x0.
                                                    if (oneAdapterMode.XRes != lastMode.XRes || oneAdapterMode.YRes != lastMode.YRes)
                                                    {
                                                        lastMode = oneAdapterMode;

                                                        ADL.ADLSLSMode slsMode = new ADL.ADLSLSMode();
                                                        ADL.ADLBezelTransientMode bezelTransient = new ADL.ADLBezelTransientMode();

                                                        for (int i = 0; i < numModes; i++)
                                                        {
                                                            slsMode = (ADL.ADLSLSMode)Marshal.PtrToStructure(new IntPtr(slsModePtr.ToInt64() + (i * Marshal.SizeOf(slsMode))), slsMode.GetType());

                                                            if (slsMode.displayMode.XRes == oneAdapterMode.XRes && slsMode.displayMode.YRes == oneAdapterMode.YRes)
                                                            {
                                                                found = true;

                                                                break;
                                                            }
                                                        }

                                                        // The search order is normal SLS modes, then bezel
                                                        // modes, then transient modes; the first resolution
                                                        // match ends all three searches.
                                                        if (!found)
                                                        {
                                                            //Not found in typical SLS, try SLS Bezel
                                                            for (int i = 0; i < numBezelMode; i++)
                                                            {
                                                                bezelTransient = (ADL.ADLBezelTransientMode)Marshal.PtrToStructure(new IntPtr(bezelModePtr.ToInt64() + (i * Marshal.SizeOf(bezelTransient))), bezelTransient.GetType());

                                                                if (bezelTransient.DisplayMode.XRes == oneAdapterMode.XRes && bezelTransient.DisplayMode.YRes == oneAdapterMode.YRes)
                                                                {
                                                                    found = true;

                                                                    break;
                                                                }
                                                            }
                                                        }

                                                        if (!found)
                                                        {
                                                            //Not found in typical SLS, not found in SLS Bezel, try transient modes
                                                            for (int i = 0; i < numTransientMode; i++)
                                                            {
                                                                bezelTransient = (ADL.ADLBezelTransientMode)Marshal.PtrToStructure(new IntPtr(transientModePtr.ToInt64() + (i * Marshal.SizeOf(bezelTransient))), bezelTransient.GetType());

                                                                if (bezelTransient.DisplayMode.XRes == oneAdapterMode.XRes && bezelTransient.DisplayMode.YRes == oneAdapterMode.YRes)
                                                                {
                                                                    found = true;

                                                                    break;
                                                                }
                                                            }
                                                        }

                                                        if (found)
                                                        {
                                                            break; //Moving on to full topology processing
                                                        }
                                                    }
                                                } //foreach adapter mode on a given display
                                            }

                                            if (found)
                                            {
                                                // Records the span with the driver's SLS index, the
                                                // hosting desktop map and every desktop target of
                                                // that map, so the desktop rewrite methods can
                                                // resubmit it.
                                                SLSTopology oneSLSGroup = new SLSTopology();

                                                oneSLSGroup.slsMapIdx = slsIdx;
                                                oneSLSGroup.adlSlsMap = oneDisplayMap;
                                                oneSLSGroup.gpuID = gpuID;

                                                oneSLSGroup.adlSlsTargets = new List<ADL.ADLDisplayTarget>();
                                                foreach (ADL.ADLDisplayTarget adlDTargets in adlDisplayTargets)
                                                {
                                                    int toTest = adlDTargets.DisplayMapIndex;
                                                    if (toTest.Equals(oneDisplayMap.DisplayMapIndex))
                                                    {
                                                        oneSLSGroup.adlSlsTargets.Add(adlDTargets);
                                                    }
                                                }

                                                // The list is created lazily, so a bus with no
                                                // active span leaves AllEnabledSLSs_ null.
                                                if (AllEnabledSLSs_ == null) //For very first one
                                                {
                                                    AllEnabledSLSs_ = new List<SLSTopology>();
                                                }

                                                AllEnabledSLSs_.Add(oneSLSGroup); //This will allow us to populate the next table without having to go through all displayMaps again
                                                break;
                                            }
                                        }

                                        break;
                                    }
                                }

                                // The returned indexes are the span's own targets read from the
                                // SLS config, not the targets of the desktop map.
                                if (found)
                                {
                                    //Parse and get the list
                                    ADL.ADLSLSTarget target = new ADL.ADLSLSTarget();
                                    for (int i = 0; i < numTargets; i++)
                                    {
                                        target = (ADL.ADLSLSTarget)Marshal.PtrToStructure(new IntPtr(slsTargetPtr.ToInt64() + (i * Marshal.SizeOf(target))), target.GetType());

                                        desiredDisplays.Add(target.DisplayTarget.DisplayID.DisplayLogicalIndex);
                                    }
                                }
                            }
                        }
                        catch { }
                        finally
                        {
                            if (IntPtr.Zero != NullTest)
                            {
                                Marshal.FreeCoTaskMem(NullTest);
                            }

                            // All six ADL output buffers are released unconditionally after each
                            // span query, including pointers the call left at zero.
                            ADL.ADL.ADL_Main_Memory_Free(slsTargetPtr);
                            ADL.ADL.ADL_Main_Memory_Free(slsModePtr);
                            ADL.ADL.ADL_Main_Memory_Free(modeOffsetPtr);
                            ADL.ADL.ADL_Main_Memory_Free(bezelModePtr);
                            ADL.ADL.ADL_Main_Memory_Free(transientModePtr);
                            ADL.ADL.ADL_Main_Memory_Free(slsOffsetPtr);
                        }
                    }
                }
            }
            catch { }
            finally
            {
                if (IntPtr.Zero != SLSMapIndexBuffer)
                {
                    // The index list buffer is released once, after all spans of the adapter have
                    // been read.
                    ADL.ADL.ADL_Main_Memory_Free(SLSMapIndexBuffer);
                }
            }

            return desiredDisplays;
        }

        //Assigns all the layout types and grid types to the VM
        private void InitLayoutTypes()
        {
            // Test mode publishes four fixed grids and a fixed layout without any ADL call.
            if (testMode_)
            {
                MainVM_.GridsList = new ObservableCollection<XY>();
                MainVM_.GridsList.Add(new XY(6, 1));
                MainVM_.GridsList.Add(new XY(3, 2));
                MainVM_.GridsList.Add(new XY(3, 1));
                MainVM_.GridsList.Add(new XY(2, 1));
                MainVM_.Grid = new XY(6, 1);

                MainVM_.LayoutModesList = new ObservableCollection<LayoutMode>();
                MainVM_.LayoutModesList.Add(LayoutMode.Expand);
                MainVM_.LayoutModesList.Add(LayoutMode.Fill);
                MainVM_.LayoutModesList.Add(LayoutMode.Fill);
                MainVM_.LayoutMode = LayoutMode.Fit;
            }
            else
            {
                if (AllGrids_.Count > 0)
                {
                    AllGrids_.Clear();
                }

                List<int> completedBuses = new List<int>();

                // Fewer than two non-LCD displays produce no grids; PopulateAllGrids then
                // publishes an empty list and Initialize shows the startup error.
                if (AllAdapters_.Count > 0 && AllDisplays_.Count > 1) //Need at least 2 display to contruct a grid
                {
                    foreach (ADL.ADLAdapterInfo oneAdapter in AllAdapters_)
                    {
                        if (!completedBuses.Contains(oneAdapter.BusNumber) && MasterGPUAdIdxs_.Contains(oneAdapter.AdapterIndex))
                        {
                            //Search all SLS, see which ones are part of the current display list
                            completedBuses.Add(oneAdapter.BusNumber);

                            List<ADL.ADLDisplayTarget> adlDisplayTargetList = new List<ADL.ADLDisplayTarget>();
                            foreach (EProDisplay oneEProDisplay in AllDisplays_)
                            {
                                EProDisplay av = oneEProDisplay;
                                //All display on a given bus
                                if (av.busNo == oneAdapter.BusNumber)
                                {
                                    // Targets are built with the bus's master adapter index in
                                    // place of each display's own adapter index.
                                    adlDisplayTargetList.Add(ADLDisplayInfo_To_ADLDisplayTarget(oneAdapter.AdapterIndex, av.adlDisplayInfo));
                                }
                            }

                            IntPtr dtArray = IntPtr.Zero;
                            IntPtr gridArray = IntPtr.Zero;

                            int numGridTypes = 0;
                            int numADLDisplayTargets = adlDisplayTargetList.Count;

                            try
                            {
                                // The target list is copied into a CoTaskMem array because the ADL
                                // call takes a raw pointer to packed structs.
                                dtArray = Marshal.AllocCoTaskMem((Marshal.SizeOf(typeof(ADL.ADLDisplayTarget)) * numADLDisplayTargets));
                                for (int dTargetIdx = 0; dTargetIdx < numADLDisplayTargets; dTargetIdx++)
                                {
                                    Marshal.StructureToPtr(adlDisplayTargetList[dTargetIdx], new IntPtr(dtArray.ToInt64() + (dTargetIdx * Marshal.SizeOf(adlDisplayTargetList[dTargetIdx]))), false);
                                }

                                // Asks the driver which grid shapes these targets can form; the
                                // last argument is passed as 1.
                                if (ADL.ADL.ADL_Adapter_Desktop_SupportedSLSGridTypes_Get(oneAdapter.AdapterIndex, numADLDisplayTargets, dtArray, ref numGridTypes, out gridArray, 1) == ADL.ADL.ADL_OK)
                                {
                                    ADL.ADLSLSGrid oneSLSGrid = new ADL.ADLSLSGrid();

                                    for (int slsGroupIdx = 0; slsGroupIdx < numGridTypes; slsGroupIdx++)
                                    {
                                        oneSLSGrid = (ADL.ADLSLSGrid)Marshal.PtrToStructure(new IntPtr(gridArray.ToInt64() + (slsGroupIdx * Marshal.SizeOf(oneSLSGrid))), oneSLSGrid.GetType());

                                        // Each reported grid is stored in both orientations: after
                                        // the row and column swap, a 3-column by 1-row answer also
                                        // registers 1 column by 3 rows. AddOneGrid merges
                                        // duplicates and collects bus numbers.
                                        AddOneGrid(oneAdapter.BusNumber, oneSLSGrid);

                                        int tempRow = oneSLSGrid.SLSGridColumn;
                                        oneSLSGrid.SLSGridColumn = oneSLSGrid.SLSGridRow;
                                        oneSLSGrid.SLSGridRow = tempRow;

                                        AddOneGrid(oneAdapter.BusNumber, oneSLSGrid);
                                    }
                                }
                            }
                            catch { }
                            finally
                            {
                                if (IntPtr.Zero != gridArray)
                                {
                                    // The grid array is ADL memory and the target array is
                                    // CoTaskMem, so each is returned to its own allocator.
                                    ADL.ADL.ADL_Main_Memory_Free(gridArray);
                                }

                                if (IntPtr.Zero != dtArray)
                                {
                                    Marshal.FreeCoTaskMem(dtArray);
                                }
                            }
                        }
                    }
                }

                // Always runs, even with no grids, so GridsList reflects this scan and
                // Initialize's success test sees an empty list when nothing was found.
                PopulateAllGrids(); //This is the common API

                //Delayed execution
                if (intelligentSetup_)
                {
                    // Automatic setup needs exactly one scanned bus and picks the first stored
                    // grid whose cell count equals the number of non-LCD displays; with four
                    // displays that is 4x1, 1x4 or 2x2, whichever the driver listed first.
                    if (1 == completedBuses.Count) //We only support auto configure if this is true
                    {
                        foreach (EProGrid oneGrid in AllGrids_)
                        {
                            if ((oneGrid.slsGrid.X * oneGrid.slsGrid.Y) == AllDisplays_.Count)
                            {
                                //See if it fits
                                MainVM_.Grid = oneGrid.slsGrid; //This will reset the SLS lists

                                // Ensure_Extended may call ExtendAllDisplays, which runs
                                // Initialize again and rebuilds AllGrids_ and the view-model
                                // lists; the loop never advances past this point, since it either
                                // returns or breaks.
                                Ensure_Extended();

                                //This step is to ensure the adapter actually support the method above
                                if (!AllGrids_.Exists(o => o.slsGrid.Equals(oneGrid.slsGrid)))
                                {
                                    //Nope
                                    MainVM_.Grid = MainVM_.GridsList[0];

                                    return;
                                }

                                //Assign displaying grid IDs to each display, otherwise all the display will be on the same 'cell'
                                List<DisplayViewModel> sortedDVM = new List<DisplayViewModel>();
                                // Displays are placed row by row in list order: colIdx starts at
                                // -1 and wraps to 0 at the column count. For a 3x2 grid the six
                                // displays land at (0,0),(1,0),(2,0),(0,1),(1,1),(2,1).
                                int rowIdx = 0;
                                int colIdx = -1;
                                bool sameResolution = true;
                                foreach (DisplayViewModel dvm in MainVM_.AllDisplaysList)
                                {
                                    DisplayViewModel av = new DisplayViewModel(dvm);

                                    ++colIdx;
                                    if (colIdx == oneGrid.slsGrid.X)
                                    {
                                        colIdx = 0;
                                        ++rowIdx;
                                    }

                                    av.GridLocation = new XY(colIdx, rowIdx);

                                    //Also check for the same resolution to assign default layout
                                    if (sameResolution)
                                    {
                                        XY testRes = MainVM_.AllDisplaysList[0].Resolution;
                                        if (!testRes.Equals(av.Resolution))
                                        {
                                            sameResolution = false;
                                        }
                                    }

                                    sortedDVM.Add(av);
                                }

                                // Filling SLSDisplaysList here is what makes Initialize open the
                                // wizard at Step2.
                                MainVM_.SLSDisplaysList = new ObservableCollection<DisplayViewModel>(sortedDVM);

                                // The grid is now fully populated, so the driver is asked which
                                // layout mode it accepts and the view model's layout is set to it.
                                SetDefaultLayoutMode();

                                break;
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Finds which adapter currently hosts the given SLS target by matching its logical display
        /// index among the desktop targets of adIdx; if none matches or the query fails, adIdx
        /// itself is returned.
        /// </summary>
        private int GetTargetAdapterIndex(int adIdx, ADL.ADLSLSTarget displayTarget)
        {
            int retVal = adIdx;

            int numDisplayMaps = 0;
            IntPtr displayMapPtr = IntPtr.Zero;

            int numDisplayTargets = 0;
            IntPtr displayTargetPtr = IntPtr.Zero;

            try
            {
                int retStatus;
                // A return of 1 is accepted along with ADL_OK, as in GetDisplayMapAndTargets.
                if ((retStatus = ADL.ADL.ADL_Display_DisplayMapConfig_Get(adIdx, ref numDisplayMaps, out displayMapPtr, ref numDisplayTargets, out displayTargetPtr, 1)) == ADL.ADL.ADL_OK
                    || 1 == retStatus)
                {
                    ADL.ADLDisplayTarget oneTarget = new ADL.ADLDisplayTarget();

                    for (int dtIdx = 0; dtIdx < numDisplayTargets; dtIdx++)
                    {
                        oneTarget = (ADL.ADLDisplayTarget)Marshal.PtrToStructure(new IntPtr(displayTargetPtr.ToInt64() + (dtIdx * Marshal.SizeOf(oneTarget))), oneTarget.GetType());

                        if (oneTarget.DisplayID.DisplayLogicalIndex.Equals(displayTarget.DisplayTarget.DisplayID.DisplayLogicalIndex))
                        {
                            retVal = oneTarget.DisplayID.DisplayLogicalAdapterIndex;
                            break;
                        }
                    }
                }
            }
            catch { }
            finally
            {
                if (IntPtr.Zero != displayMapPtr)
                {
                    ADL.ADL.ADL_Main_Memory_Free(displayMapPtr);
                }

                if (IntPtr.Zero != displayTargetPtr)
                {
                    ADL.ADL.ADL_Main_Memory_Free(displayTargetPtr);
                }
            }

            return retVal;
        }

        private void GetDisplayMapAndTargets(int adapterIndex, out List<ADL.ADLDisplayMap> gpuMaps, out List<ADL.ADLDisplayTarget> gpuMapTargets)
        {
            IntPtr gpuMapBuffer = IntPtr.Zero;
            IntPtr gpuTargetBuffer = IntPtr.Zero;

            int numGPUMaps = 0;
            int numGPUMapTargets = 0;

            // Both lists are created before the query, so callers get empty lists, never null,
            // when ADL fails or throws.
            gpuMaps = new List<ADL.ADLDisplayMap>();
            gpuMapTargets = new List<ADL.ADLDisplayTarget>();

            try
            {
                int retStatus;
                // A return of 1 is accepted along with ADL_OK; both packed arrays are then copied
                // out element by element.
                if ((retStatus = ADL.ADL.ADL_Display_DisplayMapConfig_Get(adapterIndex, ref numGPUMaps, out gpuMapBuffer, ref numGPUMapTargets, out gpuTargetBuffer, 1)) == ADL.ADL.ADL_OK
                    || 1 == retStatus)
                {
                    ADL.ADLDisplayMap gpuMap = new ADL.ADLDisplayMap();
                    for (int i = 0; i < numGPUMaps; ++i)
                    {
                        gpuMap = (ADL.ADLDisplayMap)Marshal.PtrToStructure(new IntPtr(gpuMapBuffer.ToInt64() + (i * Marshal.SizeOf(gpuMap))), gpuMap.GetType());
                        gpuMaps.Add(gpuMap);
                    }

                    ADL.ADLDisplayTarget displayTarget = new ADL.ADLDisplayTarget();
                    for (int i = 0; i < numGPUMapTargets; ++i)
                    {
                        displayTarget = (ADL.ADLDisplayTarget)Marshal.PtrToStructure(new IntPtr(gpuTargetBuffer.ToInt64() + (i * Marshal.SizeOf(displayTarget))), displayTarget.GetType());
                        gpuMapTargets.Add(displayTarget);
                    }
                }
            }
            catch { }
            finally
            {
                if (IntPtr.Zero != gpuMapBuffer)
                {
                    ADL.ADL.ADL_Main_Memory_Free(gpuMapBuffer);
                }

                if (IntPtr.Zero != gpuTargetBuffer)
                {
                    ADL.ADL.ADL_Main_Memory_Free(gpuTargetBuffer);
                }
            }
        }


        private bool GetAdapterAllPossibleModes(int adapterIndex, ref int numModes, ref List<ADL.ADLMode> ADLModeList)
        {
            IntPtr modeBuffer = IntPtr.Zero;

            bool found = false;

            try
            {
                // The caller's list is replaced rather than appended to, and numModes is
                // overwritten by ADL, so each call yields only this adapter's modes.
                ADLModeList = new List<ADL.ADLMode>();

                int retStatus;
                if ((retStatus = ADL.ADL.ADL_Display_PossibleMode_Get(adapterIndex, ref numModes, out modeBuffer)) == ADL.ADL.ADL_OK)
                {
                    try
                    {
                        ADL.ADLMode oneMode = new ADL.ADLMode();
                        for (int i = 0; i < numModes; i++)
                        {
                            oneMode = (ADL.ADLMode)Marshal.PtrToStructure(new IntPtr(modeBuffer.ToInt64() + (i * Marshal.SizeOf(oneMode))), oneMode.GetType());

                            ADLModeList.Add(oneMode);
                        }

                        // True only once every mode has been copied out.
                        found = true;
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                // The mode buffer is released unconditionally, including when the query left it at
                // zero.
                ADL.ADL.ADL_Main_Memory_Free(modeBuffer);
            }

            return found;
        }

        private void ExtendAllDisplaysWithLCDAndKeepSLS()
        {
            // Rebuilds the desktop of each bus with one DisplayMapConfig_Set call: LCD displays
            // first as single-target maps, then the recorded spans with only their position
            // changed, then every other display not already inside a span. Maps run left to right
            // within a bus, and each bus starts below the tallest map of the bus before it.
            List<int> allDetectedAdapters = new List<int>();
            List<int> lastDisplayAdIdx = new List<int>();
            List<int> lastDisplayMapIdx = new List<int>();
            List<int> assignedGPUs = new List<int>();

            // allDetectedAdapters starts with every adapter index already owned by a display, so
            // fresh indexes are only taken from adapters that no display uses.
            foreach (EProDisplay oneEProDisplay in AllDisplays_)
            {
                EProDisplay av = oneEProDisplay;
                if (-1 != av.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex)
                {
                    allDetectedAdapters.Add(av.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex);
                }

                if (!assignedGPUs.Contains(av.busNo))
                {
                    assignedGPUs.Add(av.busNo);
                }
            }

            foreach (EProDisplay oneEProLCDDisplay in AllLCDDisplays_)
            {
                EProDisplay av = oneEProLCDDisplay;
                if (-1 != av.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex)
                {
                    allDetectedAdapters.Add(av.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex);
                }

                if (!assignedGPUs.Contains(av.busNo))
                {
                    assignedGPUs.Add(av.busNo);
                }
            }

            int offsetX = 0;
            int offsetY = 0;
            int nextOffsetY = 0;
            int busNoHeight = 0;

            foreach (int oneBusNo in assignedGPUs)
            {
                // Vertical stacking: a bus starts at the sum of the tallest map heights of the
                // buses before it. Example: bus A with 1920x1080 and 2560x1440 displays puts them
                // at (0,0) and (1920,0), and bus B then starts at y = 1440.
                nextOffsetY += busNoHeight;
                busNoHeight = 0;

                offsetX = 0;
                offsetY = nextOffsetY;
                int masterAdIdx = -1;
                List<ADL.ADLDisplayMap> allLCDAndNonSLSDisplayMaps = new List<ADL.ADLDisplayMap>();
                List<ADL.ADLDisplayTarget> allLCDAndNonSLSDisplayTargets = new List<ADL.ADLDisplayTarget>();

                foreach (EProDisplay oneEProLCDDisplay in AllLCDDisplays_)
                {
                    EProDisplay oneAv = oneEProLCDDisplay;
                    if (oneAv.busNo == oneBusNo)
                    {
                        // The first valid adapter index met on this bus becomes masterAdIdx, and
                        // the whole configuration of the bus is submitted through it.
                        if (-1 == masterAdIdx
                            && -1 != oneAv.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex)
                        {
                            masterAdIdx = oneAv.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex;
                        }

                        // Map indexes are shared across buses through lastDisplayMapIdx, so each
                        // new single-target map gets the lowest index not yet handed out.
                        int displayMapIndex = NewDisplayMapIndex(lastDisplayMapIdx);
                        lastDisplayMapIdx.Add(displayMapIndex);

                        ADL.ADLDisplayTarget LCDDisplayTarget = ADLDisplayInfo_To_ADLDisplayTarget(-1, oneAv.adlDisplayInfo);
                        LCDDisplayTarget.DisplayMapIndex = displayMapIndex;

                        // A display with no adapter index, or one whose index an earlier map
                        // already took, is moved to the first adapter on this bus that nothing
                        // uses yet; if none is left it gets -1.
                        if (-1 == LCDDisplayTarget.DisplayID.DisplayLogicalAdapterIndex
                            || lastDisplayAdIdx.Contains(LCDDisplayTarget.DisplayID.DisplayLogicalAdapterIndex))
                        {
                            int newAdapterIndex = -1;

                            //Take the first unused adapter on this bus
                            foreach (ADL.ADLAdapterInfo oneAdapter in AllAdapters_)
                            {
                                if (oneAdapter.BusNumber == oneBusNo && !allDetectedAdapters.Contains(oneAdapter.AdapterIndex))
                                {
                                    newAdapterIndex = oneAdapter.AdapterIndex;
                                    allDetectedAdapters.Add(newAdapterIndex);

                                    break;
                                }
                            }

                            LCDDisplayTarget.DisplayID.DisplayLogicalAdapterIndex = newAdapterIndex;
                        }

                        lastDisplayAdIdx.Add(LCDDisplayTarget.DisplayID.DisplayLogicalAdapterIndex);

                        allLCDAndNonSLSDisplayTargets.Add(LCDDisplayTarget);

                        // Single-target map at the display's native resolution, 32-bit colour, 60
                        // Hz and orientation 0, placed at the running offset.
                        ADL.ADLDisplayMap LCDDisplayMap = new ADL.ADLDisplayMap();
                        LCDDisplayMap.DisplayMapIndex = displayMapIndex;
                        LCDDisplayMap.iNumDisplayTarget = 1;
                        LCDDisplayMap.iFirstDisplayTargetArrayIndex = 0;
                        LCDDisplayMap.ADLMode = new ADL.ADLMode();
                        LCDDisplayMap.ADLMode.AdapterIndex = LCDDisplayTarget.DisplayID.DisplayLogicalAdapterIndex;
                        LCDDisplayMap.ADLMode.ColourDepth = 32;
                        LCDDisplayMap.ADLMode.ModeFlag = 0;
                        LCDDisplayMap.ADLMode.Orientation = 0;
                        LCDDisplayMap.ADLMode.RefreshRate = 60;
                        LCDDisplayMap.ADLMode.XRes = oneAv.nativeRes.X;
                        LCDDisplayMap.ADLMode.YRes = oneAv.nativeRes.Y;
                        LCDDisplayMap.ADLMode.XPos = offsetX;
                        LCDDisplayMap.ADLMode.YPos = offsetY;
                        offsetX += LCDDisplayMap.ADLMode.XRes;
                        if (LCDDisplayMap.ADLMode.YRes > busNoHeight)
                        {
                            busNoHeight = LCDDisplayMap.ADLMode.YRes;
                        }

                        allLCDAndNonSLSDisplayMaps.Add(LCDDisplayMap);
                    }
                }

                // Logical indexes of displays inside spans on this bus, so that they are not added
                // a second time as extended displays.
                List<int> alreadyAssignedDisplays = new List<int>();
                if (null != AllEnabledSLSs_ && AllEnabledSLSs_.Count > 0)
                {
                    foreach (SLSTopology oneTopology in AllEnabledSLSs_)
                    {
                        SLSTopology oneAv = oneTopology;
                        int toTest = oneAv.gpuID;
                        if (toTest.Equals(oneBusNo))
                        {
                            foreach (ADL.ADLDisplayTarget oTarget in oneAv.adlSlsTargets)
                            {
                                ADL.ADLDisplayTarget oneAv2 = oTarget;
                                alreadyAssignedDisplays.Add(oneAv2.DisplayID.DisplayLogicalIndex);
                            }

                            // The span's stored desktop map is reused with only XPos and YPos
                            // changed, and all its targets follow it unchanged.
                            ADL.ADLDisplayMap oneDisplayMap = oneAv.adlSlsMap;
                            
                            oneDisplayMap.ADLMode.XPos = offsetX;
                            oneDisplayMap.ADLMode.YPos = offsetY;
                            offsetX += oneDisplayMap.ADLMode.XRes;
                            if (oneDisplayMap.ADLMode.YRes > busNoHeight)
                            {
                                busNoHeight = oneDisplayMap.ADLMode.YRes;
                            }
                            allLCDAndNonSLSDisplayMaps.Add(oneDisplayMap);

                            foreach (ADL.ADLDisplayTarget tDisplayTarget in oneAv.adlSlsTargets)
                            {
                                allLCDAndNonSLSDisplayTargets.Add(tDisplayTarget);
                            }

                            lastDisplayMapIdx.Add(oneDisplayMap.DisplayMapIndex);
                            allDetectedAdapters.Add(oneDisplayMap.ADLMode.AdapterIndex);
                            lastDisplayAdIdx.Add(oneDisplayMap.ADLMode.AdapterIndex);

                            if (-1 == masterAdIdx)
                            {
                                masterAdIdx = oneDisplayMap.ADLMode.AdapterIndex;
                            }
                        }
                    } 
                }

                foreach (EProDisplay oneEProDisplay in AllDisplays_)
                {
                    EProDisplay av = oneEProDisplay;
                    if (av.busNo == oneBusNo)
                    {
                        bool found = false;
                        // A non-LCD display is matched against span members by logical index only.
                        foreach (int oTargetDisplayIdx in alreadyAssignedDisplays)
                        {
                            if (av.adlDisplayInfo.DisplayID.DisplayLogicalIndex == oTargetDisplayIdx)
                            {
                                found = true;

                                break;
                            }
                        }

                        if (!found)
                        {
                            if (-1 == masterAdIdx
                                && -1 != av.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex)
                            {
                                masterAdIdx = av.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex;
                            }

                            int displayMapIndex = NewDisplayMapIndex(lastDisplayMapIdx);
                            lastDisplayMapIdx.Add(displayMapIndex);

                            ADL.ADLDisplayTarget newDisplayTarget = ADLDisplayInfo_To_ADLDisplayTarget(-1, av.adlDisplayInfo);
                            newDisplayTarget.DisplayMapIndex = displayMapIndex;

                            if (-1 == newDisplayTarget.DisplayID.DisplayLogicalAdapterIndex
                                || lastDisplayAdIdx.Contains(newDisplayTarget.DisplayID.DisplayLogicalAdapterIndex))
                            {
                                int newAdapterIndex = -1;

                                //Take the first unused adapter on this bus
                                foreach (ADL.ADLAdapterInfo oneAdapter in AllAdapters_)
                                {
                                    if (oneAdapter.BusNumber == oneBusNo && !allDetectedAdapters.Contains(oneAdapter.AdapterIndex))
                                    {
                                        newAdapterIndex = oneAdapter.AdapterIndex;
                                        allDetectedAdapters.Add(newAdapterIndex);

                                        break;
                                    }
                                }

                                newDisplayTarget.DisplayID.DisplayLogicalAdapterIndex = newAdapterIndex;
                            }

                            lastDisplayAdIdx.Add(newDisplayTarget.DisplayID.DisplayLogicalAdapterIndex);

                            allLCDAndNonSLSDisplayTargets.Add(newDisplayTarget);

                            ADL.ADLDisplayMap newDisplayMap = new ADL.ADLDisplayMap();
                            newDisplayMap.DisplayMapIndex = displayMapIndex;
                            newDisplayMap.iNumDisplayTarget = 1;
                            newDisplayMap.iFirstDisplayTargetArrayIndex = 0;
                            newDisplayMap.ADLMode = new ADL.ADLMode();
                            newDisplayMap.ADLMode.AdapterIndex = newDisplayTarget.DisplayID.DisplayLogicalAdapterIndex;
                            newDisplayMap.ADLMode.ColourDepth = 32;
                            newDisplayMap.ADLMode.ModeFlag = 0;
                            newDisplayMap.ADLMode.Orientation = 0;
                            newDisplayMap.ADLMode.RefreshRate = 60;
                            newDisplayMap.ADLMode.XRes = av.nativeRes.X;
                            newDisplayMap.ADLMode.YRes = av.nativeRes.Y;
                            newDisplayMap.ADLMode.XPos = offsetX;
                            newDisplayMap.ADLMode.YPos = offsetY;
                            offsetX += newDisplayMap.ADLMode.XRes;
                            if (newDisplayMap.ADLMode.YRes > busNoHeight)
                            {
                                busNoHeight = newDisplayMap.ADLMode.YRes;
                            }

                            allLCDAndNonSLSDisplayMaps.Add(newDisplayMap);
                        }
                    }
                }

                // The per-bus lists are flattened into packed arrays for the single
                // DisplayMapConfig_Set call of this bus.
                ADL.ADLDisplayMap[] outputMaps = allLCDAndNonSLSDisplayMaps.ToArray();
                ADL.ADLDisplayTarget[] outputTargets = allLCDAndNonSLSDisplayTargets.ToArray();
                int numDisplayMaps = allLCDAndNonSLSDisplayMaps.Count;
                int numDisplayTargets = allLCDAndNonSLSDisplayTargets.Count;

                IntPtr outputMapBuffer = IntPtr.Zero;
                IntPtr outputTargetBuffer = IntPtr.Zero;
                try
                {
                    // If a bus contributes no maps, indexing outputMaps[0] throws, the catch
                    // swallows it and nothing is submitted for that bus.
                    outputMapBuffer = Marshal.AllocCoTaskMem((Marshal.SizeOf(outputMaps[0]) * numDisplayMaps));
                    for (int i = 0; i < numDisplayMaps; ++i)
                    {
                        Marshal.StructureToPtr(outputMaps[i], new IntPtr(outputMapBuffer.ToInt64() + (i * Marshal.SizeOf(outputMaps[i]))), false);
                    }
                    outputTargetBuffer = Marshal.AllocCoTaskMem((Marshal.SizeOf(outputTargets[0]) * numDisplayTargets));
                    for (int i = 0; i < numDisplayTargets; ++i)
                    {
                        Marshal.StructureToPtr(outputTargets[i], new IntPtr(outputTargetBuffer.ToInt64() + (i * Marshal.SizeOf(outputTargets[i]))), false);
                    }
                    ADL.ADL.ADL_Display_DisplayMapConfig_Set(masterAdIdx, numDisplayMaps, outputMapBuffer, numDisplayTargets, outputTargetBuffer);
                }
                catch { }
                finally
                {
                    if (IntPtr.Zero != outputMapBuffer)
                    {
                        Marshal.FreeCoTaskMem(outputMapBuffer);
                    }
                    if (IntPtr.Zero != outputTargetBuffer)
                    {
                        Marshal.FreeCoTaskMem(outputTargetBuffer);
                    }
                }
            }
        }

        private void ExtendAllDisplays()
        {
            // Same per-bus rewrite as ExtendAllDisplaysWithLCDAndKeepSLS, but without LCD displays
            // and without skipping span members: spans go first, then every non-LCD display on the
            // bus gets its own single-target map, and afterwards Initialize(false) re-reads the
            // whole state.
            List<int> allDetectedAdapters = new List<int>();
            List<int> lastDisplayAdIdx = new List<int>();
            List<int> lastDisplayMapIdx = new List<int>();
            List<int> assignedGPUs = new List<int>();

            foreach (EProDisplay oneEProDisplay in AllDisplays_)
            {
                if (-1 != oneEProDisplay.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex)
                {
                    allDetectedAdapters.Add(oneEProDisplay.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex);
                }

                if (!assignedGPUs.Contains(oneEProDisplay.busNo))
                {
                    assignedGPUs.Add(oneEProDisplay.busNo);
                }
            }

            int offsetX = 0;
            int offsetY = 0;
            int nextOffsetY = 0;
            int busNoHeight = 0;

            foreach (int oneBusNo in assignedGPUs)
            {
                nextOffsetY += busNoHeight;
                busNoHeight = 0;

                offsetX = 0;
                offsetY = nextOffsetY;
                int masterAdIdx = -1;
                List<ADL.ADLDisplayMap> allLCDAndNonSLSDisplayMaps = new List<ADL.ADLDisplayMap>();
                List<ADL.ADLDisplayTarget> allLCDAndNonSLSDisplayTargets = new List<ADL.ADLDisplayTarget>();

                // Spans recorded for this bus come first, so masterAdIdx is taken from a span's
                // adapter whenever the bus has one.
                if (null != AllEnabledSLSs_ && AllEnabledSLSs_.Count > 0)
                {
                    foreach (SLSTopology oneTopology in AllEnabledSLSs_)
                    {
                        int toTest = oneTopology.gpuID;
                        if (toTest.Equals(oneBusNo))
                        {
                            ADL.ADLDisplayMap oneDisplayMap = oneTopology.adlSlsMap;

                            oneDisplayMap.ADLMode.XPos = offsetX;
                            oneDisplayMap.ADLMode.YPos = offsetY;
                            offsetX += oneDisplayMap.ADLMode.XRes;
                            if (oneDisplayMap.ADLMode.YRes > busNoHeight)
                            {
                                busNoHeight = oneDisplayMap.ADLMode.YRes;
                            }
                            allLCDAndNonSLSDisplayMaps.Add(oneDisplayMap);

                            foreach (ADL.ADLDisplayTarget tDisplayTarget in oneTopology.adlSlsTargets)
                            {
                                allLCDAndNonSLSDisplayTargets.Add(tDisplayTarget);
                            }

                            lastDisplayMapIdx.Add(oneDisplayMap.DisplayMapIndex);
                            allDetectedAdapters.Add(oneDisplayMap.ADLMode.AdapterIndex);
                            lastDisplayAdIdx.Add(oneDisplayMap.ADLMode.AdapterIndex);

                            if (-1 == masterAdIdx)
                            {
                                masterAdIdx = oneDisplayMap.ADLMode.AdapterIndex;
                            }
                        }
                    }
                }

                foreach (EProDisplay oneEProDisplay in AllDisplays_)
                {
                    EProDisplay oneAv = oneEProDisplay;
                    if (oneAv.busNo == oneBusNo)
                    {
                        if (-1 == masterAdIdx
                            && -1 != oneAv.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex)
                        {
                            masterAdIdx = oneAv.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex;
                        }

                        // Indexes come from the same shared list as the span maps added above, so
                        // a new map never reuses a span's index registered before it.
                        int displayMapIndex = NewDisplayMapIndex(lastDisplayMapIdx);
                        lastDisplayMapIdx.Add(displayMapIndex);

                        ADL.ADLDisplayTarget newDisplayTarget = ADLDisplayInfo_To_ADLDisplayTarget(-1, oneAv.adlDisplayInfo);
                        newDisplayTarget.DisplayMapIndex = displayMapIndex;

                        if (-1 == newDisplayTarget.DisplayID.DisplayLogicalAdapterIndex
                            || lastDisplayAdIdx.Contains(newDisplayTarget.DisplayID.DisplayLogicalAdapterIndex))
                        {
                            int newAdapterIndex = -1;

                            //Take the first unused adapter on this bus
                            foreach (ADL.ADLAdapterInfo oneAdapter in AllAdapters_)
                            {
                                if (oneAdapter.BusNumber == oneBusNo && !allDetectedAdapters.Contains(oneAdapter.AdapterIndex))
                                {
                                    newAdapterIndex = oneAdapter.AdapterIndex;
                                    allDetectedAdapters.Add(newAdapterIndex);

                                    break;
                                }
                            }

                            newDisplayTarget.DisplayID.DisplayLogicalAdapterIndex = newAdapterIndex;
                        }

                        lastDisplayAdIdx.Add(newDisplayTarget.DisplayID.DisplayLogicalAdapterIndex);

                        allLCDAndNonSLSDisplayTargets.Add(newDisplayTarget);

                        ADL.ADLDisplayMap newDisplayMap = new ADL.ADLDisplayMap();
                        newDisplayMap.DisplayMapIndex = displayMapIndex;
                        newDisplayMap.iNumDisplayTarget = 1;
                        newDisplayMap.iFirstDisplayTargetArrayIndex = 0;
                        newDisplayMap.ADLMode = new ADL.ADLMode();
                        newDisplayMap.ADLMode.AdapterIndex = newDisplayTarget.DisplayID.DisplayLogicalAdapterIndex;
                        newDisplayMap.ADLMode.ColourDepth = 32;
                        newDisplayMap.ADLMode.ModeFlag = 0;
                        newDisplayMap.ADLMode.Orientation = 0;
                        newDisplayMap.ADLMode.RefreshRate = 60;
                        newDisplayMap.ADLMode.XRes = oneAv.nativeRes.X;
                        newDisplayMap.ADLMode.YRes = oneAv.nativeRes.Y;
                        newDisplayMap.ADLMode.XPos = offsetX;
                        // Positions follow the same left-to-right, bus-by-bus stacking as the
                        // LCD-aware version.
                        newDisplayMap.ADLMode.YPos = offsetY;
                        offsetX += newDisplayMap.ADLMode.XRes;
                        if (newDisplayMap.ADLMode.YRes > busNoHeight)
                        {
                            busNoHeight = newDisplayMap.ADLMode.YRes;
                        }

                        allLCDAndNonSLSDisplayMaps.Add(newDisplayMap);
                    }
                }

                ADL.ADLDisplayMap[] outputMaps = allLCDAndNonSLSDisplayMaps.ToArray();
                ADL.ADLDisplayTarget[] outputTargets = allLCDAndNonSLSDisplayTargets.ToArray();
                int numDisplayMaps = allLCDAndNonSLSDisplayMaps.Count;
                int numDisplayTargets = allLCDAndNonSLSDisplayTargets.Count;

                IntPtr outputMapBuffer = IntPtr.Zero;
                IntPtr outputTargetBuffer = IntPtr.Zero;
                try
                {
                    outputMapBuffer = Marshal.AllocCoTaskMem((Marshal.SizeOf(outputMaps[0]) * numDisplayMaps));
                    for (int i = 0; i < numDisplayMaps; ++i)
                    {
                        Marshal.StructureToPtr(outputMaps[i], new IntPtr(outputMapBuffer.ToInt64() + (i * Marshal.SizeOf(outputMaps[i]))), false);
                    }
                    outputTargetBuffer = Marshal.AllocCoTaskMem((Marshal.SizeOf(outputTargets[0]) * numDisplayTargets));
                    for (int i = 0; i < numDisplayTargets; ++i)
                    {
                        Marshal.StructureToPtr(outputTargets[i], new IntPtr(outputTargetBuffer.ToInt64() + (i * Marshal.SizeOf(outputTargets[i]))), false);
                    }
                    // Each bus is submitted through its own masterAdIdx; a bus with no valid
                    // adapter index submits through -1.
                    ADL.ADL.ADL_Display_DisplayMapConfig_Set(masterAdIdx, numDisplayMaps, outputMapBuffer, numDisplayTargets, outputTargetBuffer);
                }
                catch { }
                finally
                {
                    if (IntPtr.Zero != outputMapBuffer)
                    {
                        Marshal.FreeCoTaskMem(outputMapBuffer);
                    }
                    if (IntPtr.Zero != outputTargetBuffer)
                    {
                        Marshal.FreeCoTaskMem(outputTargetBuffer);
                    }
                }
            }

            //Refresh everything
            Initialize(false);
        }

        private bool CreateSLS()
        {
            List<ADL.ADLSLSTarget> adlSLSTargets;
            List<ADL.ADLSLSOffset> adlCompensateTargets;
            ADL.ADLSLSMap adlSLSMap = new ADL.ADLSLSMap();

            CompensateType compensation = CompensateType.None;

            // Fails without touching the driver when the view model does not describe a complete,
            // consistent grid.
            bool success = ViewModel_ToADLSLS(ref compensation, ref adlSLSMap, out adlSLSTargets, out adlCompensateTargets);

            if (success)
            {
                success = false;

                int numSLSTargets = adlSLSTargets.Count;

                IntPtr targetArray = IntPtr.Zero;

                // Create receives option 10 for bezel compensation and 0 otherwise. The map type
                // is 1 when the map orientation is 0, which includes mixed rotations (see
                // ViewModel_ToADLSLS), and 2 otherwise.
                int currentSLSOption = CompensateType.Bezel == compensation ? 10 : 0;
                int currentSLSMapType = 0 == adlSLSMap.Orientation ? 1 : 2;

                int numRequiredSLSModeIn = 0;
                int validatedSLSMapIndex = 0;
                int createdSLSMapIndex = 0;

                try
                {
                    //Serialized array
                    targetArray = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(ADL.ADLSLSTarget)) * numSLSTargets);
                    // Targets are serialized into one packed CoTaskMem array shared by the Valid
                    // and Create calls.
                    for (int i = 0; i < numSLSTargets; ++i)
                    {
                        Marshal.StructureToPtr(adlSLSTargets[i], new IntPtr(targetArray.ToInt64() + (i * Marshal.SizeOf(adlSLSTargets[i]))), false);
                    }

                    // The layout is validated first, and Create runs only after Valid returns
                    // ADL_OK; both receive the same map, target array and map type.
                    if (ADL.ADL.ADL_Display_SLSMapConfig_Valid(adlSLSMap.AdapterIndex, adlSLSMap, numSLSTargets, targetArray, ref numRequiredSLSModeIn, ref validatedSLSMapIndex, currentSLSMapType) == ADL.ADL.ADL_OK
                        && ADL.ADL.ADL_Display_SLSMapConfig_Create(adlSLSMap.AdapterIndex, adlSLSMap, numSLSTargets, targetArray, currentSLSOption, ref createdSLSMapIndex, currentSLSMapType) == ADL.ADL.ADL_OK)
                    {
                        success = true;

                        // Compensation is applied through the adapter that hosts the first
                        // (top-left) target, which may differ from the adapter the map was created
                        // on.
                        int targetAdapterIndex = GetTargetAdapterIndex(adlSLSMap.AdapterIndex, adlSLSTargets[0]);

                        // Overlap and bezel compensation are mutually exclusive here, and their
                        // results do not change success.
                        if (CompensateType.Bezel != compensation)
                        {
                            if (CompensateType.Overlap == compensation)
                            {
                                ApplyOverlapComp(targetAdapterIndex, createdSLSMapIndex, adlCompensateTargets);
                            }
                        }
                        else
                        {
                            ApplyBezelComp(targetAdapterIndex, createdSLSMapIndex, adlCompensateTargets);
                        }

                        // The new span is recorded with a zeroed desktop map apart from its
                        // adapter index; gpuID stays 0 if no stored adapter has that index.
                        SLSTopology newSLS = new SLSTopology();
                        newSLS.slsMapIdx = createdSLSMapIndex;
                        newSLS.adlSlsMap = new ADL.ADLDisplayMap(); //SLS map doesn't need this
                        newSLS.adlSlsMap.ADLMode = new ADL.ADLMode(); //SLS map doesn't need this
                        newSLS.adlSlsTargets = new List<ADL.ADLDisplayTarget>();
                        foreach (ADL.ADLSLSTarget target in adlSLSTargets)
                        {
                            newSLS.adlSlsTargets.Add(target.DisplayTarget);
                        }
                        newSLS.adlSlsMap.ADLMode.AdapterIndex = targetAdapterIndex;
                        foreach (ADL.ADLAdapterInfo oneAdapterInfo in AllAdapters_)
                        {
                            if (oneAdapterInfo.AdapterIndex == targetAdapterIndex)
                            {
                                newSLS.gpuID = oneAdapterInfo.BusNumber;
                                break;
                            }
                        }

                        if (AllEnabledSLSs_ == null)
                        {
                            AllEnabledSLSs_ = new List<SLSTopology>();
                        }

                        AllEnabledSLSs_.Add(newSLS);

                        // A copy is kept before AllEnabledSLSs_ is cleared and refilled from the
                        // driver, bus by bus.
                        List<SLSTopology> savedSLS = new List<SLSTopology>(AllEnabledSLSs_);

                        //Re-read the SLS topologies from the driver for the GPUs in use
                        AllEnabledSLSs_.Clear();
                        // Refills through GetActiveSLSDisplays for the first master adapter of
                        // each bus, the same selection InitAvailableDisplays uses.
                        List<int> completedBuses = new List<int>();
                        foreach (ADL.ADLAdapterInfo oneAdapter in AllAdapters_)
                        {
                            if (!completedBuses.Contains(oneAdapter.BusNumber) && MasterGPUAdIdxs_.Contains(oneAdapter.AdapterIndex))
                            {
                                completedBuses.Add(oneAdapter.BusNumber);
                                bool slsDisabled = false;
                                GetActiveSLSDisplays(oneAdapter.AdapterIndex, oneAdapter.BusNumber, ref slsDisabled);
                            }
                        }

                        // If the driver now reports fewer spans than were recorded, every saved
                        // span, including the new one, is resubmitted through EnableAllSLS.
                        if (AllEnabledSLSs_.Count < savedSLS.Count)
                        {
                            //There is a distinct possibility things went wrong because user is rebuilding a brand new SLS when a previously LCD extended now belongs to a new SLS
                            EnableAllSLS(savedSLS);
                        }
                    }
                }
                catch { }
                finally
                {
                    if (IntPtr.Zero != targetArray)
                    {
                        // The target array is freed whether creation succeeded or threw.
                        Marshal.FreeCoTaskMem(targetArray);
                    }
                }

                if (success)
                {
                    // Selection and placed displays are cleared only after a successful creation,
                    // so a failed attempt keeps the user's arrangement for a retry.
                    MainVM_.SelectedDisplay = null;
                    MainVM_.SLSDisplaysList = new ObservableCollection<DisplayViewModel>();

                    // The desktop is rebuilt so LCD and leftover displays are extended next to the
                    // spans that now exist.
                    ExtendAllDisplaysWithLCDAndKeepSLS();
                }
            }

            return success;
        }

        private void EnableAllSLS(List<SLSTopology> desiredSLS)
        {
            //Find number of bus numbers
            List<int> allBusNo = new List<int>();

            // Resubmits only the given spans, one DisplayMapConfig_Set per bus found among the
            // non-LCD displays. offsetX is not reset between buses and offsetY stays 0, so all
            // spans line up on one row; a bus without any given span ends in the catch with
            // nothing sent.
            foreach (EProDisplay oneEProDisplay in AllDisplays_)
            {
                if (!allBusNo.Contains(oneEProDisplay.busNo))
                {
                    allBusNo.Add(oneEProDisplay.busNo);
                }
            }

            List<int> allDetectedAdapters = new List<int>();
            List<int> lastDisplayAdIdx = new List<int>();
            List<int> lastDisplayMapIdx = new List<int>();

            int offsetX = 0;
            int offsetY = 0;
            foreach (int oneBusNo in allBusNo)
            {
                int masterAdIdx = -1;
                
                List<ADL.ADLDisplayMap> allLCDAndNonSLSDisplayMaps = new List<ADL.ADLDisplayMap>();
                List<ADL.ADLDisplayTarget> allLCDAndNonSLSDisplayTargets = new List<ADL.ADLDisplayTarget>();

                if (null != desiredSLS && desiredSLS.Count > 0)
                {
                    foreach (SLSTopology oneTopology in desiredSLS)
                    {
                        int toTest = oneTopology.gpuID;
                        if (toTest.Equals(oneBusNo))
                        {
                            ADL.ADLDisplayMap oneDisplayMap = oneTopology.adlSlsMap;

                            oneDisplayMap.ADLMode.XPos = offsetX;
                            oneDisplayMap.ADLMode.YPos = offsetY;
                            // Spans recorded by CreateSLS carry a zeroed mode, so they add nothing
                            // to offsetX.
                            offsetX += oneDisplayMap.ADLMode.XRes;

                            allLCDAndNonSLSDisplayMaps.Add(oneDisplayMap);

                            foreach (ADL.ADLDisplayTarget tDisplayTarget in oneTopology.adlSlsTargets)
                            {
                                allLCDAndNonSLSDisplayTargets.Add(tDisplayTarget);
                            }

                            lastDisplayMapIdx.Add(oneDisplayMap.DisplayMapIndex);
                            allDetectedAdapters.Add(oneDisplayMap.ADLMode.AdapterIndex);
                            lastDisplayAdIdx.Add(oneDisplayMap.ADLMode.AdapterIndex);

                            if (-1 == masterAdIdx)
                            {
                                masterAdIdx = oneDisplayMap.ADLMode.AdapterIndex;
                            }
                        }
                    }
                }

                ADL.ADLDisplayMap[] outputMaps = allLCDAndNonSLSDisplayMaps.ToArray();
                ADL.ADLDisplayTarget[] outputTargets = allLCDAndNonSLSDisplayTargets.ToArray();
                int numDisplayMaps = allLCDAndNonSLSDisplayMaps.Count;
                int numDisplayTargets = allLCDAndNonSLSDisplayTargets.Count;

                IntPtr outputMapBuffer = IntPtr.Zero;
                IntPtr outputTargetBuffer = IntPtr.Zero;
                try
                {
                    outputMapBuffer = Marshal.AllocCoTaskMem((Marshal.SizeOf(outputMaps[0]) * numDisplayMaps));
                    for (int i = 0; i < numDisplayMaps; ++i)
                    {
                        Marshal.StructureToPtr(outputMaps[i], new IntPtr(outputMapBuffer.ToInt64() + (i * Marshal.SizeOf(outputMaps[i]))), false);
                    }

                    outputTargetBuffer = Marshal.AllocCoTaskMem((Marshal.SizeOf(outputTargets[0]) * numDisplayTargets));
                    for (int i = 0; i < numDisplayTargets; ++i)
                    {
                        Marshal.StructureToPtr(outputTargets[i], new IntPtr(outputTargetBuffer.ToInt64() + (i * Marshal.SizeOf(outputTargets[i]))), false);
                    }

                    ADL.ADL.ADL_Display_DisplayMapConfig_Set(masterAdIdx, numDisplayMaps, outputMapBuffer, numDisplayTargets, outputTargetBuffer);
                }
                catch { }
                finally
                {
                    if (IntPtr.Zero != outputMapBuffer)
                    {
                        Marshal.FreeCoTaskMem(outputMapBuffer);
                    }

                    if (IntPtr.Zero != outputTargetBuffer)
                    {
                        Marshal.FreeCoTaskMem(outputTargetBuffer);
                    }
                }
            }

        }

        private bool ApplyBezelComp(int adIdx, int slsMapIndex, List<ADL.ADLSLSOffset> adlCompensateTargets)
        {
            bool success = false;

            // At least two offset entries are needed; fewer returns false without any ADL call.
            if (null != adlCompensateTargets && adlCompensateTargets.Count > 1)
            {
                success = true;
            }

            if (success)
            {
                ADL.ADLSLSMap currentSLSMap = new ADL.ADLSLSMap();

                int slsXRes = 0;
                int slsYRes = 0;

                IntPtr slsMapPtr = IntPtr.Zero;
                int numSLSTarget = 0;
                IntPtr slsTargetPtr = IntPtr.Zero;
                int numSLSModeIn = 0;
                IntPtr slsModePtr = IntPtr.Zero;
                int numModeOffsetIn = 0;
                IntPtr modeOffsetPtr = IntPtr.Zero;
                int numBezelModeIn = 0;
                IntPtr bezelModePtr = IntPtr.Zero;
                int numTransientModeIn = 0;
                IntPtr transientModePtr = IntPtr.Zero;
                int numSLSOffsetIn = 0;
                IntPtr slsOffsetPtr = IntPtr.Zero;

                success = false;
                try
                {
                    slsMapPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(currentSLSMap));

                    // Reads the newly created span with the last argument 1; compensation
                    // continues only if exactly one transient mode is reported.
                    if (ADL.ADL.ADL_OK == ADL.ADL.ADL_Display_SLSMapConfigX2_Get(adIdx, slsMapIndex,
                        slsMapPtr,
                        ref numSLSTarget, out slsTargetPtr,
                        ref numSLSModeIn, out slsModePtr,
                        ref numModeOffsetIn, out modeOffsetPtr,
                        ref numBezelModeIn, out bezelModePtr,
                        ref numTransientModeIn, out transientModePtr,
                        ref numSLSOffsetIn, out slsOffsetPtr,
                        1))
                    {
                        currentSLSMap = (ADL.ADLSLSMap)Marshal.PtrToStructure(slsMapPtr, currentSLSMap.GetType());

                        if (1 == numTransientModeIn)
                        {
                            ADL.ADLSLSMode targetMode = new ADL.ADLSLSMode();
                            targetMode = (ADL.ADLSLSMode)Marshal.PtrToStructure(new IntPtr(transientModePtr.ToInt64()), targetMode.GetType());

                            // The single transient entry supplies the span resolution that becomes
                            // the new desktop size.
                            slsXRes = targetMode.displayMode.XRes;
                            slsYRes = targetMode.displayMode.YRes;

                            success = true;
                        }
                    }
                }
                catch { }
                finally
                {
                    if (IntPtr.Zero != slsMapPtr)
                    {
                        Marshal.FreeCoTaskMem(slsMapPtr);
                    }

                    ADL.ADL.ADL_Main_Memory_Free(slsTargetPtr);
                    ADL.ADL.ADL_Main_Memory_Free(slsModePtr);
                    ADL.ADL.ADL_Main_Memory_Free(modeOffsetPtr);
                    ADL.ADL.ADL_Main_Memory_Free(bezelModePtr);
                    ADL.ADL.ADL_Main_Memory_Free(transientModePtr);
                    ADL.ADL.ADL_Main_Memory_Free(slsOffsetPtr);
                }

                if (success)
                {
                    ADL.ADLMode nativeMode = new ADL.ADLMode();

                    int numModeIn = 0;
                    IntPtr nativeModeIn = IntPtr.Zero;
                    try
                    {
                        // Takes the adapter's current mode (display index -1) as a template, swaps
                        // in the transient resolution and writes it back, keeping the other mode
                        // fields.
                        if (ADL.ADL.ADL_OK == ADL.ADL.ADL_Display_Modes_Get(adIdx, -1, ref numModeIn, out nativeModeIn))
                        {
                            nativeMode = (ADL.ADLMode)Marshal.PtrToStructure(new IntPtr(nativeModeIn.ToInt64()), nativeMode.GetType());

                            nativeMode.XRes = slsXRes;
                            nativeMode.YRes = slsYRes;

                            IntPtr modeArray = IntPtr.Zero;

                            try
                            {
                                modeArray = Marshal.AllocCoTaskMem(Marshal.SizeOf(nativeMode));
                                Marshal.StructureToPtr(nativeMode, new IntPtr(modeArray.ToInt64()), false);

                                if (ADL.ADL.ADL_OK == ADL.ADL.ADL_Display_Modes_Set(adIdx, -1, 1, modeArray))
                                {
                                    success = true;
                                }
                            }
                            catch { }
                            finally
                            {
                                if (IntPtr.Zero != modeArray)
                                {
                                    Marshal.FreeCoTaskMem(modeArray);
                                }
                            }
                        }
                    }
                    catch { }
                    finally
                    {
                        if (IntPtr.Zero != nativeModeIn)
                        {
                            ADL.ADL.ADL_Main_Memory_Free(nativeModeIn);
                        }
                    }

                    if (success)
                    {
                        IntPtr offsetArrayPtr = IntPtr.Zero;

                        // The span map's orientation is aligned to the adapter's current mode
                        // before the offsets are sent.
                        currentSLSMap.Orientation = nativeMode.Orientation;

                        try
                        {
                            offsetArrayPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(ADL.ADLSLSOffset)) * adlCompensateTargets.Count);
                            for (int i = 0; i < adlCompensateTargets.Count; ++i)
                            {
                                ADL.ADLSLSOffset oneCompensateTarget = adlCompensateTargets[i];
                                // Each offset entry is stamped with the new span's index before it
                                // is serialized.
                                oneCompensateTarget.SLSMapIndex = slsMapIndex;

                                Marshal.StructureToPtr(oneCompensateTarget, new IntPtr(offsetArrayPtr.ToInt64() + (i * Marshal.SizeOf(adlCompensateTargets[i]))), false);
                            }

                            // Option 10 matches the option CreateSLS passes when it creates a
                            // bezel span.
                            if (ADL.ADL.ADL_OK == ADL.ADL.ADL_Display_BezelOffset_Set(adIdx, slsMapIndex, adlCompensateTargets.Count, offsetArrayPtr, currentSLSMap, 10))
                            {
                                success = true;
                            }
                        }
                        catch { }
                        finally
                        {
                            if (IntPtr.Zero != offsetArrayPtr)
                            {
                                Marshal.FreeCoTaskMem(offsetArrayPtr);
                            }
                        }
                    }
                }
            }

            return success;
        }

        private bool ApplyOverlapComp(int adIdx, int slsMapIndex, List<ADL.ADLSLSOffset> adlCompensateTargets)
        {
            bool success = false;

            // Same two-entry minimum as ApplyBezelComp.
            if (null != adlCompensateTargets && adlCompensateTargets.Count > 1)
            {
                success = true;
            }

            if (success)
            {
                ADL.ADLSLSMap currentSLSMap = new ADL.ADLSLSMap();

                IntPtr slsMapPtr = IntPtr.Zero;
                int numSLSTarget = 0;
                IntPtr slsTargetPtr = IntPtr.Zero;
                int numSLSModeIn = 0;
                IntPtr slsModePtr = IntPtr.Zero;
                int numModeOffsetIn = 0;
                IntPtr modeOffsetPtr = IntPtr.Zero;
                int numBezelModeIn = 0;
                IntPtr bezelModePtr = IntPtr.Zero;
                int numTransientModeIn = 0;
                IntPtr transientModePtr = IntPtr.Zero;
                int numSLSOffsetIn = 0;
                IntPtr slsOffsetPtr = IntPtr.Zero;

                try
                {
                    slsMapPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(currentSLSMap));

                    // Reads the span config only to get the current ADLSLSMap, which is sent back
                    // with the overlap request.
                    if (ADL.ADL.ADL_OK == ADL.ADL.ADL_Display_SLSMapConfigX2_Get(adIdx, slsMapIndex,
                        slsMapPtr,
                        ref numSLSTarget, out slsTargetPtr,
                        ref numSLSModeIn, out slsModePtr,
                        ref numModeOffsetIn, out modeOffsetPtr,
                        ref numBezelModeIn, out bezelModePtr,
                        ref numTransientModeIn, out transientModePtr,
                        ref numSLSOffsetIn, out slsOffsetPtr,
                        1))
                    {
                        currentSLSMap = (ADL.ADLSLSMap)Marshal.PtrToStructure(slsMapPtr, currentSLSMap.GetType());

                        success = true;
                    }
                }
                catch { }
                finally
                {
                    if (IntPtr.Zero != slsMapPtr)
                    {
                        Marshal.FreeCoTaskMem(slsMapPtr);
                    }

                    ADL.ADL.ADL_Main_Memory_Free(slsTargetPtr);
                    ADL.ADL.ADL_Main_Memory_Free(slsModePtr);
                    ADL.ADL.ADL_Main_Memory_Free(modeOffsetPtr);
                    ADL.ADL.ADL_Main_Memory_Free(bezelModePtr);
                    ADL.ADL.ADL_Main_Memory_Free(transientModePtr);
                    ADL.ADL.ADL_Main_Memory_Free(slsOffsetPtr);
                }

                if (success)
                {
                    ADL.ADLMode currentDesiredMode = new ADL.ADLMode();

                    int numModeIn = 0;
                    IntPtr currentDesiredModeIn = IntPtr.Zero;
                    try
                    {
                        // The adapter's current mode (display index -1) becomes the mode carried
                        // by the overlap request.
                        if (ADL.ADL.ADL_OK == ADL.ADL.ADL_Display_Modes_Get(adIdx, -1, ref numModeIn, out currentDesiredModeIn))
                        {
                            currentDesiredMode = (ADL.ADLMode)Marshal.PtrToStructure(new IntPtr(currentDesiredModeIn.ToInt64()), currentDesiredMode.GetType());

                            success = true;
                        }
                    }
                    catch { }
                    finally
                    {
                        if (IntPtr.Zero != currentDesiredModeIn)
                        {
                            ADL.ADL.ADL_Main_Memory_Free(currentDesiredModeIn);
                        }
                    }

                    if (success)
                    {
                        currentSLSMap.Orientation = currentDesiredMode.Orientation;

                        // The overlap request describes all offset entries as one block starting
                        // at index 0 and carries the current mode.
                        ADL.ADLSLSOverlappedMode overlapParam = new ADL.ADLSLSOverlappedMode();
                        overlapParam.NumSLSTarget = adlCompensateTargets.Count;
                        overlapParam.FirstTargetArrayIndex = 0;
                        overlapParam.SLSMode = currentDesiredMode;

                        IntPtr offsetArrayPtr = IntPtr.Zero;
                        IntPtr overlapParamPtr = IntPtr.Zero;

                        try
                        {
                            offsetArrayPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(ADL.ADLSLSOffset)) * adlCompensateTargets.Count);
                            overlapParamPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(ADL.ADLSLSOverlappedMode)));
                            for (int i = 0; i < adlCompensateTargets.Count; ++i)
                            {
                                Marshal.StructureToPtr(adlCompensateTargets[i], new IntPtr(offsetArrayPtr.ToInt64() + (i * Marshal.SizeOf(adlCompensateTargets[i]))), false);
                            }

                            Marshal.StructureToPtr(overlapParam, new IntPtr(overlapParamPtr.ToInt64()), false);

                            // The overlap parameter block and the offset array are both packed
                            // into CoTaskMem and freed in the finally block.
                            if (ADL.ADL.ADL_OK == ADL.ADL.ADL_Display_Overlap_Set(adIdx, slsMapIndex, 1, overlapParamPtr, adlCompensateTargets.Count, offsetArrayPtr, currentSLSMap))
                            {
                                success = true;
                            }
                        }
                        catch { }
                        finally
                        {
                            if (IntPtr.Zero != offsetArrayPtr)
                            {
                                Marshal.FreeCoTaskMem(offsetArrayPtr);
                            }

                            if (IntPtr.Zero != overlapParamPtr)
                            {
                                Marshal.FreeCoTaskMem(overlapParamPtr);
                            }
                        }
                    }
                }
            }

            return success;
        }

        private bool DisableAllSLSs()
        {
            bool disabled = false;

            // Turns off each recorded span on the adapter stored in its map. True means at least
            // one span was recorded and a disable was sent; the ADL results of the calls are not
            // inspected.
            if (null != AllEnabledSLSs_ && AllEnabledSLSs_.Count > 0)
            {
                foreach (SLSTopology oneSLS in AllEnabledSLSs_)
                {
                    SLSTopology oneAv = oneSLS;
                    ADL.ADL.ADL_Display_SLSMapConfig_SetState(oneAv.adlSlsMap.ADLMode.AdapterIndex, oneAv.slsMapIdx, 0);

                    disabled = true;
                }
            }

            return disabled;
        }

        private bool IsExtended()
        {
            // The desktop counts as extended only if two checks pass: no display outside a span
            // repeats another display's adapter index, and no bus has a display without an adapter
            // index.
            bool found = false;
            bool maxDisplayCountExceeded = false;

            bool duplicateDetected = false;
            List<int> knownGPUs = new List<int>();
            foreach (EProDisplay oneEProDisplay in AllDisplays_)
            {
                EProDisplay av = oneEProDisplay;
                int adIdx = av.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex;
                // A repeated adapter index other than -1 flags the display unless it belongs to a
                // recorded span, matched by logical index or, when one side has no logical index,
                // by the other side's physical index. Example: two displays on adapter 5 with the
                // second in no span make the desktop count as not extended.
                if (knownGPUs.Contains(adIdx)
                    && -1 != adIdx)
                {
                    duplicateDetected = true;
                    if (AllEnabledSLSs_ != null && AllEnabledSLSs_.Count > 0)
                    {
                        foreach (SLSTopology oneSLS in AllEnabledSLSs_)
                        {
                            foreach (ADL.ADLDisplayTarget target in oneSLS.adlSlsTargets)
                            {
                                ADL.ADLDisplayTarget av2 = target;
                                if ((-1 != av2.DisplayID.DisplayLogicalIndex 
                                        && -1 != av.adlDisplayInfo.DisplayID.DisplayLogicalIndex
                                        && av2.DisplayID.DisplayLogicalIndex == av.adlDisplayInfo.DisplayID.DisplayLogicalIndex)
                                    || (-1 == av2.DisplayID.DisplayLogicalIndex 
                                        && -1 != av.adlDisplayInfo.DisplayID.DisplayLogicalIndex
                                        && av2.DisplayID.DisplayPhysicalIndex == av.adlDisplayInfo.DisplayID.DisplayLogicalIndex)
                                    || (-1 != av2.DisplayID.DisplayLogicalIndex
                                        && -1 == av.adlDisplayInfo.DisplayID.DisplayLogicalIndex
                                        && av2.DisplayID.DisplayLogicalIndex == av.adlDisplayInfo.DisplayID.DisplayPhysicalIndex))
                                {
                                    duplicateDetected = false;

                                    break;
                                }
                            }
                        }
                    }
                }

                if (duplicateDetected)
                {
                    found = true;

                    break; //No need to proceed
                }

                // -1 is also recorded, but the test above never treats a repeated -1 as a
                // duplicate.
                knownGPUs.Add(adIdx);
            }

            if (!found)
            {
                // Per bus, X counts displays with an adapter index and Y counts displays without
                // one.
                Dictionary<int, XY> maxDisplayCount = new Dictionary<int, XY>();
                foreach (EProDisplay oneEProDisplay in AllDisplays_)
                {
                    EProDisplay av = oneEProDisplay;
                    if (!maxDisplayCount.ContainsKey(av.busNo))
                    {
                        maxDisplayCount.Add(av.busNo, new XY(0, 0));
                    }

                    XY currCount = maxDisplayCount[av.busNo];
                    if (-1 == av.adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex)
                    {
                        currCount.Y++;
                    }
                    else
                    {
                        currCount.X++;
                    }

                    maxDisplayCount[av.busNo] = currCount;
                }

                foreach (XY oneCount in maxDisplayCount.Values)
                {
                    int numDisplay = oneCount.X + oneCount.Y;
                    int numLogicalDisplay = oneCount.X;

                    // A bus of at most 16 displays with any display lacking an adapter index fails
                    // the check. Example: 3 indexed and 1 unindexed give 4 <= 16 and 3 < 4, so the
                    // desktop is reported as not extended.
                    maxDisplayCountExceeded = numDisplay <= 16 && numLogicalDisplay < numDisplay;
                    if (maxDisplayCountExceeded)
                    {
                        break;
                    }
                }
            }

            return !found && !maxDisplayCountExceeded;
        }

        private void AddOneGrid(int GPU, ADL.ADLSLSGrid oneSLSGrid)
        {
            bool found = false;
            foreach (EProGrid oneEProGrid in AllGrids_)
            {
                EProGrid oneAv = oneEProGrid;

                // Grids are identified by column and row count; a match only gains the bus, and
                // new shapes are appended in arrival order, which the automatic setup relies on.
                if (oneAv.slsGrid.Y == oneSLSGrid.SLSGridRow && oneAv.slsGrid.X == oneSLSGrid.SLSGridColumn)
                {
                    if (!oneAv.supportedGPUs.Contains(GPU))
                    {
                        // oneAv is a struct copy, but supportedGPUs refers to the stored list, so
                        // this Add updates the grid held in AllGrids_.
                        oneAv.supportedGPUs.Add(GPU);
                    }

                    found = true;

                    break;
                }
            }

            if (!found)
            {
                EProGrid oneEProGrid = new EProGrid();
                oneEProGrid.slsGrid = new XY(oneSLSGrid.SLSGridColumn, oneSLSGrid.SLSGridRow);
                oneEProGrid.supportedGPUs = new List<int>();
                oneEProGrid.supportedGPUs.Add(GPU);

                AllGrids_.Add(oneEProGrid);
            }
        }

        private void Ensure_Extended()
        {
            // ExtendAllDisplays re-runs Initialize, so callers must not rely on list contents read
            // before this call.
            if (!IsExtended())
            {
                ExtendAllDisplays();
            }
        }

        private ADL.ADLDisplayTarget ADLDisplayInfo_To_ADLDisplayTarget(int adIdx, ADL.ADLDisplayInfo adlDisplayInfo)
        {
            ADL.ADLDisplayTarget adlDisplayTarget = new ADL.ADLDisplayTarget();
            // Passing -1 keeps the display's own adapter index, and any other value overrides it;
            // DisplayMapIndex is left 0 for the caller to set.
            adlDisplayTarget.DisplayID.DisplayLogicalAdapterIndex = (-1 != adIdx ? adIdx : adlDisplayInfo.DisplayID.DisplayLogicalAdapterIndex);
            adlDisplayTarget.DisplayID.DisplayLogicalIndex = adlDisplayInfo.DisplayID.DisplayLogicalIndex;
            adlDisplayTarget.DisplayID.DisplayPhysicalAdapterIndex = adlDisplayInfo.DisplayID.DisplayPhysicalAdapterIndex;

            return adlDisplayTarget;
        }

        private ADL.ADLSLSTarget DisplayViewModel_To_ADLSLSTarget(int adIdx, DisplayViewModel displayVM, bool swRotation)
        {
            ADL.ADLSLSTarget adlSLSTarget = new ADL.ADLSLSTarget();
            adlSLSTarget.AdapterIndex = adIdx;

            foreach (EProDisplay oneEProDisplay in AllDisplays_)
            {
                EProDisplay av = oneEProDisplay;

                ADL.ADLDisplayID testDisplayID = av.adlDisplayInfo.DisplayID;
                // The view-model display is matched to the scanned display by full DisplayID
                // equality; without a match the DisplayTarget stays zeroed.
                if (testDisplayID.Equals(displayVM.DisplayID))
                {
                    adlSLSTarget.DisplayTarget = ADLDisplayInfo_To_ADLDisplayTarget(adIdx, av.adlDisplayInfo);

                    break;
                }
            }

            // -1 leaves the SLS map index for the driver to assign.
            adlSLSTarget.SLSMapIndex = -1;
            adlSLSTarget.SLSGridPositionX = displayVM.GridLocation.X;
            adlSLSTarget.SLSGridPositionY = displayVM.GridLocation.Y;
            adlSLSTarget.ViewSize = new ADL.ADLMode();
            adlSLSTarget.ViewSize.AdapterIndex = adIdx;
            // When all displays share a rotation (swRotation), each target is sent unrotated and
            // the rotation is carried by the map instead; ViewModel_ToADLSLS has then already
            // swapped the resolution of portrait grids.
            adlSLSTarget.ViewSize.Orientation = (int)(swRotation ? Angle.L : displayVM.Rotation);

            // Portrait targets swap width and height: a 1920x1080 display at P becomes a 1080x1920
            // view.
            if (adlSLSTarget.ViewSize.Orientation == (int)Angle.P || adlSLSTarget.ViewSize.Orientation == (int)Angle.PF)
            {
                adlSLSTarget.ViewSize.XRes = displayVM.Resolution.Y;
                adlSLSTarget.ViewSize.YRes = displayVM.Resolution.X;
            }
            else
            {
                adlSLSTarget.ViewSize.XRes = displayVM.Resolution.X;
                adlSLSTarget.ViewSize.YRes = displayVM.Resolution.Y;
            }

            adlSLSTarget.SLSTargetValue = 1;
            adlSLSTarget.SLSTargetMask = 1;

            return adlSLSTarget;
        }

        private ADL.ADLSLSOffset DisplayViewModel_To_ADLSLSOffset(int adIdx, DisplayViewModel displayVM)
        {
            ADL.ADLSLSOffset offset = new ADL.ADLSLSOffset();
            offset.AdapterIndex = adIdx;
            // Both logical and physical adapter fields get the master adapter index; width and
            // height come from the view model's resolution, which is already swapped when the
            // whole grid is portrait.
            offset.displayID.DisplayLogicalAdapterIndex = adIdx;
            offset.displayID.DisplayPhysicalAdapterIndex = adIdx;
            offset.displayID.DisplayLogicalIndex = displayVM.DisplayID.DisplayLogicalIndex;
            offset.displayID.DisplayPhysicalIndex = displayVM.DisplayID.DisplayPhysicalIndex;
            offset.DisplayWidth = displayVM.Resolution.X;
            offset.DisplayHeight = displayVM.Resolution.Y;

            return offset;
        }

        private void SetDefaultLayoutMode()
        {
            //Set default to a working mode, as configured by the view model itself
            List<ADL.ADLSLSTarget> adlSLSTargets;
            List<ADL.ADLSLSOffset> adlCompensateTargets;
            ADL.ADLSLSMap adlSLSMap = new ADL.ADLSLSMap();

            CompensateType compensation = CompensateType.None;

            // Builds the span description from the current grid and tries Fit (256), then Fill
            // (512), then Expand (1024). The first for which Valid returns ADL_OK with a validated
            // index of 0 becomes MainVM_.LayoutMode; if none qualifies, the layout mode is left as
            // it was.
            bool success = ViewModel_ToADLSLS(ref compensation, ref adlSLSMap, out adlSLSTargets, out adlCompensateTargets);

            if (success)
            {
                int numSLSTargets = adlSLSTargets.Count;

                IntPtr targetArray = IntPtr.Zero;

                // Same map type rule as CreateSLS, so the validation matches what creation will
                // later request.
                int currentSLSMapType = 0 == adlSLSMap.Orientation ? 1 : 2;

                int numRequiredSLSModeIn = 0;
                int validatedSLSMapIndex = 0;

                // The layout bit set by ViewModel_ToADLSLS is cleared so each attempt below tests
                // exactly one bit.
                adlSLSMap.SLSMapValue = 0;

                try
                {
                    targetArray = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(ADL.ADLSLSTarget)) * numSLSTargets);
                    for (int i = 0; i < numSLSTargets; i++)
                    {
                        Marshal.StructureToPtr(adlSLSTargets[i], new IntPtr(targetArray.ToInt64() + (i * Marshal.SizeOf(adlSLSTargets[i]))), false);
                    }

                    bool found = false;

                    //Eyefinity Fit
                    if (!found)
                    {
                        adlSLSMap.SLSMapValue |= 256;
                        if (ADL.ADL.ADL_Display_SLSMapConfig_Valid(adlSLSMap.AdapterIndex, adlSLSMap, numSLSTargets, targetArray, ref numRequiredSLSModeIn, ref validatedSLSMapIndex, currentSLSMapType) == ADL.ADL.ADL_OK)
                        {
                            if (0 == validatedSLSMapIndex)
                            {
                                MainVM_.LayoutMode = LayoutMode.Fit;

                                found = true;
                            }
                        }
                    }

                    //Eyefinity Fill
                    if (!found)
                    {
                        // XOR removes the Fit bit set above, leaving only Fill for this attempt.
                        adlSLSMap.SLSMapValue ^= 256;
                        adlSLSMap.SLSMapValue |= 512;
                        if (ADL.ADL.ADL_Display_SLSMapConfig_Valid(adlSLSMap.AdapterIndex, adlSLSMap, numSLSTargets, targetArray, ref numRequiredSLSModeIn, ref validatedSLSMapIndex, currentSLSMapType) == ADL.ADL.ADL_OK)
                        {
                            if (0 == validatedSLSMapIndex)
                            {
                                MainVM_.LayoutMode = LayoutMode.Fill;

                                found = true;
                            }
                        }
                    }

                    //Eyefinity Expand
                    if (!found)
                    {
                        // XOR removes the Fill bit, leaving only Expand.
                        adlSLSMap.SLSMapValue ^= 512;
                        adlSLSMap.SLSMapValue |= 1024;
                        if (ADL.ADL.ADL_Display_SLSMapConfig_Valid(adlSLSMap.AdapterIndex, adlSLSMap, numSLSTargets, targetArray, ref numRequiredSLSModeIn, ref validatedSLSMapIndex, currentSLSMapType) == ADL.ADL.ADL_OK)
                        {
                            if (0 == validatedSLSMapIndex)
                            {
                                MainVM_.LayoutMode = LayoutMode.Expand;

                                found = true;
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    // The serialized targets are freed whichever mode was chosen or if validation
                    // threw.
                    if (IntPtr.Zero != targetArray)
                    {
                        Marshal.FreeCoTaskMem(targetArray);
                    }
                }
            }
        }

        private bool ViewModel_ToADLSLS(ref CompensateType compensation, ref ADL.ADLSLSMap adlSLSMap, out List<ADL.ADLSLSTarget> adlSLSTargets, out List<ADL.ADLSLSOffset> adlCompensateTargets)
        {
            // Both lists are null on every failing path; callers read them only when true is
            // returned.
            adlSLSTargets = null;
            adlCompensateTargets = null;

            bool success = false;

            // Requires a positive grid whose cell count equals the number of placed displays;
            // otherwise false is returned at once.
            if (MainVM_.Grid.X > 0 && MainVM_.Grid.Y > 0 && (MainVM_.Grid.X * MainVM_.Grid.Y) == MainVM_.SLSDisplaysList.Count)
            {
                success = true;

                compensation = CompensateType.None;

                foreach (DisplayViewModel oneDVM in MainVM_.SLSDisplaysList)
                {
                    // Compensation is inferred from the offsets of displays outside the first
                    // column (for X) or first row (for Y): positive means Bezel, negative Overlap,
                    // zero None. Mixing the two fails; for example (1,0) with Offset.X 40 and
                    // (2,0) with Offset.X -30 return false.
                    if (0 != oneDVM.GridLocation.X)
                    {
                        CompensateType bezelOverlap = oneDVM.Offset.X != 0 ?
                             (0 < oneDVM.Offset.X ? CompensateType.Bezel : CompensateType.Overlap) : CompensateType.None;

                        if ((CompensateType.Bezel == bezelOverlap && CompensateType.Overlap == compensation)
                            || (CompensateType.Overlap == bezelOverlap && CompensateType.Bezel == compensation))
                        {
                            success = false;

                            break;
                        }

                        if (CompensateType.None != bezelOverlap)
                        {
                            compensation = bezelOverlap;
                        }
                    }

                    if (0 != oneDVM.GridLocation.Y)
                    {
                        CompensateType bezelOverlap = oneDVM.Offset.Y != 0 ?
                             (0 < oneDVM.Offset.Y ? CompensateType.Bezel : CompensateType.Overlap) : CompensateType.None;

                        if ((CompensateType.Bezel == bezelOverlap && CompensateType.Overlap == compensation)
                            || (CompensateType.Overlap == bezelOverlap && CompensateType.Bezel == compensation))
                        {
                            success = false;

                            break;
                        }

                        if (CompensateType.None != bezelOverlap)
                        {
                            compensation = bezelOverlap;
                        }
                    }
                }
            }

            if (success)
            {
                // sameRotation decides whether the rotation is applied once to the whole map or to
                // each target.
                bool sameRotation = true;

                foreach (DisplayViewModel oneDVM in MainVM_.SLSDisplaysList)
                {
                    if (sameRotation && oneDVM.Rotation != MainVM_.SLSDisplaysList[0].Rotation)
                    {
                        sameRotation = false;

                        break;
                    }
                }

                // The map's adapter is the first placed display's logical adapter index that is
                // not -1, or else the first adapter in AllAdapters_ that reports active status 1.
                int masterAdapterIndex = -1;
                foreach (DisplayViewModel oneDVM in MainVM_.SLSDisplaysList)
                {
                    if (-1 == masterAdapterIndex && -1 != oneDVM.DisplayID.DisplayLogicalAdapterIndex)
                    {
                        masterAdapterIndex = oneDVM.DisplayID.DisplayLogicalAdapterIndex;

                        break;
                    }
                }

                if (-1 == masterAdapterIndex)
                {
                    foreach (ADL.ADLAdapterInfo oneAdapter in AllAdapters_)
                    {
                        int status = -1;
                        if (ADL.ADL.ADL_OK == ADL.ADL.ADL_Adapter_Active_Get(oneAdapter.AdapterIndex, ref status))
                        {
                            if (1 == status)
                            {
                                masterAdapterIndex = oneAdapter.AdapterIndex;
                                break;
                            }
                        }
                    }
                }

                int numResX = MainVM_.Grid.X;
                int numResY = MainVM_.Grid.Y;

                DisplayViewModel[,] displayVMGrid = new DisplayViewModel[numResX, numResY];
                int currentGridIdx = 0;
                // When every display shares P or PF, the portrait resolution is swapped up front
                // in every grid cell.
                bool swapRes = sameRotation
                    && (MainVM_.SLSDisplaysList[0].Rotation.Equals(Angle.P) || MainVM_.SLSDisplaysList[0].Rotation.Equals(Angle.PF));

                foreach (DisplayViewModel oneDVM in MainVM_.SLSDisplaysList)
                {
                    int x = oneDVM.GridLocation.X;
                    int y = oneDVM.GridLocation.Y;

                    // Each cell must lie inside the grid and be used once; a duplicate or
                    // out-of-range location fails the whole conversion.
                    if (x >= 0 && x < numResX && y >= 0 && y < numResY)
                    {
                        if (null == displayVMGrid[x, y])
                        {
                            displayVMGrid[x, y] = new DisplayViewModel(oneDVM);

                            if (swapRes)
                            {
                                displayVMGrid[x, y].Resolution = new XY(oneDVM.Resolution.Y, oneDVM.Resolution.X);
                            }

                            currentGridIdx++;
                        }
                        else
                        {
                            success = false;

                            break;
                        }
                    }
                    else
                    {
                        success = false;

                        break;
                    }
                }

                if (currentGridIdx != (numResX * numResY) || -1 == masterAdapterIndex)
                {
                    success = false;

                    //This one will be corrected by the user and we just leave
                }

                if (success)
                {
                    ADL.ADLSLSTarget[,] targetsInGrid = new ADL.ADLSLSTarget[numResX, numResY];

                    ADL.ADLSLSOffset[,] offsetInGrid = null;
                    if (CompensateType.None != compensation)
                    {
                        //Only do this if(CompensateType != CompensationType.None), to avoid confusion with driver
                        offsetInGrid = new ADL.ADLSLSOffset[numResX, numResY];
                    }

                    // Horizontal positions in each row start at the first column's Offset.X and
                    // advance by each view width, while compensation offsets add each display's
                    // Offset.X before its width. Three 1920-wide displays with offsets 0, 40, 40
                    // get XPos 0, 1920, 3840 and BezelOffsetX 0, 1960, 3920.
                    for (int y = 0; y < numResY; y++)
                    {
                        int offsetX = displayVMGrid[0, y].Offset.X;
                        int compensatedOffsetX = 0;

                        for (int x = 0; x < numResX; x++)
                        {
                            DisplayViewModel thisVM = displayVMGrid[x, y];

                            targetsInGrid[x, y] = DisplayViewModel_To_ADLSLSTarget(masterAdapterIndex, thisVM, sameRotation);
                            targetsInGrid[x, y].ViewSize.XPos = offsetX;
                            offsetX += targetsInGrid[x, y].ViewSize.XRes;

                            if (null != offsetInGrid)
                            {
                                offsetInGrid[x, y] = DisplayViewModel_To_ADLSLSOffset(masterAdapterIndex, thisVM);
                                compensatedOffsetX += thisVM.Offset.X;
                                offsetInGrid[x, y].BezelOffsetX = compensatedOffsetX;
                                compensatedOffsetX += offsetInGrid[x, y].DisplayWidth;
                            }
                        }
                    }

                    // Vertical positions follow the same rule per column, using Offset.Y and the
                    // view heights.
                    for (int x = 0; x < numResX; x++)
                    {
                        int offsetY = displayVMGrid[x, 0].Offset.Y;
                        int compensatedOffsetY = 0;

                        for (int y = 0; y < numResY; y++)
                        {
                            DisplayViewModel thisVM = displayVMGrid[x, y];

                            targetsInGrid[x, y].ViewSize.YPos = offsetY;
                            offsetY += targetsInGrid[x, y].ViewSize.YRes;

                            if (null != offsetInGrid)
                            {
                                compensatedOffsetY += thisVM.Offset.Y;
                                offsetInGrid[x, y].BezelOffsetY = compensatedOffsetY;
                                compensatedOffsetY += offsetInGrid[x, y].DisplayHeight;
                            }
                        }
                    }

                    adlSLSTargets = new List<ADL.ADLSLSTarget>();

                    // Enumerating a two-dimensional array varies the last index fastest, so
                    // targets come out column by column: (0,0),(0,1),…,(1,0); adlSLSTargets[0] is
                    // therefore the top-left cell.
                    foreach (ADL.ADLSLSTarget target in targetsInGrid)
                    {
                        adlSLSTargets.Add(target);
                    }

                    if (null != offsetInGrid)
                    {
                        // The offset list follows the same column-by-column order, so entry i
                        // describes the same display as target i.
                        adlCompensateTargets = new List<ADL.ADLSLSOffset>();

                        foreach (ADL.ADLSLSOffset offset in offsetInGrid)
                        {
                            adlCompensateTargets.Add(offset);
                        }
                    }

                    adlSLSMap.AdapterIndex = masterAdapterIndex;
                    adlSLSMap.Grid = new ADL.ADLSLSGrid();
                    adlSLSMap.Grid.SLSGridRow = MainVM_.Grid.Y;
                    adlSLSMap.Grid.SLSGridColumn = MainVM_.Grid.X;
                    // Mixed rotations give map orientation 0; CreateSLS and SetDefaultLayoutMode
                    // derive the map type from this field.
                    adlSLSMap.Orientation = sameRotation ? (int)MainVM_.SLSDisplaysList[0].Rotation : 0;
                    adlSLSMap.SLSMapValue = 0;

                    // The layout mode becomes one SLSMapValue bit: Fit 256, Fill 512, Expand 1024;
                    // any other value leaves 0.
                    switch (MainVM_.LayoutMode)
                    {
                        case LayoutMode.Fit:
                            adlSLSMap.SLSMapValue |= 256;
                            break;
                        case LayoutMode.Fill:
                            adlSLSMap.SLSMapValue |= 512;
                            break;
                        case LayoutMode.Expand:
                            adlSLSMap.SLSMapValue |= 1024;
                            break;
                        default:
                            break;
                    }
                }
            }

            return success;
        }

        private int NewDisplayMapIndex(List<int> assignedIdxs)
        {
            int curIndex = -1;

            bool found = false;

            // Returns the smallest non-negative index not in the list, or 0 for null: [0, 1, 3]
            // gives 2.
            while (!found)
            {
                curIndex++;

                found = ((null == assignedIdxs) || (!assignedIdxs.Contains(curIndex)));
            }

            return curIndex;
        }

        private void EnsureNoCCC()
        {
            // The shutdown runs at most once until RestartCCCIFNeeded clears the path, because
            // later Initialize calls find CLIFullPath_ set.
            if (null == CLIFullPath_)
            {
                try
                {
                    Process[] momPID = Process.GetProcessesByName("MOM");

                    if (0 != momPID.Length)
                    {
                        // Only the first process named MOM is used; its module path has its last
                        // seven characters replaced with cli.exe, and paths of seven characters or
                        // fewer are ignored.
                        string momAppFullPath = momPID[0].MainModule.FileName;

                        if (momAppFullPath.Length > 7)
                        {
                            momAppFullPath = momAppFullPath.Substring(0, momAppFullPath.Length - 7);
                            CLIFullPath_ = momAppFullPath + "cli.exe";

                            // The path is stored before Process.Start, so even if the start
                            // throws, Destroy still attempts the start command.
                            Process.Start(CLIFullPath_, "shutdown");
                        }
                    }
                }
                catch { }
            }
        }

        private void RestartCCCIFNeeded()
        {
            if (null != CLIFullPath_)
            {
                try
                {
                    // The path is cleared only after a successful start; a throwing start keeps it
                    // for a later attempt.
                    Process.Start(CLIFullPath_, "start");
                    CLIFullPath_ = null;
                }
                catch { }
            }
        }

        private void TrimGCWS(object o)
        {

            // Collect, run finalizers, collect again, so objects released by finalizers are
            // reclaimed in the same pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            //The cost to failure is too high for one attempt.
            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    Process p = Process.GetCurrentProcess();
                    p.Refresh();
                    // Assigning MinWorkingSet its own current value re-applies the process
                    // working-set limits. Each of the three passes sleeps 3000 ms, so one tick
                    // lasts at least nine seconds, inside the 30000 ms period.
                    p.MinWorkingSet = p.MinWorkingSet;
                    p.Close();

                    Thread.Sleep(3000);
                }
                catch
                {
                    //If it fails, let's wait a little bit to get the next GC cycle.
                    Thread.Sleep(3000);
                }
            }
        }

        #endregion

        #region Command impl

        //For display assignment and what-not.
        private IdentifyWindow identifyWindow_ = null;
        /// <summary>
        /// Extends only when IsExtended reports that the desktop is not extended; ExtendAllDisplays
        /// then re-runs Initialize(false).
        /// </summary>
        private void ExtendDisplay_Command_Execute(object param)
        {
            Ensure_Extended();
        }
        private void IdentifyDisplays_Command_Execute(object param)
        {
            // The parameter must be a boxed bool, passed on to IdentifyWindow.Show; any previous
            // identify window is hidden and replaced, so only one is tracked.
            bool temp = (bool)param;

            if (null != identifyWindow_)
            {
                identifyWindow_.Hide();
            }

            identifyWindow_ = new IdentifyWindow(MainVM_.AllDisplaysList);
            identifyWindow_.Show(3000, temp);
        }
        private void HideIdentify_Command_Execute(object param)
        {
            if (null != identifyWindow_)
            {
                identifyWindow_.Hide();
            }
        }

        //For selecting SLS Grid
        private void SelectSLSGrid_Command_Execute(object param)
        {
            // Grid changes are honoured only on the grid-selection page and only for a non-null
            // grid that differs from the current one.
            if (EyefinityPage.Step1 == MainVM_.CurrentPage && null != param)
            {
                XY temp = (XY)param;

                if (!temp.Equals(MainVM_.Grid))
                {
                    MainVM_.Grid = temp;
                    // While the flag is up, SLSDisplaysInit_Command_Execute skips its
                    // PopulateAllDisplays call, so the displays are rebuilt once, by the explicit
                    // call below, for the new grid's buses.
                    avoidDoubleWork_ = true;
                    MainVM_.SelectedDisplay = null;
                    MainVM_.SLSDisplaysList = new ObservableCollection<DisplayViewModel>();
                    avoidDoubleWork_ = false;
                    PopulateAllDisplays();
                    MainVM_.SelectedDisplay = null;
                }
            }
        }

        //For default assignment
        private void SLSDisplaysInit_Command_Execute(object param)
        {
            if (!avoidDoubleWork_)
            {
                // Repopulates only when the SLS list is empty or holds one display, the two cases
                // where the selectable buses change: an empty list falls back to the grid's buses,
                // and one entry restricts selection to that display's bus.
                if (0 == MainVM_.SLSDisplaysList.Count || 1 == MainVM_.SLSDisplaysList.Count)
                {
                    PopulateAllDisplays();
                }
            }

            // A complete grid gets a default layout; a 0x0 grid with an empty list also passes
            // this test, but ViewModel_ToADLSLS then rejects it and nothing changes.
            if (MainVM_.Grid.X *  MainVM_.Grid.Y == MainVM_.SLSDisplaysList.Count)
            {
                SetDefaultLayoutMode();
            }
        }

        //For CreateSLS
        private void CreateSLS_Command_Execute(object param)
        {
            // Same completeness test as ViewModel_ToADLSLS, done here so the user sees the
            // not-populated message instead of the generic creation failure.
            if (MainVM_.Grid.X > 0 && MainVM_.Grid.Y > 0
                && MainVM_.Grid.X * MainVM_.Grid.Y == MainVM_.SLSDisplaysList.Count)
            {
                if (CreateSLS())
                {
                    // On success the result page reuses ErrorText to show the result message.
                    MainVM_.ErrorText = (string)Application.Current.FindResource("ResultText");
                    MainVM_.CurrentPage = EyefinityPage.Result;
                }
                else
                {
                    MessageBox.Show((string)Application.Current.FindResource("SLSCreateFail"),
                            (string)Application.Current.FindResource("Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Exclamation);
                }
            }
            else
            {
                MessageBox.Show((string)Application.Current.FindResource("GridNotPopulated"),
                            (string)Application.Current.FindResource("Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Exclamation);
            }
        }

        //For arranger
        private void OpenArranger_Command_Execute(object param)
        {
            try
            {
                // Opens the Windows display settings page of the control panel; any failure to
                // start it is ignored.
                Process.Start("control", "desk.cpl,Settings,@Settings");
            }
            catch { }
        }
        
        private void Retry_Command_Execute(object param)
        {
            // Retry repeats the full scan, including the GPU-enabling pass and the automatic
            // setup.
            Initialize(true);
        }

        private void DisableSLS_Command_Execute(object param)
        {
            // Re-scans only when at least one span was recorded and a disable was sent.
            if (DisableAllSLSs())
            {
                Initialize(true);
            }
        }
        #endregion
    }
}
