using System.Linq;
using System.Windows;

namespace EyefinityPro
{
    /// <summary>
    /// Used in the SLS grid for dragging multiple displays from the SLS display view.
    /// </summary>
    public class DragDisplay
    {
        /// <summary>
        /// The container the mouse is draggged from
        /// </summary>
        public FrameworkElement DragSource
        {
            // The cell the drag began in. A drop moves the target's previous display into this
            // cell.
            get { return DragSource_; }
            set { DragSource_ = value; }
        }

        /// <summary>
        /// The display that is selected in the SLS display view
        /// </summary>
        public DisplayViewModel Display
        {
            // The display model being dragged. Drops copy it rather than moving this instance.
            get { return Display_; }
            set { Display_ = value; }
        }

        private FrameworkElement DragSource_;
        private DisplayViewModel Display_;
    }
}
