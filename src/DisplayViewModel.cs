/*
 * Holds one display's state as bindable properties, each raising a change notice through the base
 * class only when the new value differs from the stored one. An instance starts either empty, from
 * a display ID and bus number, or as a field-by-field copy of another instance. RotatedResolution
 * is not stored: it is worked out from Resolution and Rotation on each read.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EyefinityPro
{
    /// <summary>
    /// One display as the window shows it: in the list of displays, in a grid cell, or in the
    /// identify windows.
    /// </summary>
    public class DisplayViewModel : BaseViewModel
    {
        public DisplayViewModel()
        {
        }

        /// <summary>
        /// Writes the backing fields directly rather than through the setters, so the new instance
        /// raises no change notices while it is built. RotationList_ is a reference to the same
        /// collection, so adding or removing an angle through either instance shows in both.
        /// </summary>
        public DisplayViewModel(DisplayViewModel other)
        {
            DisplayID_ = other.DisplayID_;
            BusNo_ = other.BusNo_;
            DisplayName_ = other.DisplayName_;
            DisplayNumber_ = other.DisplayNumber_;
            Selectable_ = other.Selectable_;
            Resolution_ = other.Resolution_;
            DesktopResolution_ = other.DesktopResolution_;
            DesktopOffset_ = other.DesktopOffset_;
            GridLocation_ = other.GridLocation_;
            Offset_ = other.Offset_;
            Rotation_ = other.Rotation_;
            RotationList_ = other.RotationList_;
        }

        /// <summary>
        /// Only the ID and bus number are set: DisplayName and RotationList stay null, Selectable
        /// stays false, and the numeric and XY fields keep their defaults.
        /// </summary>
        public DisplayViewModel(ADL.ADLDisplayID displayID, int busNo)
        {
            DisplayID_ = displayID;
            BusNo_ = busNo;
        }

        public override void Destroy()
        {
        }

        public ADL.ADLDisplayID DisplayID
        {
            get { return DisplayID_; }
            set { SetProperty(ref DisplayID_, value, "DisplayID"); }
        }

        /// <summary>
        /// The bus number of the GPU that drives this display.
        /// </summary>
        public int BusNo
        {
            get { return BusNo_; }
            set { SetProperty(ref BusNo_, value, "BusNo"); }
        }

        public string DisplayName
        {
            get { return DisplayName_; }
            set { SetProperty(ref DisplayName_, value, "DisplayName"); }
        }

        public int DisplayNumber
        {
            get { return DisplayNumber_; }
            set { SetProperty(ref DisplayNumber_, value, "DisplayNumber"); }
        }

        public bool Selectable
        {
            get { return Selectable_; }
            set { SetProperty(ref Selectable_, value, "Selectable"); }
        }

        public XY Resolution
        {
            get { return Resolution_; }
            set { SetProperty(ref Resolution_, value, "Resolution"); }
        }

        public XY DesktopResolution
        {
            get { return DesktopResolution_; }
            set { SetProperty(ref DesktopResolution_, value, "DesktopResolution"); }
        }

        public XY DesktopOffset
        {
            get { return DesktopOffset_; }
            set { SetProperty(ref DesktopOffset_, value, "DesktopOffset"); }
        }

        /// <summary>
        /// The cell of the display group's grid, as column and row.
        /// </summary>
        public XY GridLocation
        {
            get { return GridLocation_; }
            set { SetProperty(ref GridLocation_, value, "GridLocation"); }
        }

        /// <summary>
        /// The horizontal and vertical offset from the neighbouring cells: positive for bezel
        /// compensation, negative for overlap.
        /// </summary>
        public XY Offset
        {
            get { return Offset_; }
            set { SetProperty(ref Offset_, value, "Offset"); }
        }

        public Angle Rotation
        {
            get { return Rotation_; }
            set { SetProperty(ref Rotation_, value, "Rotation"); }
        }

        public ObservableCollection<Angle> RotationList
        {
            get { return RotationList_; }
            set { SetProperty(ref RotationList_, value, "RotationList"); }
        }

        /// <summary>
        /// The resolution as the display shows it: portrait rotations swap width and height.
        /// </summary>
        public XY RotatedResolution
        {
            get
            {
                // Only the two portrait angles swap the axes. For example, a 1920 by 1080 display
                // at P or PF reads as 1080 by 1920, while L and LF leave it at 1920 by 1080.
                if (Angle.P == Rotation_ || Angle.PF == Rotation_)
                {
                    return new XY(Resolution_.Y, Resolution_.X);
                }

                return Resolution_;
            }
        }

        /// <summary>
        /// Compares with the type's default equality comparer, so an XY that equals the stored one
        /// by value is ignored. Assigning the value a property already holds raises nothing, which
        /// keeps bindings from refreshing needlessly.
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
        /// These fields back the properties; apart from the two value-taking constructors, they are
        /// written only through SetProperty.
        /// </summary>
        private ADL.ADLDisplayID DisplayID_;
        private int BusNo_;
        private string DisplayName_;
        private int DisplayNumber_;
        private bool Selectable_;
        private XY Resolution_;
        private XY DesktopResolution_;
        private XY DesktopOffset_;
        private XY GridLocation_;
        private XY Offset_;
        private Angle Rotation_;
        private ObservableCollection<Angle> RotationList_;
    }
}
