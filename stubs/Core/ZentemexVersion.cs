// Stand-in for the maker's platform: its version, here the version of this stand-in assembly.
using System;

namespace Britevex.Core
{
	public class ZentemexVersion
	{
		public ZentemexVersion()
		{
			Version = typeof(ZentemexVersion).Assembly.GetName().Version;
		}

		public Version Version { get; private set; }
	}

	public static class CheckZentemexVersion
	{
		public static string FormatVersion(ZentemexVersion version)
		{
			return version.Version.ToString(3);
		}
	}
}
