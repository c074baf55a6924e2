/*
 * Starts the application by showing the main configuration window with visual styles.
 */
using System;
using System.Windows.Forms;

namespace UsbConfigurator
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new USBIBForm());
		}
	}
}
