/*
 * Builds one support text from the version info, a fixed help note and whatever SupportLog adds,
 * and binds the window to itself so the view shows LogText. Clear empties the shared log and the
 * shown text; Copy puts the current text on the clipboard.
 */
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using QuadeVan.Helpers;
using CyberLib;

namespace CyvoVel.WPF
{
    /// <summary>
    /// Interaction logic for TechSupportLogWindow.xaml
    /// </summary>
    public partial class TechSupportLogWindow : Window, INotifyPropertyChanged
    {
        private string mLogText;

        public TechSupportLogWindow(VersionInfo versionInfo)
        {
            InitializeComponent();

            // The 16384-character capacity only sizes the first buffer; a longer log still grows
            // it.
            StringBuilder sb = new StringBuilder(1024*16);

            sb.Append(versionInfo.ToString());
            sb.Append("\r\n\r\n");

            sb.Append("If you are having trouble with this program, copy this text and email it to support@vendor.example.");
            sb.Append("\r\n\r\n");
            SupportLog.getLines(sb);
            LogText = sb.ToString();
            // Bindings read LogText when the data context is set, so the text is already complete
            // here.
            this.DataContext = this;
        }

        public string LogText
        {
            get { return mLogText; }
            set
            {
                mLogText = value;
                // The change event lets the bound view refresh, for example to show empty text
                // after Clear.
                RaisePropertyChanged("LogText");
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            SupportLog.clear();
            LogText = "";
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(LogText);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // INotifyPropertyChanged members
        protected void RaisePropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, so raising it is skipped.
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
