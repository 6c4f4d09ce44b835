// Stand-in for the maker's platform: string helpers.
namespace Britevex.Core
{
	public static class SafeString
	{
		public static string Right(string value, int length)
		{
			return value.Length <= length ? value : value.Substring(value.Length - length);
		}
	}
}
