// Stand-in for the maker's platform: Oracle data layer (SQL literals). Format specifiers: S quoted
// string, N number (an enum as its underlying integer), B boolean '1'/'0', D to_date(...) date, U the
// text as is; null gives null (U: nothing).
using System;
using System.Globalization;

namespace Britevex.Server.Database
{
	public static class SqlText
	{
		public static IFormatProvider Formatter { get; } = new SqlFormatter();

		public static string Format(string format, params object[] args)
		{
			return string.Format(Formatter, format, args);
		}

		// A parameter's value as the literal the statement would hold in its place.
		internal static string Literal(object value)
		{
			return ((ICustomFormatter)Formatter).Format(value switch { string => "S", DateTime => "D", bool => "B", _ => "N" }, value, Formatter);
		}

		private sealed class SqlFormatter : IFormatProvider, ICustomFormatter
		{
			public object GetFormat(Type formatType)
			{
				return formatType == typeof(ICustomFormatter) ? this : null;
			}

			public string Format(string format, object arg, IFormatProvider formatProvider)
			{
				var inv = CultureInfo.InvariantCulture;
				if (format == "U")
					return Convert.ToString(arg, inv);
				if (format is "S" or "N" or "B" or "D" && (arg == null || arg is DBNull))
					return "null";
				switch (format)
				{
					case "S":
						return "'" + Convert.ToString(arg, inv).Replace("'", "''") + "'";
					case "N":
						return Convert.ToDecimal(arg, inv).ToString(inv);
					case "B":
						return Convert.ToBoolean(arg, inv) ? "'1'" : "'0'";
					case "D":
						return "to_date('" + Convert.ToDateTime(arg, inv).ToString("yyyy-MM-dd HH:mm:ss", inv) + "','yyyy-mm-dd hh24:mi:ss')";
					default:
						return arg is IFormattable formattable ? formattable.ToString(format, inv) : Convert.ToString(arg, inv);
				}
			}
		}
	}
}
