/*
 * Exercises the SystemSearch code end to end: the splash screen, how Language picks and switches
 * the UI language, the relabelling of the main window, loading of string files, and reading the
 * language pack list from an FTP server. The registryLanguage property reads and writes the
 * Language value under the current user's SystemSearch key, so tests can set or clear it before
 * calling Language. WithSettings runs code in a fresh AppDomain whose configuration file holds a
 * single appSettings entry and passes the results back across the domain boundary.
 */
namespace Elderix.SystemSearch.Tests
{
	using System;
	using System.Data;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Windows.Forms;
	using Microsoft.Win32;
	using Xunit;
	
	/// <summary>
	/// One class, so that the tests of the shared Language, registry and settings run one at a time
	/// (Xvfb for the forms; the registry is Mono's)
	/// </summary>
	public class SystemSearchTests
	{
		private static String registryLanguage
		{
			get	{	return (String) Registry.CurrentUser.OpenSubKey(@"Software\Elderix\SystemSearch").GetValue("Language");	}
			set
			{
				using ( var key = Registry.CurrentUser.CreateSubKey(@"Software\Elderix\SystemSearch") )
				{
					// Null removes the value; the false argument keeps DeleteValue from throwing
					// when the value is already absent.
					if ( value == null )
						key.DeleteValue("Language", false);
					else
						key.SetValue("Language", value);
				}
			}
		}
		
		/// <summary>
		/// The program's code in an AppDomain of its own, whose configuration file holds the given
		/// appSettings (Mono reads the settings once a domain)
		/// </summary>
		public class WithSettings : MarshalByRefObject
		{
			/// <summary>
			/// Each call overwrites settings.config in the working directory and creates a new
			/// domain named after the key. The returned object is a proxy, so its methods run
			/// inside that domain and read that file's settings.
			/// </summary>
			public static WithSettings create(String key, String value)
			{
				File.WriteAllText("settings.config", "<configuration><appSettings><add key=\"" + key + "\" value=\"" + value + "\" /></appSettings></configuration>");
				var	setup	=	new AppDomainSetup();
				setup.ApplicationBase	=	AppDomain.CurrentDomain.BaseDirectory;
				setup.ConfigurationFile	=	Path.GetFullPath("settings.config");
				return (WithSettings) AppDomain.CreateDomain(key, null, setup).CreateInstanceAndUnwrap(typeof(WithSettings).Assembly.FullName, typeof(WithSettings).FullName);
			}
			
			/// <returns>The names of the packs, or null when connect() fails</returns>
			public String[] packages()
			{
				var	handler	=	new LocalizationHandler();
				return handler.connect() ? handler.Packages.Rows.Cast<DataRow>().Select(row => (String) row["Name"]).ToArray() : null;
			}
			
			public String initAndGetText(String key)
			{
				// init runs inside the new domain, so when the registry value has been cleared it
				// falls back to the setting written for this domain.
				Language.Instance.init();
				return Language.Instance.getText(key);
			}
		}
		
		[Fact]
		public void SplashShowsTheVersionUntilClosed()
		{
			// The language is set first so the splash label is expected in German. The loop then
			// polls up to 100 times at 50 ms, about five seconds, while the splash thread creates
			// and localizes its form.
			Language.Instance.setUiLanguage("Deutsch");
			SplashScreen.ShowSplashScreen("1.2.3");
			Func<String[]> texts = () => Application.OpenForms.OfType<frmSplash>().SelectMany(f => f.Controls.Cast<Control>()).Select(c => c.Text).ToArray();
			for ( int i = 0; i < 100 && texts().Contains("Wird gestartet, bitte warten...") == false; i++ )
				Thread.Sleep(50);
			
			Assert.Contains("Wird gestartet, bitte warten...", texts());
			Assert.Contains("Version 1.2.3", texts());
			Assert.True(closesSplash());
			Assert.Empty(Application.OpenForms.OfType<frmSplash>());
			
			// Closed before the splash thread has made its form, as a quick start does
			SplashScreen.ShowSplashScreen("1.2.3");
			Assert.True(closesSplash());
		}
		
