// Stand-in for the maker's platform: the price and tax calculator. The scheme is the number of decimal
// places money is rounded to, read from the database stand-in ("Select Digits from
// Zentemex.SMCalcerScheme"; no answer: 2, kopecks). Calc recomputes a specification line's prices and
// sums from its quantity, VAT rate and rounding mode (DocPrice).
using System;
using System.Runtime.CompilerServices;
using Britevex.Interfaces;
using Britevex.Objects;
using Britevex.Server.Database;

namespace Britevex.Interfaces
{
	public interface ISmPriceTaxCalcerRec
	{
		// Commercial rounding (halves away from zero).
		decimal Round(decimal value, int digits);

		// The mode names the given price (ITEMPRICENOTAX for WithoutVAT*, else ITEMPRICE) and what is
		// rounded to the scheme's digits: the prices (RoundPrice*, *VATRound), the sums (also RoundSum*)
		// or nothing (NoRound, WithoutVAT, IncludingVAT). The first sum is price × quantity; the other
		// one is derived from it through the VAT rate, except in the *TwoSum modes, where each sum is its
		// own price × quantity.
		void Calc(DocPrice mode, decimal quantity, decimal vatRate, ref decimal itemPrice, ref decimal itemPriceNoTax,
			out decimal totalPrice, out decimal totalPriceNoTax);
	}
}

namespace Britevex.Server
{
	public static class CalcerSchemeLoader
	{
		private static readonly ConditionalWeakTable<OracleTransConn, object> _digits = new ConditionalWeakTable<OracleTransConn, object>();

		public static void LoadScheme(OracleTransConn connection)
		{
			_digits.AddOrUpdate(connection, OracleRunner.ExecuteScalar<int?>("Select Digits from Zentemex.SMCalcerScheme", connection) ?? 2);
		}

		internal static int Digits(OracleTransConn connection)
		{
			if (!_digits.TryGetValue(connection, out object digits))
			{
				LoadScheme(connection);
				_digits.TryGetValue(connection, out digits);
			}
			return (int)digits;
		}
	}
}

namespace Britevex.Objects
{
	public class CalcerRecObject : ISmPriceTaxCalcerRec
	{
		private int _digits = 2;

		public CalcerRecObject()
		{
		}

		public void LoadScheme(OracleTransConn connection)
		{
			_digits = Britevex.Server.CalcerSchemeLoader.Digits(connection);
		}

		public decimal Round(decimal value, int digits)
		{
			return Math.Round(value, digits, MidpointRounding.AwayFromZero);
		}

		public void Calc(DocPrice mode, decimal quantity, decimal vatRate, ref decimal itemPrice, ref decimal itemPriceNoTax,
			out decimal totalPrice, out decimal totalPriceNoTax)
		{
			bool fromNoTax = mode == DocPrice.WithoutVAT || mode == DocPrice.WithoutVATRound;
			bool roundPrice = mode == DocPrice.RoundPriceAndOneSum || mode == DocPrice.RoundPriceAndTwoSum
				|| mode == DocPrice.WithoutVATRound || mode == DocPrice.IncludingVATRound;
			bool roundSum = roundPrice || mode == DocPrice.RoundSumAndOneSum || mode == DocPrice.RoundSumAndTwoSum;
			bool twoSums = mode == DocPrice.RoundPriceAndTwoSum || mode == DocPrice.RoundSumAndTwoSum;
			decimal k = 1 + vatRate / 100;
			Func<decimal, bool, decimal> r = (value, round) => round ? Round(value, _digits) : value;
			if (fromNoTax)
			{
				itemPriceNoTax = r(itemPriceNoTax, roundPrice);
				itemPrice = r(itemPriceNoTax * k, roundPrice);
				totalPriceNoTax = r(itemPriceNoTax * quantity, roundSum);
				totalPrice = r(twoSums ? itemPrice * quantity : totalPriceNoTax * k, roundSum);
			}
			else
			{
				itemPrice = r(itemPrice, roundPrice);
				itemPriceNoTax = r(itemPrice / k, roundPrice);
				totalPrice = r(itemPrice * quantity, roundSum);
				totalPriceNoTax = r(twoSums ? itemPriceNoTax * quantity : totalPrice / k, roundSum);
			}
		}
	}
}
