namespace Elderix.SystemSearch
{
	using System;
	using System.Configuration;
	
	/// <summary>
	/// The program's settings: the appSettings of its App.config
	/// </summary>
	public class Configuration
	{
		private static	readonly	Configuration	_instance	=	new	Configuration();
		
		public	static	Configuration	Instance
		{
			get	{	return	_instance;	}
		}
		
		/// <summary>
		/// Value of key, or defaultValue when the setting is empty or absent
		/// </summary>
		public	String	lookup(String key, String defaultValue)
		{
			String	value	=	ConfigurationManager.AppSettings[key];
			return	String.IsNullOrEmpty(value) ? defaultValue : value;
		}
	}
}
