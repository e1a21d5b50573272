/*
 * Holds the main window's state as bindable properties and exposes nine commands that the window
 * binds to. Each command only wraps an action handed in by the creator, so all command logic lives
 * outside this class. The lists of grids and displays start as empty collections, and each setter
 * raises a change notice only when the value really changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EyefinityPro
{
    /// <summary>
    /// The window's state: the grids and displays on offer, the chosen grid and its displays, and
    /// the page shown. The controller creates it with the actions behind its commands.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// The nine actions are matched to commands by position, so a caller that swaps two
        /// arguments would wire a button to the wrong action without any error.
        /// </summary>
        public MainViewModel(Action<object> selectSLSGrid,
            Action<object> openArranger,
            Action<object> identifyDisplays,
            Action<object> hideIdentify,
            Action<object> slsDisplaysInit,
            Action<object> extendDisplay,
            Action<object> createSLS,
            Action<object> retry,
            Action<object> disableSLS)
        {
            // Each action gets its own RelayCommand, and the command passes the bound parameter on
            // to that action.
            SelectSLSGrid_Command = new RelayCommand(selectSLSGrid);
            OpenArranger_Command = new RelayCommand(openArranger);
            IdentifyDisplays_Command = new RelayCommand(identifyDisplays);
            HideIdentify_Command = new RelayCommand(hideIdentify);
            SLSDisplaysInit_Command = new RelayCommand(slsDisplaysInit);
            ExtendDisplay_Command = new RelayCommand(extendDisplay);
            CreateSLS_Command = new RelayCommand(createSLS);
            Retry_Command = new RelayCommand(retry);
            DisableSLS_Command = new RelayCommand(disableSLS);
        }

        public override void Destroy()
        {
        }

        #region Commands

        public RelayCommand SelectSLSGrid_Command { get; }
        public RelayCommand OpenArranger_Command { get; }
        public RelayCommand IdentifyDisplays_Command { get; }
        public RelayCommand HideIdentify_Command { get; }
        public RelayCommand SLSDisplaysInit_Command { get; }
        public RelayCommand ExtendDisplay_Command { get; }
        public RelayCommand CreateSLS_Command { get; }
        public RelayCommand Retry_Command { get; }
        public RelayCommand DisableSLS_Command { get; }

        #endregion

        public ObservableCollection<XY> GridsList
        {
            get { return GridsList_; }
            set { SetProperty(ref GridsList_, value, "GridsList"); }
        }

        /// <summary>
        /// The grid chosen for the display group, as columns by rows.
        /// </summary>
        public XY Grid
        {
            get { return Grid_; }
            set { SetProperty(ref Grid_, value, "Grid"); }
        }

        public ObservableCollection<LayoutMode> LayoutModesList
        {
            get { return LayoutModesList_; }
            set { SetProperty(ref LayoutModesList_, value, "LayoutModesList"); }
        }

        public LayoutMode LayoutMode
        {
            get { return LayoutMode_; }
            set { SetProperty(ref LayoutMode_, value, "LayoutMode"); }
        }

        public ObservableCollection<DisplayViewModel> AllDisplaysList
        {
            get { return AllDisplaysList_; }
            set { SetProperty(ref AllDisplaysList_, value, "AllDisplaysList"); }
        }

        /// <summary>
        /// The displays placed in the grid's cells.
        /// </summary>
        public ObservableCollection<DisplayViewModel> SLSDisplaysList
        {
            get { return SLSDisplaysList_; }
            set { SetProperty(ref SLSDisplaysList_, value, "SLSDisplaysList"); }
        }

        public DisplayViewModel SelectedDisplay
        {
            get { return SelectedDisplay_; }
            set { SetProperty(ref SelectedDisplay_, value, "SelectedDisplay"); }
        }

        public EyefinityPage CurrentPage
        {
            get { return CurrentPage_; }
            set { SetProperty(ref CurrentPage_, value, "CurrentPage"); }
        }

        public string ErrorText
        {
            get { return ErrorText_; }
            set { SetProperty(ref ErrorText_, value, "ErrorText"); }
        }

        /// <summary>
        /// Uses the type's default equality comparer, so a Grid equal by value, or the same
        /// collection instance, raises no change notice.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// GridsList and both display lists start as empty collections, so bindings and Add calls
        /// work before any data is loaded. LayoutModesList_ has no initial collection and stays
        /// null until it is assigned.
        /// </summary>
        private ObservableCollection<XY> GridsList_ = new ObservableCollection<XY>();
        private XY Grid_;
        private ObservableCollection<LayoutMode> LayoutModesList_;
        private LayoutMode LayoutMode_;
        private ObservableCollection<DisplayViewModel> AllDisplaysList_ = new ObservableCollection<DisplayViewModel>();
        private ObservableCollection<DisplayViewModel> SLSDisplaysList_ = new ObservableCollection<DisplayViewModel>();
        private DisplayViewModel SelectedDisplay_;
        private EyefinityPage CurrentPage_;
        private string ErrorText_;
    }
}
