using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace EyefinityPro
{
    /// <summary>
    /// Interaction logic for SLSGrid.xaml
    /// </summary>
    public partial class SLSGrid : UserControl
    {
        /// <summary>
        /// Indexed [column, row] in unscaled display pixels. It is reallocated on every update and
        /// filled by GetSLSTotalDimension.
        /// </summary>
        private XY[,] AbsoluteOffsets;

        public SLSGrid()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Updates the SLS grid.
        /// This is called from the MainWindow when the SLS displays change.
        /// </summary>
        internal void UpdateSLSGrid()
        {
            // Until the DataContext is a MainViewModel there is no grid to draw.
            if (MainViewModel_ == null)
            {
                return;
            }

            // Existing cells are reused when the cell count still matches the grid, so their
            // selection and DataContext stay. Otherwise the canvas is rebuilt from empty cells.
            bool newCanvas = false;

            // if the number of canvas children isn't equal to the expected number of children, clear the canvas 
            // and create them all again.
            if (SLSGridCanvas.Children.Count != (MainViewModel_.Grid.X * MainViewModel_.Grid.Y))
            {
                SLSGridCanvas.Children.Clear();
                newCanvas = true;
            }

            // Compute the maximum dimensions of the canvas
            int displayWidth = 0;
            int displayHeight = 0;
            // This must be allocated before GetSLSTotalDimension, which writes every entry that
            // the loop below reads.
            AbsoluteOffsets = new XY[MainViewModel_.Grid.X, MainViewModel_.Grid.Y];
            GetSLSTotalDimension(out displayWidth, out displayHeight);

            // Scale our simulated SLS displays so that they all fit within our UI.
            double scale = Math.Min(SLSGridCanvas.ActualWidth / displayWidth, SLSGridCanvas.ActualHeight / displayHeight);

            // Don't blow our brains out scaling 1280 x 1024 displays up to 1920 x 1080
            scale = Math.Min(10.0 / 64.0, scale);

            // This centres the scaled layout, and the scale never exceeds 10/64 = 0.15625.
            // Example: a 3840 wide layout on an 800 wide canvas gives min(0.208, 0.156) = 0.156,
            // so it is drawn 600 wide starting at (800 - 600) / 2 = 100.
            double CanvasOffsetY = (SLSGridCanvas.ActualHeight - (displayHeight * scale)) / 2;
            double CanvasOffsetX = (SLSGridCanvas.ActualWidth - (displayWidth * scale)) / 2;

            // Plot each displays simulated placement to our SLS grid canvas
            for (int Row = 0; Row < MainViewModel_.Grid.Y; Row++)
            {
                for (int Column = 0; Column < MainViewModel_.Grid.X; Column++)
                {
                    SLSGridCell slsGridCell;
                    if (!newCanvas)
                    {
                        // Children are stored row by row, Row * Grid.X + Column, matching the
                        // order they are added in below.
                        slsGridCell = SLSGridCanvas.Children[(Row * MainViewModel_.Grid.X) + Column] as SLSGridCell;
                    }
                    else
                    {
                        slsGridCell = CreateNewGridCell();
                    }

                    slsGridCell.GridPosition = new XY(Column, Row);
                    DisplayViewModel display = null;
                    // FindDisplayInSLS always outputs a display, a 1920 x 1080 default when
                    // nothing is found, so display is never null below. On a miss the cell is
                    // emptied, as a new cell is.
                    if (FindDisplayInSLS(new XY(Column, Row), MainViewModel_.SLSDisplaysList, out display))
                    {
                        slsGridCell.DataContext = display;
                        slsGridCell.ContextMenu = (ContextMenu)FindResource("SLSContextMenu");
                    }
                    else
                    {
                        slsGridCell.DataContext = null;
                        slsGridCell.ContextMenu = null;
                    }

                    // A display with a negative offset in either direction is drawn slightly
                    // transparent.
                    if (display.Offset.X < 0 || display.Offset.Y < 0)
                    {
                        slsGridCell.Opacity = .80;
                    }
                    else
                    {
                        slsGridCell.Opacity = 1;
                    }
                    slsGridCell.Width = display.RotatedResolution.X * scale;
                    slsGridCell.Height = display.RotatedResolution.Y * scale;

                    // Position = centring margin + accumulated absolute offset, both scaled.
                    Canvas.SetLeft(slsGridCell, CanvasOffsetX + (AbsoluteOffsets[Column, Row].X * scale));
                    Canvas.SetTop(slsGridCell, CanvasOffsetY + (AbsoluteOffsets[Column, Row].Y * scale));

                    // Only add them if we're creating a new canvas.
                    if (newCanvas)
                    {
                        SLSGridCanvas.Children.Add(slsGridCell);
                    }
                }
            }
        }

        /// <summary>
        /// Determines the total dimension of all displays in the grid.
        /// </summary>
        /// <param name="totalWidth"></param>
        /// <param name="totalHeight"></param>
        private void GetSLSTotalDimension(out int totalWidth, out int totalHeight)
        {
            // Each cell's absolute offset is its own offset plus the left neighbour's absolute X
            // and width, and the top neighbour's absolute Y and height. Example: two 1920 wide
            // displays with offset 0 in one row put the second at X 1920, so totalWidth is 3840.
            totalWidth = 0;
            totalHeight = 0;

            for (int row = 0; row < MainViewModel_.Grid.Y; row++)
            {
                for (int col = 0; col < MainViewModel_.Grid.X; col++)
                {
                    // Get the actual offsets for each display
                    DisplayViewModel display = null;
                    FindDisplayInSLS(new XY(col, row), MainViewModel_.SLSDisplaysList, out display);
                    XY offset = new XY(display.Offset.X, display.Offset.Y);
                    // Row-major order guarantees the left and top neighbours were already written
                    // to AbsoluteOffsets.
                    if (col > 0)
                    {
                        DisplayViewModel leftDisplay = null;
                        FindDisplayInSLS(new XY(col - 1, row), MainViewModel_.SLSDisplaysList, out leftDisplay);
                        offset.X += AbsoluteOffsets[col - 1, row].X + leftDisplay.RotatedResolution.X;
                    }
                    if (row > 0)
                    {
                        DisplayViewModel topDisplay = null;
                        FindDisplayInSLS(new XY(col, row - 1), MainViewModel_.SLSDisplaysList, out topDisplay);
                        offset.Y += AbsoluteOffsets[col, row - 1].Y + topDisplay.RotatedResolution.Y;
                    }

                    AbsoluteOffsets[col, row] = offset;

                    // The totals are the farthest right and bottom edges, not sums, so negative
                    // offsets can shrink them.
                    if (offset.X + display.RotatedResolution.X > totalWidth)
                        totalWidth = offset.X + display.RotatedResolution.X;
                    if (offset.Y + display.RotatedResolution.Y > totalHeight)
                        totalHeight = offset.Y + display.RotatedResolution.Y;
                }
            }
        }

        /// <summary>
        /// Finds the DisplayViewModel at the specified position in the ObservableCollection.
        /// </summary>
        /// <param name="position">The position to search for</param>
        /// <param name="displays">The ObservableCollection to search in</param>
        /// <param name="foundDisplay">If found, the found Display</param>
        /// <returns>True if found.</returns>
        private static bool FindDisplayInSLS(XY position, ObservableCollection<DisplayViewModel> displays, out DisplayViewModel foundDisplay)
        {
            // Give a default display anyway.
            foundDisplay = new DisplayViewModel()
            {
                Offset = new XY(0, 0),
                Resolution = new XY(1920, 1080),
            };

            // A null or empty list yields false together with the default display.
            if (displays == null || displays.Count == 0)
            {
                return false;
            }

            try
            {
                // First throws when nothing matches, and that is turned into false. If two
                // displays share a grid location, the first one wins.
                foundDisplay = displays.First(o => o.GridLocation.Equals(position));
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a new SLSGridCell and registers all necessary events.
        /// </summary>
        /// <returns>the created grid ell</returns>
        private SLSGridCell CreateNewGridCell()
        {
            // A null DataContext marks an empty cell. Dragging, selecting and the context menu all
            // ignore such cells.
            SLSGridCell slsGridCell = new SLSGridCell() { DataContext = null, AllowDrop = true };

            // create drag events
            slsGridCell.Drop += new DragEventHandler(SLSGridCell_Drop);
            slsGridCell.PreviewMouseUp += new MouseButtonEventHandler(SLSGridCell_PreviewMouseUp);
            slsGridCell.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(SLSGridCell_PreviewMouseLeftButtonDown);
            slsGridCell.PreviewMouseMove += new MouseEventHandler(SLSGridCell_PreviewMouseMove);

            return slsGridCell;
        }

        /// <summary>
        /// Sets up the drag, if one is detected.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SLSGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Prep for slide drop
            MainWindow.DragSource_ = sender;
            // The start point is relative to the cell, which is the same frame the move handler
            // measures in.
            MainWindow.DragStartPoint_ = e.GetPosition(sender as SLSGridCell);
            // Marking the press handled stops the bubbling MouseLeftButtonDown. Selection still
            // happens through PreviewMouseUp.
            e.Handled = true;
        }

        /// <summary>
        /// Sets up the single drag drop
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SLSGridCell_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            SLSGridCell dragSource = sender as SLSGridCell;
            // A drag only starts from the cell that received the press, while the left button is
            // still held.
            if (sender == MainWindow.DragSource_
                && e.LeftButton == MouseButtonState.Pressed)
            {
                if (dragSource.DataContext != null)
                {
                    Point dragPoint = e.GetPosition(sender as IInputElement);
                    // Movement must pass the system drag threshold on either axis, so a plain
                    // click never starts a drag.
                    if ((Math.Abs(dragPoint.X - MainWindow.DragStartPoint_.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                        (Math.Abs(dragPoint.Y - MainWindow.DragStartPoint_.Y) > SystemParameters.MinimumVerticalDragDistance))
                    {
                        // A list is used even for one display because the drop handler only
                        // accepts List<DragDisplay>.
                        List<DragDisplay> dragItems = new List<DragDisplay>();
                        DragDisplay drag = new DragDisplay()
                        {
                            Display = dragSource.DataContext as DisplayViewModel,
                            DragSource = dragSource,
                        };
                        dragItems.Add(drag);
                        // DoDragDrop blocks until the drop completes or is cancelled.
                        DragDrop.DoDragDrop(dragSource, dragItems, DragDropEffects.Move);
                    }
                }
            }
        }

        private void SLSGridCell_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                SLSGridCell cell = sender as SLSGridCell;
                SelectSLSGridCell(cell);
            }
        }

        /// <summary>
        /// Called when a grid cell is pressed.
        /// </summary>
        /// <param name="cell"></param>
        private void SelectSLSGridCell(SLSGridCell cell)
        {
            // show current selection in properties
            DisplayViewModel displaySelected = cell.DataContext as DisplayViewModel;
            if (displaySelected != null)
            {
                // Exactly one cell ends up selected: all cells are cleared first, then this one is
                // marked.
                MainViewModel_.SelectedDisplay = displaySelected;

                // mark the selected cell in display
                foreach (var slsGridCell in SLSGridCanvas.Children)
                {
                    (slsGridCell as SLSGridCell).IsSelected = false;
                }
                cell.IsSelected = true;
            }
        }

        private void SLSGridCell_Drop(object sender, DragEventArgs e)
        {
            // Clearing the source means later mouse moves cannot restart a drag from the old
            // press.
            MainWindow.DragSource_ = null;

            // Data of any other type comes back as null and the drop is ignored.
            List<DragDisplay> displays = e.Data.GetData(typeof(List<DragDisplay>)) as List<DragDisplay>;
            if (displays == null || displays.Count == 0)
            {
                return;
            }

            // Starting from the passed in cell, find all cells until the end and do cell drag drop.
            int displayIndex = 0;
            bool startDrop = false;
            // The first dragged display goes to the target cell and the following ones go to the
            // next children in canvas order. Children past the last dragged display are skipped,
            // and displays beyond the last child are dropped.
            for (int childIndex = 0; childIndex < SLSGridCanvas.Children.Count; childIndex++)
            {
                if (SLSGridCanvas.Children[childIndex] == sender)
                {
                    // We start the drop here.
                    startDrop = true;
                    DoOneDisplayDrop(SLSGridCanvas.Children[childIndex], displays[displayIndex]);
                    ++displayIndex;
                }
                else if (startDrop)
                {
                    // Drop into the the rest of the cells until we run out of drags.
                    if (displayIndex < displays.Count)
                    {
                        DoOneDisplayDrop(SLSGridCanvas.Children[childIndex], displays[displayIndex]);
                    }
                    ++displayIndex;
                }
            }

            // The grid is redrawn once, after all drops are applied.
            UpdateSLSGrid();
        }

        /// <summary>
        /// Does the actual drag drop of one display from pos1 to pos2
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="dragObj"></param>
        private void DoOneDisplayDrop(object sender, DragDisplay dragObj)
        {
            // Swaps two cells: the dragged display goes to the target cell, and the target's
            // previous display goes to the source cell.
            SLSGridCell dragSource = null;
            DisplayViewModel dragDisplay = null;
            if (dragObj != null)
            {
                dragSource = dragObj.DragSource as SLSGridCell;
                dragDisplay = dragObj.Display;
            }

            SLSGridCell dropTarget = sender as SLSGridCell;
            DisplayViewModel dropDisplay = null;
            if (dropTarget != null && dropTarget.DataContext != null)
            {
                dropDisplay = dropTarget.DataContext as DisplayViewModel;
            }

            // Don't do anything if no actual drag happens.
            DisplayViewModel newDragDisplay = null;
            DisplayViewModel newDropDisplay = null;
            if (dropTarget != null && dragDisplay != null)
            {
                // A new instance carries the target location; the dragged instance itself is not
                // modified.
                newDragDisplay = new DisplayViewModel(dragDisplay);
                newDragDisplay.GridLocation = dropTarget.GridPosition;
                dropTarget.DataContext = newDragDisplay;
            }
            // When the target was empty, the source cell keeps its old display until the duplicate
            // pass below clears it.
            if (dragSource != null && dropDisplay != null)
            {
                newDropDisplay = new DisplayViewModel(dropDisplay);
                newDropDisplay.GridLocation = dragSource.GridPosition;
                dragSource.DataContext = newDropDisplay;
            }

            // Redo SLSDisplayList
            ObservableCollection<DisplayViewModel> newSLSList = new ObservableCollection<DisplayViewModel>();
            for (int col = 0; col < MainViewModel_.Grid.X; col++)
            {
                for (int row = 0; row < MainViewModel_.Grid.Y; row++)
                {
                    int cell = col * MainViewModel_.Grid.Y + row;
                    SLSGridCell slsGridCell = SLSGridCanvas.Children[cell] as SLSGridCell;
                    if (slsGridCell.DataContext != null)
                    {
                        DisplayViewModel display = (DisplayViewModel)slsGridCell.DataContext;
                        // skip duplicates
                        if (newDragDisplay != null)
                        {
                            // Any other cell still showing the same DisplayID is emptied, so each
                            // display ID appears at most once in the rebuilt list.
                            if (display.DisplayID.Equals(newDragDisplay.DisplayID) && slsGridCell != dropTarget)
                            {
                                // reset currently displayed cells
                                slsGridCell.DataContext = null;
                                continue;
                            }
                        }
                        if (newDropDisplay != null)
                        {
                            if (display.DisplayID.Equals(newDropDisplay.DisplayID) && slsGridCell != dragSource)
                            {
                                // reset currently displayed cells
                                slsGridCell.DataContext = null;
                                continue;
                            }
                        }

                        newSLSList.Add(display);
                    }
                }
            }
            // The list is replaced as a whole rather than edited in place.
            MainViewModel_.SLSDisplaysList = newSLSList;
        }

        private void SLSGridBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A resize changes the available canvas size, so the scale and centring are
            // recomputed.
            UpdateSLSGrid();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old model is let go before the new one is subscribed, so no model is subscribed
            // twice and a replaced model no longer redraws the grid.
            if (MainViewModel_ != null)
            {
                MainViewModel_.PropertyChanged -= MainViewModel__PropertyChanged;
            }
            MainViewModel_ = e.NewValue as MainViewModel;
            if (MainViewModel_ != null)
            {
                MainViewModel_.PropertyChanged += MainViewModel__PropertyChanged;
            }
        }

        private void MainViewModel__PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // These two changes reuse the existing cells whenever the cell count still matches.
            if (e.PropertyName == "Grid" || e.PropertyName == "SLSDisplaysList")
            {
                UpdateSLSGrid();
            }
            else if (e.PropertyName.Equals("AllDisplaysList"))
            {
                // This changes when we rotate, so recreate all cells.
                SLSGridCanvas.Children.Clear();
                // Clearing first forces UpdateSLSGrid to recreate every cell instead of reusing
                // them.
                UpdateSLSGrid();
            } 
        }

        private MainViewModel MainViewModel_;

        /// <summary>
        /// Handle the context menu mouse click.  Just send it off to the appropriate mouse down handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            if (item != null)
            {
                // CommandParameter is bound to the ancestor ContextMenu, whose PlacementTarget is
                // the right-clicked cell.
                ContextMenu menu = item.CommandParameter as ContextMenu;
                if (menu != null)
                {
                    SLSGridCell cell = menu.PlacementTarget as SLSGridCell;
                    if (cell != null)
                    {
                        if (cell.DataContext != null)
                        {
                            DisplayViewModel display = (DisplayViewModel)cell.DataContext;
                            // Items are told apart by the Name given in SLSGrid.xaml, so renaming
                            // a MenuItem there breaks this branch.
                            if (item.Name == "DisplayPropertiesMenu")
                            {
                                SelectSLSGridCell(cell);
                            }
                            else if (item.Name == "UnsetMenu")
                            {
                                // Unset edits the existing collection in place, then empties the
                                // cell before redrawing.
                                MainViewModel_.SLSDisplaysList.Remove(display);

                                cell.DataContext = null;
                                UpdateSLSGrid();
                            }
                        }
                    }
                }
            }
        }
    }
}
