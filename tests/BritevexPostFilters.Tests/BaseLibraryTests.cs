using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Britevex.Core;
using Britevex.Post;
using Britevex.Post.Connection;
using Britevex.Post.Filters;
using Britevex.Post.Filters.Utd;
using Britevex.Server.Database;
using Xunit;

namespace BritevexPostFilters.Tests
{
    // The test is the filters' log, the fill-data register and the host's reply client at once.
    public class BaseLibraryTests : IFilterLog, IRegisterFillData, IPostReplyClient
    {
        /// <summary>
        /// Columns of the parameter answers: PARAMID and PARAMVALUE hold a location's own setting
        /// (set in the rows below only where it overrides), DEFID and DEFVALUE the filter's
        /// default, and PARAMTYPE a PostParameterType number (0 Boolean, 1 Integer, 2 Path, 3
        /// String).
        /// </summary>
        private const string ParamColumns = "PARAMID,PARAMVALUE,DEFID,DEFVALUE,PARAMTYPE";
        /// <summary>
        /// Messages of every exception reported through the three interfaces, in call order; xUnit
        /// creates a new instance for each test, so each test starts with it empty.
        /// </summary>
        private readonly List<string> _errors = new List<string>();

        [Fact]
        public void LocationsLoadWithTypedParameters()
        {
            // Two locations of the utd filter. Location 1 has its own Format (JSON over the
            // default XML), and its other parameters come from the defaults. Location 2 takes
            // everything from the defaults, and its SaveBakSend default is null.
            var connection = TestHost.Connection(
                TestHost.Answer("SVPostLocations where MsgFormat='utd'", "ID,TITLE,INDIR,OUTDIR,COMMENTARY",
                    new object[] { 1, "Склад", "/in/1", "/out/1", null }, new object[] { 2, "Магазин", "/in/2", "/out/2", "" }),
                TestHost.Answer("LocID(+)=1 and P.FilterID='utd'", ParamColumns,
                    new object[] { null, null, "SaveBakSend", "1", 0 },
                    new object[] { null, null, "Timeout", "30", 1 },
                    new object[] { null, null, "SchemasPath", "/schemas", 2 },
                    new object[] { "Format", "JSON", "Format", "XML", 3 }),
                TestHost.Answer("LocID(+)=2 and P.FilterID='utd'", ParamColumns,
                    new object[] { null, null, "SaveBakSend", null, 0 },
                    new object[] { null, null, "Format", "XML", 3 }));
            var locations = new PostLocationCollection();
            locations.Load(connection, "utd");

            // Locations are indexed by ID, not by position: [1] is the row with ID 1 (Склад) and
            // [2] the row with ID 2.
            Assert.Equal(2, locations.Count);
            Assert.Equal("Склад", locations[1].Title);
            Assert.Equal("/out/2", locations[2].OutputDirectory);
            // Type 0 with default "1" reads as true; Timeout, of type 1, still reads back as the
            // string "30".
            Assert.True(locations[1].GetParameterBool("SaveBakSend"));
            Assert.Equal("30", locations[1].GetParameterString("Timeout"));
            Assert.Equal("/schemas", locations[1].GetParameterString("SchemasPath"));
            Assert.Equal("JSON", locations[1].GetParameterString("Format"));
            // A Boolean parameter whose default is null reads as false.
            Assert.False(locations[2].GetParameterBool("SaveBakSend"));
            Assert.Equal("XML", locations[2].GetParameterString("Format"));

            // Parameter type 7 matches no PostParameterType value.
            var unsupported = TestHost.Connection(
                TestHost.Answer("SVPostLocations", "ID,TITLE,INDIR,OUTDIR,COMMENTARY", new object[] { 1, "Склад", "/in", "/out", null }),
                TestHost.Answer("SSPostFiltersParam", ParamColumns, new object[] { null, null, "Mode", "x", 7 }));
            // Load wraps the failure: the outer InternalException names the filter in guillemets,
            // and the inner one gives the type, the parameter and the filter.
            var error = Assert.Throws<InternalException>(() => new PostLocationCollection().Load(unsupported, "utd"));
            Assert.Contains("«utd»", error.Message);
            Assert.Equal("Неподдерживаемый тип «7» параметра «Mode» фильтра «utd»", error.InnerException.Message);
        }

