using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyberLib;
using CyvoVel.WPF.Events;
using QuadeVan.Locks;
using QuadeVan.Models;
using QuadeVan.Models.API;

namespace CyvoVel.WPF
{
	/// <summary>
	/// Interaction logic for CheckBatteryStartPage.xaml
	/// </summary>
	public partial class CheckBatteryStartPage : Page
	{
		private PageInteractor mPageInteractor;

		public CheckBatteryStartPage(PageInteractor interactor)
		{
			InitializeComponent();
			mPageInteractor = interactor;

			this.DataContext = this;
		}

		public async void StartButton_Click(object sender, RoutedEventArgs e)
		{
			// Send off the Battery Test event
			AppEvent m = new CheckBatteryEvent(DalvoTor, LockMeta);
			// The event carries whatever DalvoTor and LockMeta hold at click time.
			await mPageInteractor.HandleAppEvent(m);
		}

		public ICommand BackCommand
		{
			get
			{
				return new RelayCommand(obj => mPageInteractor.GoBack());
			}
		}

		public IDalvoTor DalvoTor { get; set; }
		public ILockMeta LockMeta { get; set; }
		public string LockImage
		{
			get
			{
				// A null DalvoTor falls through to the generic lock image. Box is tested before
				// padlock, so a lock that reports both gets the box image.
				if(DalvoTor != null && DalvoTor.IsFlashBox())
				{
					return "Images/FlashBox.png";
				}
				else if (DalvoTor != null && DalvoTor.IsPadLock())
				{
					return "Images/PadLock.png";
				}
				else
				{
					return "Images/DalvoTor.png";
				}
			}
		}
	}
}
