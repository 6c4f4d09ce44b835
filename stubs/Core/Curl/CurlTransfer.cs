// Stand-in for the maker's platform: HTTP transfer through the curl utility.
using System;
using System.Diagnostics;

namespace Britevex.Core.Curl
{
	public class CurlTransfer
	{
		// The port applies when the URL names none.
		public CurlTransfer(string url, int port)
		{
			var builder = new UriBuilder(url);
			if (builder.Uri.IsDefaultPort)
				builder.Port = port;
			HostUri = builder.Uri;
		}

		public Uri HostUri { get; private set; }

		// The arguments are one command-line string; double quotes group words, as on the
		// Windows command line the callers write for.
		public string RunCurl(string curlArgs)
		{
			var info = new ProcessStartInfo("curl", "-sS " + curlArgs)
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false
			};
			using (Process process = Process.Start(info))
			{
				var error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new BaseException("Ошибка curl (код {0}): {1}", process.ExitCode, error.Result.Trim());
				return output;
			}
		}
	}
}
