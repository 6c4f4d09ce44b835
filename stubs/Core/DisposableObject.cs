// Stand-in for the maker's platform: dispose helpers.
using System;

namespace Britevex.Core
{
	/// <summary>
	/// Disposes a non-null object; the ref overload also clears the variable.
	/// </summary>
	public static class DisposableObject
	{
		public static void SafeDispose<T>(ref T obj) where T : class, IDisposable
		{
			if (obj != null)
				obj.Dispose();
			obj = null;
		}

		public static void SafeDispose(object obj)
		{
			IDisposable disposable = obj as IDisposable;
			if (disposable != null)
				disposable.Dispose();
		}
	}
}
