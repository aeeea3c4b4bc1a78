namespace Elderix.SystemSearch.Utility
{
	using System;
	
	/// <summary>
	/// Program log: one line a message, with the time and the level, on standard error
	/// </summary>
	public static class Log
	{
		public	static	void	debug(String message)	{	write("DEBUG", message);	}
		public	static	void	info(String message)	{	write("INFO", message);	}
		public	static	void	warn(String message)	{	write("WARN", message);	}
		public	static	void	error(String message)	{	write("ERROR", message);	}
		
		private	static	void	write(String level, String message)
		{
			Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, message);
		}
	}
}
