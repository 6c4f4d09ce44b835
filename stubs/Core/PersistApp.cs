// Stand-in for the maker's platform: its registry settings store, kept in a JSON file (path from
// BRITEVEX_SETTINGS, default ~/.britevex/settings.json). The file maps key paths such as
// "Post\Filters\utd" to their values by name; "" is a key's default value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Britevex.Core
{
	public class PersistApp : IDisposable
	{
		private readonly string _path;
		private readonly Dictionary<string, Dictionary<string, string>> _keys;
		private bool _changed;

		public PersistApp()
		{
			_path = FileName;
			var stored = File.Exists(_path)
				? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_path))
				: new Dictionary<string, Dictionary<string, string>>();
			_keys = stored.ToDictionary(k => k.Key, k => new Dictionary<string, string>(k.Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
		}

		public static string FileName
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("BRITEVEX_SETTINGS");
				return string.IsNullOrEmpty(path) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".britevex", "settings.json") : path;
			}
		}

		public void SetValue(PersistKey key, string value)
		{
			Dictionary<string, string> values;
			if (!_keys.TryGetValue(key.KeyPath, out values))
				_keys[key.KeyPath] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			values[key.ValueName] = value;
			_changed = true;
		}

		// Removes the key with all its values and subkeys.
		public void DeleteKey(PersistKey key)
		{
			foreach (string path in _keys.Keys.Where(k => k.Equals(key.KeyPath, StringComparison.OrdinalIgnoreCase)
				|| k.StartsWith(key.KeyPath + "\\", StringComparison.OrdinalIgnoreCase)).ToList())
				_keys.Remove(path);
			_changed = true;
		}

		public void Dispose()
		{
			if (!_changed)
				return;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
			File.WriteAllText(_path, JsonConvert.SerializeObject(new SortedDictionary<string, Dictionary<string, string>>(_keys), Formatting.Indented));
			_changed = false;
		}
	}

	public class PersistKey
	{
		// The first argument (true at every call site) picks the machine-wide registry hive; the
		// stand-in has a single store.
		public PersistKey(bool common, string keyPath, string valueName)
		{
			KeyPath = keyPath.Replace('/', '\\').Trim('\\');
			ValueName = valueName ?? string.Empty;
		}

		public string KeyPath { get; private set; }
		public string ValueName { get; private set; }
	}

	public static class SmPersistKeys
	{
		public enum NameIndex
		{
			PostFilters,
			ClassId
		}

		public static string GetName(NameIndex index)
		{
			switch (index)
			{
				case NameIndex.PostFilters:
					return @"Post\Filters";
				default:
					return "ClassId";
			}
		}
	}
}
