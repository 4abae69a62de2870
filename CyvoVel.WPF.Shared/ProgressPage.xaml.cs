/*
 * Progress page with two modes: counts switch the bar to determinate, and messages switch it to
 * indeterminate and set the labels. The cancel button forwards to the PageInteractor.
 */
using System.Windows;
using System.Windows.Controls;
using CyberLib;

namespace CyvoVel.WPF
{
	/// <summary>
	/// Interaction logic for ProgressPage.xaml
	/// </summary>
	public partial class ProgressPage : Page
	{
		private PageInteractor mInteractor;

		public ProgressPage(PageInteractor interactor)
		{
			InitializeComponent();
			mInteractor = interactor;
		}

		/// <summary>
		/// With done 3 and total 10, the bar fills three tenths. The labels keep their last text.
		/// </summary>
		public void UpdateProgress(int done, int total)
		{
			this.ProgressBar.IsIndeterminate = false;
			this.ProgressBar.Maximum = total;
			this.ProgressBar.Value = done;
		}

		public void UpdateProgress(string message, string secondaryMessage)
		{
			// Maximum and Value keep their previous values.
			this.ProgressBar.IsIndeterminate = true;
			this.ProgressLabel.Text = message;
			this.ProgressSecondaryLabel.Text = secondaryMessage;
			this.ProgressSecondaryLabel.Visibility = string.IsNullOrEmpty(secondaryMessage) ? Visibility.Collapsed : Visibility.Visible;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			mInteractor.Cancel();
		}
	}
}
