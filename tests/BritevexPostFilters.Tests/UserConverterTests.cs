/*
 * Checks UserConverter's lookup and helper functions group by group on a connection built from
 * TestHost.Answer entries. Each entry gives a fragment of a statement with the columns and rows to
 * return for it. conn.Journal keeps each statement sent, so tests can compare exact SQL or count
 * queries to show that lookups and reference tables are cached between calls. The converter is
 * built with the connection and a location number, 1 in most cases.
 */
using System;
using System.Linq;
using Britevex.Core;
using Britevex.Post.Filters;
using Britevex.Server.Database;
using Xunit;
using static BritevexPostFilters.Tests.TestHost;

namespace BritevexPostFilters.Tests
{
    // The function library of the post schemas and coders, group by group, on the database stand-in.
    public class UserConverterTests
    {
        private static readonly DateTime Date = new DateTime(2024, 3, 1);
        /// <summary>
        /// This is the SQL literal the converter is expected to write for Date in its WHERE
        /// clauses.
        /// </summary>
        private const string SqlDate = "to_date('2024-03-01 00:00:00','yyyy-mm-dd hh24:mi:ss')";

        /// <summary>
        /// Builds one row for Answer from its params array, so rows read as R(a, b).
        /// </summary>
        private static object[] R(params object[] values)
        {
            return values;
        }

        [Fact]
        public void ExpressionHelpers()
        {
            // Connection() has no answers, because these helpers do not query the database.
            var uc = new UserConverter(Connection(), 1);
            // Decode compares its first argument with search/result pairs and ends with an
            // optional default. Here 2 matches the second pair and gives "b", while 5 matches
            // nothing and gives the default "z".
            Assert.Equal("b", uc.Decode(2, 1, "a", 2, "b", "z"));
            Assert.Equal("z", uc.Decode(5, 1, "a", "z"));
            // A null search matches a null value. With no match and no default, Decode throws,
            // quoting the value in the message.
            Assert.Equal("n", uc.Decode(null, 1, "a", null, "n"));
            Assert.Contains("«5»", Assert.Throws<BaseException>(() => uc.Decode(5, 1, "a")).Message);
            // Nvl treats DBNull as empty and returns the fallback.
            Assert.Equal("y", uc.Nvl(DBNull.Value, "y"));
            Assert.Equal("x", uc.Nvl("x", "y"));
            Assert.Equal("1.5 от 01.03.2024", uc.Format("{0} от {1:dd.MM.yyyy}", 1.5m, Date));
        }

        [Fact]
        public void ArticleResolution()
        {
            var conn = Connection(
                Answer("Barcode='12345678905'", "ARTICLE", R("A1")),
                Answer("Barcode='4600000000017'", "ARTICLE", R("CX")),
                Answer("ComplexArticle='CX'", "ARTICLE", R("BASE")),
                Answer("Barcode='4600000000024'", "ARTICLE", R("A2")),
                Answer("INN='7700000001'", "ID,GLN", R(42, null)),
                Answer("SupplierArticle='SUP-1' and IDSupplier=42", "ARTICLE", R("A3")));
            var uc = new UserConverter(conn, 1);
            // The mark is 01 plus the 14-digit code 04600000000017, then 21 and a serial, a group
            // separator, then 93 and its tail.
            string mark = "0104600000000017215abc\u001d93xyz";

            // A 14-digit code with leading zeros is retried as 13 digits, then without the zeros.
            Assert.Equal("A1", uc.ArticleByBarcode("00012345678905"));
            // There are three unit-table queries: 00012345678905, then the 13-digit 0012345678905,
            // then 12345678905, which is the one that answers A1.
            Assert.Equal(3, conn.Journal.Count(s => s.Contains("SVStoreUnits")));
            // BarcodeKey drops the code's leading zero and gives the 13-digit barcode. CorrectKIZ
            // keeps only the part before the group separator.
            Assert.Equal("4600000000017", uc.BarcodeKey(mark));
            Assert.Equal("0104600000000017215abc", uc.CorrectKIZ(mark));
            // A mark gives the base article of its complex article; an OSU code counts with a quantity.
            Assert.Equal("BASE", uc.ArticleByBarcodeUI(null, new[] { "0104699999999991215zz", mark }, null));
            // The empty string and null marks are skipped. The OSU code yields barcode
            // 4600000000024, which maps to A2.
            Assert.Equal("A2", uc.ArticleByBarcodeUI("", null, new[] { "0104600000000024305" }));
            // INN 7700000001 gives client 42, and supplier article SUP-1 of client 42 gives A3.
            Assert.Equal("A3", uc.ArticleBySupplierCodeUI("SUP-1", "7700000001", null, null, null));
            // An unknown supplier INN stops the search.
            var error = Assert.Throws<BaseException>(() => uc.ArticleBySupplierCodeUI("SUP-1", "7799999999", null, null, new[] { "0104600000000024305" }));
            Assert.Equal("Контрагент с ИНН = [7799999999] не найден", error.Message);
        }

