/*
 * Summary page that lists all three battery measurements from one TestResult: voltage, last change
 * with the date added, and open/close count with its average. Each group has a title, an info text
 * and an icon key computed on every read, using the same bands as BatteryMoreInfoPage. Clicking a
 * group's hyperlink wraps TestResult, the matching BatteryMoreInfoTypes value and DalvoTor in a
 * CheckBatteryMoreInfoEvent and passes it to the PageInteractor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyberLib;
using CyvoVel.WPF.Events;
using QuadeVan.Locks;
using QuadeVan.Models.HW;

namespace CyvoVel.WPF
{
	/// <summary>
	/// Interaction logic for BatteryResultsPage.xaml
	/// </summary>
	public partial class BatteryResultsPage : Page
	{
		private PageInteractor mPageInteractor;

		public BatteryResultsPage(PageInteractor interactor)
		{
			InitializeComponent();
			mPageInteractor = interactor;

			// The page binds to itself. TestResult and DalvoTor must be set before the bindings
			// read them.
			this.DataContext = this;
		}

		/// <summary>
		/// This is an async void handler, so it returns to the dispatcher at the await, and any
		/// exception from HandleAppEvent has no caller to catch it. The three hyperlink handlers
		/// differ only in the type they send.
		/// </summary>
		private async void VoltageHyperlink_Click(object sender, RoutedEventArgs e)
		{
			AppEvent m = new CheckBatteryMoreInfoEvent(TestResult, BatteryMoreInfoTypes.Voltage, this.DalvoTor, null);
			await mPageInteractor.HandleAppEvent(m);
		}

		private async void LastChangeHyperlink_Click(object sender, RoutedEventArgs e)
		{
			AppEvent m = new CheckBatteryMoreInfoEvent(TestResult, BatteryMoreInfoTypes.LastChange, this.DalvoTor, null);
			await mPageInteractor.HandleAppEvent(m);
		}

		private async void OpenCloseHyperlink_Click(object sender, RoutedEventArgs e)
		{
			AppEvent m = new CheckBatteryMoreInfoEvent(TestResult, BatteryMoreInfoTypes.OpenClose, this.DalvoTor, null);
			await mPageInteractor.HandleAppEvent(m);
		}
		
		public ICommand BackCommand
		{
			get
			{
				return new RelayCommand(obj => mPageInteractor.GoBack());
			}
		}

		public BatteryTestResult TestResult { get; set; }
		public IDalvoTor DalvoTor { get; set; }
		public string VoltageTitle
		{  
			get
			{
				// The format "0.########" prints up to eight decimals and drops trailing zeros, so
				// 3.0 shows as 3 and 2.75 as 2.75, in the current culture.
				return string.Format(Properties.Resources.battery_voltage_title, TestResult.Voltage.ToString("0.########"));
			}
		}
		public string VoltageInfo
		{
			get
			{
				// DalvoTor is used here and in VoltageIcon without a null check.
				if (DalvoTor.IsFlashBox())
				{
					return Properties.Resources.battery_voltage_detail_box;
				}
				else
				{
					return Properties.Resources.battery_voltage_detail;
				}
			}
		}
		public string VoltageIcon
		{
			get
			{
				// Same cut points as BatteryMoreInfoPage.ResultIcon: 5.6 and 4.5 for a box, 2.8
				// and 2.6 otherwise.
				if (DalvoTor.IsFlashBox())
				{
					if (TestResult.Voltage >= 5.6)
					{
						return "Check";
					}
					else if (TestResult.Voltage > 4.5)
					{
						return "Question";
					}
					else
					{
						return "Exclamation";
					}
				}
				else
				{
					if (TestResult.Voltage >= 2.8)
					{
						return "Check";
					}
					else if (TestResult.Voltage > 2.6)
					{
						return "Question";
					}
					else
					{
						return "Exclamation";
					}
				}
			}
		}
		public string LastChangeTitle
		{
			get
			{
				return string.Format(Properties.Resources.battery_last_change_title, TestResult.DateLastReplaced);
			}
		}
		public string DateAddedTitle
		{
			get
			{
				return string.Format(Properties.Resources.battery_last_change_added, TestResult.DateAdded);
			}
		}
		public string LastChangeInfo
		{
			get
			{
				return Properties.Resources.battery_last_change_detail;
			}
		}
		public string LastChangeIcon
		{
			get
			{
				// 149 days gives Check, 150 through 350 give Question, and 351 gives Exclamation.
				int numDays = TestResult.GetDaysSinceLastChange();
				if (numDays < 150)
				{
					return "Check";
				}
				else if (numDays <= 350)
				{
					return "Question";
				}
				else
				{
					return "Exclamation";
				}
			}
		}
		public string OpenCloseTitle
		{
			get
			{
				return string.Format(Properties.Resources.battery_open_close_title, TestResult.NumOpenCloseEvents);
			}
		}
		public string OpenCloseInfo
		{
			get
			{
				// The format "0.##" rounds to at most two decimals, so 3.456 becomes 3.46 and 4.0
				// becomes 4.
				double avg = TestResult.GetAverageOpenCloseEvents();
				return string.Format(Properties.Resources.battery_open_close_detail, avg.ToString("0.##"));
			}
		}
		public string OpenCloseIcon
		{
			get
			{
				// 2799 gives Check, 2800 through 3500 give Question, and 3501 gives Exclamation.
				if (TestResult.NumOpenCloseEvents < 2800)
				{
					return "Check";
				}
				else if (TestResult.NumOpenCloseEvents <= 3500)
				{
					return "Question";
				}
				else
				{
					return "Exclamation";
				}
			}
		}
	}
}
