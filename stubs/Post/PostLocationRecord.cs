// Stand-in for the maker's platform: one exchange location (a SMPostLocations row) with the
// parameters its filter has there.
using System;
using System.Collections.Generic;
using System.IO;

namespace Britevex.Post
{
	// The int values are those of SSPostFiltersParam.ParamType.
	public enum PostParameterType
	{
		Boolean = 0,
		Integer = 1,
		Path = 2,
		String = 3,
		ReadOnly = 4
	}

	public class PostLocationRecord
	{
		private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public PostLocationRecord(string title, string inDir, string outDir, string commentary)
		{
			Title = title;
			// The host's folders are full paths, which the filters combine file names with; a
			// relative one (the example's data) is taken as a full path from the current folder.
			InputDirectory = Path.GetFullPath(inDir);
			OutputDirectory = Path.GetFullPath(outDir);
		}

		public string Title { get; }

		public string InputDirectory { get; }

		public string OutputDirectory { get; }

		public void AddParameter(string name, bool value)
		{
			_parameters[name] = value;
		}

		public void AddParameter(string name, int value)
		{
			_parameters[name] = value;
		}

		public void AddParameter(string name, string value)
		{
			_parameters[name] = value;
		}

		public bool IsParameter(string name)
		{
			return _parameters.ContainsKey(name);
		}

		// A parameter the filter does not have reads as false.
		public bool GetParameterBool(string name)
		{
			return _parameters.TryGetValue(name, out object value) && (bool)value;
		}

		// A parameter the filter does not have reads as null.
		public string GetParameterString(string name)
		{
			return _parameters.TryGetValue(name, out object value) ? Convert.ToString(value) : null;
		}
	}
}
