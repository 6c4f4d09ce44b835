/*
 * Holds one line of an acceptance reply. The constructor sets the article key, key type, quantity,
 * mark dictionary and OSU code list once, and read-only properties expose them. The public fields
 * are filled separately and carry DisplayFieldAttribute column names. Some of them also carry
 * RowSpecificAttribute, a member-less marker declared at the end of this file. The dictionary and
 * list are kept by reference, so the record and its creator share them.
 */
using System;
using System.Collections.Generic;
using Britevex.Core;
using Britevex.Objects;

namespace Britevex.Post.Filters.Utd
{
	/// <summary>
	/// Запись квитанции о приемке.
	/// </summary>
	public class ReplyItemRecord
	{
		private string _articleKey;
		private UtdArticleKey _articleKeyType;
		private decimal _quantity;
		/// <summary>
		/// Keyed by string with a bool per entry. Null is accepted, since the constructor does not
		/// check it.
		/// </summary>
		private Dictionary<string, bool> _marks;
		private List<string> _osuCodes;

		[DisplayFieldAttribute("ARTICLE")]
		public string Article;
		[DisplayFieldAttribute("SPECITEM")]
		[RowSpecificAttribute]
		public int SpecItem;
		[DisplayFieldAttribute("DISPLAYITEM")]
		[RowSpecificAttribute]
		public int DisplayItem;
		[DisplayFieldAttribute("BARCODEEXTERNAL")]
		public string BarcodeExternal;
		[DisplayFieldAttribute("ITEMPRICE")]
		[RowSpecificAttribute]
		public decimal ItemPrice;
		[DisplayFieldAttribute("ITEMPRICENOTAX")]
		[RowSpecificAttribute]
		public decimal ItemPriceNoTax;
		[DisplayFieldAttribute("CARDFULLNAME")]
		public string CardFullName;
		[DisplayFieldAttribute("CARDMEASUREMENTCODE")]
		public string CardMeasurementCode;
		[DisplayFieldAttribute("VATRATE")]
		[RowSpecificAttribute]
		public decimal VatRate;
		[DisplayFieldAttribute("VATSUM")]
		[RowSpecificAttribute]
		public decimal VatSum;
		[DisplayFieldAttribute("TOTALPRICE")]
		[RowSpecificAttribute]
		public decimal TotalPrice;
		[DisplayFieldAttribute("TOTALPRICENOTAX")]
		[RowSpecificAttribute]
		public decimal TotalPriceNoTax;

		public ReplyItemRecord(string articleKey, UtdArticleKey articleKeyType, decimal quantity, Dictionary<string, bool> marks, List<string> osuCodes)
		{
			// An empty string is rejected the same way as null, both with ArgumentNullException,
			// so ArticleKey is never empty.
			if (string.IsNullOrEmpty(articleKey)) throw new ArgumentNullException("articleKey");
			_articleKey = articleKey;
			_articleKeyType = articleKeyType;
			_quantity = quantity;
			// The collections are stored without copying, so later changes by the caller show
			// through Marks and OSUCodes.
			_marks = marks;
			_osuCodes = osuCodes;
		}

		public string ArticleKey { get { return _articleKey; } }
		public UtdArticleKey ArticleKeyType { get { return _articleKeyType; } }
		public decimal Quantity { get { return _quantity; } }
		public Dictionary<string, bool> Marks { get { return _marks; } }
		public List<string> OSUCodes { get { return _osuCodes; } }
	}

	/// <summary>
	/// Has no members. Its only use is as a tag on the fields above that carry it.
	/// </summary>
	class RowSpecificAttribute : Attribute
	{
	}
}
