using System;
using System.Collections.Generic;
using Britevex.Server.Database;

namespace Britevex.Post.Filters.Xml
{
    /// <summary>
    /// The price calculator of one connection, which the filter hands to its decoders.
    /// </summary>
    public class XmlPriceCalcer
    {
        private readonly OracleTransConn _connection;

        public XmlPriceCalcer(OracleTransConn connection)
        {
            _connection = connection;
        }
    }

    /// <summary>
    /// Reference data of the price calculation kept per connection: VAT rates of articles.
    /// </summary>
    public class XmlPriceCalcerData
    {
        private readonly UserConverter _converter;
        private readonly Dictionary<Tuple<string, long, DateTime, int>, decimal> _vatRates = new Dictionary<Tuple<string, long, DateTime, int>, decimal>();

        public XmlPriceCalcerData(OracleTransConn connection)
        {
            // The location id only matters for generating document numbers, which is not done here.
            _converter = new UserConverter(connection, 0);
        }

        /// <summary>
        /// The article's VAT rate for a client (-2: any) at a location (-2: the default tax region).
        /// </summary>
        public decimal VatRate(string article, long client, DateTime date, int location)
        {
            Tuple<string, long, DateTime, int> key = Tuple.Create(article, client, date.Date, location);
            decimal rate;
            if (!_vatRates.TryGetValue(key, out rate))
                _vatRates.Add(key, rate = _converter.VatRate(article, client, date.Date, location));
            return rate;
        }
    }
}
