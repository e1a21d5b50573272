using System;
using System.Windows;

namespace EyefinityPro
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// WPF's generated entry point belongs to this partial class, so it can still construct App
        /// through this private constructor.
        /// </summary>
        private App()
        {
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // For now we only have English, so no need for a picker
            System.Windows.ResourceDictionary en = new System.Windows.ResourceDictionary();
            // This runs before the StartupUri window is created, so controls built with that
            // window can find this dictionary's keys.
            en.Source = new Uri("Localization\\en.xaml", UriKind.Relative);
            this.Resources.MergedDictionaries.Add(en);
        }
    }
}
