/*
 * Exercises three parts of the XML post-filter framework, each test building its own data.
 * Function expressions are parsed and evaluated against dataset rows through a UserConverter over
 * a TestHost connection. Package files are classified by their root element. A spec row's prices
 * are recalculated by PriceDocument under the document's price round mode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Post;
using Britevex.Post.Filters;
using Britevex.Post.Filters.Xml;
using Britevex.Server.Database;
using Xunit;

namespace BritevexPostFilters.Tests
{
    public class XmlFrameworkTests
    {
        /// <summary>
        /// Keeps each logged message in the list itself, so a test can pass it wherever an
        /// IXmlWarningLogger is required.
        /// </summary>
        private class Warnings : List<string>, IXmlWarningLogger
        {
            public void LogWarning(string message)
            {
                Add(message);
            }
        }

        private static string TempFile(string name, string text)
        {
            // Each call creates a new temporary subdirectory, so equal file names from different
            // calls never overwrite one another.
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void FunctionsResolveFieldsLiteralsComplexFieldsAndParams()
        {
            var connection = TestHost.Connection(TestHost.Answer("SMClientInfo where ID=5", "INN", new object[] { "7701" }),
                TestHost.Answer("Barcode='4600000000024'", "ARTICLE", new object[] { "A2" }));
            var converter = new UserConverter(connection, 1);
            var content = new DataSet("UI");
            DataTable documents = content.Tables.Add("SMDOCUMENTS");
            documents.Columns.Add("ID", typeof(string));
            documents.Columns.Add("CLIENTINDEX", typeof(long));
            documents.Columns.Add("DOCSTATE", typeof(int));
            DataRow document = documents.Rows.Add("D1", 5L, 2);
            DataTable marks = content.Tables.Add("SMSPECTOBACCOWE");
            marks.Columns.Add("MARKCODE", typeof(string));
            DataRow mark = marks.Rows.Add("010460000000001721A");
            marks.Rows.Add("010460000000002421B");
            // Passes the row's current ItemArray as the source values, so inside this helper
            // @FIELD and FIELD read the same value.
            Func<string, DataRow, object> evaluate = (expression, row) => FunctionCall.Parse(expression).Invoke(converter, row, row.ItemArray);

            // The document's CLIENTINDEX is 5, the ID in the first canned answer, which yields the
            // INN 7701.
            Assert.Equal("7701", evaluate("ClientINN(CLIENTINDEX)", document));
            // Every value of the column goes to an array parameter: the second mark finds the article.
            Assert.Equal("A2", evaluate("ArticleByBarcodeUI(null, SMSPECTOBACCOWE.MARKCODE, null)", document));
            // Evaluated on a mark row, the table-qualified SMDOCUMENTS.ID still reads the document
            // row's ID, D1.
            Assert.Equal("D1", evaluate("SMDOCUMENTS.ID", mark));
            // DOCSTATE 2 equals the search value, so the paired result is returned instead of the
            // trailing default.
            Assert.Equal("Принят", evaluate("Decode(DOCSTATE, 2, 'Принят', 'Прочий')", document));
            // A doubled quote inside a literal stands for one quote, so 'x''y' becomes x'y next to
            // ID D1 and the number 7.
            Assert.Equal("D1/x'y/7", evaluate("Format('{0}/{1}/{2}', ID, 'x''y', 7)", document));
            Assert.Equal("D1 2", evaluate("CardName(ID, '', DOCSTATE)", document));
            // @FIELD is the value the row came with, FIELD the value as changed since.
            object[] source = document.ItemArray;
            // The source array was captured before this change, so @DOCSTATE still reads 2 while
            // DOCSTATE reads 3; Nvl returns it as decimal 2.
            document["DOCSTATE"] = 3;
            Assert.Equal(2m, FunctionCall.Parse("Nvl(@DOCSTATE, 0)").Invoke(converter, document, source));
            // An unknown function name fails at parse time, as does the unbalanced parenthesis on
            // the next line.
            Assert.Throws<BaseException>(() => FunctionCall.Parse("CardAlternativeMeasurementCodeMercury(ID)"));
            Assert.Throws<BaseException>(() => FunctionCall.Parse("ClientINN(CLIENTINDEX"));
        }

        [Fact]
        public void PackagesAreRecognisedByTheirRootElement()
        {
            XmlPackageTypeRecognizer recognizer = Singleton<XmlPackageTypeRecognizer>.Instance;
            // A PACKAGE root counts as Utd whatever its children are, with or without an XML
            // declaration.
            Assert.Equal(XmlPackageType.Utd, recognizer.RecognizePackage(TempFile("a.xml", "<PACKAGE name='x'><POSTOBJECT><UI/></POSTOBJECT></PACKAGE>")));
            Assert.Equal(XmlPackageType.Utd, recognizer.RecognizePackage(TempFile("b.xml", "<?xml version='1.0'?><PACKAGE><REPLY><ID>UD1</ID></REPLY></PACKAGE>")));
            // A leading comment is skipped before the root is read; an APPERAK root gives
            // UtdApperak.
            Assert.Equal(XmlPackageType.UtdApperak, recognizer.RecognizePackage(TempFile("c.xml", "<!-- notice --><APPERAK><ID>UD1</ID></APPERAK>")));
            // A root with another name, or text that is not XML at all, gives Unknown instead of
            // throwing.
            Assert.Equal(XmlPackageType.Unknown, recognizer.RecognizePackage(TempFile("d.xml", "<Файл ИдФайл='1'/>")));
            Assert.Equal(XmlPackageType.Unknown, recognizer.RecognizePackage(TempFile("e.xml", "not xml")));
        }

        [Fact]
        public void PricesAreRecalculatedInPlaceByTheDocumentRoundMode()
        {
            var scheme = new DataSet("UI");
            DataTable documents = scheme.Tables.Add("SMDOCUMENTS");
            documents.Columns.Add("PRICEROUNDMODE", typeof(int));
            DataTable spec = scheme.Tables.Add("SMSPECWE");
            foreach (string column in new[] { "QUANTITY", "ITEMPRICE", "ITEMPRICENOTAX", "TOTALPRICE", "TOTALPRICENOTAX", "VATRATE" })
                spec.Columns.Add(column, typeof(decimal));
            using (var database = TestHost.Database(scheme))
            using (var factory = new PostObjectSchemeFactory(database))
            using (var postObject = new PostObject(factory, new ZentemexObject("UI", "1")))
            {
                postObject.Content.Tables["SMDOCUMENTS"].Rows.Add((int)DocPrice.WithoutVATRound);
                // AcceptChanges makes the row Unchanged, so a Modified state afterwards shows the
                // calculation wrote to it.
                DataRow row = postObject.Content.Tables["SMSPECWE"].Rows.Add(3m, 0m, 10.005m, 0m, 0m, 20m);
                row.AcceptChanges();
                var calcer = new CalcerRecObject();
                calcer.LoadScheme(database.Connection);
                // Worked numbers: 10.005 rounds to 10.01, and 10.01 × 1.2 = 12.012 gives 12.01.
                // The totals are 10.01 × 3 = 30.03 and 30.03 × 1.2 = 36.036, which gives 36.04, so
                // TOTALPRICE comes from the sum without VAT, not 12.01 × 3.
                new PriceDocument(database.Connection, postObject, new XmlPriceCalcerData(database.Connection), new Warnings()).Calculate(calcer, null);

                // From the price without VAT, prices and sums rounded to kopecks; changes are left pending.
                Assert.Equal(new[] { 10.01m, 12.01m, 30.03m, 36.04m },
                    new[] { (decimal)row["ITEMPRICENOTAX"], (decimal)row["ITEMPRICE"], (decimal)row["TOTALPRICENOTAX"], (decimal)row["TOTALPRICE"] });
                // The new values are written in place without being accepted.
                Assert.Equal(DataRowState.Modified, row.RowState);
            }
        }
    }
}
