/*
 * Tests the filter's outgoing side. Each test writes an edited copy of a sample virtual package
 * with Svp and asks MakePhysicalPackageFileName for the output path. Encode then calls
 * EncodePackage and gathers the files written. The XML, JSON or ФНС output is read back along with
 * the host's journal and errors. WI holds canned answers describing the store's WI for UI 00851
 * and its marks; tests that need it pass it to TestHost together with Params for a location's
 * settings. Encode deletes any earlier output first, so a file found afterwards was written by
 * that call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Britevex.Post.Connection;
using Xunit;

namespace BritevexPostFilters.Tests
{
    // Encoding as the exchange server asks for it: MakePhysicalPackageFileName, then EncodePackage of
    // a virtual package, then the files written are read.
    public class EncodeTests
    {
        /// <summary>
        /// UtdMode value for the location that works without the supplier's waybill.
        /// </summary>
        private const string Mode = "Без накладной поставщика";

        // The WI that the store made from UI 00851: coffee came 4 instead of 5.
        private static readonly JObject[] WI =
        {
            TestHost.Answer("max(WI.ID) from Supermag.SMDocuments WI", "ID", new object[] { "00904" }),
            TestHost.Answer("Select D.CreatedAt from Supermag.SMDocuments D", "CREATEDAT", new object[] { "2024-03-15T00:00:00" }),
            TestHost.Answer("S.DocType='WI' and S.DocID='00904'",
                "SPECITEM,DISPLAYITEM,ARTICLE,QUANTITY,ITEMPRICE,ITEMPRICENOTAX,VATRATE,VATSUM,TOTALPRICE,TOTALPRICENOTAX,CARDNAME,MEASCODE,MEASUNITTYPE,SUPPARTICLE,BARCODE,ISOSU",
                new object[] { 1, 1, "10045", 2, 180.00, 150.00, 20, 60.00, 360.00, 300.00, "Молоко питьевое «Луговое» 3,2% 930 мл", "796", 1, "SP-1001", "4600439931256", 0 },
                new object[] { 2, 2, "10078", 4, 144.00, 120.00, 20, 96.00, 576.00, 480.00, "Кофе молотый «Бариста» 250 г", "796", 1, "SP-1002", "4607001234562", 0 }),
            TestHost.Answer("TB.DocType='WI' and TB.DocID='00904'", "SPECITEM,MARKCODE,ISPACKAGE",
                new object[] { 1, "0104600439931256215Kd(X;8kH%Ah3", 0 }, new object[] { 1, "0104600439931256215Lm7Qp2Zs9Tw4", 0 }),
        };

        [Fact]
        public void PhysicalNameFollowsFormat()
        {
            using var host = new TestHost();
            var server = (IPostFilterServer)host.Open();
            // The folder of the virtual name is dropped; the file goes to the location's Out
            // folder with XML for locations 1 and 3 and JSON for location 2.
            Assert.Equal(Path.Combine(host.Out(1), "pkg.XML"), server.MakePhysicalPackageFileName(0, 0, "/vp/pkg.SVP", 1));
            Assert.Equal(Path.Combine(host.Out(2), "pkg.JSON"), server.MakePhysicalPackageFileName(0, 0, "pkg.SVP", 2));
            Assert.Equal(Path.Combine(host.Out(3), "pkg.XML"), server.MakePhysicalPackageFileName(0, 0, "pkg.SVP", 3));
        }

        [Fact]
        public void UiAcceptIsConfirmedInEachFormat()
        {
            using var host = new TestHost();
            host.Open();
            // The UI is dated after the supplier's invoice.
            string svp = Svp(host, "ui-confirm.SVP", doc => doc.Descendants("SMDOCUMENTS").Single().Element("CREATEDAT").Value = "2024-03-16T00:00:00");

            // Location 1 writes XML; Single asserts that exactly one file was produced.
            string file = Encode(host, 1, svp).Single();
            XElement reply = XDocument.Load(file).Root.Element("REPLY");
            Assert.Equal("UI00851", (string)reply.Element("ID"));
            Assert.Equal("1", (string)reply.Element("RESULT"));
            // XML dates are written as yyyy-MM-dd, while JSON keeps the time part.
            Assert.Equal("2024-03-16", (string)reply.Element("CREATEDAT"));
            Assert.Equal("2024-03-14", (string)reply.Element("SUPPLINVOICECREATE"));
            Assert.Equal("7701234567", (string)reply.Element("CLIENTINN"));
            Assert.Equal("4600000000022", (string)reply.Element("OURCLIENTGLN"));
            Assert.Equal("4600000000039", (string)reply.Element("LOCATIONGLN"));
            // A plain acceptance (result 1) carries no ACCEPTED block.
            Assert.Null(reply.Element("ACCEPTED"));
            // SaveBak keeps the virtual package in the Out folder's LOG subfolder as .BAK.
            Assert.True(File.Exists(Path.Combine(host.Out(1), "LOG", "ui-confirm.BAK")));

            // The JSON form wraps replies in an array under PACKAGE.REPLY.
            var json = (JObject)Json(Encode(host, 2, svp).Single())["PACKAGE"]["REPLY"][0];
            Assert.Equal(1, (int)json["RESULT"]);
            Assert.Equal("2024-03-16T00:00:00", (string)json["CREATEDAT"]);
            Assert.Equal("2024-03-14T00:00:00", (string)json["SUPPLINVOICECREATE"]);
            Assert.Equal("500301001", (string)json["OURCLIENTKPP"]);

            // ФНС: the buyer's title goes to a file of its own name beside the output package.
            file = Encode(host, 3, svp).Single();
            // The ФНС name begins with the sender's id, then the receiver's id, both taken from
            // the package.
            Assert.StartsWith("ON_NSCHFDOPPOKMARK_2BE-7701234567-770101001-00001_2BM-5003012345-500301001-00001_", Path.GetFileName(file));
            Assert.Equal(host.Out(3), Path.GetDirectoryName(file));
            XElement info = XDocument.Load(file).Root.Element("ИнфПок");
            Assert.Equal("ООО «Ритейл Плюс»", (string)info.Attribute("НаимЭконСубСост"));
            Assert.Equal("14.03.2024", (string)info.Element("СодФХЖ4").Attribute("ДатаСчФИнфПр"));
            Assert.Equal("1", (string)info.Descendants("КодСодОпер").Single().Attribute("КодИтога"));
            // An acceptance neither queries specification rows nor posts marks to the register.
            Assert.DoesNotContain(host.Journal, s => s.Contains("TTMarks") || s.Contains("SMSpec "));

            // A document without a location is confirmed all the same.
            svp = Svp(host, "ui-confirm.SVP", doc => doc.Descendants("LOCATION").Single().Remove());
            // With LOCATION removed the reply is still written with result 1.
            Assert.Equal("1", (string)XDocument.Load(Encode(host, 1, svp).Single()).Root.Element("REPLY").Element("RESULT"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void UiRejectAndDifferenceCarryItemLines()
        {
            // Location 1 works without the supplier's waybill and with a schema that leaves out the
            // parties and keys items by barcode.
            string schemas = Directory.CreateTempSubdirectory().FullName;
            // Schemas are copied to a temporary folder so the edits below leave the shared ones
            // alone.
            foreach (string schema in Directory.GetFiles(Path.Combine(TestHost.Root, "002_BritevexPostFiltersUtd", "Schemas")))
                File.Copy(schema, Path.Combine(schemas, Path.GetFileName(schema)));
            string xsd = File.ReadAllText(Path.Combine(schemas, "UICONFIRM.XSD"));
            // Removes the self-closing declarations of CLIENT…, OURCLIENT…, LOCATIONGLN, ITEMPRICE
            // and TOTALPRICE together with the whitespace before them.
            xsd = Regex.Replace(xsd, @"\s*<xs:element name=""((OUR)?CLIENT\w+|LOCATIONGLN|ITEMPRICE|TOTALPRICE)""[^>]*/>", "");
            // Renaming SUPPLIERARTICLE to BARCODE makes items keyed by barcode in this location's
            // output.
            File.WriteAllText(Path.Combine(schemas, "UICONFIRM.XSD"), xsd.Replace("\"SUPPLIERARTICLE\"", "\"BARCODE\""));
            // Location 2 works with the supplier's invoice: there the WI is the one made from the WE in
            // state None that the UI is based on.
            JObject[] byWE = { TestHost.Answer("WE.DocState=2 and", "ID", new object[] { "00904" }), TestHost.Answer("WE.DocState=", "ID") };
            // A query containing "WE.DocState=2 and" also contains "WE.DocState=", so the specific
            // answer (WI 00904) is listed before the one that returns no rows.
            using var host = new TestHost(byWE.Concat(WI).Append(Params(1, "XML", schemas, Mode)).ToArray());
            host.Open();

            // A realized document is rejected with the WI's lines; its marks go to the mark register.
            string svp = Svp(host, "ui-confirm.SVP", doc => doc.Descendants("DOCSTATE").Single().Value = "4");
            // Location 2 writes JSON.
            var reply = (JObject)Json(Encode(host, 2, svp).Single())["PACKAGE"]["REPLY"][0];
            // A realized document (DOCSTATE 4) is answered with result 3.
            Assert.Equal(3, (int)reply["RESULT"]);
            Assert.Equal("2024-03-15T00:00:00", (string)reply["CREATEDATWI"]);
            Assert.Equal("00904", (string)reply["ACCEPTED"]["DOCWI"]);
            var items = (JArray)reply["ACCEPTED"]["ITEMS"];
            Assert.Equal(new[] { "SP-1001", "SP-1002" }, items.Select(i => (string)i["SUPPLIERARTICLE"]));
            // 576.00 is the WI's coffee line: 4 × 144.00.
            Assert.Equal(576.00m, (decimal)items[1]["TOTALPRICE"]);
            // Both marks belong to spec item 1 in the WI answer, so they are listed under the
            // first item.
            Assert.Equal(new[] { "0104600439931256215Kd(X;8kH%Ah3", "0104600439931256215Lm7Qp2Zs9Tw4" }, items[0]["MARKS"]["MARKCODE"].Values<string>());
            // Exactly one journal line posts marks to the register.
            string marco = host.Journal.Single(s => s.Contains("TTMarks"));
            Assert.Contains("values('0104600439931256215Lm7Qp2Zs9Tw4');", marco);
            Assert.Contains("Supermag.Process.PostCISMarcoIn(3);", marco);
            // The rejection ends with a commit.
            Assert.Equal("commit", host.Journal.Last(), ignoreCase: true);

            // A difference the supplier is to get as a УКД: by article, keyed by barcode, no parties.
            int start = host.Journal.Count;
            // The System.UseUCD property set to УКД changes the reply type.
            svp = Svp(host, "ui-confirm.SVP", doc => doc.Descendants("UI").Single().Add(new XElement("SMDOCPROPS",
                new XElement("DOCID", "00851"), new XElement("DOCTYPE", "UI"), new XElement("PARAMNAME", "System.UseUCD"), new XElement("PARAMVALUE", "УКД"))));
            XElement xml = XDocument.Load(Encode(host, 1, svp).Single()).Root.Element("REPLY");
            Assert.Equal("2", (string)xml.Element("RESULT"));
            Assert.Equal("УКД", (string)xml.Element("ANSWERTYPE"));
            // These elements were removed from the schema, so they are absent from the reply.
            Assert.Null(xml.Element("CLIENTINN"));
            Assert.Null(xml.Element("LOCATIONGLN"));
            // The WI id is an attribute in XML, where the JSON form has it as an element.
            Assert.Equal("00904", (string)xml.Element("ACCEPTED").Attribute("docWI"));
            // Items are found by barcode because of the schema rename; the coffee's quantity 4
            // comes from the WI, not the UI.
            XElement coffee = xml.Descendants("ITEM").Single(i => (string)i.Element("BARCODE") == "4607001234562");
            Assert.Equal("4", (string)coffee.Element("QUANTITY"));
            Assert.Equal("Кофе молотый «Бариста» 250 г", (string)coffee.Element("CARDFULLNAME"));
            Assert.Equal(2, xml.Descendants("MARKCODE").Count());
            // Only lines added by this encode are checked: no client lookup for the removed
            // parties and no mark posting.
            Assert.DoesNotContain(host.Journal.Skip(start), s => s.Contains("SMClientInfo where ID=212") || s.Contains("TTMarks"));

            // Without that property the difference is sent as an acceptance that still has its lines.
            xml = XDocument.Load(Encode(host, 1, Path.Combine(TestHost.Samples, "ui-confirm.SVP")).Single()).Root.Element("REPLY");
            // Without the property, the same difference is sent as result 1 that still lists its
            // items.
            Assert.Equal("1", (string)xml.Element("RESULT"));
            Assert.Equal(2, xml.Descendants("ITEM").Count());

            // Both articles OSU-marked and sold by the piece: each counts the packs of its own item only.
            var osu = (JObject)WI[2].DeepClone();
            // Index 15 is ISOSU in the WI answer's columns; DeepClone keeps the shared static WI
            // unchanged for other tests.
            foreach (JArray row in osu["rows"])
                row[15] = 1;
            // The edited answer is listed before WI, whose answer for the same query fragment it
            // is meant to override.
            using var osuHost = new TestHost(new[] { osu }.Concat(WI).ToArray());
            osuHost.Open();
            Encode(osuHost, 2, Svp(osuHost, "ui-confirm.SVP", doc => doc.Descendants("DOCSTATE").Single().Value = "4"));
            // Each article gets its own SMGetOSUCode call: 10045 with '2' and 10078 with '1'.
            Assert.Contains(osuHost.Journal, s => s.Contains("SMGetOSUCode('10045','2')"));
            Assert.Contains(osuHost.Journal, s => s.Contains("SMGetOSUCode('10078','1')"));
        }

        [Fact]
        public void UdIsEncodedInEachFormat()
        {
            // The second mark is a box's: its barcode is a package of several units.
            using var host = new TestHost(TestHost.Answer("U.Barcode='14600439931253' and C.ComplexArticle", "N", new object[] { 1 }));
            host.Open();
            // The last mark's barcode is the one the host answers as a complex article, so that
            // mark becomes a package code.
            string svp = Svp(host, "ud-document.SVP", doc => doc.Descendants("SMSPECTOBACCOUD").Last().Element("BARCODE").Value = "14600439931253");
            // The last statement of each UD encode resets the document's exchange status.
            const string unloaded = "Update Supermag.SMDocUD set ExchangeStatus=0 where DocType='UD' and ID='00417'";

            XElement ud = XDocument.Load(Encode(host, 1, svp).Single()).Root.Element("POSTOBJECT").Element("UD");
            var marks = ud.Elements("SMSPECTOBACCOUD").ToList();
            // The first mark stays a MARKCODE, and the boxed one is written only as PACKAGECODE.
            Assert.Equal("0104600439931256215Qw8Er4Ty6Ui2", (string)marks[0].Element("MARKCODE"));
            Assert.Equal("0104600439931256215Zx5Cv7Bn3Mj9", (string)marks[1].Element("PACKAGECODE"));
            Assert.Null(marks[1].Element("MARKCODE"));
            // Barcodes are used to classify marks but are not written to the XML output.
            Assert.Empty(ud.Descendants("BARCODE"));
            Assert.Equal("6311098765", (string)ud.Element("SMDOCUMENTS").Element("CLIENTINN"));
            // The package name is the virtual package's base name.
            Assert.Equal("ud-document", (string)ud.Parent.Parent.Attribute("name"));
            Assert.Equal(unloaded, host.Journal.Last());

            int start = host.Journal.Count;
            JToken json = Json(Encode(host, 2, svp).Single())["PACKAGE"]["POSTOBJECT"][0]["UD"];
            Assert.Equal("631101001", (string)json["SMDOCUMENTS"][0]["CLIENTKPP"]);
            Assert.Equal("500345001", (string)json["SMDOCUMENTS"][0]["LOCATIONKPP"]);
            Assert.Equal("5003012345", (string)json["SMDOCUD"][0]["CONSIGNECLIENTINN"]);
            Assert.Equal(new[] { "TDV-501", "TDV-502" }, json["SMSPECUD"].Select(r => (string)r["SUPPLIERARTICLE"]));
            Assert.Equal(new[] { "643", "380" }, json["SMSPECUD"].Select(r => (string)r["COUNTRYOKCM"]));
            Assert.Equal("0104600439931256215Qw8Er4Ty6Ui2", (string)json["SMSPECTOBACCOUD"][0]["MARKCODE"]);
            Assert.Null(json["SMSPECTOBACCOUD"][0]["PACKAGECODE"]);
            Assert.Equal("0104600439931256215Zx5Cv7Bn3Mj9", (string)json["SMSPECTOBACCOUD"][1]["PACKAGECODE"]);
            Assert.Null(json["SMSPECTOBACCOUD"][1]["MARKCODE"]);
            Assert.Equal(unloaded, host.Journal.Last());
            // Exactly one Update is issued per encode: the status reset.
            Assert.Single(host.Journal.Skip(start), s => s.StartsWith("Update"));

            // ФНС: one file per document, their names returned to the host.
            svp = Svp(host, "ud-document.SVP", doc =>
            {
                // A second object with id 00418 makes the package hold two documents.
                var copy = new XElement(doc.Descendants("Object").Single());
                copy.SetAttributeValue("Id", "00418");
                doc.Descendants("Objects").Single().Add(copy);
            });
            // For ФНС the filter returns the file names through names, one per document.
            string[] files = Encode(host, 3, svp);
            Assert.Equal(2, files.Length);
            Assert.All(files, f => Assert.StartsWith("ON_NSCHFDOPPRMARK_2BM-6311098765-631101001-00001_2BM-5003012345-500301001-00001_", Path.GetFileName(f)));
            // Each file gets its own .BAK in LOG named after it.
            Assert.All(files, f => Assert.True(File.Exists(Path.Combine(host.Out(3), "LOG", Path.GetFileNameWithoutExtension(f) + ".BAK"))));
            var item = XDocument.Load(files[1]).Descendants("СведТов").First();
            Assert.Equal("Молоко питьевое «Луговое» 3,2% 930 мл", (string)item.Attribute("НаимТов"));
            Assert.Equal("4600439931256", (string)item.Element("ИнфПолФХЖ2").Attribute("Значен"));
            Assert.Equal(2, item.Descendants("КИЗ").Count());
            // The consignee's КПП in the first file differs from the client's КПП in the JSON
            // reply.
            Assert.Equal("631145001", (string)XDocument.Load(files[0]).Descendants("ГрузПолуч").Descendants("СвЮЛУч").Single().Attribute("КПП"));
        }

        [Fact]
        public void OtherTypeIsSkippedUntilTheErrorLimit()
        {
            using var host = new TestHost();
            host.Open();
            // A WE object taken from another sample is put before the UD.
            XElement other = XDocument.Load(Path.Combine(TestHost.Samples, "other-type.SVP")).Descendants("Object").Single();
            string svp = Svp(host, "ud-document.SVP", doc => doc.Descendants("Objects").Single().AddFirst(other));

            // With the default error limit, the WE is reported and skipped and the UD is still
            // written as one file.
            Assert.Single(Encode(host, 1, svp, false));
            Assert.Equal("Неподдерживаемый фильтром УПД тип документа WE", host.Errors.Single());

            // With no errors allowed the first one stops the package, and nothing is written.
            host.MaxErrors = 0;
            host.Errors.Clear();
            // This time replyPackage is expected to be true and no file exists.
            Assert.Empty(Encode(host, 2, svp, true));
            // The type error is followed by the limit message naming the output file.
            Assert.Equal(2, host.Errors.Count);
            Assert.StartsWith("Число ошибок превысило 0. Создание пакета «ud-document.JSON» завершено", host.Errors[1]);
        }

        // The location parameters as the database holds them.
        private static JObject Params(int location, string format, string schemas, string mode)
        {
            // All rows carry defaults only; SaveBakSend keeps the virtual packages as .BAK after
            // sending.
            return TestHost.Answer($"L.LocID(+)={location} and P.FilterID='utd'", "PARAMID,PARAMVALUE,DEFID,DEFVALUE,PARAMTYPE",
                new object[] { null, null, "Format", format, 3 }, new object[] { null, null, "SchemasPath", schemas, 2 },
                new object[] { null, null, "DocExchID", "2BM-5003012345-500301001-00001", 3 }, new object[] { null, null, "UtdMode", mode, 3 },
                new object[] { null, null, "SaveBakSend", "1", 0 });
        }

        // A copy of a sample virtual package, edited.
        private static string Svp(TestHost host, string sample, Action<XDocument> edit)
        {
            var doc = XDocument.Load(Path.Combine(TestHost.Samples, sample));
            edit(doc);
            // Saved in the host folder under the sample's name, so a later call with the same
            // sample overwrites the previous edited copy.
            string path = Path.Combine(host.Dir, sample);
            doc.Save(path);
            return path;
        }

        // The file's JSON with its dates as written.
        private static JObject Json(string file)
        {
            // Without DateParseHandling.None, Json.NET would turn date strings into DateTime and
            // the (string) casts would reformat them.
            using var reader = new JsonTextReader(new StreamReader(file)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        // As the exchange server does it; gives the files written.
        private static string[] Encode(TestHost host, int location, string svp, bool usePostReply = false)
        {
            var server = (IPostFilterServer)host.Filter;
            // Only the file name is passed as the virtual name, as MakePhysicalPackageFileName
            // drops any folder.
            string output = server.MakePhysicalPackageFileName(0, 0, Path.GetFileName(svp), location);
            // The output name repeats across calls for the same location, so an old file would be
            // mistaken for new output.
            File.Delete(output);
            // The host again serves as the callback side; names is filled only when the filter
            // reports the files itself.
            server.EncodePackage(0, location, svp, output, host, out bool replyPackage, out string[] names);
            Assert.Equal(usePostReply, replyPackage);
            // Without names, the single output file counts only if it exists; otherwise the result
            // is empty.
            return names ?? (File.Exists(output) ? new[] { output } : new string[0]);
        }
    }
}
