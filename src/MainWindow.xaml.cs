/*
 * Hosts the setup wizard: it creates the view-model controller, binds its main view model as the
 * data context, and keeps the view in step with it through property and collection change
 * handlers. Wizard pages sit side by side in MainGrid on a Canvas, and moving between them slides
 * Canvas.Left to the page's summed offset. Buttons, menus and text boxes forward user actions to
 * view-model commands or properties, and the display list box starts drag-and-drop of its selected
 * displays using static drag state shared across handlers. The controller is destroyed when the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.ObjectModel;
using EyefinityPro.Properties;
using System.Collections.Specialized;

namespace EyefinityPro
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
      
        /// <summary>
        /// Static, so they are shared by every instance and visible to other types in the assembly;
        /// mouse-down sets them, mouse-up and a window-level mouse-down clear the source, and a
        /// drag starts only from the control recorded here.
        /// </summary>
        internal static Object DragSource_ = null;
        internal static Point DragStartPoint_ = new Point(0, 0);

        //Key fields.
        private EyefinityProVMController Controller_;
        /// <summary>
        /// Taken from Controller_ in the constructor and used as the DataContext, so every handler
        /// below reads and writes this same instance.
        /// </summary>
        private MainViewModel MainViewModel_;
        /// <summary>
        /// Sequential layout keeps the four ints in declared order for the native DWM call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        } 
        [DllImport("DwmApi.dll")]
        public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS pMarInset);
        /// <summary>
        /// Page the view is currently scrolled to; it can lag MainViewModel_.CurrentPage until
        /// GoToCurrentPage catches up.
        /// </summary>
        private EyefinityPage CurrentPage_ = EyefinityPage.Step1;
        public MainWindow()
        {
            // ProcessRenderMode applies to the whole process, and it is set before
            // InitializeComponent builds any visuals.
            RenderOptions.ProcessRenderMode =
            System.Windows.Interop.RenderMode.SoftwareOnly;
            InitializeComponent();
                        
            Controller_ = new EyefinityProVMController();
            Controller_.Initialize(true);
            MainViewModel_ = Controller_.MainVM;
            DataContext = MainViewModel_;
            
            MainViewModel_.PropertyChanged += mainViewModel_PropertyChanged;
            MainViewModel_.SLSDisplaysList.CollectionChanged += SLSDisplaysList_CollectionChanged;

            if (MainViewModel_.SLSDisplaysList != null)
            {
                foreach (DisplayViewModel oneDisplay in MainViewModel_.SLSDisplaysList)
                {
                    // Removing before adding keeps exactly one subscription per display even if
                    // this display was hooked already.
                    oneDisplay.PropertyChanged -= displayVM_PropertyChanged;
                    oneDisplay.PropertyChanged += displayVM_PropertyChanged;
                }
            }

            //Closing handler
            Closed += MainWindow_Closed; 
        }
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            Controller_.Destroy();
        }

        #region CollectionChangedHandlers

        private void mainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A grid change selects the matching combo box entry; the index is assigned only when
            // it differs, because a new index raises SelectionChanged, which runs
            // SelectSLSGrid_Command again. With no break, the last matching entry wins.
            if (e.PropertyName.Equals("Grid") || e.PropertyName.Equals("GridsList"))
            {
                if (MainViewModel_.GridsList != null)
                {
                    for (int i = 0; i < MainViewModel_.GridsList.Count; i++)
                    {
                        if (MainViewModel_.Grid.Equals(MainViewModel_.GridsList[i]) && i != LayoutComboBox.SelectedIndex)
                        {
                            LayoutComboBox.SelectedIndex = i;
                        }
                    }
                }

                // Redrawn for every Grid or GridsList change, whether or not the combo box moved.
                SLSGrid2.UpdateSLSGrid();
            }
            else if (e.PropertyName.Equals("SelectedDisplay"))
            {
                if (MainViewModel_.SelectedDisplay == null)
                {
                    DisplayPropertyBorder.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Setting these texts raises TextChanged, whose handlers parse them and write
                    // the same offset back to SelectedDisplay.
                    DisplayPropertyBorder.Visibility = Visibility.Visible;
                    HorizontalOffsetTextBlox.Text = MainViewModel_.SelectedDisplay.Offset.X.ToString();
                    VerticalOffsetTextBlox.Text = MainViewModel_.SelectedDisplay.Offset.Y.ToString();
                }
            }
            else if (e.PropertyName.Equals("SLSDisplaysList"))
            {
                // A replaced collection needs fresh initialization and fresh handlers, since the
                // handlers hooked earlier belong to the old collection and its items.
                MainViewModel_.SLSDisplaysInit_Command.Execute(null);
                if (MainViewModel_.SLSDisplaysList != null)
                {
                    // To make sure the collection is registerd only once.
                    MainViewModel_.SLSDisplaysList.CollectionChanged -= SLSDisplaysList_CollectionChanged;
                    MainViewModel_.SLSDisplaysList.CollectionChanged += SLSDisplaysList_CollectionChanged;
                    foreach (DisplayViewModel oneDisplay in MainViewModel_.SLSDisplaysList)
                    {
                        oneDisplay.PropertyChanged -= displayVM_PropertyChanged;
                        oneDisplay.PropertyChanged += displayVM_PropertyChanged;
                    }
                }
            }
            else if (e.PropertyName.Equals("AllDisplaysList"))
            {
            }
            else if(e.PropertyName.Equals("CurrentPage"))
            {
                GoToCurrentPage(true);
            }
        }
        private void SLSDisplaysList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or replace reruns the initialization and rehooks every item, because
            // new items have no handler yet.
            MainViewModel_.SLSDisplaysInit_Command.Execute(null);
            if (MainViewModel_.SLSDisplaysList != null)
            {
                foreach (DisplayViewModel oneDisplay in MainViewModel_.SLSDisplaysList)
                {
                    oneDisplay.PropertyChanged -= displayVM_PropertyChanged;
                    oneDisplay.PropertyChanged += displayVM_PropertyChanged;
                }
            }   
        }       

        private void displayVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these display properties change the SLS grid drawing; others are ignored.
            if((e.PropertyName == "Rotation") || (e.PropertyName == "Offset") || (e.PropertyName == "GridPosition"))
            {
                SLSGrid2.UpdateSLSGrid();
            }
        }
        
        #endregion

        private void GoToCurrentPage(bool animation)
        {
            // Animates only when asked and when the page really changes; otherwise it snaps, which
            // Loaded and SizeChanged use so the position follows new page widths.
            if (!(CurrentPage_ == MainViewModel_.CurrentPage) && animation)
            {
                PageAnimation(MainViewModel_.CurrentPage);
            }
            else
            {
                CurrentPage_ = MainViewModel_.CurrentPage;
                // The storyboard from PageAnimation holds its end value on Canvas.Left, which
                // outranks a local value, so it is cleared before SetLeft.
                MainGrid.BeginAnimation(Canvas.LeftProperty, null);
                double offset = FindPageOffset(CurrentPage_);
                Canvas.SetLeft(MainGrid, -offset);
            }
        }
        private double FindPageOffset(EyefinityPage page)
        {
            double calculatedOffset = 0;
            // Sums the widths of the children that come before the page's enum value; with pages
            // 800 wide, a page whose value is 2 gives 1600 and the grid is placed at Left -1600.
            // Children that are not FrameworkElements add nothing but still count toward the
            // index.
            for (int i = 0; i < MainGrid.Children.Count; i++)
            {
                FrameworkElement oneChild = MainGrid.Children[i] as FrameworkElement;
                if (oneChild != null)
                {
                    if (i >= (int)page)
                    {
                        break;
                    }
                    else
                    {
                        calculatedOffset += oneChild.ActualWidth;
                    }
                }
            }
            return calculatedOffset;
        }
        private void PageAnimation(EyefinityPage toPage)
        {
            double dest = FindPageOffset(toPage);
            double source = FindPageOffset(CurrentPage_);
            Storyboard StoryBoard = new Storyboard();
            DoubleAnimation doubleAnim = new DoubleAnimation();
            // Left moves from the current page's negative offset to the target's over 400 ms,
            // easing out.
            doubleAnim.To = -dest;
            doubleAnim.From = -source;
            doubleAnim.Duration = TimeSpan.FromMilliseconds(400);
            doubleAnim.EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseOut };
            
            Storyboard.SetTarget(doubleAnim, MainGrid);
            Storyboard.SetTargetProperty(doubleAnim, new PropertyPath(Canvas.LeftProperty));
            StoryBoard.Children.Add(doubleAnim);
            StoryBoard.Begin();
            // CurrentPage_ is updated when the slide starts, not when it ends.
            CurrentPage_ = toPage;
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Extend runs before the page change; the new CurrentPage is what the "CurrentPage"
            // branch of mainViewModel_PropertyChanged reacts to with the slide.
            MainViewModel_.ExtendDisplay_Command.Execute(null);
            MainViewModel_.CurrentPage = EyefinityPage.Step2;
        }

        private void SelectLayoutButton_Click(object sender, RoutedEventArgs e)
        {
            // SLSGrid1 is redrawn before returning so step 1 shows the current layout.
            SLSGrid1.UpdateSLSGrid();
            MainViewModel_.CurrentPage = EyefinityPage.Step1;
        }

        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel_.CreateSLS_Command.Execute(null);
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel_.Retry_Command.Execute(null);
        }

        private void DisableSLSButton_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel_.DisableSLS_Command.Execute(null);
        }

        private void OSButton_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel_.OpenArranger_Command.Execute(null);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GoToCurrentPage(false);
        }
        
        private void DisplayListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only from the list box that recorded the mouse-down, with the left
            // button held, at least one display selected, and movement past the system drag
            // distance on either axis.
            if ((sender == DragSource_) && (e.LeftButton == MouseButtonState.Pressed))
            {
                if (DisplayListBox.SelectedItems != null && 0 < DisplayListBox.SelectedItems.Count)
                {
                    Point currentPosition = e.GetPosition(sender as IInputElement);

                    if (Math.Abs(currentPosition.X - DragStartPoint_.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(currentPosition.Y - DragStartPoint_.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        //Set DragData as a List<DragDisplay>.
                        List<DragDisplay> listDisplayData = new List<DragDisplay>();
                        
                        // Each selected item goes into the payload with the list box as its
                        // source, so a drop target can tell where the displays came from.
                        foreach (object obj in DisplayListBox.SelectedItems)
                        {
                            DragDisplay oneDisplayData = new DragDisplay { Display = obj as DisplayViewModel, DragSource = DisplayListBox };   
                            listDisplayData.Add(oneDisplayData);
                        }

                        // DoDragDrop returns only after the drop or cancel.
                        DragDrop.DoDragDrop(DisplayListBox, listDisplayData, DragDropEffects.Move);
                    }
                }
            }
        }
        private void DisplayListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragSource_ = sender;
            DragStartPoint_ = e.GetPosition(sender as IInputElement);
            ListBoxItem listBoxItem = DisplayListBox.ContainerFromElement((Visual)e.OriginalSource) as ListBoxItem;
            // Clicking an already selected item without Ctrl or Shift is swallowed so the ListBox
            // keeps the multi-selection for a drag; the mouse-up handler below finishes the plain
            // click.
            if (listBoxItem != null && listBoxItem.IsSelected && (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
            {
                e.Handled = true;
            }
        }

        private void DisplayListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DragSource_ = null;
            ListBoxItem listBoxItem = DisplayListBox.ContainerFromElement((Visual)e.OriginalSource) as ListBoxItem;
            // Without Ctrl or Shift a release on an item leaves only that item selected,
            // completing the click the mouse-down handler held back.
            if (listBoxItem != null && (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
            {
                DisplayListBox.SelectedItems.Clear();
                listBoxItem.IsSelected = true;
            }
        }
        
        private void LayoutComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Removal-only changes, which add nothing, are ignored; the first added item is the
            // grid passed to the command.
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                MainViewModel_.SelectSLSGrid_Command.Execute(e.AddedItems[0]);
            }
        }   

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            GoToCurrentPage(false);
        }

        private void HorizontalOffsetTextBlox_TextChanged(object sender, TextChangedEventArgs e)
        {
            int xValue = 0;
            // Text that is not an integer leaves the offset unchanged, and nothing is written when
            // no display is selected.
            if (int.TryParse(HorizontalOffsetTextBlox.Text, out xValue))
            {
                if (MainViewModel_.SelectedDisplay != null)
                {
                    // Offset is read, only X is changed, and the whole value is assigned back
                    // through the setter so Y keeps its current value.
                    XY offset = MainViewModel_.SelectedDisplay.Offset;
                    offset.X = xValue;
                    MainViewModel_.SelectedDisplay.Offset = offset;
                }
            }
        }

        private void VerticalOffsetTextBlox_TextChanged(object sender, TextChangedEventArgs e)
        {
            int yValue = 0;
            if (int.TryParse(VerticalOffsetTextBlox.Text, out yValue))
            {
                if (MainViewModel_.SelectedDisplay != null)
                {
                    XY offset = MainViewModel_.SelectedDisplay.Offset;
                    offset.Y = yValue;
                    MainViewModel_.SelectedDisplay.Offset = offset;
                }
            }
        }

        private void ResetGridButton_Click(object sender, RoutedEventArgs e)
        {
            // Selection is cleared before the list is replaced, which collapses the property panel
            // through the SelectedDisplay branch when the view model reports the change.
            MainViewModel_.SelectedDisplay = null;
            MainViewModel_.SLSDisplaysList = new System.Collections.ObjectModel.ObservableCollection<DisplayViewModel>();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button down, so it is called only while pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A left click elsewhere in the window clears the drag source, so a later mouse move
            // cannot start a drag.
            DragSource_ = null;
        }

        private void PrefButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the preferences menu directly below its button.
            PrefMenu.PlacementTarget = PrefButton;
            PrefMenu.Placement = PlacementMode.Bottom;
            PrefMenu.IsOpen = true;
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show((string)FindResource("Title") + "\n\n" + (string)FindResource("AboutDlg_Copyright"), (string)FindResource("Title"), MessageBoxButton.OK);
        }

        private void RestartMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Restart runs the same Retry_Command as the retry button.
            MainViewModel_.Retry_Command.Execute(null);
        }

        private void AlwaysOnIdentifyMenu_Unchecked(object sender, RoutedEventArgs e)
        {
            MainViewModel_.HideIdentify_Command.Execute(null);
        }

        private void AlwaysOnIdentifyMenu_Checked(object sender, RoutedEventArgs e)
        {
            // The true argument is passed to the identify command; unchecking runs
            // HideIdentify_Command instead.
            MainViewModel_.IdentifyDisplays_Command.Execute(true);
        }

        private void DisableEyefinityMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel_.DisableSLS_Command.Execute(null);
        }

        private void ApplyToAll_Click(object sender, RoutedEventArgs e)
        {
            DisplayViewModel reference = new DisplayViewModel(MainViewModel_.SelectedDisplay);
            foreach(DisplayViewModel oneDisplay in MainViewModel_.SLSDisplaysList)
            {
                // Every display takes the reference rotation; an offset axis is copied only for
                // displays past the first column or row, so the display at grid location (0, 1)
                // gets X 0 and the reference Y.
                oneDisplay.Rotation = reference.Rotation;
                XY offset = oneDisplay.Offset;
                offset.X = oneDisplay.GridLocation.X > 0 ? reference.Offset.X : 0;
                offset.Y = oneDisplay.GridLocation.Y > 0 ? reference.Offset.Y : 0;
                oneDisplay.Offset = offset;
            }
        }
    }
}
