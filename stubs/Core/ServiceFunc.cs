// Stand-in for the maker's platform: file helpers.
using System.IO;

namespace Britevex.Core
{
	public static class ServiceFunc
	{
		// Linux: EWOULDBLOCK from the file lock; Windows: ERROR_SHARING_VIOLATION and
		// ERROR_LOCK_VIOLATION as HRESULTs.
		private const int EWouldBlock = 11;
		private const int SharingViolation = unchecked((int)0x80070020);
		private const int LockViolation = unchecked((int)0x80070021);

		public static bool IsSharingViolation(IOException exception)
		{
			return exception != null && (exception.HResult == EWouldBlock || exception.HResult == SharingViolation || exception.HResult == LockViolation);
		}

		public static void MoveOverwrite(string source, string destination)
		{
			File.Move(source, destination, true);
		}
	}
}
