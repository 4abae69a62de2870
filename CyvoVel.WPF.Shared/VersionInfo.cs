/*
 * Name and version pair whose ToString joins them with one space.
 */
using System.Windows;

namespace CyvoVel.WPF
{
	public class VersionInfo
	{
		public string AppName { get; set; }
		public string AppVersion { get; set; }

		public override string ToString()
		{
			return AppName + " " + AppVersion;
		}
	}
}
