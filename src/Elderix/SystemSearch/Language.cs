/*
 * Supplies localized text for a Windows Forms user interface through a single shared instance that
 * holds a key-to-text table read from "key=value" lines. init loads the English text first and
 * then layers one chosen language on top of it, so keys missing from a translation keep their
 * English text. The language comes from a configuration lookup that falls back to the thread's UI
 * culture, and a value saved in the current user's registry overrides it. setUiLanguage switches
 * languages by display name and saves the choice, getText resolves single keys, and localize walks
 * a form's controls, menus and grid columns, using each Tag as the key. Until init or another load
 * has run, the table is empty and every lookup returns its key unchanged.
 */
namespace Elderix.SystemSearch
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Windows.Forms;
	using Microsoft.Win32;
	using Elderix.SystemSearch.Properties;
	using Elderix.SystemSearch.Utility;
	
	public class Language
	{
		private	readonly	String	DEFAULT_LANGUAGE = "en";
		/// <summary>
		/// Maps text keys to display text; loads overwrite or add entries and never remove any.
		/// </summary>
		private Dictionary<String,String> myStringTable;
		/// <summary>
		/// Maps two-letter codes to display names, for example "de" to "Deutsch"; setUiLanguage and
		/// isCurrentLanguage match on the display names.
		/// </summary>
		private static Dictionary<String,String> ourLanguages;
		/// <summary>
		/// Holds a two-letter code, which isCurrentLanguage uses as a key into ourLanguages.
		/// </summary>
		private String myCurrentLanguage;
		
		/// <summary>
		/// Access the one and only language indexer
		/// </summary>
		public	static	Language	Instance
		{
			get	{	return	_instance;	}
		}
		
		private static	readonly	Language	_instance	=	new	Language();
		
		//======================================================
		// Static Block
		//======================================================
		static	Language()
		{
			ourLanguages	=	new Dictionary<string, string>
							{
								{"en","English"},
								{"de","Deutsch"},
								{"fr","Français"},
								{"it","Italiano"},
								{"es","Español"},
								{"nl","Nederlands"},
								{"pt","Português"},
								{"ru","русский"}
							};
		}
		
		/// <summary>
		/// Loads no text itself, so getText returns raw keys until init or a load call fills
		/// myStringTable.
		/// </summary>
		private Language()
		{
			myStringTable 		=	new Dictionary<string, string>();
			myCurrentLanguage	=	DEFAULT_LANGUAGE;
		}
		
		public void	init()
		{
			// English goes in first so that every key has a value before the chosen language
			// overwrites the keys it defines.
			this.loadStringsFromResource(this.DEFAULT_LANGUAGE);
			
			String	language = this.getUiLanguage();
			
			try
			{
				var	keyName	=	@"Software\Elderix\SystemSearch";
				
				// Opened writable; when the key is missing it is created and the configured or
				// culture language stays in use.
				var	key	=	Registry.CurrentUser.OpenSubKey(keyName,true);
				
				if ( key == null )
				{
					key	=	Registry.CurrentUser.CreateSubKey(keyName);
				}
				else
				{
					try
					{
						language	=	(string) key.GetValue("Language",language);
						this.myCurrentLanguage	=	language;
					
						// An unknown stored code resets the current code to English, while the
						// final load below still uses the stored value and falls back to the
						// English master for unknown codes.
						if	( Language.ourLanguages.ContainsKey(this.myCurrentLanguage) == false )
						{
							this.myCurrentLanguage	=	this.DEFAULT_LANGUAGE;
						}
					}
					catch ( Exception ex)
					{
						this.myCurrentLanguage	=	this.DEFAULT_LANGUAGE;
						Log.warn("Exception caught-" + ex.ToString());
					}
				}
				key.Close();
			}
			catch ( Exception ex)
			{
				Log.warn("Exception caught-" + ex.ToString());
			}
			// Runs even after a registry exception, so a language is always loaded.
			this.loadStringsFromResource(language);
		}
		
		public	String	getUiLanguage()
		{
			return	Configuration.Instance.lookup("GuiLanguage", System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
		}
		
		/// <summary>
		/// Takes a display name, not a code: "Deutsch" finds the entry "de", loads the German text
		/// over the table and stores "de" in the registry; unknown or empty names return false and
		/// change nothing.
		/// </summary>
		public	Boolean	setUiLanguage(String language)
		{
			if	( (String.IsNullOrEmpty(language) == false) && (Language.ourLanguages.ContainsValue(language) == true))
			{
				foreach ( KeyValuePair<String,String> entry in Language.ourLanguages )
				{
					if ( entry.Value.Equals(language) == true )
					{
						this.myCurrentLanguage	=	entry.Key;
						this.loadStringsFromResource(entry.Key);
						
						try
						{
							var	keyName	=	@"Software\Elderix\SystemSearch";
							
							var	key	=	Registry.CurrentUser.OpenSubKey(keyName,true);
							
							if ( key == null )
							{
								key	=	Registry.CurrentUser.CreateSubKey(keyName);
							}
							if ( key != null )
							{
								key.SetValue("Language", entry.Key);
							}
							key.Close();
						}
						catch (Exception ex)
						{
							Log.warn("Exception caught=" + ex.ToString());
						}

						// Returns true once the strings are loaded, even if saving to the registry
						// failed and was only logged.
						return	true;
					}
				}
			}
			return	false;
		}
		
		/// <summary>
		/// Compares display names: with the current code "fr", "Français" gives true and "Deutsch"
		/// gives false; any exception is logged and reported as false.
		/// </summary>
		public	Boolean	isCurrentLanguage(String language)
		{
			try
			{
				if	(Language.ourLanguages.ContainsValue(language))
				{
					return	Language.ourLanguages[this.myCurrentLanguage].Equals(language);
				}
			}
			catch	(Exception e)
			{
				Log.warn("Exception caught=" + e.ToString());
			}
			return	false;
		}
		
		/// <summary>
		/// Reads a whole embedded manifest resource as text through a StreamReader.
		/// </summary>
		internal String getFromResources(String resourceName)
		{
            using	(Stream stream = GetType().Assembly.GetManifestResourceStream(resourceName))
            {
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
		}
		
		
        private void loadStringsFromResource(String locale)
        {
			// Any code other than the seven listed, including "en", leaves the English master text
			// selected and myCurrentLanguage unchanged.
			String items	=	Elderix.SystemSearch.Properties.Resources.StringMaster;
			
			if ( locale.Equals("de") == true )
			{
				this.myCurrentLanguage	=	"de";
				items	=	Elderix.SystemSearch.Properties.Resources.StringMaster_de;
			}
			else if ( locale.Equals("fr") == true )
			{
				this.myCurrentLanguage	=	"fr";
				items	=	Elderix.SystemSearch.Properties.Resources.StringMaster_fr;
			}
			else if ( locale.Equals("it") == true )
			{
				this.myCurrentLanguage	=	"it";
				items	=	Elderix.SystemSearch.Properties.Resources.StringMaster_it;
			}
			else if ( locale.Equals("es") == true )
			{
				this.myCurrentLanguage	=	"es";
				items	=	Elderix.SystemSearch.Properties.Resources.StringMaster_es;
			}
			else if ( locale.Equals("pt") == true )
			{
				this.myCurrentLanguage	=	"pt";
				items	=	Elderix.SystemSearch.Properties.Resources.StringMaster_pt;
			}
			else if ( locale.Equals("nl") == true )
			{
				this.myCurrentLanguage	=	"nl";
				items	=	Elderix.SystemSearch.Properties.Resources.StringMaster_nl;
			}
			else if ( locale.Equals("ru") == true )
			{
				this.myCurrentLanguage	=	"ru";
				items	=	Elderix.SystemSearch.Properties.Resources.StringMaster_ru;
			}

			// Splitting on both CRLF and LF accepts resource text with either line ending.
			var	entries	=	items.Split(new string[] { "\r\n", "\n"}, StringSplitOptions.None);
			
			foreach ( string item in entries )
			{
				if ( item.Length > 0 && item.StartsWith("#") == false )
				{
					var	entry	=	item.Split('=');
					
					// Only lines with exactly one '=' count: "Ok=OK" stores key "Ok", while
					// "a=b=c" splits into three parts and is skipped, so values cannot contain
					// '='.
					if ( entry.Length == 2 )
					{
						if ( this.myStringTable.ContainsKey(entry[0]) == true )
						{
							this.myStringTable[entry[0]] = entry[1];
						}
						else
						{
							this.myStringTable.Add(entry[0],entry[1]);
						}
					}
				}
			}
        }
		
		/// <summary>
		/// Add language strings to the string table
		/// </summary>
		/// <param name="culture"></param>
		public	void	loadStrings(String culture)
		{
			// Null, empty and "en" in any casing are skipped, because English is already the base
			// text.
			if	( String.IsNullOrEmpty(culture) == false && culture.Equals("en",StringComparison.InvariantCultureIgnoreCase) == false )
			{
				try
				{
					// A relative name, so the file is looked up in the process's current working
					// directory, for example "StringMaster.de.txt".
					var	file	=	"StringMaster." + culture + ".txt";
					if ( File.Exists(file) == true )
					{
						var	lines	=	File.ReadAllLines(file);
						
						foreach ( var item in lines )
						{
							// Applies the same comment, blank-line and single '=' rules as the
							// resource parser.
							if ( String.IsNullOrEmpty(item) == false && item.StartsWith("#") == false &&
								 item.StartsWith("\n") == false && item.StartsWith("\r") == false)
							{
								var	entry	=	item.Split('=');
								
								if ( entry.Length == 2 )
								{
									if ( this.myStringTable.ContainsKey(entry[0]) == true )
									{
										this.myStringTable[entry[0]] = entry[1];
									}
									else
									{
										this.myStringTable.Add(entry[0],entry[1]);
									}
								}
							}
						}
					}
				}
				catch ( Exception e)
				{
					Log.error("Exception while parsing language texts=" + e.ToString());
				}
			}
		}
		
		/// <summary>
		/// Lookup the string tagged with key
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public String	getText(String key)
		{
			if	( this.myStringTable.ContainsKey(key) == true )
			{
				return	this.myStringTable[key].Replace(@"\r\n",Environment.NewLine);
			}
			return	key;
		}
		
		/// <summary>
		/// Localize form and all items hosted inside it
		/// </summary>
		/// <param name="target"></param>
		public void	localize(Form target)
		{
			// The form's Tag holds the key for its title bar, and an empty Tag leaves the title as
			// it is.
			if	( String.IsNullOrEmpty((String) target.Tag) == false )
			{
				target.Text	=	this.getText((String) target.Tag);
			}
			this.localizeControls(target.Controls);
		}
		
		/// <summary>
		/// Retreive the list of languages available for user
		/// </summary>
		/// <returns></returns>
		public	static	String[]	getLanguages()
		{
			// Returns a new array of display names, not codes, so callers can pass an entry
			// straight back to setUiLanguage.
			String[] languages	=	new String[Language.ourLanguages.Count];
			
			Language.ourLanguages.Values.CopyTo(languages,0);
			
			return	languages;
		}
		
		/// <summary>
		/// Work on all controls belonging to items hosted in UI
		/// </summary>
		/// <param name="target"></param>
		private void localizeControls(Control.ControlCollection target)
		{
			foreach	( Control item in target )
			{
				// A control is relabelled only when it already shows text and has a tag, so
				// controls with empty text keep it empty.
				if	( String.IsNullOrEmpty(item.Text) == false && String.IsNullOrEmpty((String) item.Tag) == false )
				{
					item.Text	=	this.getText((String) item.Tag);
				}
				// Exact type matches: subclasses of MenuStrip or DataGridView fall through to the
				// plain child recursion. Menus and grids are not searched for child controls.
				if	( item.GetType().Equals(typeof(MenuStrip))	== true )
				{
					this.localizeMenu((MenuStrip)item);
				}
				else if ( item.GetType().Equals(typeof(DataGridView)) == true )
				{
					this.localizeGridView((DataGridView)item);
				}
				else if	( item.HasChildren == true )
				{
					this.localizeControls(item.Controls);
				}
			}
		}
		
		/// <summary>
		/// Localize all items in target menu item
		/// </summary>
		/// <param name="target"></param>
		private	void	localizeMenu(MenuStrip target)
		{
			// Covers top-level items and one level of drop-down items; sub-items are relabelled by
			// tag alone, but only under a top-level item that has both text and a tag.
			foreach	( ToolStripMenuItem item in target.Items )
			{
				if	( String.IsNullOrEmpty(item.Text) == false && String.IsNullOrEmpty((String) item.Tag) == false )
				{
					item.Text	=	this.getText((String) item.Tag);
					
					foreach ( ToolStripItem subItem in item.DropDownItems )
					{
						if	( String.IsNullOrEmpty((String) subItem.Tag) == false )
						{
							subItem.Text	=	this.getText((String) subItem.Tag);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Localize table column headers
		/// </summary>
		/// <param name="target"></param>
		private	void	localizeGridView(DataGridView target)
		{
			// Only header text changes, and columns with empty tags keep their headers.
			foreach ( DataGridViewColumn column in target.Columns )
			{
				if ( String.IsNullOrEmpty((String) column.Tag) == false )
				{
					column.HeaderText	=	this.getText((String) column.Tag);
				}
			}
		}
	}
}