        [Fact]
        public void ArticleCreationAndValidation()
        {
            var conn = Connection(
                Answer("Barcode='4600000000031'", "ARTICLE", R("A9")),
                Answer("select * from Zentemex.SAArticleTypes", "ID,PREFIX,NUMBERSIZE,FIRSTGROUPCHARS,SECONDGROUPCHARS,THIRDGROUPCHARS,FOURTHGROUPCHARS", R(1, "12", 5, 2, 0, 0, 0)),
                Answer("Select LastNum from Supermag.SAArticleTypes where ID = 1", "LASTNUM", R(41)),
                Answer("from Supermag.SMCard where Article='120700042'", "COUNT", R(1)),
                Answer("tree = '1.2.'", "ID", R(15)),
                Answer("select * from Zentemex.SAPackTitles", "ID,NAME", R(3, "Коробка")));
            var uc = new UserConverter(conn, 1);

            // Prefix, group 7 in 2 characters, then the counter past the numbers already taken.
            Assert.Equal("120700043", uc.ArticleFromNewBarcode("2000000000015", 1, 7, null, null, null));
            Assert.Equal("120700043", uc.ArticleFromNewBarcode("2000000000015", 1, 7, null, null, null));
            // Both calls gave the same article, but the counter was locked and read only once, and
            // the update to 43 was committed once.
            Assert.Equal(new[] { "Update Supermag.SAArticleTypes set LastNum = 43 where ID = 1", "commit" }, conn.Journal.TakeLast(2));
            Assert.Single(conn.Journal, s => s.Contains("for update"));
            // A barcode already mapped to A9 is refused with that article in the message. The same
            // call again throws HiddenException instead.
            var error = Assert.Throws<BaseException>(() => uc.ArticleFromNewBarcode("4600000000031", 1, null, null, null, null));
            Assert.Equal("Штриховой код «4600000000031» уже назначен артикулу «A9».", error.Message);
            Assert.Throws<HiddenException>(() => uc.ArticleFromNewBarcode("4600000000031", 1, null, null, null, null));

            // Class levels 1 and 2 form the tree path 1.2., which maps to class 15.
            Assert.Equal(15, uc.CardClassId(1, 2, null));
            // Empty and null parts are skipped and the last part is trimmed before joining.
            Assert.Equal("Молоко 1 л", uc.CardName("Молоко", "", null, " 1 л "));
            // The check inserts a unit row with quantity 6, pack 3's title as UNITNAME and width
            // 40, then rolls back. OK means the insert succeeded.
            Assert.Equal("OK", uc.VerifyNewBarcode("2000000000022", 6, 3, 796, null, 40, null, null));
            Assert.Equal(new[] { "Insert into Supermag.SVStoreUnits(BARCODE,ARTICLE,BARCODETYPE,QUANTITY,UNITNAME,WEIGHT,TAREWIDTH,TARELENGTH,TAREHEIGHT) " +
                "values('2000000000022',null,1,6,'Коробка',null,40,null,null)", "rollback" }, conn.Journal.TakeLast(2));
        }

