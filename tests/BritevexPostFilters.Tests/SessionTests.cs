/*
 * Exercises UtdFilter the way a host drives it. Register and unregister functions, found by
 * attribute, write and remove keys in a settings file. CreateDbaseConnection or
 * AttachDbaseConnection must come before any package call, and Dispose returns the filter to the
 * no-session state. Further tests cover file removal in location folders, UtdTransfer posting
 * packages to a local EDO server, and UtdResponseDecoder reading its answers. The last two tests
 * cover article-key switching and optional-field copying in the XML and JSON confirmation schemas.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Schema;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Britevex.Core;
using Britevex.Core.Curl;
using Britevex.Post.Connection;
using Britevex.Post.Filters.Utd;
using Britevex.Server.Database;
using Xunit;

namespace BritevexPostFilters.Tests
{
    // Registration, the session, the file jobs, sending to the EDO server and the confirmation-schema
    // editing calls.
    public class SessionTests : IPostReplyControl, IPostReplyInfo
    {
        /// <summary>
        /// This is the exact message expected from every call made before a session exists or after
        /// it is closed.
        /// </summary>
        private const string NoSession = "Не вызван метод CreateDbaseConnection";
        /// <summary>
        /// The file lives in a fresh temporary folder, so registration starts with no earlier keys.
        /// </summary>
        private static readonly string Settings = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        /// <summary>
        /// The schema-editing tests read the confirmation schemas from the filter project's Schemas
        /// folder under the repository root.
        /// </summary>
        private static readonly string Schemas = Path.Combine(TestHost.Root, "002_BritevexPostFiltersUtd", "Schemas");

        // The settings store is process-wide: it is pointed at a file of its own once and never changed.
        static SessionTests()
        {
            // The static constructor runs before the first test instance is made, so every test in
            // this class sees the same store.
            Environment.SetEnvironmentVariable("BRITEVEX_SETTINGS", Settings);
        }

        // As the installer does: the assembly's register (or unregister) functions, for each of its types.
        private static void Register(Type attribute)
        {
            // Every method carrying the attribute is invoked once for each type in the assembly,
            // not only for UtdFilter. Static methods of any visibility are searched.
            Type[] types = typeof(UtdFilter).Assembly.GetTypes();
            foreach (MethodInfo method in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)))
                if (method.IsDefined(attribute, false))
                    foreach (Type type in types)
                        method.Invoke(null, new object[] { type });
        }

        [Fact]
        public void FilterIsRegisteredAndUnregistered()
        {
            Register(typeof(ComRegisterFunctionAttribute));
            // The backslashed key path is a single property name of the store. Its empty-named
            // property is read as the key's default value.
            var key = (JObject)JObject.Parse(File.ReadAllText(Settings))[@"Post\Filters\utd"];
            Assert.Equal("УПД фильтр", (string)key[""]);
            // The filter key records the class id under ClassId, and the same id names the CLSID
            // entry checked after unregistering.
            Assert.Equal("{2C4497BE-A3F1-45AD-BBF5-A7820F5FB1FF}", (string)key["ClassId"]);

            Register(typeof(ComUnregisterFunctionAttribute));
            var store = JObject.Parse(File.ReadAllText(Settings));
            Assert.Null(store[@"Post\Filters\utd"]);
            // The class registration stays: unregistering does not undo RegisterSingleVersion.
            Assert.NotNull(store[@"CLSID\{2C4497BE-A3F1-45AD-BBF5-A7820F5FB1FF}"]);
        }

        [Fact]
        public void SessionIsCreatedAttachedAndClosed()
        {
            using (var host = new TestHost())
            {
                var filter = new UtdFilter();
                var server = (IPostFilterServer)filter;
                string[] names;
                int count;
                bool usePostReply;
                // EncodePackage is wrapped in an action so the identical call can be checked
                // before the session starts and again after Dispose.
                Action encode = () => server.EncodePackage(0, 1, "a.SVP", "a.XML", host, out usePostReply, out names);
                // Both the IPostFilter and IPostFilterServer entry points refuse work without a
                // session, with InvalidOperationException and the fixed message.
                Assert.Equal(NoSession, Assert.Throws<InvalidOperationException>(() => ((IPostFilter)filter).GetPackagesNames(1, out names, out count)).Message);
                Assert.Equal(NoSession, Assert.Throws<InvalidOperationException>(encode).Message);

                // The handle 77 reappears in the first journal entry, which ties the new session
                // to the host's handle.
                IOracleDatabase database = server.CreateDbaseConnection(host.AnswersFile, "post", "secret", 77, host);
                Assert.Same(database.Connection, filter.Connection);
                Assert.Equal(host.AnswersFile, filter.Connection.AnswersFile);
                // The journal keeps call order: the session is made first, then the post session
                // is started.
                Assert.Equal(new[] { "call Zentemex.Core.NewSession(handle=77)", "call Zentemex.SMStartSMPostSession()" }, filter.Connection.Journal);

                // Attached to the host's session: the same connection, no session procedures of its own.
                using (var attached = new UtdFilter())
                {
                    ((IPostFilter)attached).AttachDbaseConnection(database, host, host.AnswersFile, "post", "secret");
                    Assert.Same(database.Connection, attached.Connection);
                    ((IPostFilter)attached).GetVirtualPackagesNames(1, out names, out count);
                    // There are still exactly two call entries: attaching and listing packages
                    // added no procedure calls of their own.
                    Assert.Equal(2, database.Connection.Journal.Count(s => s.StartsWith("call ")));
                }

                // Dispose clears Connection, and encoding then fails with the same message as
                // before the session existed.
                filter.Dispose();
                Assert.Null(filter.Connection);
                Assert.Equal(NoSession, Assert.Throws<InvalidOperationException>(encode).Message);
            }
        }

        [Fact]
        public void VirtualPackagesAreListedAndReplyCallsStayInert()
        {
            using (var host = new TestHost())
            {
                // Open starts the session with handle 1. The host's GetValue answers CommonData
                // with Dir/common, which is where the virtual package folder below is created.
                var filter = host.Open();
                string folder = Path.Combine(host.Dir, "common", "From_УПД XML");
                Directory.CreateDirectory(folder);
                // c.XML sits in the same folder but is not listed, so only .SVP files count.
                foreach (string name in new[] { "b.SVP", "A2.SVP", "a1.SVP", "A.SVP", "c.XML" })
                    File.WriteAllText(Path.Combine(folder, name), "");
                string[] names;
                int count;
                ((IPostFilter)filter).GetVirtualPackagesNames(1, out names, out count);
                // By name without extension, ignoring case.
                Assert.Equal(new[] { "A.SVP", "a1.SVP", "A2.SVP", "b.SVP" }, names.Select(Path.GetFileName));
                // The count matches the list: A, a1, A2, b in case-insensitive order.
                Assert.Equal(4, count);

                ((IPostFilter)filter).GetReplyPackagesNames(1, out names, out count);
                // No reply packages are produced. The list is empty and DecodeReplyPackage reports
                // false with no control object.
                Assert.Empty(names);
                Assert.Equal(0, count);
                var server = (IPostFilterServer)filter;
                IPostReplyControl control;
                Assert.False(server.DecodeReplyPackage(1, Path.Combine(folder, "b.SVP"), out control));
                Assert.Null(control);
                // This test instance serves as both control and info. A null control throws
                // ArgumentNullException, and PostReplySuccess stays false either way.
                server.EncodeReplyPackage(1, this, this);
                Assert.Throws<ArgumentNullException>(() => server.EncodeReplyPackage(1, null, this));
                Assert.False(server.PostReplySuccess);
            }
        }

        [Fact]
        public void InputAndOutputFilesAreRemovedAndCleared()
        {
            using (var host = new TestHost())
            {
                var controller = (IPostFilterController)host.Open();
                // Each location's input and output folders get the same three files plus a sub
                // folder, so the two sides can be compared.
                foreach (string folder in new[] { host.In(1), host.Out(1) })
                {
                    Directory.CreateDirectory(Path.Combine(folder, "sub"));
                    foreach (string name in new[] { "a.XML", "b.XML", "c.BAK" })
                        File.WriteAllText(Path.Combine(folder, name), "");
                }
                Func<int, string[]> inFiles = location => Directory.GetFiles(host.In(location)).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Func<int, string[]> outFiles = location => Directory.GetFiles(host.Out(location)).Select(Path.GetFileName).OrderBy(n => n).ToArray();

                // The count 2 equals the array length. The input names are relative to the input
                // folder, and missing.XML is passed over without an error.
                controller.RemoveInputFiles(1, new[] { "a.XML", "missing.XML" }, 2);
                Assert.Equal(new[] { "b.XML", "c.BAK" }, inFiles(1));
                // Output removal is given a full path here and removes only that file.
                controller.RemoveOutputFiles(1, new[] { Path.Combine(host.Out(1), "b.XML") }, 1);
                Assert.Equal(new[] { "a.XML", "c.BAK" }, outFiles(1));
                // A null list with count 0 removes nothing and does not throw.
                controller.RemoveInputFiles(1, null, 0);
                // A count that differs from the list length (1 name, count 2) throws
                // InternalException, as does a null list with a non-zero count.
                Assert.Equal("Некорректный список имён файлов для удаления",
                    Assert.Throws<InternalException>(() => controller.RemoveOutputFiles(1, new[] { "a.XML" }, 2)).Message);
                Assert.Throws<InternalException>(() => controller.RemoveInputFiles(1, null, 1));

                // Clearing removes every file in the folder but, as the last assertion shows,
                // keeps its subfolders.
                controller.ClearInputFiles(1);
                controller.ClearOutputFiles(1);
                Assert.Empty(inFiles(1));
                Assert.Empty(outFiles(1));
                Assert.True(Directory.Exists(Path.Combine(host.In(1), "sub")) && Directory.Exists(Path.Combine(host.Out(1), "sub")));
            }
        }

        [Fact]
        public void PackagesAreSentToTheEdoServerAndItsRepliesDecoded()
        {
            string xml = Path.Combine(TestHost.Samples, "ui-document.xml");
            string json = Path.Combine(TestHost.Samples, "ui-document.json");
            using (var edo = EdoServer.Start())
            {
                // Each case pairs a package with the content type given to UtdTransfer and the
                // type the server should see. Null or multipart sends a form. Text/plain becomes
                // text/xml for an XML file but stays text/plain for a JSON file.
                var cases = new[]
                {
                    (File: xml, ContentType: (string)null, Sent: "multipart/form-data"),
                    (File: json, ContentType: "multipart/form-data", Sent: "multipart/form-data"),
                    (File: xml, ContentType: "text/plain", Sent: "text/xml"),
                    (File: json, ContentType: "text/plain", Sent: "text/plain")
                };
                foreach (var c in cases)
                {
                    var transfer = new UtdTransfer(edo.Url, c.ContentType);
                    // The XML or JSON post method is picked by the file. The document type UI
                    // becomes the last path segment under /esb/send.
                    string answer = c.File == xml ? transfer.PostUtdXmlPackage(c.File, "UI") : transfer.PostUtdJsonPackage(c.File, "UI");
                    EdoServer.Request request = edo.Received.Last();
                    Assert.Equal("/esb/send/UI", request.Path);
                    Assert.StartsWith(c.Sent, request.ContentType);
                    byte[] file = File.ReadAllBytes(c.File);
                    UtdResponseRecord response = UtdResponseDecoder.DecodeResponse(answer);
                    Assert.True(response.ResultSuccess);
                    // A multipart upload arrives byte for byte, and the server's description names
                    // the file and its length.
                    if (c.Sent == "multipart/form-data")
                    {
                        Assert.Equal(file, request.Body);
                        Assert.Equal($"Принят файл {Path.GetFileName(c.File)} ({file.Length} байт)", response.Description);
                    }
                    else
                    {
                        // curl -d sends the file without its line breaks.
                        Assert.Equal(Encoding.UTF8.GetString(file).Replace("\r", "").Replace("\n", ""), Encoding.UTF8.GetString(request.Body));
                        // The description counts the body bytes after the line breaks were
                        // dropped, not the file's length.
                        Assert.Equal($"Принято {request.Body.Length} байт ({c.Sent})", response.Description);
                    }
                }
                // Exactly one request was made for each of the four cases.
                Assert.Equal(4, edo.Received.Count);

                string empty = Path.Combine(Directory.CreateTempSubdirectory().FullName, "empty.xml");
                File.WriteAllText(empty, "");
                // An empty file posted as plain text reaches the server but is refused, and the
                // decoder reports the refusal as a failure with the server's description.
                var refused = UtdResponseDecoder.DecodeResponse(new UtdTransfer(edo.Url, "text/plain").PostUtdXmlPackage(empty, "UD"));
                Assert.False(refused.ResultSuccess);
                Assert.Equal("Пустой запрос: файл не получен", refused.Description);
            }
            // An unsupported content type is rejected in the constructor, before any request, with
            // the type named in the message.
            Assert.Contains("application/xml", Assert.Throws<ArgumentException>(() => new UtdTransfer("http://127.0.0.1/", "application/xml")).Message);
            // An empty answer and an answer that does not parse both decode to failure. For the
            // latter, the raw text is placed in brackets in the description.
            var none = UtdResponseDecoder.DecodeResponse("");
            Assert.False(none.ResultSuccess);
            Assert.Equal("Нет ответа от сервера ЭДО", none.Description);
            Assert.Equal("Ответ сервера ЭДО не распознан [<html>]", UtdResponseDecoder.DecodeResponse("<html>").Description);
        }

        [Fact]
        public void XmlConfirmationSchemasAreEdited()
        {
            string ui = File.ReadAllText(Path.Combine(Schemas, "UICONFIRM.XSD"));
            string ud = File.ReadAllText(Path.Combine(Schemas, "UDCONFIRM.XSD"));
            // GetArticleKey reports which item field keys the confirmation: the supplier article
            // for UI and the barcode for UD. Empty text or a cut-off fragment gives None rather
            // than an error.
            Assert.Equal(UtdArticleKey.SupplierArticle, UtdConfirmSchemaXml.GetArticleKey(ui));
            Assert.Equal(UtdArticleKey.Barcode, UtdConfirmSchemaXml.GetArticleKey(ud));
            Assert.Equal(UtdArticleKey.None, UtdConfirmSchemaXml.GetArticleKey(""));
            Assert.Equal(UtdArticleKey.None, UtdConfirmSchemaXml.GetArticleKey("<xs:schema"));
            // Setting a key and reading it back gives that key, for both Barcode and Article.
            Assert.Equal(UtdArticleKey.Barcode, UtdConfirmSchemaXml.GetArticleKey(UtdConfirmSchemaXml.SetArticleKey(UtdArticleKey.Barcode, ui)));
            Assert.Equal(UtdArticleKey.Article, UtdConfirmSchemaXml.GetArticleKey(UtdConfirmSchemaXml.SetArticleKey(UtdArticleKey.Article, ui)));
            // Text that is not a confirmation schema makes SetArticleKey throw BaseException.
            Assert.Equal("Некорректная схема", Assert.Throws<BaseException>(() => UtdConfirmSchemaXml.SetArticleKey(UtdArticleKey.Article, "<x/>")).Message);
            // The BARCODE key of a schema that also declares ARTICLE and BARCODEEXTERNAL gives one ARTICLE.
            string both = ud.Replace("<xs:element name=\"QUANTITY\"", "<xs:element name=\"ARTICLE\" type=\"xs:string\"/><xs:element name=\"BARCODEEXTERNAL\" type=\"xs:string\"/><xs:element name=\"QUANTITY\"");
            string article = UtdConfirmSchemaXml.SetArticleKey(UtdArticleKey.Article, both);
            Assert.Equal(UtdArticleKey.Article, UtdConfirmSchemaXml.GetArticleKey(article));
            // Split gives exactly 2 parts only when name="ARTICLE" occurs once, so switching the
            // key did not add a second ARTICLE element.
            Assert.Equal(2, article.Split("name=\"ARTICLE\"").Length);

            // The UD schema takes the UI schema's price fields, then loses the client and location
            // fields of a schema without them.
            var target = new UtdConfirmSchemaXml(Schemas, "UD");
            // Copying from UI makes the UD schema use ITEMPRICE and TOTALPRICE. ITEMPRICE is
            // written as an optional, nillable decimal element.
            target.SetOptionalFields(new UtdConfirmSchemaXml(Schemas, "UI"));
            Assert.True(target.UseSpecificationField("ITEMPRICE") && target.UseSpecificationField("TOTALPRICE"));
            Assert.Contains("<xs:element minOccurs=\"0\" maxOccurs=\"1\" name=\"ITEMPRICE\" nillable=\"true\" type=\"xs:decimal\" />", target.Text);
            // bare is the UI text with every line mentioning CLIENT or LOCATIONGLN dropped. It is
            // loaded through the XmlSchema constructor rather than from the folder.
            string bare = string.Join("\n", ui.Split('\n').Where(l => !l.Contains("CLIENT") && !l.Contains("LOCATIONGLN")));
            target.SetOptionalFields(new UtdConfirmSchemaXml(XmlSchema.Read(new StringReader(bare), null)));
            Assert.DoesNotContain("CLIENT", target.Text);
            Assert.DoesNotContain("LOCATIONGLN", target.Text);
            // Copying optional fields leaves UD's article key at Barcode.
            Assert.Equal(UtdArticleKey.Barcode, UtdConfirmSchemaXml.GetArticleKey(target.Text));
        }

        [Fact]
        public void JsonConfirmationSchemasAreEdited()
        {
            string ui = File.ReadAllText(Path.Combine(Schemas, "UICONFIRM.JSON"));
            string ud = File.ReadAllText(Path.Combine(Schemas, "UDCONFIRM.JSON"));
            Assert.Equal(UtdArticleKey.SupplierArticle, UtdConfirmSchemaJson.GetArticleKey(ui));
            Assert.Equal(UtdArticleKey.Barcode, UtdConfirmSchemaJson.GetArticleKey(ud));
            // A schema with no item fields gives None.
            Assert.Equal(UtdArticleKey.None, UtdConfirmSchemaJson.GetArticleKey("{\"properties\": {}}"));
            Assert.Equal(UtdArticleKey.Article, UtdConfirmSchemaJson.GetArticleKey(UtdConfirmSchemaJson.SetArticleKey(UtdArticleKey.Article, ud)));
            // Text that does not parse as JSON gives the same BaseException message as the XML
            // version.
            Assert.Equal("Некорректная схема", Assert.Throws<BaseException>(() => UtdConfirmSchemaJson.SetArticleKey(UtdArticleKey.Barcode, "{")).Message);
            // The BARCODE key of a schema that also declares ARTICLE and BARCODEEXTERNAL gives one ARTICLE.
            const string ItemFields = "properties.PACKAGE.properties.REPLY.items.properties.ACCEPTED.properties.ITEMS.items.properties";
            var both = JObject.Parse(ud);
            // ARTICLE and BARCODEEXTERNAL are added next to the existing barcode field, mirroring
            // the XML case.
            both.SelectToken(ItemFields)["ARTICLE"] = both.SelectToken(ItemFields)["BARCODEEXTERNAL"] = new JObject(new JProperty("type", "string"));
            string article = UtdConfirmSchemaJson.SetArticleKey(UtdArticleKey.Article, both.ToString());
            Assert.Equal(UtdArticleKey.Article, UtdConfirmSchemaJson.GetArticleKey(article));
            // Parsing with DuplicatePropertyNameHandling.Error fails if ARTICLE was written twice.
            // The next assertion checks that BARCODEEXTERNAL survives the switch.
            var duplicates = new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error };
            Assert.NotNull(JObject.Parse(article, duplicates).SelectToken(ItemFields + ".BARCODEEXTERNAL"));

            var target = new UtdConfirmSchemaJson(Schemas, "UD");
            target.SetOptionalFields(new UtdConfirmSchemaJson(Schemas, "UI"));
            Assert.True(target.UseSpecificationField("ITEMPRICE"));
            JToken items = JObject.Parse(target.Text).SelectToken("properties.PACKAGE.properties.REPLY.items.properties.ACCEPTED.properties.ITEMS.items.properties");
            // TOTALPRICE is copied in the nullable-number form and compared structurally with
            // JToken.EqualityComparer, so spacing and order of the text do not matter.
            Assert.Equal(JToken.Parse("{\"anyOf\": [{\"type\": \"number\"}, {\"type\": \"null\"}]}"), items["TOTALPRICE"], JToken.EqualityComparer);
            var bare = JObject.Parse(ui);
            foreach (string name in new[] { "CLIENTINN", "CLIENTKPP", "CLIENTGLN", "LOCATIONGLN" })
                ((JObject)bare.SelectToken("properties.PACKAGE.properties.REPLY.items.properties"))[name].Parent.Remove();
            target.SetOptionalFields(new UtdConfirmSchemaJson(JSchema.Parse(bare.ToString())));
            Assert.DoesNotContain("\"CLIENTINN\"", target.Text);
            Assert.DoesNotContain("LOCATIONGLN", target.Text);
            // OURCLIENTGLN stays although it contains CLIENTGLN, so fields are removed by exact
            // name.
            Assert.Contains("OURCLIENTGLN", target.Text);
            Assert.Equal(UtdArticleKey.Barcode, UtdConfirmSchemaJson.GetArticleKey(target.Text));
        }
    }
}
