// Stand-in for the maker's platform: the server's error log, written to standard error.
using System;

namespace Britevex.Core
{
	public static class ServerErrorHandler
	{
		public static void LogException(Exception exception)
		{
			Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, exception);
		}
	}
}