        [Fact]
        public void ArticleAttributes()
        {
            var conn = Connection(
                Answer("from Supermag.SVCardName where Article='A1'", "NAME,IDMEASUREMENT", R("Молоко 1 л", 796)),
                Answer("select * from Zentemex.SAMeasurement", "ID,NAME,OKEI,OKEISHORTTITLE,ISO", R(796, "Штука", "796", "шт", "PCE")),
                Answer("BarcodeType not in (2,3,4,5)", "BARCODE", R("4600000000017")),
                Answer("CP.Article = 'A1' and CP.PropID = PD.ID and PD.Name = 'Brand'", "PROPVAL", R("Простоквашино")),
                Answer("from Supermag.SmCard where Article ='A1'", "USETIME,USETIMEDIM", R(2, 2)),
                Answer("call Supermag.SMGetArtMeasurQuantity2(pArticle='A1', pAltMeasID=5, pOriginalQuantity=10)", "RESULT", R(2.5m)),
                Answer("Select TR.TaxPercent", "TAXPERCENT", R(20)));
            var uc = new UserConverter(conn, 1);

            Assert.Equal("Молоко 1 л", uc.CardFullName("A1"));
            Assert.Equal("796", uc.CardMeasurementCode("A1"));
            Assert.Equal("PCE", uc.CardMeasurementCodeISO("A1"));
            Assert.Equal("шт", uc.CardMeasurementAbbreviation("A1"));
            // All four card calls share one name query, so the card row is cached per article. The
            // measurement table supplies the code, the ISO code and the abbreviation for 796.
            Assert.Single(conn.Journal, s => s.Contains("SVCardName"));
            // BarcodeExternal reads only barcodes whose type is not 2 to 5.
            Assert.Equal("4600000000017", uc.BarcodeExternal("A1"));
            Assert.Equal("Простоквашино", uc.CardPropertyValue("A1", "Brand"));
            // A use time of 2 with unit 2 gives 60 days.
            Assert.Equal("60", uc.CardUseTimeDaysValue("A1"));
            // The value comes from the database procedure with alternative measure 5 and quantity
            // 10.
            Assert.Equal(2.5m, uc.CardAlternativeMeasureValue("A1", 10, 5));
            // The rate is filtered by date and by location 5's region, and skipped for a client
            // recorded as not paying VAT.
            Assert.Equal(20m, uc.VatRate("A1", 42, Date, 5));
            Assert.EndsWith("CT.Article='A1' and " + SqlDate + " between CT.DateFrom and CT.DateTo and CT.RgnID=(select L.RgnID from Supermag.SMStoreLocations L where L.ID=5)" +
                " and not exists (select * from Supermag.SMClientInfo CL where CL.ID=42 and CL.VATPayer='0')", conn.Journal.Last());
            // Without a location, the current rate uses region 0.
            Assert.Equal(20m, uc.VatRateCurrent("A1"));
            Assert.EndsWith("and CT.RgnID=0", conn.Journal.Last());
            // An empty article throws before any query.
            Assert.Equal("Не задан артикул товара", Assert.Throws<BaseException>(() => uc.BarcodeExternal("")).Message);
        }

        [Fact]
        public void MeasurementAndPackReferences()
        {
            var uc = new UserConverter(Connection(
                Answer("select * from Zentemex.SAMeasurement", "ID,NAME,OKEI,OKEISHORTTITLE,ISO", R(796, "Штука", "796", "шт", "PCE"), R(166, "Килограмм", "166", "кг", "KGM")),
                Answer("select * from Zentemex.SAPackTitles", "ID,NAME", R(3, "Коробка"))), 1);
            // Without a pack the measurement names the unit.
            Assert.Equal("Штука", uc.PackName(null, 796));
            // Pack 3's title takes precedence over the unit name.
            Assert.Equal("Коробка", uc.PackName(3, 796));
            // The lookups for 166 pick NAME, OKEISHORTTITLE, OKEI and ISO from the same
            // measurement row.
            Assert.Equal("Килограмм", uc.MeasurementName(166));
            Assert.Equal("кг", uc.MeasurementAbbreviation(166));
            Assert.Equal("166", uc.MeasurementCode(166));
            Assert.Equal("KGM", uc.MeasurementCodeISO(166));
        }

