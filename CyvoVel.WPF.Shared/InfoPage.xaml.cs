/*
 * Static page that shows a message and an optional second line, which is collapsed when subMessage
 * is null or empty.
 */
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

			if(string.IsNullOrEmpty(subMessage))
			{
				SecondaryMessage.Visibility = Visibility.Collapsed;
			}
		}
	}
}