		/// <summary>
		/// Closing runs on a background thread that is joined for five seconds, so a close that
		/// never returns makes the assertion fail instead of hanging the test run.
		/// </summary>
		private static bool closesSplash()
		{
			var	closing	=	new Thread(() => SplashScreen.closeSplashScreen(true));
			closing.IsBackground	=	true;
			closing.Start();
			return closing.Join(5000);
		}
		
		[Fact]
		public void InitTakesTheRegistryLanguageElseTheSetting()
		{
			registryLanguage	=	"fr";
			Language.Instance.init();
			Assert.True(Language.Instance.isCurrentLanguage("Français"));
			Assert.Equal("Langue", Language.Instance.getText("MenuLanguage"));
			
			registryLanguage	=	null;
			// With the registry value removed, init falls back to the GuiLanguage setting, here
			// "it".
			Assert.Equal("Lingua", WithSettings.create("GuiLanguage", "it").initAndGetText("MenuLanguage"));
		}
		
		[Fact]
		public void SetUiLanguageTakesOnlyKnownDisplayNames()
		{
			Assert.True(Language.Instance.setUiLanguage("Deutsch"));
			Assert.Equal("de", registryLanguage);
			Assert.Equal("Sprache", Language.Instance.getText("MenuLanguage"));
			
			// An unknown display name returns false and changes neither the current language nor
			// the stored code.
			Assert.False(Language.Instance.setUiLanguage("Klingon"));
			Assert.True(Language.Instance.isCurrentLanguage("Deutsch"));
			Assert.Equal("de", registryLanguage);
		}
		
		[Fact]
		public void LanguageMenuRelabelsTheMainWindow()
		{
			Language.Instance.setUiLanguage("English");
			using ( var form = new frmMain(null) )
			{
				form.Show();
				var	menu	=	(ToolStripMenuItem) form.MainMenuStrip.Items[0];
				Assert.Equal("Language", menu.Text);
				
				// PerformClick runs the same handler as a user's click, so the title, the menu and
				// the Description header change to German.
				menu.DropDownItems.Cast<ToolStripItem>().First(item => item.Text == "Deutsch").PerformClick();
				Assert.Equal("SystemSearch - Sprachpakete", form.Text);
				Assert.Equal("Sprache", menu.Text);
				Assert.Equal("Beschreibung", form.Controls.OfType<DataGridView>().First().Columns[1].HeaderText);
				Assert.Equal("de", registryLanguage);
			}
		}
		
		[Fact]
		public void LoadStringsAddsTheFileAndGetTextShowsMissingKeys()
		{
			// Besides a comment line, the file holds an escaped \r\n inside a value and a line
			// with a second '='. The test expects the escape to become Environment.NewLine and
			// getText("Equation") to return its key, as it does for an unknown key.
			File.WriteAllLines("StringMaster.xx.txt", new[] { "# comment", @"Greeting=Hello\r\nWorld", "Equation=a=b" });
			Language.Instance.loadStrings("xx");
			// The file is deleted before the lookups, so the strings must already be held in
			// memory.
			File.Delete("StringMaster.xx.txt");
			
			Assert.Equal("Hello" + Environment.NewLine + "World", Language.Instance.getText("Greeting"));
			Assert.Equal("Equation", Language.Instance.getText("Equation"));
			Assert.Equal("NoSuchKey", Language.Instance.getText("NoSuchKey"));
		}
		
		/// <summary>
		/// Needs the FTP stand-in that .ci/run starts on 127.0.0.1:2121
		/// </summary>
		[Fact]
		public void ConnectReadsThePackListElseReturnsFalse()
		{
			Assert.Equal(new[] { "Deutsch", "Français" }, WithSettings.create("SearchServer", "ftp://127.0.0.1:2121/").packages());
			// A list that breaks off
			Assert.Null(WithSettings.create("SearchServer", "ftp://127.0.0.1:2121/broken/").packages());
			// Nothing listens on port 1.
			Assert.Null(WithSettings.create("SearchServer", "ftp://127.0.0.1:1/").packages());
		}
	}
}