        [Fact]
        public void CountriesAndCurrencies()
        {
            var uc = new UserConverter(Connection(
                Answer("select * from Zentemex.SACountries", "ID,NAME,CODE,SHORTNAME", R(1, "Россия", "643", "RU"), R(2, "Китай", "156", "CN")),
                Answer("select * from Zentemex.SACurrencies", "ID,NAME,ISOCODE,CODE", R(0, "Рубль", "643", "RUB"), R(1, "Доллар США", "840", "USD"))), 1);
            // A country code is the OKSM number or the short name; an unknown one is given back.
            Assert.Equal("Россия", uc.CountryNameByCode("643"));
            Assert.Equal("Китай", uc.CountryNameByCode("CN"));
            // An unknown code comes back unchanged.
            Assert.Equal("XX", uc.CountryNameByCode("XX"));
            // Matching by name ignores case.
            Assert.Equal("RU", uc.CountryShortByName("россия"));
            Assert.Equal("156", uc.CountryCodeByName("Китай"));
            // The id is returned as text.
            Assert.Equal("2", uc.CountryIdByCode("156"));
            // The OKV functions use the ISOCODE column (numeric code), the ISO ones the CODE column.
            Assert.Equal("840", uc.CurrencyCode(1));
            Assert.Equal(1, uc.CurrencyTypeByOKV("840"));
            // An empty OKV code gives 0 without an error, while an unknown code such as 999
            // throws.
            Assert.Equal(0, uc.CurrencyTypeByOKV(""));
            Assert.Equal("USD", uc.CurrencyCodeISO(1));
            Assert.Equal(1, uc.CurrencyTypeByISO("USD"));
            Assert.Equal("Код валюты ОКВ [999] отсутствует в справочнике валют", Assert.Throws<BaseException>(() => uc.CurrencyTypeByOKV("999")).Message);
        }

        [Fact]
        public void StoreLocations()
        {
            var uc = new UserConverter(Connection(
                Answer("select * from Zentemex.SMStoreLocations", "ID,NAME,ISACTIVE", R(-1, "Все", 1), R(5, "Склад", 1), R(6, "Магазин", 0)),
                Answer("Supermag.SMOwnClientLocs where GLN='4600000000200'", "LOCID", R(6)),
                Answer("Supermag.SMStoreLocations where GLN='4600000000200'", "ID", R(5)),
                Answer("Supermag.SMStoreLocations where GLN='4600000000100'", "ID", R(5)),
                Answer("Select GLN from Supermag.SMStoreLocations where ID=5", "GLN", R("4600000000100")),
                Answer("Select KPP from Supermag.SMStoreLocations where ID=5", "KPP", R("770101001")),
                Answer("SMOwnClientLocs where ClientID=7 and LocID=5", "GLN", R("4600000000300")),
                Answer("Supermag.SMStoreLocations where KPP='770101001'", "ID", R(5), R(6)),
                Answer("GLN is not null and (ID in (5,6)) order by GLN", "ID,GLN", R(6, "4600000000001"), R(5, "4600000000100")),
                Answer("L.KPP='770201001' and L.ClientID=C.ID and C.INN='7700000002'", "LOCID", R(8)),
                Answer("CP.StoreLoc = 5 and CP.PropID = PD.ID and PD.Name = 'Регион'", "PROPVAL", R("Север"))), 1);

            // Location -1 and the inactive location 6 are left out, leaving only 5.
            Assert.Equal(new[] { "5" }, uc.AllActiveStoreLocations());
            // 4600000000100 matches only a store location, so the result is 5.
            Assert.Equal("5", uc.LocationByGLN("4600000000100"));
            Assert.Equal("4600000000100", uc.LocationGLN(5));
            // The own client's GLN of the location comes first.
            Assert.Equal("4600000000300", uc.LocationGLN2(7, 5));
            // Client 8 has no own GLN for location 5, so the location's own GLN is used.
            Assert.Equal("4600000000100", uc.LocationGLN2(8, 5));
            Assert.Equal("770101001", uc.LocationKPP(5));
            // Of several locations with one KPP, the one with the smallest GLN.
            Assert.Equal("6", uc.LocationByKPP("770101001"));
            // An empty KPP gives an empty result without a query result.
            Assert.Equal("", uc.LocationByKPP(""));
            Assert.Equal("8", uc.LocationByINNKPP("7700000002", "770201001"));
            Assert.Equal("Север", uc.StoreLocPropertyValue(5, "Регион"));
            // 4600000000200 matches own-client location 6 and store location 5, which makes it
            // ambiguous.
            var error = Assert.Throws<BaseException>(() => uc.LocationByGLN("4600000000200"));
            Assert.Equal("Найдено несколько мест хранений / мест хранений собственных контрагентов с GLN = [4600000000200]", error.Message);
        }

