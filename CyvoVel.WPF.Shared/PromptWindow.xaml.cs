/*
 * Shows a modal text-input dialog whose labels, buttons, image, length limit and pattern check
 * come from constructor arguments or a Prompt object. The window is its own DataContext, so
 * bindings reach SaveAction, whose can-execute check follows the optional regex; the caller reads
 * InputValue after the dialog closes.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CyberLib;

namespace CyvoVel.WPF
{
    /// <summary>
    /// PromptWindow.xaml に対する相互作用ロジック
    /// </summary>
    public partial class PromptWindow : Window
    {
        Regex mRegex = null;

        public PromptWindow(Prompt prompt) : this(prompt.mOwner, prompt.mTitle, prompt.mMessage, prompt.mConfirmText, prompt.mCancelText,
            prompt.mMaxLength, prompt.mRegex, prompt.mImageSource, prompt.mValue, prompt.mError)
        {
        }

        public PromptWindow(Window owner, string title, string message, string confirmText, string cancelText,
            int maxLength, string regex, string imgSource, string value = "", string errorMessage = "")
        {
            InitializeComponent();

            TitleLabel.Text = title;
            PromptLabel.Text = message;
            InputBox.Text = value;
            ErrorLabel.Content = errorMessage;

            // Zero or negative keeps the TextBox default, where 0 means no limit.
            if (maxLength > 0)
            {
                InputBox.MaxLength = maxLength;
            }

            // Null or empty keeps the button text from the markup.
            if (!string.IsNullOrEmpty(confirmText))
            {
                ConfirmButton.Content = confirmText;
            }

            if (!string.IsNullOrEmpty(cancelText))
            {
                CancelButton.Content = cancelText;
            }

            if (imgSource != null)
            {
                // The relative URI resolves against the application; Hidden keeps the image's
                // layout space.
                PromptImage.Source = new BitmapImage(new Uri(imgSource, UriKind.Relative));
            }
            else
            {
                PromptImage.Visibility = Visibility.Hidden;
            }

            if (owner != null)
            {
                Owner = owner;
            }

            if(string.IsNullOrEmpty(errorMessage))
            {
                ErrorLabel.Visibility = Visibility.Hidden;
            }

            if (!string.IsNullOrEmpty(regex))
            {
                // IsMatch finds the pattern anywhere unless it is anchored, so "\d" accepts "a1".
                mRegex    = new Regex(regex);
            }

            DataContext = this;
        }

        /// <summary>
        /// Each read of this property builds a new RelayCommand.
        /// </summary>
        public ICommand SaveAction => new RelayCommand(
            (obj) => { DialogResult = true; },
            (obj) =>
            {
                // Regexがなければ正規表現でチェックしない
                // Regexがあるならその文字列の場合のみ実行可能
                return mRegex == null || mRegex != null && mRegex.IsMatch(InputBox.Text);
            }
        );

        public string InputValue
        {
            // Reads the live TextBox text, which stays readable after the dialog closes.
            get { return InputBox.Text; }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }
    }
}
