using System.Windows;

namespace EyefinityPro
{
    /// <summary>
    /// Interaction logic for DisplayIdentifyView.xaml
    /// </summary>
    public partial class DisplayIdentifyView : Window
    {
        public DisplayIdentifyView()
        {
            InitializeComponent();
        }
    }
}
