/*
 * Generic message page with an optional action button and an optional back button. Title and
 * message are written straight into named controls, while the back button binds through an
 * InfoActionViewModel used as the DataContext. Clicking the action passes the AppEvent given to
 * the constructor on to the PageInteractor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyberLib;
using CyvoVel.WPF.Events;

namespace CyvoVel.WPF
{
	/// <summary>
	/// Interaction logic for InfoActionPage.xaml
	/// </summary>
	public partial class InfoActionPage : Page
	{
		private AppEvent mAppEvent;
		private PageInteractor mPageInteractor;
		public InfoActionPage(PageInteractor interactor, string title, string message, bool showAction, bool showBack, string actionText, AppEvent appEvent)
		{
			InitializeComponent();
			mPageInteractor = interactor;
			mAppEvent = appEvent;

			// Set state
			this.Title.Text = title;
			this.Message.Text = message;
			// Collapsed takes the button out of layout rather than leaving an empty gap.
			this.ActionButton.Visibility = showAction ? Visibility.Visible : Visibility.Collapsed;
			this.ActionButton.Content = actionText;

			// Set the model
			InfoActionViewModel model = new InfoActionViewModel()
			{
				Title = title,
				ShowBack = showBack,
				BackCommand = new RelayCommand(obj => mPageInteractor.GoBack())
			};

			this.DataContext = model;
		}

		private async void ActionButton_Click(object sender, RoutedEventArgs e)
		{
			await mPageInteractor.HandleAppEvent(mAppEvent);
		}
	}

	public class InfoActionViewModel
	{
		public bool ShowBack { get; set; }
		public ICommand BackCommand { get; set; }
		public string Title { get; set; }
	}
}