        [Fact]
        public void Clients()
        {
            var uc = new UserConverter(Connection(
                Answer("Select ID from Supermag.SMClientInfo where GLN='4600000000500'", "ID", R(3000000000L)),
                Answer("Select GLN from Supermag.SMClientInfo where ID=42", "GLN", R("4600000000001")),
                Answer("Select INN from Supermag.SMClientInfo where ID=42", "INN", R("7700000001")),
                Answer("Select KPP from Supermag.SMClientInfo where ID=42", "KPP", R("770001001")),
                Answer("INN='7700000001' and KPP='770001001'", "ID,GLN", R(42, "4600000000001"), R(43, "4600000000002"), R(44, null)),
                Answer("INN='7700000003'", "ID,GLN", R(45, "4600000000009"), R(46, "4600000000009")),
                Answer("Select S.SupplierArticle from Supermag.SMSupplyCase S, Supermag.SMDocuments D where S.IDSupplier=D.ClientIndex and S.Article='A1' and D.DocType='WE' and D.ID='WE-1'", "SUPPLIERARTICLE", R("S-1")),
                Answer("Select S.SupplierTitle from", "SUPPLIERTITLE", R("Молоко поставщика")),
                Answer("SupplierArticle='S-1' and IDSupplier=42", "ARTICLE", R("A1"))), 1);

            Assert.Equal("4600000000001", uc.ClientGLN(42));
            // 3000000000 is beyond the Int32 range, yet the id comes back intact as text.
            Assert.Equal("3000000000", uc.ClientByGLN("4600000000500"));
            Assert.Equal("", uc.ClientByGLN(""));
            Assert.Equal("7700000001", uc.ClientINN(42));
            Assert.Equal("770001001", uc.ClientKPP(42));
            // Of several clients with one INN and KPP, the one with the smallest GLN, wherever its row comes.
            Assert.Equal("42", uc.ClientByINN("7700000001", "770001001"));
            Assert.Equal("", uc.ClientByINN("", null));
            // The supplier article and title come from the supply case of WE-1's client for
            // article A1.
            Assert.Equal("S-1", uc.SupplierArticle("WE", "WE-1", "A1"));
            Assert.Equal("Молоко поставщика", uc.SupplierArticleName("WE", "WE-1", "A1"));
            Assert.Equal("A1", uc.ArticleBySupplierArticle("S-1", "7700000001", "770001001"));
            // Clients 45 and 46 share both the INN and the GLN, so no single client can be chosen.
            var error = Assert.Throws<BaseException>(() => uc.ClientByINN("7700000003", null));
            Assert.Equal("Найдено несколько контрагентов с ИНН = [7700000003]", error.Message);
        }

