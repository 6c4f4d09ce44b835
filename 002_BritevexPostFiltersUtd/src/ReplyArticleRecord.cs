/*
 * Groups the spec lines of one article, keyed by spec item number, and derives the article's
 * totals from them: the summed quantity, the merged mark codes and the distinct OSU codes.
 * ReplySpecWIRecord holds one line's quantity, prices and VAT, and its mark and OSU collections
 * start empty and are filled afterwards by the encoder.
 */
using System.Collections.Generic;
using System.Linq;

namespace Britevex.Post.Filters.Utd
{
	public class ReplyArticleRecord
	{
		public string CardName;
		public string MeasCode;
		public int MeasType;
		public string SuppArticle;
		public string Barcode;
		public bool IsOSU;
		
		/// <summary>
		/// Keyed by spec item, so adding a second line with the same spec item throws.
		/// </summary>
		public Dictionary<int, ReplySpecWIRecord> SpecRecords;
		
		public ReplyArticleRecord(string cardName, string measCode, int measType, string suppArticle, string barcode, bool isOSU)
		{
			CardName = cardName;
			MeasCode = measCode;
			MeasType = measType;
			SuppArticle = suppArticle;
			Barcode = barcode;
			IsOSU = isOSU;

			SpecRecords = new Dictionary<int, ReplySpecWIRecord>();
		}

		/// <summary>
		/// False when there are no spec lines. Otherwise it stops at the first line that has at
		/// least one mark.
		/// </summary>
		public bool HasMarks
		{
			get
			{
				foreach (int specItem in SpecRecords.Keys)
				{
					if (SpecRecords[specItem].MarkCodes.Count > 0)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Sums the line quantities, giving 0 when there are no lines. For example, lines of 2 and
		/// 3.5 give 5.5.
		/// </summary>
		public decimal Quantity
		{
			get
			{
				decimal result = 0;
				foreach (int specItem in SpecRecords.Keys)
				{
					result += SpecRecords[specItem].Quantity;
				}
				return result;
			}
		}

		/// <summary>
		/// Rebuilt on every read. When two lines share a mark code, the value from the line
		/// enumerated later overwrites the earlier one.
		/// </summary>
		public Dictionary<string, bool> MarkCodes
		{
			get
			{
				Dictionary<string, bool> result = new Dictionary<string, bool>();
				foreach (int specItem in SpecRecords.Keys)
				{
					foreach (var kv in SpecRecords[specItem].MarkCodes)
					{
						result[kv.Key] = kv.Value;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Keeps each OSU code once, in the order it is first seen across the lines.
		/// </summary>
		public List<string> OSUCodes
		{
			get
			{
				List<string> result = new List<string>();

				foreach (int specItem in SpecRecords.Keys)
				{
					foreach (var osuCode in SpecRecords[specItem].OSUCodes)
					{
						if (!result.Contains(osuCode))
							result.Add(osuCode);
					}
				}

				return result;
			}
		}
	}

	public class ReplySpecWIRecord
	{
		public int DisplayItem;

		public decimal Quantity;

		public decimal? ItemPrice;

		public decimal? ItemPriceNoTax;

		public decimal TotalPrice;

		public decimal? TotalPriceNoTax;

		public decimal? VatRate;

		public decimal? VatSum;

		/// <summary>
		/// Maps a separator-free mark code to the package flag read with it.
		/// </summary>
		public Dictionary<string, bool> MarkCodes;

		public List<string> OSUCodes;

		public ReplySpecWIRecord(int displayItem, decimal quantity, decimal? itemPrice, decimal? itemPriceNoTax, decimal totalPrice, decimal? totalPriceNoTax, decimal? vatRate, decimal? vatSum)
		{
			DisplayItem = displayItem;
			Quantity = quantity;
			ItemPrice = itemPrice;
			ItemPriceNoTax = itemPriceNoTax;
			TotalPrice = totalPrice;
			TotalPriceNoTax = totalPriceNoTax;
			VatRate = vatRate;
			VatSum = vatSum;
			
			MarkCodes = new Dictionary<string, bool>();
			OSUCodes = new List<string>();
		}
	}
}
