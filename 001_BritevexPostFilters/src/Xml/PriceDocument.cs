using System;
using System.Data;
using System.Linq;
using Britevex.Core;
using Britevex.Interfaces;
using Britevex.Objects;
using Britevex.Server.Database;

namespace Britevex.Post.Filters.Xml
{
    /// <summary>
    /// Prices of a document's specification (SMSPECWE) under its rounding mode
    /// (SMDOCUMENTS.PRICEROUNDMODE).
    /// </summary>
    public class PriceDocument
    {
        private readonly PostObject _postObject;
        private readonly XmlPriceCalcerData _data;
        private readonly IXmlWarningLogger _warningLogger;

        public PriceDocument(OracleTransConn connection, PostObject postObject, XmlPriceCalcerData data, IXmlWarningLogger warningLogger)
        {
            _postObject = postObject;
            _data = data;
            _warningLogger = warningLogger;
        }

        /// <summary>
        /// Recalculates ITEMPRICE, ITEMPRICENOTAX, TOTALPRICE and TOTALPRICENOTAX of one line, or of
        /// every line when specRow is null, from QUANTITY, the given price and VATRATE (the article's
        /// rate when the line has none). The rows are changed in place; changes are not accepted.
        /// </summary>
        public void Calculate(ISmPriceTaxCalcerRec calcer, DataRow specRow)
        {
            DataRow document = _postObject.Content.Tables["SMDOCUMENTS"].Rows[0];
            DocPrice mode = (DocPrice)(SafeConvert.ToNInt32(document["PRICEROUNDMODE"]) ?? 0);
            DataTable spec = _postObject.Content.Tables["SMSPECWE"];
            DataRow[] rows = specRow != null ? new[] { specRow } : spec.Rows.Cast<DataRow>().Where(row => row.RowState != DataRowState.Deleted).ToArray();
            foreach (DataRow row in rows)
            {
                decimal? vatRate = spec.Columns.Contains("VATRATE") ? SafeConvert.ToNDecimal(row["VATRATE"]) : null;
                if (vatRate == null)
                {
                    string article = SafeConvert.ToType<string>(row["ARTICLE"]);
                    vatRate = _data.VatRate(article, SafeConvert.ToNInt64(document["CLIENTINDEX"]) ?? -2,
                        SafeConvert.ToNDateTime(document["CREATEDAT"]) ?? DateTime.Today, SafeConvert.ToNInt32(document["LOCATION"]) ?? -2);
                    _warningLogger.LogWarning(string.Format("Для товара {0} не задана ставка НДС, взята ставка из карточки товара: {1}%", article, vatRate));
                }
                decimal itemPrice = SafeConvert.ToNDecimal(row["ITEMPRICE"]) ?? 0;
                decimal itemPriceNoTax = SafeConvert.ToNDecimal(row["ITEMPRICENOTAX"]) ?? 0;
                decimal totalPrice;
                decimal totalPriceNoTax;
                calcer.Calc(mode, SafeConvert.ToNDecimal(row["QUANTITY"]) ?? 0, vatRate.Value, ref itemPrice, ref itemPriceNoTax, out totalPrice, out totalPriceNoTax);
                row["ITEMPRICE"] = itemPrice;
                row["ITEMPRICENOTAX"] = itemPriceNoTax;
                row["TOTALPRICE"] = totalPrice;
                row["TOTALPRICENOTAX"] = totalPriceNoTax;
            }
        }
    }
}