        [Fact]
        public void DocumentLookUpsAndPrices()
        {
            var uc = new UserConverter(Connection(
                Answer("max(S.ItemPrice) from Supermag.SMCommonBases B, Supermag.SMSpecWE S where B.DocType='WI' and B.ID='WI-1' and B.BaseDocType='WE'", "PRICE", R(120.5m)),
                Answer("max(S.ItemPriceNoTax) from Supermag.SMCommonBases", "PRICE", R(100.42m)),
                Answer("Supermag.SMGetSuitableContractID('WI','WI-1','A1')", "ID", R("CO-9")),
                Answer("max(S.ItemPrice) from Supermag.SMSpecCO S where S.DocType='CO' and S.DocID='CO-9' and S.Article='A1'", "PRICE", R(110m)),
                Answer("Select BaseID from Supermag.SMCommonBases where DocType='WI' and ID='WI-1' and BaseDocType='OR'", "BASEID", R("OR-3")),
                Answer("Select O.CreatedAt from Supermag.SMCommonBases", "CREATEDAT", R("2024-02-20")),
                Answer("Select Sum(S.Quantity)", "QUANTITY", R(12.5m)),
                Answer("SMSpecTobacco where DocType='WI' and DocID='WI-1' and SpecItem=1", "MARKCODE", R("m1"), R("m2")),
                Answer("Select O.CreatedAt from Supermag.SMDocuments O where O.DocType='WI' and O.ID='WI-1'", "CREATEDAT", R("2024-03-01T10:20:00")),
                Answer("Select WE.DocState", "DOCSTATE,DOCSTATEWI", R(4, 3)),
                Answer("Select ID from Supermag.SMClientInfo where GLN='4600000000500'", "ID", R(42)),
                Answer("D.ClientIndex=42 and C.ContractID='Д-1' and C.DocType='CO'", "ID", R("CO-9")),
                Answer("Barcode='P1' and ClientIndex is null", "ID", R("PK-1"))), 1);

            Assert.Equal(120.5m, uc.PriceFullFromWE("WI", "WI-1", "A1"));
            Assert.Equal(100.42m, uc.PriceNoTaxFromWE("WI", "WI-1", "A1"));
            // The contract comes from the suitable-contract function as CO-9, and its price for A1
            // is 110.
            Assert.Equal(110m, uc.PriceFullFromCO("WI", "WI-1", "A1"));
            // WI-2 has no answer, so the price is null rather than an error.
            Assert.Null(uc.PriceNoTaxFromCO("WI", "WI-2", "A1"));
            Assert.Equal("OR-3", uc.BaseOrderID("WI", "WI-1"));
            // Both the order date and the document date come back as date-time text. A missing
            // document gives an empty string.
            Assert.StartsWith("2024-02-20T00:00:00", uc.BaseOrderDate("WI", "WI-1"));
            // The decimal quantity is returned as the text 12.5.
            Assert.Equal("12.5", uc.BaseOrderQuantity("WI", "WI-1", "A1"));
            // Without a trusted WE the marks are the WI's own.
            Assert.Equal(new[] { "m1", "m2" }, uc.SpecTobaccoWI("WI-1", "1"));
            Assert.StartsWith("2024-03-01T10:20:00", uc.DocDate("WI", "WI-1"));
            Assert.Equal("", uc.DocDate("WI", "WI-2"));
            // The state pair 4 and 3 yields "1".
            Assert.Equal("1", uc.AcceptResultWE("WE-1"));
            // GLN 4600000000500 gives client 42, whose contract Д-1 is document CO-9.
            Assert.Equal("CO-9", uc.DocCOByConrtactID("Д-1", "4600000000500"));
            // The client's packing lists first, then those of no client.
            Assert.Equal("PK-1", uc.DocPKByBarcode("4600000000500", "P1"));
            // With no client and no packing list for P9, the call throws, naming the code in the
            // message.
            var error = Assert.Throws<BaseException>(() => uc.DocPKByBarcode(null, "P9"));
            Assert.Equal("Документ «Упаковочный лист» с кодом упаковки [P9] не найден", error.Message);
        }

