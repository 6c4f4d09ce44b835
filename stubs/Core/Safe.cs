// Stand-in for the maker's platform: null-safe helpers and SQL / DataTable literal builders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Britevex.Core
{
	public static class Safe
	{
		// Oracle accepts at most 1000 expressions in one IN list.
		private const int InListLimit = 1000;

		public static string AvoidNull(string value)
		{
			return value ?? string.Empty;
		}

		public static bool IsEmpty(string value)
		{
			return string.IsNullOrEmpty(value);
		}

		public static bool IsEmpty(ICollection collection)
		{
			return collection == null || collection.Count == 0;
		}

		public static bool IsEmptyTyped<T>(ICollection<T> collection)
		{
			return collection == null || collection.Count == 0;
		}

		public static bool In<T>(this T value, params T[] values)
		{
			return Array.IndexOf(values, value) >= 0;
		}

		public static bool IsNullValue(object value)
		{
			return value == null || value is DBNull;
		}

		// "1", "Y", "T", "true", "yes" (any case) are true; anything else is false.
		public static bool ToBool(string value)
		{
			return (value ?? string.Empty).Trim().ToUpperInvariant().In("1", "Y", "T", "TRUE", "YES");
		}

		// The second argument (false at every call site) is not used by the stand-in.
		public static string ToSmBool(bool value, bool unused)
		{
			return value ? "1" : "0";
		}

		public static string ToSqlNumber(decimal value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		public static string ToSqlString(string value)
		{
			return value == null ? "null" : "'" + value.Replace("'", "''") + "'";
		}

		public static string ToDotNetSqlString(string value)
		{
			return "'" + AvoidNull(value).Replace("'", "''") + "'";
		}

		public static string ToDotNetSqlNumber(int value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		public static string CreateInStatement(string column, ICollection<int> values)
		{
			return "(" + string.Join(" or ", CreateIn(column, values.Select(v => v.ToString(CultureInfo.InvariantCulture)))) + ")";
		}

		public static string[] CreateInStatementArray(string column, string[] values)
		{
			return CreateIn(column, values.Select(ToSqlString)).ToArray();
		}

		private static IEnumerable<string> CreateIn(string column, IEnumerable<string> literals)
		{
			return literals.Chunk(InListLimit).Select(chunk => column + " in (" + string.Join(",", chunk) + ")");
		}
	}
}
