/*
 * Holds a list entry's text, optional icon and AppEvent; Click invokes the handler given at
 * construction, passing the item itself and null event arguments.
 */
using System;
using CyvoVel.WPF.Events;

namespace CyvoVel.WPF
{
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
		public delegate void ClickHandler(ListItem item, EventArgs e);
		public event ClickHandler ClickEventHandler;

		public void Click()
		{
			ClickEventHandler?.Invoke(this, null);
		}
	}
}
