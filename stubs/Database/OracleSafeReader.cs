// Stand-in for the maker's platform: Oracle data layer (reader over the rows of an answer; see
// OracleTransConn.cs). DB NULL reads as null (nullable and reference types) or the default value;
// a number reads as an enum or bool (non-zero = true); a string such as "2026-12-01" or
// "2026-12-01T10:00:00" reads as a DateTime.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Britevex.Server.Database
{
	public class OracleSafeReader : IDisposable
	{
		private readonly string[] _columns;
		private readonly List<object[]> _rows;
		private int _index = -1;

		internal OracleSafeReader(Answer answer)
		{
			_columns = answer?.Columns ?? new string[0];
			_rows = answer?.Rows ?? new List<object[]>();
		}

		public bool Read()
		{
			return ++_index < _rows.Count;
		}

		public string GetString(int i) => Get<string>(i);
		public string GetString(string column) => Get<string>(column);
		public int GetInt(int i) => Get<int>(i);
		public int GetInt(string column) => Get<int>(column);
		public long GetLong(int i) => Get<long>(i);
		public decimal GetDecimal(string column) => Get<decimal>(column);
		public bool GetBoolean(int i) => Get<bool>(i);
		public bool GetBoolean(string column) => Get<bool>(column);

		public T Get<T>(int i)
		{
			return DbValue.To<T>(_rows[_index][i]);
		}

		public T Get<T>(string column)
		{
			int i = Array.FindIndex(_columns, c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase));
			if (i < 0)
				throw new IndexOutOfRangeException(column);
			return Get<T>(i);
		}

		public bool IsDBNull(int i)
		{
			return _rows[_index][i] is DBNull;
		}

		public void Dispose()
		{
		}
	}

	internal static class DbValue
	{
		public static T To<T>(object value)
		{
			Type type = typeof(T);
			if (value == null || value is DBNull)
				return default(T);
			type = Nullable.GetUnderlyingType(type) ?? type;
			if (type.IsInstanceOfType(value))
				return (T)value;
			if (type.IsEnum)
				return (T)(value is string text ? Enum.Parse(type, text, true) : Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture)));
			if (type == typeof(bool))
				return (T)(object)(value is string s && !decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out _)
					? s.Trim().ToUpperInvariant() is "Y" or "T" or "TRUE"
					: Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0);
			return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}
	}
}
