// Stand-in for the maker's platform: its references (reference books) and their definitions. A
// definition names its table (Table) and, as string constants, the columns the filters ask for. Rows
// come from the database stand-in, read on first use with "select * from Zentemex.<Table>": column ID
// is the key, NAME the name; a column the answer lacks reads as null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Britevex.Core;
using Britevex.Server.Database;

namespace Britevex.Objects.References
{
	public interface IReference<TKey, TDef>
	{
		IList<TKey> Keys { get; }
		object GetValue(TKey key, string field);
		string GetName(TKey key);
	}

	public class ReferenceEngine<TKey, TDef> : IReference<TKey, TDef>
	{
		private readonly OracleTransConn _connection;
		private List<TKey> _keys;
		private Dictionary<TKey, Dictionary<string, object>> _rows;

		public ReferenceEngine(OracleTransConn connection)
		{
			_connection = connection;
		}

		public IList<TKey> Keys
		{
			get { Load(); return _keys; }
		}

		public object GetValue(TKey key, string field)
		{
			Load();
			if (!_rows.TryGetValue(key, out var row))
				throw new BaseException("В справочнике {0} нет записи [{1}]", Table, key);
			return row[field];
		}

		public string GetName(TKey key)
		{
			return Convert.ToString(GetValue(key, "NAME"));
		}

		private static string Table => (string)typeof(TDef).GetField("Table").GetValue(null);

		private void Load()
		{
			if (_rows != null)
				return;
			var columns = typeof(TDef).GetFields(BindingFlags.Public | BindingFlags.Static)
				.Where(f => f.IsLiteral && f.Name != "Table").Select(f => (string)f.GetValue(null)).Append("NAME").ToArray();
			_keys = new List<TKey>();
			_rows = new Dictionary<TKey, Dictionary<string, object>>();
			using (var reader = OracleRunner.ExecuteSafeReader("select * from Zentemex." + Table, _connection))
				while (reader.Read())
				{
					var key = reader.Get<TKey>("ID");
					_keys.Add(key);
					_rows[key] = columns.ToDictionary(c => c, c => Column(reader, c));
				}
		}

		private static object Column(OracleSafeReader reader, string column)
		{
			try
			{
				return reader.Get<object>(column);
			}
			catch (IndexOutOfRangeException)
			{
				return null;
			}
		}
	}

	public class ArticleDefinition
	{
		public const string Table = "SAArticleTypes";
		public const string Prefix = "PREFIX";
		public const string NumberSize = "NUMBERSIZE";
		public const string FirstGroupChars = "FIRSTGROUPCHARS";
		public const string SecondGroupChars = "SECONDGROUPCHARS";
		public const string ThirdGroupChars = "THIRDGROUPCHARS";
		public const string FourthGroupChars = "FOURTHGROUPCHARS";
	}

	public class StoreLocation
	{
		public const string Table = "SMStoreLocations";
		public const string IsActive = "ISACTIVE";
	}

	public class Measurement
	{
		public const string Table = "SAMeasurement";
		public const string OKEIShortTitle = "OKEISHORTTITLE";
		public const string OKEI = "OKEI";
		public const string ISO = "ISO";
	}

	public class Country
	{
		public const string Table = "SACountries";
		public const string Code = "CODE";
		public const string ShortName = "SHORTNAME";
	}

	public class Currencies
	{
		public const string Table = "SACurrencies";
		public const string ISOCode = "ISOCODE";
		public const string Code = "CODE";
	}

	public class PackTitles
	{
		public const string Table = "SAPackTitles";
	}

	public class BarcodeDefinition
	{
		public const string Table = "SABarcodeDefinitions";
	}

	public class ObjectType
	{
		public const string Table = "SAObjectTypes";
	}
}
