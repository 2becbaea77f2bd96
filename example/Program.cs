using System;
using System.Windows;
using ControlCenter;

namespace OtpAsm.Example
{
	// Does the host's part: loads the import page and shows it
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			// The host's data with an identified user
			DataSource ds = new DataSource(new User());

			// The host's own pages, which the page links to and hands new tokens to
			foreach (string id in new string[] { "StartPage", "Identity", "Applications", "Settings", "Help", "OtpManage" })
				ds.AddPage(new HostPage(id));

			// Create and register the page, then activate it
			OtpImport page = new OtpImport();
			ds.AddPage(page);
			page.Initialize(ds);
			ds.CurrentPage = page;
			page.OnActivated(null);

			// Show it in the host's window
			new Application().Run(new MainWindow() { Content = page.GetPresenter() });
		}
	}
}