        [Fact]
        public void DocumentNumberGeneration()
        {
            var answers = new[]
            {
                Answer("INN='7700000001' and KPP='770001001'", "ID,GLN", R(42, null)),
                Answer("SupplierDoc='N-2'", "ID,DOCSTATE", R("UI-7", 2)),
                Answer("V.LocID = 1 and V.ParamID = 'UtdMode'", "VALUE", R("Без накладной поставщика")),
                Answer("C.INN='7700000002'", "LOCID", R(5)),
                Answer("Select ID from Supermag.SMClientInfo where GLN='4600000000500'", "ID", R(42)),
                Answer("Supermag.SMStoreLocations where GLN='4600000000100'", "ID", R(5)),
                Answer("SVDocNoPricePK where Barcode='P1' and ClientIndex=42", "ID", R("PK-1")),
                Answer("Select C.ID from Supermag.SMContracts", "ID", R("CO-9")),
                Answer("Select Location from Supermag.SMDocuments where DocType='CO' and ID='CO-9'", "LOCATION", R(6)),
            }.Concat(new[] { "UI", "WE", "PK", "OE", "PP", "EP", "OC" }.Select(t => Answer("GenerateDocNoSrv('" + t + "',", "ID", R(t + "-100"))));
            var conn = Connection(answers.ToArray());
            var uc = new UserConverter(conn, 1);

            // The supplier's INN and KPP give client 42. No UI matches its supplier document and
            // date, so a number is generated at location 5, found by the receiver's INN and KPP.
            Assert.Equal("UI-100", uc.GenerateDocNoUIDatebyINN2("7700000002", "770201001", "7700000001", "770001001", "N-1", Date));
            Assert.Contains(conn.Journal, s => s.EndsWith("SVDocumentsUI d where d.ClientIndex=42 and d.SupplierDoc='N-1' and d.CreateDat=" + SqlDate + " order by d.ID"));
            Assert.Equal("Select Supermag.Documents.GenerateDocNoSrv('UI',5) from dual", conn.Journal.Last());
            // The same supplier document again gets the same number without the database.
            int count = conn.Journal.Count;
            Assert.Equal("UI-100", uc.GenerateDocNoUIDatebyINN2("7700000002", "770201001", "7700000001", "770001001", "N-1", Date));
            Assert.Equal(count, conn.Journal.Count);
            // A Saved UI is reused in the mode "Без накладной поставщика" (location 1), elsewhere it is an error.
            Assert.Equal("UI-7", uc.GenerateDocNoUIDatebyINN2("7700000002", "770201001", "7700000001", "770001001", "N-2", Date));
            var error = Assert.Throws<BaseException>(() => new UserConverter(conn, 2).GenerateDocNoUIbyINN("770201001", "7700000001", "770001001", "N-2"));
            Assert.Equal("Документ UI.N-2 от контрагента с ид. 42 уже есть в БД", error.Message);
            // GLN 4600000000100 gives location 5 and GLN 4600000000500 gives client 42.
            Assert.Equal("WE-100", uc.GenerateDocNoWE("4600000000100", "4600000000500", "N-3"));

            // P1 already has packing list PK-1 for client 42, so it is returned. P2 has none and
            // gets a new number.
            Assert.Equal("PK-1", uc.GenerateDocNoPK("4600000000100", "4600000000500", "P1"));
            Assert.Equal("PK-100", uc.GenerateDocNoPK("4600000000100", "4600000000500", "P2"));
            Assert.Equal("OE-100", uc.GenerateDocNoOEDate("4600000000100", "4600000000500", "C-1", Date));
            // The OE search uses the client, the confirmation id and the date before numbering.
            Assert.Contains(conn.Journal, s => s.EndsWith("SVDocumentsOE where DocType='OE' and ClientIndex=42 and ConfirmDocID='C-1' and CreateDat=" + SqlDate + ")"));
            Assert.Equal("PP-100", uc.GenerateDocNoPP("Д-1", "4600000000500", Date));
            // Contract Д-1 gives CO-9, and CO-9's location 6 is used for numbering.
            Assert.Equal("Select Supermag.Documents.GenerateDocNoSrv('PP',6) from dual", conn.Journal.Last());
            Assert.Equal("EP-100", uc.GenerateDocNoEP("4600000000100"));
            // The order from a client is numbered in its own series, not the contracts'.
            Assert.Equal("OC-100", uc.GenerateDocNoOC("4600000000100"));
        }
    }
}
