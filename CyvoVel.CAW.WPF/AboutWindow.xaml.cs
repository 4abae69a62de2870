using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace CyvoVel.CAW.WPF
{
    /// <summary>
    /// Logic for the about window.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(Window owner)
        {
            InitializeComponent();
            this.Owner = owner;
            // Binding paths in the XAML resolve against this window, so Version and CommSerial are
            // read once when the window is built; none of the properties raise change
            // notifications.
            this.DataContext = this;
        }

        public string Version
        {
            get
            {
                // ProductVersion comes from the file version resource of the running assembly, not
                // from the assembly version attribute.
                var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
                // The resource string must hold a {0} placeholder for the version text.
                return string.Format(CyvoVel.WPF.Properties.Resources.app_copyright, version);
            }
        }
        public string CommSerial
        {
            get
            {
                return QuadeVan.Context.CawContext.CommSerial;
            }
        }
    }
}
