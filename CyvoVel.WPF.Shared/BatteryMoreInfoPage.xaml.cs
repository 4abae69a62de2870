/*
 * Shows the detail view for one battery measurement, chosen by TestResultType: voltage, date of
 * last change, or the count of open/close events. The page is its own binding source, and every
 * display property recomputes on each read from TestResult, TestResultType and DalvoTor, so
 * nothing is cached. Text comes from Properties.Resources strings, picked by whether
 * DalvoTor.IsFlashBox() is true. ResultIcon maps the measured value to one of three icon keys. The
 * only action is BackCommand, which hands navigation back to the PageInteractor.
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
	/// Interaction logic for BatteryMoreInfoPage.xaml
	/// </summary>
	public partial class BatteryMoreInfoPage : Page
	{
		/// <summary>
		/// Supplied by the constructor and used only to navigate back.
		/// </summary>
		private PageInteractor mPageInteractor;

		/// <summary>
		/// The page binds to itself. TestResult, TestResultType and DalvoTor are set after
		/// construction, and every getter below reads them, so they must be assigned before the
		/// bindings are evaluated.
		/// </summary>
		public BatteryMoreInfoPage(PageInteractor pageInteractor)
		{
			InitializeComponent();
			mPageInteractor = pageInteractor;

			this.DataContext = this;
		}

		public ICommand BackCommand
		{
			get
			{
				// A new RelayCommand is built on every read of the property, and each one calls
				// GoBack on the same interactor.
				return new RelayCommand(obj => mPageInteractor.GoBack());
			}
		}

		public BatteryTestResult TestResult { get; set; }
		public BatteryMoreInfoTypes TestResultType { get; set; }
		public IDalvoTor DalvoTor { get; set; }
		/// <summary>
		/// Any type other than Voltage and LastChange, such as OpenClose, falls through to the
		/// open/close title.
		/// </summary>
		public string ResultTitle
		{  
			get
			{
				if(TestResultType == BatteryMoreInfoTypes.Voltage)
				{
					return string.Format(Properties.Resources.battery_voltage_title, TestResult.GetFormattedVoltage());
				}
				else if(TestResultType == BatteryMoreInfoTypes.LastChange)
				{
					return string.Format(Properties.Resources.battery_last_change_title, TestResult.DateLastReplaced);
				}
				else
				{
					return string.Format(Properties.Resources.battery_open_close_title, TestResult.NumOpenCloseEvents);
				}
			}
		}
		/// <summary>
		/// Returns one of the keys Check, Question or Exclamation, and each lower bound is
		/// inclusive. For the open/close branch, 2799 events give Check, 2800 through 3500 give
		/// Question, and 3501 gives Exclamation.
		/// </summary>
		public string ResultIcon
		{
			get
			{
				// These are the same bands as BatteryResultsPage.VoltageIcon. With IsFlashBox
				// true, 5.6 or more gives Check, 5.0 gives Question, and 4.5 gives Exclamation
				// because the middle test is strict. Otherwise 2.8 gives Check, 2.7 gives Question
				// and 2.6 gives Exclamation.
				if(TestResultType == BatteryMoreInfoTypes.Voltage)
				{
					// DalvoTor is dereferenced without a null check, so it must be set whenever
					// TestResultType is Voltage or LastChange.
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
				else if(TestResultType == BatteryMoreInfoTypes.LastChange)
				{
					// 149 days gives Check, 150 through 350 give Question, and 351 gives
					// Exclamation.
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
				else
				{
					// NumOpenCloseEvents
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
		/// <summary>
		/// Open/close uses one explanation for every lock. The other two types pick a box or
		/// non-box resource through IsFlashBox.
		/// </summary>
		public string Info
		{
			get
			{
				if(TestResultType == BatteryMoreInfoTypes.Voltage)
				{
					if (DalvoTor.IsFlashBox())
					{
						return Properties.Resources.battery_voltage_more_info_flashbox;
					}
					else
					{
						return Properties.Resources.battery_voltage_more_info;
					}
				}
				else if(TestResultType == BatteryMoreInfoTypes.LastChange)
				{
					if (DalvoTor.IsFlashBox())
					{
						return Properties.Resources.battery_last_change_more_info_flashbox;
					}
					else
					{
						return Properties.Resources.battery_last_change_more_info;
					}
				}
				else
				{
					return Properties.Resources.battery_open_close_more_info_icon_explanation;
				}
			}
		}
		/// <summary>
		/// Only the voltage view has a graph, and it has a separate image for the box case. Every
		/// other type gets an empty path.
		/// </summary>
		public string GraphicImage
		{
			get
			{
				if(TestResultType == BatteryMoreInfoTypes.Voltage)
				{
					if (DalvoTor.IsFlashBox())
					{
						return "Images/BatteryGraphFlashBox.png";
					}
					else
					{
						return "Images/BatteryGraph.png";
					}
				}
				else
				{
					return "";
				}
			}
		}
		/// <summary>
		/// GoodDescription, WarningDescription and DangerDescription branch the same way, and only
		/// their voltage texts vary with IsFlashBox.
		/// </summary>
		public string GoodDescription
		{
			get
			{
				if(TestResultType == BatteryMoreInfoTypes.Voltage)
				{
					if (DalvoTor.IsFlashBox())
					{
						return Properties.Resources.battery_voltage_more_info_check_box;
					}
					else
					{
						return Properties.Resources.battery_voltage_more_info_check;
					}
				}
				else if(TestResultType == BatteryMoreInfoTypes.LastChange)
				{
					return Properties.Resources.battery_last_change_more_info_check;
				}
				else
				{
					return Properties.Resources.battery_open_close_more_info_check;
				}
			}
		}
		public string WarningDescription
		{
			get
			{
				if(TestResultType == BatteryMoreInfoTypes.Voltage)
				{
					if (DalvoTor.IsFlashBox())
					{
						return Properties.Resources.battery_voltage_more_info_warning_box;
					}
					else
					{
						return Properties.Resources.battery_voltage_more_info_warning;
					}
				}
				else if(TestResultType == BatteryMoreInfoTypes.LastChange)
				{
					return Properties.Resources.battery_last_change_more_info_warning;
				}
				else
				{
					return Properties.Resources.battery_open_close_more_info_warning;
				}
			}
		}
		public string DangerDescription
		{
			get
			{
				if(TestResultType == BatteryMoreInfoTypes.Voltage)
				{
					if (DalvoTor.IsFlashBox())
					{
						return Properties.Resources.battery_voltage_more_info_danger_box;
					}
					else
					{
						return Properties.Resources.battery_voltage_more_info_danger;
					}
				}
				else if(TestResultType == BatteryMoreInfoTypes.LastChange)
				{
					return Properties.Resources.battery_last_change_more_info_danger;
				}
				else
				{
					return Properties.Resources.battery_open_close_more_info_danger;
				}
			}
		}
	}
}
