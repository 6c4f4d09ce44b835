// Stand-in for the maker's platform: barcode and marking-code recognition, and the article classifier
// path. Marks are GS1 DataMatrix codes: "01" + GTIN-14 + "21" + serial, then sections separated by the
// group separator \u001d ("8005" price, "91"/"92"/"93" crypto tail), or the 29-character cigarette-pack
// code (GTIN-14, serial 7, price 4, crypto 4). A GTIN-14 with a leading zero is the EAN-13 that the
// store units hold.
using System;
using System.Globalization;
using System.Linq;
using Britevex.Objects;
using Britevex.Objects.References;
using Britevex.Server.Database;

namespace Britevex.Objects
{
	public static class BarcodeRecognizerEngine
	{
		private const char GroupSeparator = '\u001d';

		// With cutCheckSections the crypto tail is dropped, leaving the identification part.
		public static string TobaccoMarkWithoutSeparators(string mark, bool cutCheckSections)
		{
			if (string.IsNullOrEmpty(mark))
				return mark;
			var sections = mark.Split(GroupSeparator);
			if (!cutCheckSections)
				return string.Concat(sections);
			if (sections.Length > 1)
				return string.Concat(sections.Where((s, i) => i == 0 || !IsCheckSection(s)));
			if (mark.Length == 29 && !mark.StartsWith("01"))
				return mark.Substring(0, 25);
			// Without separators the tail is found by its length ("93" + 4, or "91" + 4 + "92" + 44 or
			// + 88) and where a serial of 6, 7 or 13 (or 7 + "8005" price) ends.
			foreach (int tail in new[] { 6, 52, 96 })
			{
				int p = mark.Length - tail;
				if (mark.StartsWith("01") && new[] { 24, 25, 31, 35 }.Contains(p) && IsCheckSection(mark.Substring(p)))
					return mark.Substring(0, p);
			}
			return mark;
		}

		// The GTIN of a mark, in store-unit form; null when the code is not a mark.
		internal static string Gtin(string code)
		{
			string gtin = null;
			if (code == null)
				return null;
			if (code.Length >= 16 && code.StartsWith("01") && code.Skip(2).Take(14).All(char.IsDigit))
				gtin = code.Substring(2, 14);
			else if (code.Length == 29 && code.Take(14).All(char.IsDigit))
				gtin = code.Substring(0, 14);
			return gtin != null && gtin[0] == '0' ? gtin.Substring(1) : gtin;
		}

		private static bool IsCheckSection(string section)
		{
			return section.StartsWith("91") || section.StartsWith("92") || section.StartsWith("93");
		}
	}

	// The classifier path of a group as SACardClass.tree holds it: each level code followed by ".".
	public class ClassifierTree
	{
		public ClassifierTree(int[] levelCodes)
		{
			Path = string.Concat(levelCodes.Select(code => code.ToString(CultureInfo.InvariantCulture) + "."));
		}

		public string Path { get; }
	}
}

namespace Britevex.Server
{
	public class ServerBarcodeRecognizer
	{
		public ServerBarcodeRecognizer(ReferenceEngine<int, BarcodeDefinition> barcodeDefinitions, ReferenceEngine<string, ObjectType> objectTypes, OracleTransConn connection)
		{
		}

		// The article key of a barcode is the barcode itself; of a mark, its GTIN.
		public string GetArticleKey(string barcodeOrKiz)
		{
			return BarcodeRecognizerEngine.Gtin(barcodeOrKiz) ?? barcodeOrKiz;
		}

		// An OSU code is "01" + GTIN-14 + "30" (count of items) + quantity, the form UtdConfirmEncoder
		// builds; the quantity is set when present. Not an OSU code: null.
		public string GetOsu(string osuCode, ref decimal quantity)
		{
			string gtin = osuCode != null && osuCode.StartsWith("01") ? BarcodeRecognizerEngine.Gtin(osuCode) : null;
			if (gtin != null && osuCode.Length > 18 && osuCode.Substring(16, 2) == "30"
				&& decimal.TryParse(osuCode.Substring(18).Split('\u001d')[0], NumberStyles.None, CultureInfo.InvariantCulture, out decimal count))
				quantity = count;
			return gtin;
		}
	}
}
