using System.Windows.Controls;

namespace CyvoVel.CAW.WPF
{
    /// <summary>
    /// Logic for SplashPage.xaml
    /// </summary>
    public partial class SplashPage : Page
    {
        public SplashPage()
        {
            InitializeComponent();
        }
    }
}
