namespace Elderix.SystemSearch
{
	using System;
	using System.Windows.Forms;
	
	static class Program
	{
		/// <summary>
		/// Splash screen while the strings and the language pack list load, then the main window
		/// </summary>
		[STAThread]
		static void	Main()
		{
			SplashScreen.ShowSplashScreen(typeof(Program).Assembly.GetName().Version.ToString());
			Language.Instance.init();
			Language.Instance.loadStrings(Language.Instance.getUiLanguage());
			
			var	packages	=	new LocalizationHandler();
			packages.connect();
			
			SplashScreen.closeSplashScreen(true);
			Application.Run(new frmMain(packages.Packages));
		}
	}
}
