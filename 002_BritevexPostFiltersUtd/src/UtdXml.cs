/*
 * Loads XML schema files with a document-exchange identifier substituted in, and checks that each
 * schema has the layout expected here. It also detects and reads APPERAK receipt packages, and
 * holds confirmation data with its accepted item lines. ReadSchema reads the file as text,
 * replaces the placeholder, parses the result and then hands it to ValidateUtdSchema. Every schema
 * problem ends as a BaseException that carries the schema path. ApperakXml is stateless: the first
 * IsApperakPackage overload only peeks at the file, while GetPostObjectsInfo and ReadApperak load
 * and parse the whole document.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Post.Connection;
using Britevex.Post.Filters.Xml;

namespace Britevex.Post.Filters.Utd
{
    /// <summary>
    /// Passes the static ValidationCallback to the base constructor, so the base factory and this
    /// class share the same rule for reporting errors.
    /// </summary>
    internal class UtdXmlSchemaFactory : PostXmlSchemaFactory
    {
        private readonly string _docExchId;

        public UtdXmlSchemaFactory(string schemasDirectory, string docExchId)
            : base(schemasDirectory, ValidationCallback)
        {
            // A null identifier is stored as an empty string, so the placeholder is removed rather
            // than kept.
            _docExchId = docExchId ?? String.Empty;
        }

        protected override XmlSchema ReadSchema(string schemaPath)
        {
            string schemaContents;
            // The file is read as plain text first, because the placeholder must be replaced
            // before the XML is parsed.
            using (var reader = new StreamReader(schemaPath))
            {
                schemaContents = reader.ReadToEnd();
            }

            // Every occurrence is replaced. For example, with identifier "X1" the text
            // "$(DOCEXCHID)" becomes "X1".
            schemaContents = schemaContents.Replace("$(DOCEXCHID)", _docExchId);

            using (var reader = new StringReader(schemaContents))
            using (XmlReader xmlReader = new XmlTextReader(reader))
            {
                // Parse errors that are not warnings throw through the callback, so the structural
                // check below runs only on a schema that parsed.
                XmlSchema schema = XmlSchema.Read(xmlReader, ValidationCallback);
                ValidateUtdSchema(schemaPath, schema);
                return schema;
            }
        }

        /// <summary>
        /// Compiles the schema in a new set and requires exactly one top-level element. A "UD"
        /// element only has to exist. For "UI", the code takes the first item of its choice and
        /// checks that its sequence declares six named child elements. Any failure that is not
        /// already a BaseException is wrapped in one with the schema path.
        /// </summary>
        private void ValidateUtdSchema(string schemaPath, XmlSchema schema)
        {
            try
            {
                var schemaSet = new XmlSchemaSet();
                schemaSet.Add(schema);
                // The handler is attached only for compilation and is removed in finally, even
                // when Compile throws.
                schemaSet.ValidationEventHandler += ValidationCallback;
                try
                {
                    schemaSet.Compile();
                }
                finally
                {
                    schemaSet.ValidationEventHandler -= ValidationCallback;
                }

                // Elements is filled in by compilation, so this check must come after Compile.
                XmlSchemaObjectTable schemaElements = schema.Elements;
                if (schemaElements.Count != 1)
                {
                    throw new BaseException(null, "Некорректная схема УПД [{0}]", schemaPath);
                }

                var ui = schemaElements[new XmlQualifiedName("UI")] as XmlSchemaElement;
                if (ui == null)
                {
                    ui = schemaElements[new XmlQualifiedName("UD")] as XmlSchemaElement;
                    if (ui == null)
                    {
                        throw new BaseException(null, "Некорректная схема УПД [{0}]", schemaPath);
                    }

                    return;
                }

                // Each step is an "as" cast. If the layout differs, a null is dereferenced, and
                // the resulting exception is wrapped by the general catch below.
                var uiType = ui.SchemaType as XmlSchemaComplexType;
                var choice = uiType.Particle as XmlSchemaChoice;

                var info = choice.Items[0] as XmlSchemaElement;
                uiType = info.SchemaType as XmlSchemaComplexType;
                var infoSequence = uiType.Particle as XmlSchemaSequence;
                // ReSharper disable StringLiteralTypo
                var descriptions = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase)
                {
                    { "ID", false },
                    { "DOCTYPE", false },
                    { "DOCSTATE", false },
                    { "CLIENTINDEX", false },
                    { "LOCATION", false },
                    { "CREATEDAT", false },
                };
                // ReSharper restore StringLiteralTypo
                for (int i = 0; i < infoSequence.Items.Count; i++)
                {
                    // Only direct element items count. Nested groups or other particles are
                    // skipped.
                    var element = infoSequence.Items[i] as XmlSchemaElement;
                    if (element != null && descriptions.ContainsKey(element.Name))
                    {
                        // The dictionary ignores case, so an element named "Id" marks "ID" as
                        // present.
                        descriptions[element.Name] = true;
                    }
                }

                // When every name was found, FirstOrDefault returns the default pair with a null
                // key. For example, if LOCATION is missing, the message names LOCATION.
                KeyValuePair<string, bool> keyValuePair = descriptions.FirstOrDefault(item => !item.Value);
                if (!String.IsNullOrEmpty(keyValuePair.Key))
                {
                    throw new BaseException(null, "Некорректная схема УПД [{0}]. Не описано поле [{1}].", schemaPath, keyValuePair.Key);
                }
            }
            catch (BaseException)
            {
                // Rethrown as is, so its specific message is not replaced by the generic wrapper.
                throw;
            }
            catch (Exception exc)
            {
                throw new BaseException(exc, "Некорректная схема УПД [{0}]", schemaPath);
            }
        }

        /// <summary>
        /// Warnings are ignored. Any other severity stops reading or compilation with a
        /// BaseException.
        /// </summary>
        private static void ValidationCallback(object sender, ValidationEventArgs args)
        {
            if (args.Severity != XmlSeverityType.Warning)
            {
                throw new BaseException(args.Message, args.Exception);
            }
        }
    }

    internal static class ApperakXml
    {
        /// <summary>
        /// Looks only at the first element. The XML declaration and comments are skipped, and
        /// whitespace is dropped by the reader setting. Any other node before the root, an empty
        /// file or a read error gives false.
        /// </summary>
        public static Boolean IsApperakPackage(string packagePath)
        {
            if (String.IsNullOrEmpty(packagePath))
            {
                return false;
            }

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(packagePath);
                reader.WhitespaceHandling = WhitespaceHandling.None;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            return reader.Name == "APPERAK";
                        case XmlNodeType.XmlDeclaration:
                            continue;
                        case XmlNodeType.Comment:
                            continue;
                        default:
                            return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// True when XmlHelper.FindNode locates an APPERAK node when called with false as its third
        /// argument.
        /// </summary>
        public static Boolean IsApperakPackage(XmlNode doc)
        {
            XmlNode xmlNode = XmlHelper.FindNode(doc, "APPERAK", false);
            return xmlNode != null;
        }

        /// <summary>
        /// Load errors are not caught here. The result always holds exactly one record, built from
        /// the receipt's ID.
        /// </summary>
        public static ReadOnlyCollection<PostObjectRecord> GetPostObjectsInfo(string packagePath)
        {
            var doc = new XmlDocument();
            doc.Load(packagePath);
            ApperakData apperak = ReadApperak(doc);
            return Array.AsReadOnly(new[]
                       {
                           new PostObjectRecord(apperak.Id.ObjectType, apperak.Id.ObjectId, 0, null, "Квитанция ЭДО", null)
                       });
        }

        public static ApperakData ReadApperak(XmlNode doc)
        {
            XmlNode apperak = XmlHelper.FindNode(doc, "APPERAK");

            var idRaw = XmlHelper.GetValue(apperak, "ID");
            var result = SafeConvert.ToType<ApperakResult>(XmlHelper.GetValue(apperak, "RESULT"));
            DateTime createdAt = XmlHelper.GetDateNoTimeValue(apperak, "CREATEDAT");
            DateTime sendDate = XmlHelper.GetDateWTimeValue(apperak, "SENDDATTIM");
            string edoId = XmlHelper.GetValue(apperak, "EDOID");
            string clientGln = XmlHelper.GetValue(apperak, "CLIENTGLN");
            string errorText = XmlHelper.GetValue(apperak, "ERRORTEXT");
            // The first two characters give the object type and the rest the object id, so "AB123"
            // becomes ("AB", "123"). A shorter value gives the default object.
            SupermagObject id = idRaw.Length >= 2 ? new SupermagObject(idRaw.Substring(0, 2), idRaw.Substring(2)) : default(SupermagObject);

            return new ApperakData(id, result, createdAt, sendDate, edoId, clientGln, errorText);
        }
    }

    /// <summary>
    /// Two constructors: one is keyed by object id and article key type, and the other by supplier
    /// invoice, which uses the Barcode key. Item lines are added through AddSpec.
    /// </summary>
    [Serializable]
    class UDConfirmData
    {
        public readonly UtdArticleKey ArticleKeyType;
        public readonly string SupplierInvoice;
        public readonly DateTime? SupplierInvoiceDate;
        public readonly UtdExchangeState Result;
        private SupermagObject _id;
        private readonly List<UDConfirmItem> _acceptedItems;

        public UDConfirmData(UtdArticleKey articleKeyType, SupermagObject id, UtdExchangeState result)
        {
            ArticleKeyType = articleKeyType;
            _id = id;
            Result = result;
            _acceptedItems = new List<UDConfirmItem>();
        }

        public UDConfirmData(string supplierInvoice, DateTime supplierInvoiceDate, UtdExchangeState result)
        {
            // An empty invoice is rejected, because it is what lets the Id setter work later.
            if (String.IsNullOrEmpty(supplierInvoice))
            {
                throw new ArgumentNullException(nameof(supplierInvoice));
            }

            ArticleKeyType = UtdArticleKey.Barcode;
            SupplierInvoice = supplierInvoice;
            SupplierInvoiceDate = supplierInvoiceDate;
            Result = result;
            _acceptedItems = new List<UDConfirmItem>();
        }

        public SupermagObject Id
        {
            get
            {
                return _id;
            }

            set
            {
                // The first constructor leaves SupplierInvoice null, so only invoice-based
                // instances may have their Id changed after construction.
                if (String.IsNullOrEmpty(SupplierInvoice))
                {
                    throw new InvalidOperationException();
                }

                _id = value;
            }
        }

        public IEnumerable<UDConfirmItem> AcceptedItems
        {
            get
            {
                // Returns the internal list itself, typed only as an enumerable, so it reflects
                // later AddSpec calls.
                return _acceptedItems;
            }
        }

        public void AddSpec(string articleKey, decimal quantity, IEnumerable<string> marks)
        {
            _acceptedItems.Add(new UDConfirmItem(articleKey, quantity, marks));
        }
    }

    class UDConfirmItem
    {
        public readonly string ArticleKey;
        public readonly Decimal Quantity;
        public readonly IEnumerable<string> Marks;

        /// <summary>
        /// A null article key becomes empty and null marks become an empty array, so readers never
        /// see null for either.
        /// </summary>
        public UDConfirmItem(string articleKey, Decimal quantity, IEnumerable<string> marks)
        {
            ArticleKey = articleKey ?? String.Empty;
            Quantity = quantity;
            Marks = marks;
            if (Marks == null)
            {
                Marks = new string[0];
            }
        }
    }
}
