// Stand-in for the maker's platform: conversions of database and XML values, where null and
// DBNull become the default (null for nullable targets).
using System;
using System.Globalization;

namespace Britevex.Core
{
	public static class SafeConvert
	{
		public static T ToType<T>(object value)
		{
			if (Safe.IsNullValue(value))
				return default(T);
			Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (type.IsEnum)
			{
				// Enums arrive as numbers or numeric strings (e.g. a RESULT element's text).
				long number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
				return (T)Enum.ToObject(type, number);
			}
			return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		public static decimal? ToNDecimal(object value)
		{
			return ToType<decimal?>(value);
		}

		public static DateTime? ToNDateTime(object value)
		{
			return ToType<DateTime?>(value);
		}

		public static int? ToNInt32(object value)
		{
			return ToType<int?>(value);
		}

		public static long? ToNInt64(object value)
		{
			return ToType<long?>(value);
		}
	}
}
