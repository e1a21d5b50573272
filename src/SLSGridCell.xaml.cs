using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EyefinityPro
{
    /// <summary>
    /// Interaction logic for SLSGridCell.xaml
    /// </summary>
    public partial class SLSGridCell : UserControl
    {
        public XY GridPosition
        {
            get { return GridPosition_; }
            set { GridPosition_ = value; }
        }

        public bool IsSelected
        {
            get { return IsSelected_; }
            set
            {
                // The setter repaints even when the value is unchanged, which replaces any hover
                // or drag highlight.
                IsSelected_ = value;
                SetBackgroundBrush();
            }
        }

        public SLSGridCell()
        {
            InitializeComponent();
            // FindResource throws if a key is missing, so all four brush keys must be resolvable
            // when a cell is constructed.
            BackgroundBrush_ = (Brush)this.FindResource("Cell.Static.Background");
            SelectedBackgroundBrush_ = (Brush)this.FindResource("Cell.Selected.Background");
            HoverBrush_ = (Brush)this.FindResource("Cell.Hover.Background");
            DragHoverBrush_ = (Brush)this.FindResource("Cell.DragHover.Background");
            // New cells start unselected with the static brush.
            CellBorder.Background = BackgroundBrush_;

            this.DataContextChanged += SLSGridCell_DataContextChanged;

            this.PreviewDrop += SLSGridCell_PreviewDrop;
            this.PreviewDragEnter += SLSGridCell_PreviewDragEnter;
            this.PreviewDragLeave += SLSGridCell_PreviewDragLeave;
            this.MouseEnter += SLSGridCell_MouseEnter;
            this.MouseLeave += SLSGridCell_MouseLeave;
        }

        /// <summary>
        /// Mouse left, reset background
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SLSGridCell_MouseLeave(object sender, MouseEventArgs e)
        {
            // Mouse move, reset background
            SetBackgroundBrush();
        }

        /// <summary>
        /// Mouse entered, highlight
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SLSGridCell_MouseEnter(object sender, MouseEventArgs e)
        {
            // Mouse moved over, hover
            CellBorder.Background = HoverBrush_;
        }

        /// <summary>
        /// Dropped, reset background
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SLSGridCell_PreviewDrop(object sender, DragEventArgs e)
        {
            // Dropped, reset background
            SetBackgroundBrush();
        }

        /// <summary>
        /// Left while dragging, reset background
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SLSGridCell_PreviewDragLeave(object sender, DragEventArgs e)
        {
            // Left as we were dragging, reset background
            SetBackgroundBrush();
        }

        /// <summary>
        /// Entered during a drag, highlight
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SLSGridCell_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Entered during a drag, highlight
            CellBorder.Background = DragHoverBrush_;
        }

        /// <summary>
        /// Sets the proper background brush depending on selection.
        /// </summary>
        private void SetBackgroundBrush()
        {
            // A selected cell gets a 2 thick border; otherwise 0.5, the same as the XAML default.
            CellBorder.BorderThickness = IsSelected ? new Thickness(2) : new Thickness(0.5);
            CellBorder.Background = IsSelected_ ? SelectedBackgroundBrush_ : BackgroundBrush_;
        }

        /// <summary>
        /// Called when assigned a new viewmodel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SLSGridCell_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        #region Fields

        private bool IsSelected_;
        private XY GridPosition_;
        private Brush BackgroundBrush_;
        private Brush SelectedBackgroundBrush_;
        private Brush HoverBrush_;
        private Brush DragHoverBrush_;
        #endregion
    }
}
