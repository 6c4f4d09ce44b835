using System;
using System.Collections.Generic;
using Britevex.Interfaces;
using Britevex.Objects;
using Britevex.Server.Database;

namespace Britevex.Post.Filters.Xml
{
    /// <summary>
    /// The price calculator of one connection: its scheme and reference data are loaded on first use.
    /// </summary>
    public class XmlPriceCalcer
    {
        private readonly OracleTransConn _connection;
        private XmlPriceCalcerData _data;
        private CalcerRecObject _calcer;

        public XmlPriceCalcer(OracleTransConn connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Recalculates the specification prices of a document by its PRICEROUNDMODE.
        /// </summary>
        public void Calculate(PostObject postObject, IXmlWarningLogger warningLogger)
        {
            if (_calcer == null)
            {
                _data = new XmlPriceCalcerData(_connection);
                Britevex.Server.CalcerSchemeLoader.LoadScheme(_connection);
                _calcer = new CalcerRecObject();
                _calcer.LoadScheme(_connection);
            }
            new PriceDocument(_connection, postObject, _data, warningLogger).Calculate(_calcer, null);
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
