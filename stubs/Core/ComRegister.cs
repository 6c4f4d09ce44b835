// Stand-in for the maker's platform: COM registration of a filter class. It records what a COM
// registration would put under CLSID\{guid} in the registry, in the settings store of PersistApp.
using System;

namespace Britevex.Core
{
	public static class ComRegister
	{
		// Only the current version stays registered: the class key is rewritten from scratch.
		public static void RegisterSingleVersion(Type type)
		{
			string classKey = @"CLSID\" + type.GUID.ToString("B").ToUpperInvariant();
			string serverKey = classKey + @"\InprocServer32";
			using (PersistApp app = new PersistApp())
			{
				app.DeleteKey(new PersistKey(true, classKey, string.Empty));
				app.SetValue(new PersistKey(true, classKey, string.Empty), type.FullName);
				app.SetValue(new PersistKey(true, serverKey, "Class"), type.FullName);
				app.SetValue(new PersistKey(true, serverKey, "Assembly"), type.Assembly.FullName);
				app.SetValue(new PersistKey(true, serverKey, "CodeBase"), type.Assembly.Location);
			}
		}
	}
}
