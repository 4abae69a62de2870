/*
 * Home page whose sync button sends a SYNC_START AppEvent through the PageInteractor. It sets no
 * DataContext of its own.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyberLib;
using CyvoVel.WPF.Events;
using QuadeVan.Locks;
using QuadeVan.Models;

namespace CyvoVel.WPF
{
	/// <summary>
	/// Interaction logic for HomePage.xaml
	/// </summary>
	public partial class HomePage : Page
	{
		private PageInteractor mPageInteractor;

		public HomePage(PageInteractor interactor)
		{
			InitializeComponent();
			mPageInteractor = interactor;
		}

		private async void SyncButton_Click(object sender, RoutedEventArgs e)
		{
			//Send off the sync event
			AppEvent m = new AppEvent(AppEventTypes.SYNC_START);
			// The event carries only its type and no payload.
			await mPageInteractor.HandleAppEvent(m);
		}
	}
}
