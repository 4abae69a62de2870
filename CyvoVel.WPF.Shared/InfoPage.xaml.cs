using System;
using System.Windows;
using System.Windows.Controls;
using CyberLib;
using CyvoVel.WPF.Events;

namespace CyvoVel.WPF
{
	/// <summary>
	/// Interaction logic for InfoPage.xaml
	/// </summary>
	public partial class InfoPage : Page
	{
		public InfoPage(string message, string subMessage)
		{
			InitializeComponent();
			Message.Text = message;
			SecondaryMessage.Text = subMessage;

			// A null or empty sub-message collapses the second line so it takes no space.
			if(string.IsNullOrEmpty(subMessage))
			{
				SecondaryMessage.Visibility = Visibility.Collapsed;
			}
		}
	}

	/// <summary>
	/// Click raises ClickEventHandler with null EventArgs. With no subscriber it does nothing.
	/// </summary>
	public class ListItem
	{
		public ListItem(string text, AppEvent appEvent, ClickHandler handler)
		{
			this.Text = text;
			this.AppEvent = appEvent;
			this.ClickEventHandler = handler;
		}

		public string Icon { get; set; }
		public string Text { get; set; }
		public AppEvent AppEvent { get; set; }
		public delegate void ClickHandler(ListItem m, EventArgs e);
		public event ClickHandler ClickEventHandler;

		public void Click()
		{
			ClickEventHandler?.Invoke(this, null);
		}
	}
}
