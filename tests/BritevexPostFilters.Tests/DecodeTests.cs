/*
 * Tests the filter's incoming side against a TestHost that supplies canned database answers and
 * records a journal of statements and an error list. Each test writes sample or edited packages
 * into a location's In folder. It lists them through GetPackagesNames or GetPostObjectsInfo, or
 * calls DecodePackage, then checks the returned .SVP path, the journal lines added by that call,
 * host.Errors and what became of the input file. Params replaces a location's filter settings,
 * Reprice edits sample prices, and Svp, Values and Filled read the written virtual package. Every
 * test builds and disposes its own host and calls Open before using the filter.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Britevex.Post.Connection;
using Xunit;

namespace BritevexPostFilters.Tests
{
    // Incoming packages as the exchange server handles them: GetPackagesNames, GetPostObjectsInfo,
    // then DecodePackage of each kind; the .SVP written and the journal are read.
    public class DecodeTests
    {
        /// <summary>
        /// Own exchange participant id: given as DocExchID, expected back in OURUTDID and compared
        /// with the recipient id of ФНС packages.
        /// </summary>
        private const string OurId = "2BM-5003012345-500301001-00001";
        /// <summary>
        /// Passed as SchemasPath in Params so a replaced location still finds the decoder's
        /// schemas.
        /// </summary>
        private static readonly string Schemas = Path.Combine(TestHost.Root, "002_BritevexPostFiltersUtd", "Schemas");
        /// <summary>
        /// ФНС samples are read and written in code page 1251, never in the UTF-8 that Write uses
        /// by default.
        /// </summary>
        private static readonly Encoding Win1251 = Encoding.GetEncoding(1251);

        // A location's parameters in place of the example's; a null DocExchID leaves it out.
        private static JObject Params(int location, string format, string docExchId = OurId, string saveBak = "1")
        {
            // Columns follow PARAMID,PARAMVALUE,DEFID,DEFVALUE,PARAMTYPE; only Format sets a
            // location value as well, and the others rely on their default value alone.
            var rows = new[]
            {
                new object[] { "Format", format, "Format", "XML", 3 },
                new object[] { null, null, "SchemasPath", Schemas, 2 },
                new object[] { null, null, "DocExchID", docExchId, 3 },
                new object[] { null, null, "SaveBak", saveBak, 0 },
            };
            // Rows whose default value (index 3) is null are dropped, so docExchId: null or
            // saveBak: null leaves that parameter out of the answer entirely.
            return TestHost.Answer($"L.LocID(+)={location} and P.FilterID='utd'", "PARAMID,PARAMVALUE,DEFID,DEFVALUE,PARAMTYPE",
                rows.Where(row => row[3] != null).ToArray());
        }

        /// <summary>
        /// Read with File.ReadAllText's default encoding; the ФНС samples need Win1251 instead and
        /// are read separately.
        /// </summary>
        private static string Sample(string name)
        {
            return File.ReadAllText(Path.Combine(TestHost.Samples, name));
        }

        private static string Write(TestHost host, int location, string name, string text, Encoding encoding = null)
        {
            // The file lands in the location's In folder, where GetPackagesNames and DecodePackage
            // look for it; the full path is returned for Decode.
            string path = Path.Combine(host.In(location), name);
            File.WriteAllText(path, text, encoding ?? Encoding.UTF8);
            return path;
        }

        // Line 1 priced so that only a rounded price fits: 100.00 with VAT 20% is 83.33 without it.
        private static string Reprice(string text, string form)
        {
            // Each tuple is applied with the caller's pattern, e.g. "<{0}>{1}<" turns
            // "<ITEMPRICE>180.00<" into "<ITEMPRICE>100.00<"; string.Replace changes every match,
            // not just the first. With quantity 3: 3 × 100.00 = 300.00 and 300.00 / 1.2 = 250.00,
            // yet 3 × 83.33 = 249.99, so the sum without VAT only fits when it is derived from the
            // sum with VAT.
            foreach (var (field, from, to) in new[] { ("QUANTITY", "2", "3"), ("ITEMPRICE", "180.00", "100.00"),
                ("ITEMPRICENOTAX", "150.00", "83.33"), ("TOTALPRICE", "360.00", "300.00"), ("TOTALPRICENOTAX", "300.00", "250.00") })
                text = text.Replace(string.Format(form, field, from), string.Format(form, field, to));
            return text;
        }

        // DecodePackage as the server calls it; the journal lines it added, one per line.
        private static (bool Result, string Output, string Journal) Decode(TestHost host, int location, string path)
        {
            // Journal length before the call, so only the lines this decode adds are returned.
            int start = host.Journal.Count;
            // DecodePackage belongs to IPostFilterServer, and the host is passed as the server
            // side the filter calls back.
            bool result = ((IPostFilterServer)host.Filter).DecodePackage(location, path, out string output, host);
            // Joined with "\n" so tests can assert on runs of consecutive lines, such as
            // "end;\ncommit\nInsert".
            return (result, output, string.Join("\n", host.Journal.Skip(start)));
        }

        // Marks keep their GS separators, which XML 1.0 text cannot hold: read as the stand-in writes.
        private static XDocument Svp(string path)
        {
            // XDocument.Load reads the whole file before the using disposes the reader.
            using var reader = XmlReader.Create(path, new XmlReaderSettings { CheckCharacters = false });
            return XDocument.Load(reader);
        }

        private static string[] Values(XDocument svp, string table, string column)
        {
            // One entry per descendant row named table; a row without that column yields null,
            // which is what the PACKAGECODE check relies on.
            return svp.Descendants(table).Select(row => (string)row.Element(column)).ToArray();
        }

        private static string[] Filled(XDocument svp, string table)
        {
            // FillData children whose Table attribute matches give their Column attributes; a
            // package with no FillData element throws here.
            return svp.Root.Element("FillData").Elements().Where(e => (string)e.Attribute("Table") == table).Select(e => (string)e.Attribute("Column")).ToArray();
        }

        private static string[] Packages(TestHost host, int location)
        {
            ((IPostFilter)host.Filter).GetPackagesNames(location, out string[] names, out int count);
            // The count output has to agree with the array it accompanies.
            Assert.Equal(names.Length, count);
            // Only file names are compared, and in the filter's order, because Assert.Equal on
            // arrays is order-sensitive.
            return names.Select(Path.GetFileName).ToArray();
        }

        [Fact]
        public void PackagesAreRecognisedByFormatAndListedUntilTheCacheIsCleared()
        {
            // Location 1 receives the ФНС and JSON samples as well, plus a non-XML text and an XML
            // with an unknown root, none of which should be listed.
            using var host = new TestHost();
            host.Open();
            foreach (string sample in new[] { "ui-document.xml", "ud-reply.xml", "ud-aperak.xml", "fns-ui-document.xml", "ui-document.json" })
                host.Put(1, sample);
            Write(host, 1, "text.xml", "PACKAGE");
            Write(host, 1, "notice.xml", "<NOTICE/>");
            foreach (string sample in new[] { "ui-document.json", "ud-aperak.json", "ud-reply.xml" })
                host.Put(2, sample);
            foreach (string sample in new[] { "fns-ui-document.xml", "fns-ud-reply.xml", "ui-document.xml" })
                host.Put(3, sample);
            Write(host, 3, "files.XML", "<Файлы><Файл/></Файлы>");

            // XML: PACKAGE documents and receipts and APPERAK notices; JSON: by extension; ФНС: Файл or Файлы.
            Assert.Equal(new[] { "ud-aperak.xml", "ud-reply.xml", "ui-document.xml" }, Packages(host, 1));
            Assert.Equal(new[] { "ud-aperak.json", "ui-document.json" }, Packages(host, 2));
            Assert.Equal(new[] { "files.XML", "fns-ud-reply.xml", "fns-ui-document.xml" }, Packages(host, 3));

            // The folder's list is kept until ClearPackagesCache.
            File.Copy(Path.Combine(TestHost.Samples, "ud-aperak.xml"), Path.Combine(host.In(1), "a-notice.xml"));
            // Still three: the new file is not seen because the cached list is returned.
            Assert.Equal(3, Packages(host, 1).Length);
            ((IPostFilter)host.Filter).ClearPackagesCache();
            // After the cache is cleared the new file is listed first.
            Assert.Equal(new[] { "a-notice.xml", "ud-aperak.xml", "ud-reply.xml", "ui-document.xml" }, Packages(host, 1));
        }

        [Fact]
        public void ObjectsOfEachPackageKindAreListed()
        {
            using var host = new TestHost();
            var controller = (IPostFilterController)host.Open();
            // Renders the result code followed by each record's type, id and description, joined
            // by "; "; null records give just the code, e.g. "FileNotFound".
            Func<int, string, string> objects = (location, path) =>
            {
                var records = controller.GetPostObjectsInfo(location, path, out GetPostObjectsResult result);
                // Trim removes the trailing blanks left when id and description are empty, so a
                // bare UI record reads "UI"; an empty id between type and description leaves a
                // double space, as in "UI  УПД 1547".
                return string.Join("; ", new[] { result.ToString() }.Concat(records?.Select(r => $"{r.ObjectType} {r.ObjectId} {r.Description}".Trim()) ?? new string[0]));
            };
            // The description attribute added to POSTOBJECT is what appears after the empty id.
            string xml = Write(host, 1, "doc.xml", Sample("ui-document.xml").Replace("<POSTOBJECT>", "<POSTOBJECT description=\"УПД 1547\">"));
            Assert.Equal("Ok; UI  УПД 1547", objects(1, xml));
            Assert.Equal("Ok; UD 00418 Квитанция ЭДО", objects(1, host.Put(1, "ud-aperak.xml")));
            Assert.Equal("Ok; UI", objects(2, host.Put(2, "ui-document.json")));
            Assert.Equal("Ok; UD 00419 Квитанция ЭДО", objects(2, host.Put(2, "ud-aperak.json")));
            Assert.Equal("Ok; WE ON_NSCHFDOPPR_2BM-5003012345-500301001-00001_2BE-7701234567-770101001-00001_20240314_0d6e4a1c-8b2f-4f5e-9c3a-71b2e5d8f640",
                objects(3, host.Put(3, "fns-ui-document.xml")));

            // A path that does not exist gives FileNotFound with no records.
            Assert.Equal("FileNotFound", objects(1, Path.Combine(host.In(1), "none.xml")));
            // A file its writer still holds is Busy.
            using (new FileStream(xml, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Equal("Busy", objects(1, xml));
        }

        [Fact]
        public void XmlDocumentIsImportedIntoAVirtualPackage()
        {
            using var host = new TestHost();
            host.Open();
            // A package code that repeats a mark is dropped; any other package code becomes a mark.
            string text = Reprice(Sample("ui-document.xml"), "<{0}>{1}<").Replace("</UI>",
                "<SMSPECTOBACCOWE><SPECITEM>1</SPECITEM><PACKAGECODE>0104600439931256215Lm7Qp2Zs9Tw4</PACKAGECODE></SMSPECTOBACCOWE>" +
                "<SMSPECTOBACCOWE><SPECITEM>1</SPECITEM><PACKAGECODE>0104600439931256215Pk3Lx9Vb2Nq7</PACKAGECODE></SMSPECTOBACCOWE></UI>");
            string input = Write(host, 1, "ui-1547.xml", text);

            var decoded = Decode(host, 1, input);
            Assert.True(decoded.Result);
            Assert.Empty(host.Errors);
            // The output sits under the host's common folder in a "From_" folder named after the
            // source, with the input's base name and .SVP.
            Assert.Equal(Path.Combine(host.Dir, "common", "From_УПД XML", "ui-1547.SVP"), decoded.Output);
            var svp = Svp(decoded.Output);
            XElement obj = svp.Root.Element("Objects").Element("Object");
            Assert.Equal(("UI", "00851"), ((string)obj.Attribute("Type"), (string)obj.Attribute("Id")));
            Assert.Equal("Приём УПД из ui-1547.xml", (string)svp.Root.Attribute("Comment"));
            Assert.Equal(new[] { "212" }, Values(svp, "SMDOCUMENTS", "CLIENTINDEX"));
            Assert.Equal(new[] { "3" }, Values(svp, "SMDOCUMENTS", "LOCATION"));
            // Neither the schema's mode 3 nor 5-7 fits the rounded line: 8, price and sums rounded from the price with VAT.
            Assert.Equal(new[] { "8" }, Values(svp, "SMDOCUMENTS", "PRICEROUNDMODE"));
            Assert.Equal(new[] { "101" }, Values(svp, "SMWAYBILLSEXT", "OURSELFCLIENT"));
            Assert.Equal(new[] { OurId }, Values(svp, "SMWAYBILLSEXT", "OURUTDID"));
            Assert.Equal(new[] { "10045", "10078" }, Values(svp, "SMSPECWE", "ARTICLE"));
            Assert.Equal(new[] { "РОССИЯ", "ИТАЛИЯ" }, Values(svp, "SMSPECWE", "COUNTRY"));
            // Substring(19) drops the first 19 characters so only the tails of the marks are
            // compared, in order.
            Assert.Equal(new[] { "Kd(X;8kH%Ah3", "Lm7Qp2Zs9Tw4", "Pk3Lx9Vb2Nq7" }, Values(svp, "SMSPECTOBACCOWE", "MARKCODE").Select(m => m.Substring(19)));
            // Every mark row, including those that came from package codes, carries the same
            // barcode.
            Assert.All(Values(svp, "SMSPECTOBACCOWE", "BARCODE"), barcode => Assert.Equal("4600439931256", barcode));
            // No mark row keeps a PACKAGECODE column after the codes become marks.
            Assert.All(Values(svp, "SMSPECTOBACCOWE", "PACKAGECODE"), Assert.Null);
            // Derived columns are registered as fill data in the package, not only written into
            // rows.
            Assert.Contains("PRICEROUNDMODE", Filled(svp, "SMDOCUMENTS"));
            Assert.Contains("ARTICLE", Filled(svp, "SMSPECWE"));

            ((IPostFilter)host.Filter).GetVirtualPackagesNames(1, out string[] names, out int count);
            // The decoded package is the only virtual package listed for location 1.
            Assert.Equal(new[] { decoded.Output }, names);
            // SaveBak: the input is kept as .BAK.
            Assert.False(File.Exists(input));
            Assert.True(File.Exists(Path.ChangeExtension(input, ".BAK")));
        }

        [Fact]
        public void JsonAndFnsDocumentsAreImportedIntoVirtualPackages()
        {
            // Location 2 is switched to JSON with SaveBak off; location 3 keeps its defaults, so
            // its input is kept as .BAK.
            using var host = new TestHost(Params(2, "JSON", saveBak: "0"));
            host.Open();
            // The JSON pattern has no closing delimiter, so a value is matched by its field name
            // and leading digits.
            string json = Write(host, 2, "ui-1547.json", Reprice(Sample("ui-document.json"), "\"{0}\": {1}"));
            var decoded = Decode(host, 2, json);
            Assert.True(decoded.Result);
            var svp = Svp(decoded.Output);
            Assert.Equal("Импорт из ui-1547.json", (string)svp.Root.Attribute("Comment"));
            Assert.Equal(new[] { "00851" }, Values(svp, "SMDOCUMENTS", "ID"));
            // Price rounded, one sum: the first of the JSON decoder's modes that fits.
            Assert.Equal(new[] { "1" }, Values(svp, "SMDOCUMENTS", "PRICEROUNDMODE"));
            Assert.Equal(new[] { "212" }, Values(svp, "SMDOCUMENTS", "CLIENTINDEX"));
            Assert.Equal(new[] { "10045", "10078" }, Values(svp, "SMSPECWE", "ARTICLE"));
            Assert.Equal(new[] { "100.00", "144.00" }, Values(svp, "SMSPECWE", "ITEMPRICECUR"));
            Assert.Equal(new[] { "4600439931256", "4600439931256" }, Values(svp, "SMSPECTOBACCOWE", "BARCODE"));
            Assert.Contains("OURUTDID", Filled(svp, "SMWAYBILLSEXT"));
            // SaveBak off: the input is deleted.
            Assert.False(File.Exists(json) || File.Exists(Path.ChangeExtension(json, ".BAK")));

            // The coffee's rate in its calculated form.
            string fns = Write(host, 3, "fns-ui-document.xml", File.ReadAllText(Path.Combine(TestHost.Samples, "fns-ui-document.xml"), Win1251)
                .Replace("НалСт=\"20%\" СтТовУчНал=\"720.00\"", "НалСт=\"10/110\" СтТовУчНал=\"660.00\""), Win1251);
            // The coffee's rate is replaced by the calculated form "10/110" with its sum, and it
            // must still come out as VATRATE 10.
            decoded = Decode(host, 3, fns);
            Assert.True(decoded.Result);
            svp = Svp(decoded.Output);
            // ФНС documents are imported with the Move action.
            Assert.Equal("Move", (string)svp.Root.Element("Objects").Element("Object").Attribute("Action"));
            Assert.Equal(new[] { "3" }, Values(svp, "SMDOCUMENTS", "PRICEROUNDMODE"));
            Assert.Equal(new[] { "1547" }, Values(svp, "SMWAYBILLSEXT", "SUPPLIERDOC"));
            // Our own party, the shipper and the consignee each map to exactly one client index.
            Assert.Equal(new[] { "101", "212", "102" }, new[] { "OURSELFCLIENT", "SHIPPER", "CONSIGNEE" }.Select(c => Values(svp, "SMWAYBILLSEXT", c).Single()));
            Assert.Equal(new[] { "10045", "10078" }, Values(svp, "SMSPECWE", "ARTICLE"));
            Assert.Equal(new[] { "150.00", "120.00" }, Values(svp, "SMSPECWE", "ITEMPRICENOTAX"));
            Assert.Equal(new[] { "20", "10" }, Values(svp, "SMSPECWE", "VATRATE"));
            Assert.Equal(new[] { "4600439931256", "4600439931256" }, Values(svp, "SMSPECTOBACCOWE", "BARCODE"));
            // Every column the decoder sets is registered as fill data of the UI schema.
            Assert.Contains("CONSIGNEE", Filled(svp, "SMWAYBILLSEXT"));
            // Exact count: it changes whenever the decoder sets another SMSPECWE column.
            Assert.Equal(14, Filled(svp, "SMSPECWE").Length);
            Assert.Contains("PACKBARCODE", Filled(svp, "SMSPECTOBACCOWE"));
            Assert.True(File.Exists(Path.ChangeExtension(fns, ".BAK")));
        }

        [Fact]
        public void ReceiptsForOurUdUpdateItAndAreLogged()
        {
            using var host = new TestHost();
            host.Open();
            // Three DocState updates, to 7, 8 and 9, which must appear together and in this order.
            const string Forward = "Update Supermag.SMDocuments set DocState=7 where ID='00417' and DocType='UD';" +
                "Update Supermag.SMDocuments set DocState=8 where ID='00417' and DocType='UD';Update Supermag.SMDocuments set DocState=9 where ID='00417' and DocType='UD';";

            string xml = host.Put(1, "ud-reply.xml");
            var decoded = Decode(host, 1, xml);
            // Result is false even when a receipt is applied without errors; its effect is read
            // from the journal.
            Assert.False(decoded.Result);
            // A receipt accepting everything sets ExchangeStatus 1 and moves the document forward.
            Assert.Contains("Update Supermag.SMDocUD set ExchangeStatus=1 where ID='00417' and DocType='UD';", decoded.Journal);
            Assert.Contains(Forward, decoded.Journal);
            Assert.Contains("Update Supermag.SMSpecTobaccoUD set Accepted='1' where DocID='00417' and DocType='UD'; end;\ncommit\n" +
                "Insert into Supermag.SMPostInLog( ObjType, ObjID, SourceDb, ImportTime, Failed, VPName) values('UD', '00417', 'УПД XML', SYSDATE, '0', 'ud-reply.xml')", decoded.Journal);
            Assert.True(File.Exists(Path.ChangeExtension(xml, ".BAK")));

            // Some accepted: the document state stays, only the marks listed are accepted.
            decoded = Decode(host, 2, host.Put(2, "ud-reply.json"));
            Assert.False(decoded.Result);
            // A partial acceptance sets ExchangeStatus 2 and resets Accepted only for the listed
            // marks.
            Assert.Contains("Update Supermag.SMDocUD set ExchangeStatus=2 where ID='00417' and DocType='UD';", decoded.Journal);
            Assert.DoesNotContain("set DocState=", decoded.Journal);
            Assert.Contains("Update Supermag.SMSpecTobaccoUD set Accepted='0' where DocID='00417' and DocType='UD';", decoded.Journal);
            Assert.Contains("T.MARKCODE in ('0104600439931256215Qw8Er4Ty6Ui2')", decoded.Journal);
            Assert.Contains("values('UD', '00417', 'УПД JSON', SYSDATE, '0', 'ud-reply.json')", decoded.Journal);

            // ФНС: the buyer's title names our invoice, not the document.
            decoded = Decode(host, 3, host.Put(3, "fns-ud-reply.xml"));
            Assert.False(decoded.Result);
            // The ФНС reply is matched by our invoice number without leading zeros and its date,
            // not by document id.
            Assert.Contains("U.SupplierInvoice='417' and U.SupplInvoiceCreate=to_date('2024-03-15 00:00:00','yyyy-mm-dd hh24:mi:ss')", decoded.Journal);
            Assert.Contains(Forward, decoded.Journal);
            Assert.Contains("values('UD', '00417', 'УПД ФНС', SYSDATE, '0', 'fns-ud-reply.xml')", decoded.Journal);
            Assert.Empty(host.Errors);

            // Changing the referenced id to one the database does not know makes the lookup fail.
            decoded = Decode(host, 1, Write(host, 1, "ud-reply-999.xml", Sample("ud-reply.xml").Replace("UD00417", "UD00999")));
            Assert.False(decoded.Result);
            // Only the not-found error is reported.
            Assert.Equal(new[] { "Документ УПД на отгрузку 00999 UD не найден" }, host.Errors);
            Assert.DoesNotContain("Update", decoded.Journal);
            // Rollback is followed by a log row with Failed '1' naming the input file.
            Assert.Contains("rollback\nInsert into Supermag.SMPostInLog( ObjType, ObjID, SourceDb, ImportTime, Failed, VPName) values('UD', '00999', 'УПД XML', SYSDATE, '1', 'ud-reply-999.xml')", decoded.Journal);
        }

        [Fact]
        public void AperakNoticesSetTheExchangeStateOfOurUd()
        {
            using var host = new TestHost();
            host.Open();
            // An error notice: Rejected with its text; the notice is deleted whatever SaveBak says.
            string xml = host.Put(1, "ud-aperak.xml");
            var decoded = Decode(host, 1, xml);
            Assert.False(decoded.Result);
            // The whole exchange runs under a lock on the UD: read state and client GLN, set
            // status 128 with the notice's text, then unlock.
            Assert.Contains("lock UD 00418\nSelect D.DocState, D.ExchangeStatus, D.CreatedAt, (select GLN from Zentemex.SMClientInfo C where C.ID=D.ClientIndex) as ClientGLN from Zentemex.SVDocumentsUD D where D.ID='00418'\nUpdate Zentemex.SMDocUD set ExchangeStatus=128, ExchangeErrorText='Не найден получатель документа с идентификатором 2BM-6311098765-631101001-00009' where DocType='UD' and ID='00418'\nunlock UD 00418", decoded.Journal);
            // The In folder is empty even though SaveBak is on by default, so no .BAK was left
            // either.
            Assert.Empty(Directory.GetFiles(host.In(1)));

            // Accepted: Completed; the JSON notice is deleted too.
            string json = host.Put(2, "ud-aperak.json");
            decoded = Decode(host, 2, json);
            Assert.False(decoded.Result);
            // Accepted notices set ExchangeStatus 64.
            Assert.Contains("Update Zentemex.SMDocUD set ExchangeStatus=64 where DocType='UD' and ID='00419'", decoded.Journal);
            Assert.False(File.Exists(json));
            Assert.Empty(host.Errors);

            // A notice dated otherwise than the document is refused and changes nothing.
            decoded = Decode(host, 1, Write(host, 1, "late.xml", Sample("ud-aperak.xml").Replace("<CREATEDAT>2024-03-15", "<CREATEDAT>2024-03-16")));
            Assert.False(decoded.Result);
            // The message quotes the notice's date and the document's date, both in dd.MM.yyyy
            // form.
            Assert.Equal(new[] { "Дата документа в квитанции 16.03.2024 не соответствует дате УПД на отгрузку № 00418 - [15.03.2024]" }, host.Errors);
            // Neither Update was written, so the date check runs before any change.
            Assert.DoesNotContain("Update", decoded.Journal);
        }

        [Fact]
        public void DecodeRefusesMissingOwnIdForeignRecipientAndUnknownFormat()
        {
            // Location 1 lacks DocExchID and location 2 asks for an unknown format; location 3
            // keeps the defaults.
            using var host = new TestHost(Params(1, "XML", docExchId: null), Params(2, "CSV"));
            host.Open();
            string xml = host.Put(1, "ui-document.xml"), json = host.Put(2, "ui-document.json");
            Assert.False(Decode(host, 1, xml).Result);
            // Only the recipient id of the ФНС sample is changed, so the recipient check is what
            // refuses it.
            string foreign = File.ReadAllText(Path.Combine(TestHost.Samples, "fns-ui-document.xml"), Win1251).Replace("ИдПол=\"" + OurId, "ИдПол=\"2BM-6311098765-631101001-00001");
            string fns = Write(host, 3, "foreign.xml", foreign, Win1251);
            Assert.False(Decode(host, 3, fns).Result);
            Assert.False(Decode(host, 2, json).Result);
            // A refused package stays in its folder as it came: neither deleted nor renamed.
            Assert.All(new[] { xml, fns, json }, path => Assert.True(File.Exists(path)));
            // Errors appear in call order: missing own id, wrong recipient, bad format.
            Assert.Equal(new[]
            {
                "Не задан параметр фильтра УПД «Собственный идентификатор участника документооборота»",
                $"Неверное значение  СвУчДокОбор.ИдПол. Принято [2BM-6311098765-631101001-00001], ожидалось [{OurId}].",
                "Некорректное значение параметра «Формат данных фильтра УПД»",
            }, host.Errors);
            // No .SVP was written anywhere under common for the refused packages.
            Assert.Empty(Directory.GetFiles(Path.Combine(host.Dir, "common"), "*.SVP", SearchOption.AllDirectories));
        }
    }
}