        [Fact]
        public void PostSchemaCompilesAndMapsPostObjects()
        {
            // A fresh folder of schema files, looked up by name: "POST" is expected to come from
            // POST.XSD and "BAD" from BAD.XSD.
            string dir = Directory.CreateTempSubdirectory().FullName;
            // PACKAGE is abstract and only holds the post objects. UI is identified by
            // SMDOCUMENTS.ID plus OPCODE and has no action attribute; UD is identified by
            // SMDOCUMENTS.ID and has the action delete.
            File.WriteAllText(Path.Combine(dir, "POST.XSD"), Xsd($@"
<xs:element name=""PACKAGE"" abstract=""true""><xs:complexType><xs:sequence>
    <xs:element name=""UI"" {PostXmlSchema.PostIdAttribute}=""SMDOCUMENTS.ID+OPCODE""><xs:complexType><xs:sequence>
        <xs:element name=""SMDOCUMENTS""><xs:complexType><xs:sequence>
            <xs:element name=""ID"" type=""xs:string""/><xs:element name=""OPCODE"" type=""xs:int""/>
        </xs:sequence></xs:complexType></xs:element>
        <xs:element name=""SMSPEC""><xs:complexType><xs:sequence>
            <xs:element name=""DOCID"" type=""xs:string""/><xs:element name=""QUANTITY"" type=""xs:decimal""/>
        </xs:sequence></xs:complexType></xs:element>
    </xs:sequence></xs:complexType></xs:element>
    <xs:element name=""UD"" {PostXmlSchema.PostIdAttribute}=""SMDOCUMENTS.ID"" {PostXmlSchema.PostActionAttribute}=""delete""><xs:complexType><xs:sequence>
        <xs:element name=""SMDOCUMENTS""><xs:complexType><xs:sequence><xs:element name=""ID"" type=""xs:string""/></xs:sequence></xs:complexType></xs:element>
    </xs:sequence></xs:complexType></xs:element>
</xs:sequence></xs:complexType></xs:element>"));
            // BAD.XSD refers to sm:Missing, a type nothing here defines, so loading it has to fail
            // (checked at the end) without keeping POST from loading.
            File.WriteAllText(Path.Combine(dir, "BAD.XSD"), Xsd(@"<xs:element name=""UI"" type=""sm:Missing""/>"));
            var factory = new PostXmlSchemaFactory(dir);
            PostXmlSchema schema = factory.GetSchemaByName("POST");

            Assert.Equal(PostSchemaDirection.Export, schema.Direction);
            // An object element without an action attribute gives Synchronize; UD's "delete" gives
            // Delete.
            Assert.Equal(PostAction.Synchronize, PostXmlSchema.GetPostAction(schema.FindPostObject("UI")));
            Assert.Equal(PostAction.Delete, PostXmlSchema.GetPostAction(schema.FindPostObject("UD")));

            // One DataTable per child element of UI, in schema order, with column types taken from
            // the xs types: OPCODE becomes int.
            DataSet source = schema.CreateTables("UI");
            Assert.Equal(new[] { "SMDOCUMENTS", "SMSPEC" }, source.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal(typeof(int), source.Tables["SMDOCUMENTS"].Columns["OPCODE"].DataType);
            // Two documents, D1/64 and D2/65; both SMSPEC rows belong to D2.
            source.Tables["SMDOCUMENTS"].Rows.Add("D1", 64);
            source.Tables["SMDOCUMENTS"].Rows.Add("D2", 65);
            source.Tables["SMSPEC"].Rows.Add("D2", 2.5m);
            source.Tables["SMSPEC"].Rows.Add("D2", 1m);

            // One id per row of the master table, in row order, with the key columns joined by a
            // tab: row D1, 64 gives "D1\t64". master reports the table the ids were taken from.
            ZentemexObject[] ids = PostXmlSchema.GetPostId(schema, schema.FindPostObject("UI"), source, out string master);
            Assert.Equal("SMDOCUMENTS", master);
            Assert.Equal(new[] { new ZentemexObject("UI", "D1\t64"), new ZentemexObject("UI", "D2\t65") }, ids);

            // The database's scheme of UI: here the same tables.
            using (var db = TestHost.Database(source))
            using (var schemes = new PostObjectSchemeFactory(db))
            using (var postObject = new PostObject(schemes, ids[1]))
            {
                // Copies master row 1 (D2) and the SMSPEC rows whose DOCID is D2 into the post
                // object, leaving D1 out; the copied rows come out Unchanged rather than Added.
                PostXmlSchema.FillPostObject(postObject, source, master, 1);
                Assert.Equal("D2", postObject.Content.Tables["SMDOCUMENTS"].Rows.Cast<DataRow>().Single()["ID"]);
                Assert.Equal(2, postObject.Content.Tables["SMSPEC"].Rows.Count);
                Assert.Equal(DataRowState.Unchanged, postObject.Content.Tables["SMSPEC"].Rows[1].RowState);
            }

            // The schema with the undefined type fails with BaseException.
            Assert.Throws<BaseException>(() => factory.GetSchemaByName("BAD"));
        }

        [Fact]
        public void VirtualPackageIsReadAndWrittenBack()
        {
            // The database's scheme of UI: package content is read into these typed tables.
            var scheme = new DataSet("UI");
            DataTable documents = scheme.Tables.Add("SMDOCUMENTS");
            documents.Columns.Add("ID", typeof(string));
            documents.Columns.Add("OPCODE", typeof(int));
            DataTable spec = scheme.Tables.Add("SMSPEC");
            spec.Columns.Add("DOCID", typeof(string));
            spec.Columns.Add("ITEMID", typeof(string));
            string dir = Directory.CreateTempSubdirectory().FullName;
            string input = Path.Combine(dir, "IN.SVP"), output = Path.Combine(dir, "OUT.SVP");
            // The OA and SY entries have no content. D1's action is lower case, which is read
            // ignoring case. D2 is a Delete without content.
            File.WriteAllText(input, @"<VirtualPackage Created=""2024-05-01T10:00:00"" DbaseVersion=""7.1"" Comment=""""><Objects>
    <Object Type=""OA"" Id=""1"" Action=""Synchronize"" />
    <Object Type=""UI"" Id=""D1"" Action=""synchronize"" ParamStr="""" ParamInt=""0""><Content><UI>
        <SMDOCUMENTS><ID>D1</ID><OPCODE>64</OPCODE></SMDOCUMENTS><SMSPEC><DOCID>D1</DOCID><ITEMID>A7</ITEMID></SMSPEC>
    </UI></Content></Object>
    <Object Type=""UI"" Id=""D2"" Action=""Delete"" ParamStr="""" ParamInt=""0"" />
    <Object Type=""SY"" Id=""1"" Action=""Synchronize"" />
</Objects><FillData /></VirtualPackage>");

            // SMDbVersion answers 7.1, the same version the package carries.
            using (var db = TestHost.Database(scheme, TestHost.Answer("SMDbVersion", "VERSION", new object[] { "7.1" })))
            using (var read = new FilterPostObjectList(this, input, db))
            {
                // Only the two UI entries reach the list; OA and SY are left out, and _errors
                // stays empty, so nothing is logged for them.
                Assert.Equal(2, read.Count);
                Assert.Equal(PostAction.Synchronize, read[0].Key.Action);
                // OPCODE comes back as the int 64 because the content is read into the scheme's
                // typed columns.
                Assert.Equal(64, read[0].Value.Content.Tables["SMDOCUMENTS"].Rows[0]["OPCODE"]);
                Assert.Equal(PostAction.Delete, read[1].Key.Action);
                // A Delete entry without content still gets the scheme's tables, empty.
                Assert.Empty(read[1].Value.Content.Tables["SMDOCUMENTS"].Rows.Cast<DataRow>());

                // SMDOCUMENTS.ID is asked for by the register, SMSPEC.ITEMID by the object's own fill data.
                read[0].Key.SetFillData(new Dictionary<string, StringCollection> { { "SMSPEC", new StringCollection { "ITEMID" } } });
                // A list for writing: this test is its log and its fill-data register, and 7.1 is
                // its database version.
                var written = new FilterPostObjectList(this, this, "7.1");
                written.Add(read[0].Key, read[0].Value);
                written.Add(read[1].Key, read[1].Value);
                // An entry without a post object; the written package does not list it.
                written.Add(new FilterPostObjectInfo(new ZentemexObject("RQ", "1"), "RQ", PostAction.Synchronize), null);
                // SavePortion writes the package to output with the comment Ответ.
                using (var saver = new FilterPostObjectList.Saver(written, output, "Ответ"))
                    saver.SavePortion();
            }

            XElement package = XDocument.Load(output).Root;
            Assert.Equal("7.1", (string)package.Attribute("DbaseVersion"));
            Assert.Equal("Ответ", (string)package.Attribute("Comment"));
            var objects = package.Element("Objects").Elements().ToList();
            // Only D1 and D2 are written, in the order added; RQ, which has no post object, is
            // not.
            Assert.Equal(new[] { "UI D1 Synchronize", "UI D2 Delete" }, objects.Select(o => $"{o.Attribute("Type").Value} {o.Attribute("Id").Value} {o.Attribute("Action").Value}"));
            Assert.Equal("A7", objects[0].Descendants("ITEMID").Single().Value);
            // A Delete is written without content.
            Assert.Null(objects[1].Element("Content"));
            // The register's SMDOCUMENTS.ID comes first, then the object's own SMSPEC.ITEMID.
            Assert.Equal(new[] { "SMDOCUMENTS.ID", "SMSPEC.ITEMID" }, package.Element("FillData").Elements().Select(t => t.Attribute("Table").Value + "." + t.Attribute("Column").Value));
            Assert.Empty(_errors);

            // A list read from a package is saved back without a fill-data register: each object keeps its action record.
            string copy = Path.Combine(dir, "COPY.SVP");
            using (var db = TestHost.Database(scheme, TestHost.Answer("SMDbVersion", "VERSION", new object[] { "7.1" })))
            using (var read = new FilterPostObjectList(this, input, db))
                read.Save(copy, "Копия");
            // The copy keeps only the two UI entries of the input, in input order.
            Assert.Equal(new[] { "D1", "D2" }, XDocument.Load(copy).Root.Element("Objects").Elements().Select(o => o.Attribute("Id").Value));
            Assert.Empty(_errors);
        }

        [Fact]
        public void LogHelperStopsAfterMaxErrors()
        {
            // At most 2 errors. When the helper stops, its message names only the file name
            // UTD1.XML, not the whole input path.
            var log = new FilterLogHelper(new UtdFilter(), "/in/UTD1.XML", "/out/P1.SVP", this, 2, false);
            log.LogError(new BaseException("первая"), new ZentemexObject("UI", "D1"));
            // A HiddenException is neither counted nor passed to the log: its message never
            // reaches _errors, and the limit is reached only with the third BaseException.
            log.LogError(new HiddenException());
            log.LogError(new BaseException("вторая"));
            // The third counted error still goes to the log, and then reading ends with a
            // BaseException that names the limit.
            var error = Assert.Throws<BaseException>(() => log.LogError(new BaseException("третья")));
            Assert.Equal("Число ошибок превысило 2. Чтение пакета «UTD1.XML» завершено.", error.Message);
            Assert.Equal(new[] { "первая", "вторая", "третья" }, _errors);
        }

        /// <summary>
        /// Wraps schema elements in an xs:schema root that declares the xs, sm and smexport
        /// prefixes the bodies use.
        /// </summary>
        private static string Xsd(string body)
        {
            return @"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" xmlns:sm=""urn:britevex:post:sm"" xmlns:smexport=""urn:britevex:post:smexport"">"
                + body + "</xs:schema>";
        }

        /// <summary>
        /// All four log and reply overloads keep only the message and drop the object id, so the
        /// tests compare messages alone.
        /// </summary>
        void IFilterLog.LogError(Exception exception)
        {
            _errors.Add(exception.Message);
        }

        void IFilterLog.LogError(Exception exception, ZentemexObject postObjectId)
        {
            _errors.Add(exception.Message);
        }

        void IPostReplyClient.AddError(Exception exception)
        {
            _errors.Add(exception.Message);
        }

        void IPostReplyClient.AddError(ZentemexObject id, Exception exception)
        {
            _errors.Add(exception.Message);
        }

        /// <summary>
        /// Only the SMDOCUMENTS table of the UI schema is registered for fill data.
        /// </summary>
        bool IRegisterFillData.NeedRegisterTable(string tableName, string xmlSchemaName, ZentemexObject schemaKey)
        {
            return xmlSchemaName == "UI" && tableName == "SMDOCUMENTS";
        }

        /// <summary>
        /// Of that table only ID, which gives the SMDOCUMENTS.ID entry of the written package.
        /// </summary>
        bool IRegisterFillData.NeedRegisterColumn(string tableName, string columnName, string xmlSchemaName, ZentemexObject schemaKey)
        {
            return tableName == "SMDOCUMENTS" && xmlSchemaName == "UI" && columnName == "ID";
        }
    }
}
