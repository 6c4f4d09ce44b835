// Stand-in for the maker's platform: the single shared instance of a class, created through
// its (usually private) parameterless constructor.
using System;

namespace Britevex.Core
{
	public abstract class Singleton<T> where T : class
	{
		private static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

		public static T Instance
		{
			get { return _instance.Value; }
		}
	}
}
