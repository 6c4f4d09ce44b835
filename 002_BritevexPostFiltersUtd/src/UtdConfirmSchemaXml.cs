/*
 * Reads the XSD schema for UTD confirmation messages and works out which field identifies an item
 * and which optional header groups the schema declares. The schema comes from a file chosen by
 * object type ("UI" or "UD") or from an XmlSchema passed in directly. DoValidate walks PACKAGE →
 * REPLY → ACCEPTED → ITEM, returns the key field and fills the flag fields. It also keeps the
 * REPLY and ITEM sequences in _headerNode and _itemNode. Validate loads the schema when needed and
 * caches the results, and the getters and Text call it while the key is still None.
 * SetOptionalFields and the static SetArticleKey edit those cached sequences in place, and Text
 * serializes the edited schema; the static helpers parse text with DTD processing prohibited and
 * no resolver.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using Britevex.Core;
using Britevex.Interfaces;
using Britevex.Objects;
using Britevex.Post.Connection;
using Britevex.Post.Filters.Xml;
using Britevex.Server;

namespace Britevex.Post.Filters.Utd
{
	/// <summary>
	/// Схема уведомлений УПД
	/// </summary>
	public class UtdConfirmSchemaXml : IUtdConfirmSchema
	{
		/// <summary>
		/// File names joined to the schemes directory in Load; the constructor picks one of them by
		/// object type.
		/// </summary>
		const string _UIConfirmFileName = @"UICONFIRM.XSD";
		const string _UDConfirmFileName = @"UDCONFIRM.XSD";

		#region Поля
		string _xsdSchemesDirectory;
		/// <summary>
		/// None means no Validate has succeeded yet, and every lazy getter tests for that.
		/// </summary>
		UtdArticleKey _articleKey;
		XmlSchema _schema;
		/// <summary>
		/// The REPLY sequence, kept by DoValidate so SetOptionalFields can add or remove header
		/// elements in place.
		/// </summary>
		XmlSchemaSequence _headerNode;
		bool _useClientData;
		bool _useOwnClientData;
		bool _useLocationGln;
		/// <summary>
		/// Set by either constructor: a file name in the directory case, and otherwise only a label
		/// for error messages.
		/// </summary>
		readonly string _confirmFileName;
		/// <summary>
		/// The ITEM sequence, kept by DoValidate; UseSpecificationField, SetOptionalFields and
		/// SetArticleKey read or edit it.
		/// </summary>
		XmlSchemaSequence _itemNode;
		#endregion Поля

		#region конструктор

		/// <summary>
		/// A null directory becomes empty so that Load fails with its own message; a null or
		/// unknown object type reaches the default branch and throws.
		/// </summary>
		public UtdConfirmSchemaXml(string xsdSchemesDirectory, string utdObjectType)
		{
			_xsdSchemesDirectory = xsdSchemesDirectory?? string.Empty;
			switch (utdObjectType)
			{
				case "UI": _confirmFileName = _UIConfirmFileName;
					break;
				case "UD": _confirmFileName = _UDConfirmFileName;
					break;
				default:
					throw new ArgumentException("Недопустимое значение utdObjectType=" + utdObjectType);
			}

		}
		#endregion конструктор

		#region IUtdConfirmSchema

		/// <summary>
		/// The schema is set here, so Validate never calls Load and the directory field stays null.
		/// </summary>
		public UtdConfirmSchemaXml(XmlSchema schema)
		{
			if (schema == null)
			{
				throw new ArgumentNullException(nameof(schema));
			}
			_schema = schema;
			_confirmFileName = ("УПД");
		}

        public void Validate()
        {
            try
            {
                if (_schema == null)
                {
                    Load();
                }
                // The out arguments are the fields themselves, so each flag is written as soon as
                // DoValidate assigns it, even if a later check throws.
                var articleKey = DoValidate(out _useClientData, out _useOwnClientData, out _useLocationGln);
                // The key is stored only the first time, so later calls refresh the flags but keep
                // the cached key.
                if (_articleKey == UtdArticleKey.None)
                {
                    _articleKey = articleKey;
                }
            }
            catch (Exception ex)
            {
                // On failure the key stays None, so the lazy getters run the analysis again.
                throw new BaseException(ex, "Ошибка анализа схемы {0}", _confirmFileName);
            }
        }

		/// <summary>
		/// The getters below validate lazily until a Validate has succeeded, so after a failed one
		/// they validate again.
		/// </summary>
		public UtdArticleKey ArticleKey
		{
			get
			{
				if (_articleKey == UtdArticleKey.None)
				{
					Validate();
				}
				return _articleKey;
			}
		}
		public bool UseClientData
		{
			get
			{
				if (_articleKey == UtdArticleKey.None)
				{
					Validate();
				}
				return _useClientData;
			}
		}
		public bool UseOurClientData
		{
			get
			{
				if (_articleKey == UtdArticleKey.None)
				{
					Validate();
				}
				return _useOwnClientData;
			}
		}
		public bool UseLocationData
		{
			get
			{
				if (_articleKey == UtdArticleKey.None)
				{
					Validate();
				}
				return _useLocationGln;
			}
		}
		/// <summary>
		/// The name match is exact and case-sensitive and covers only elements directly in the ITEM
		/// sequence; a null _itemNode triggers Validate first.
		/// </summary>
		public bool UseSpecificationField(string fieldName)
		{
			if (_itemNode == null)
			{
				Validate();
			}
			return _itemNode.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == fieldName) != null;
		}
		#endregion IUtdConfirmSchema

		#region Публичные методы
		/// <summary>
		/// Used only when no schema was passed in; a missing file makes StreamReader throw. With a
		/// null handler, XmlSchema.Read throws on schema errors, and Validate wraps the error.
		/// </summary>
		private void Load()
		{
			if (string.IsNullOrEmpty(_xsdSchemesDirectory))
			{
				throw new InvalidOperationException("Не задан каталог XSD схем");
			}
			var fpath = Path.Combine(_xsdSchemesDirectory, _confirmFileName);
			using (var reader = new StreamReader(fpath))
			{
				_schema = XmlSchema.Read(reader, null);
			}
		}

		/// <summary>
		/// Текст схемы
		/// </summary>
		public string Text
		{
			get
			{
                // Validate runs only while the key is None, so text taken after SetOptionalFields
                // or SetArticleKey shows the edits without validating them again.
                if (_articleKey == UtdArticleKey.None)
				{
					Validate();
				} 
				using (var strWriter = new StringWriter())
				{
					// Serializes the current in-memory schema, including any elements added,
					// removed or renamed since loading.
					_schema.Write(strWriter);
					return strWriter.ToString();
				}
			}
		}

		/// <summary>
		/// Element names of the possible item keys, shared by DoValidate and both switches in
		/// SetArticleKey.
		/// </summary>
		const string _SupplierArticle = @"SUPPLIERARTICLE";
		const string _Article = @"ARTICLE";
		const string _Barcode = @"BARCODE";

		/// <summary>
		/// Each level must be an element with an anonymous complex type whose particle is a
		/// sequence, otherwise a "not found" or "incorrect" error is thrown. Only ITEM may instead
		/// refer to a named top-level complex type.
		/// </summary>
		UtdArticleKey DoValidate(out bool useClientData, out bool useOwnClientData, out bool useLocationGln)
		{
			XmlSchemaSequence articleSeq = null, 
				node = null;
			var element = _schema.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == @"PACKAGE");
			if (element == null)
			{
				throw new UserException("Не найден тег «PACKAGE»");
			}
			var type = element.SchemaType as XmlSchemaComplexType;
			if (type!= null)
			{
				node = type.Particle as XmlSchemaSequence;
			}
			if (node == null)
			{
				throw new UserException("Некорректный тег «PACKAGE»");
			}
			element = node.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == @"REPLY"); 
			if (element == null)
			{
				throw new UserException("Не найден тег «REPLY»");
			}
			type = element.SchemaType as XmlSchemaComplexType;
			node = null;
			if (type != null)
			{
				node = type.Particle as XmlSchemaSequence;
			}
			if (node == null)
			{
				throw new UserException("Некорректный тег «REPLY»");
			}
			_headerNode = node;
			// Only elements directly in the REPLY sequence count; names inside nested choices or
			// groups are skipped by OfType.
			var useByClientInn = node.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"CLIENTINN");
			var useClientKpp = node.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"CLIENTKPP");
			var useClientGln = node.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"CLIENTGLN");

			var useBuyerOurInn = node.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"OURCLIENTINN");
			var useBuyerOurKpp = node.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"OURCLIENTKPP");
			var useBuyerOurGln = node.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"OURCLIENTGLN");

			useLocationGln = node.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"LOCATIONGLN");

			// Each group is all or nothing: for example CLIENTINN and CLIENTKPP without CLIENTGLN
			// throws, while none of the three just leaves the flag false.
			useClientData = useClientGln && useByClientInn && useClientKpp;
			if (!useClientData)
			{
				if (useClientGln || useByClientInn || useClientKpp)
				{
					throw new UserException("Теги CLIENTINN, CLIENTKPP и CLIENTGLN должны быть определены в схеме совместно");
				}
			}

			useOwnClientData = useBuyerOurGln && useBuyerOurInn && useBuyerOurKpp;
			if (!useOwnClientData)
			{
				if (useBuyerOurGln || useBuyerOurInn || useBuyerOurKpp)
				{
					throw new UserException("Теги OURCLIENTINN, OURCLIENTKPP и OURCLIENTGLN должны быть определены в схеме совместно");
				}
			}

			element = node.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == @"ACCEPTED"); 
			if (element == null)
			{
				throw new UserException("Не найден тег «ACCEPTED»");
			}
			type = element.SchemaType as XmlSchemaComplexType;
			node = null;
			if (type != null)
			{
				node = type.Particle as XmlSchemaSequence;
			}
			if (node == null)
			{
				throw new UserException("Некорректный тег «ACCEPTED»");
			}

			element = node.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == @"ITEM");
			if (element == null)
			{
				throw new UserException("Не найден тег «ITEM»");
			}
			if (element.SchemaType != null)
			{
				type = element.SchemaType as XmlSchemaComplexType;
			}
			else
			{
				// A named type is looked up among top-level complex types by local name only,
				// ignoring its namespace.
				type = _schema.Items.OfType<XmlSchemaComplexType>().FirstOrDefault(t => t.Name == element.SchemaTypeName.Name);
			}

			node = null;
			if (type != null)
			{
				node = type.Particle as XmlSchemaSequence;
			}
			if (node == null)
			{
				throw new UserException("Некорректный тег «ITEM»");
			}
			_itemNode = node;
			// Finds the first ITEM child that is neither a key, QUANTITY, MARKS nor OSUCODES, nor
			// the FieldName of a DisplayFieldAttribute on a public instance field of
			// ReplyItemRecord. If there is one, its name is reported.
			element = node.Items.OfType<XmlSchemaElement>().FirstOrDefault
			(
				el =>
				{
					if (el.Name.In(_SupplierArticle, _Barcode, _Article, "QUANTITY", "MARKS", "OSUCODES"))
					{
						return false;
					}
					var knownElements = new HashSet<string>();
					foreach (var field in typeof(ReplyItemRecord).GetFields(BindingFlags.Instance | BindingFlags.Public))
					{
						var attr = Attribute.GetCustomAttribute(field, typeof(DisplayFieldAttribute)) as DisplayFieldAttribute;
						if (attr != null)
						{
							knownElements.Add(attr.FieldName);
						}
					}
					return !knownElements.Contains(el.Name);
				}
			);
			if (element != null)
			{
				throw new UserException("Неизвестное поле [{0}]", element.Name);
			}
			// Keys are tried in the order SUPPLIERARTICLE, BARCODE, ARTICLE. An ITEM holding both
			// ARTICLE and BARCODE yields Barcode.
			element = node.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == _SupplierArticle);
			if (element != null)
			{
                return UtdArticleKey.SupplierArticle;
			}

			element = node.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == _Barcode); 
			if (element != null)
			{
                return UtdArticleKey.Barcode;
			}

			element = node.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == _Article);
			if (element != null)
			{
                return UtdArticleKey.Article;
			}

			// Reached when ITEM holds none of the three key elements.
			throw new UserException("Не распознано ключевое поле [SUPPLIERARTICLE, ARTICLE, BARCODE]");
		}

        /// <summary>
        /// Какое наименование испльзуется для GTIN
        /// </summary>
        /// <param name="schemaText">схема sml:UpdConfirm</param>
        /// <returns>Результат</returns>
        public static UtdArticleKey GetArticleKey(string schemaText)
		{
			// Null or empty text gives None without logging.
			if (string.IsNullOrEmpty(schemaText))
			{
                return UtdArticleKey.None;
			}
			// Any parse or validation failure is logged and turned into None, so callers cannot
			// tell a bad schema from an absent one.
			try
			{
				using (var reader = new StringReader(schemaText))
				using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
				{
					var shema = XmlSchema.Read(xmlReader, null);
					// Uses the schema constructor, so no file is read.
					var schemaXml = new UtdConfirmSchemaXml(shema);
					return schemaXml.ArticleKey;
				}
			}
			catch (Exception ex)
			{
				ServerErrorHandler.LogException(ex);
                return UtdArticleKey.None;
			}
		}

        public static string SetArticleKey(UtdArticleKey articleKey, string schemaText)
		{
            // The current key must be recognized; None, from bad or empty text, ends in the
            // "incorrect schema" exception.
            var currArticleKey = GetArticleKey(schemaText);
		    string currArticleKeyText;
		    switch (currArticleKey)
		    {
		        case UtdArticleKey.SupplierArticle: currArticleKeyText = _SupplierArticle;
		            break;
                case UtdArticleKey.Article: currArticleKeyText = _Article;
                    break;
                case UtdArticleKey.Barcode: currArticleKeyText = _Barcode;
                    break;
                default: throw new BaseException("Некорректная схема");
		    }

		    string articleKeyText;
            // The target key None is rejected. The text is parsed a second time below so that the
            // edits go on a fresh schema object.
            switch (articleKey)
            {
                case UtdArticleKey.SupplierArticle: articleKeyText = _SupplierArticle;
                    break;
                case UtdArticleKey.Article: articleKeyText = _Article;
                    break;
                case UtdArticleKey.Barcode: articleKeyText = _Barcode;
                    break;
                default: throw new ArgumentException("Недопустимое значение articleKey");
            }
            // Only the key element of ITEM is renamed, so other names holding the key's text stay as
            // they are; an ITEM field already named as the new key gives way to it.
            using (var reader = XmlReader.Create(new StringReader(schemaText), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                var schemaXml = new UtdConfirmSchemaXml(XmlSchema.Read(reader, null));
                // Validate fills _itemNode; the same text already gave a valid key, so the First
                // call below finds the key element.
                schemaXml.Validate();
                // Example: ITEM holds BARCODE and ARTICLE, so the current key is Barcode. For
                // target SupplierArticle, BARCODE becomes SUPPLIERARTICLE and ARTICLE stays.
                var keyElement = schemaXml._itemNode.Items.OfType<XmlSchemaElement>().First(el => el.Name == currArticleKeyText);
                var element = schemaXml._itemNode.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == articleKeyText);
                if (element != null && element != keyElement)
                {
                    schemaXml._itemNode.Items.Remove(element);
                }
                keyElement.Name = articleKeyText;
                // Text does not validate again because the key is already set.
                return schemaXml.Text;
            }
		}

		/// <summary>
		/// Включить в схему дополнимтельные поля, определенные в другой схеме
		/// </summary>
		/// <param name="confirmSchema" />
		public void SetOptionalFields(IUtdConfirmSchema confirmSchema)
		{
			if (confirmSchema == null)
			{
				throw new ArgumentNullException(nameof(confirmSchema));
			}
			// Validate also fills _itemNode, which the item loop below needs.
			if (_headerNode == null)
			{
				Validate();
			}
			// Reading the other schema's flags may validate that schema lazily.
			if (confirmSchema.UseClientData)
			{
				if (_headerNode.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"CLIENTINN") != true)
				{
					// New elements go to the end of the sequence, after the elements already
					// there.
					_headerNode.Items.Add(CreateElement(@"CLIENTINN", @"string", true)); 
				}
				if (_headerNode.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"CLIENTKPP") != true)
				{
					_headerNode.Items.Add(CreateElement(@"CLIENTKPP", @"string", true));
				}
				if (_headerNode.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"CLIENTGLN") != true)
				{
					_headerNode.Items.Add(CreateElement(@"CLIENTGLN", @"string", true));
				}
			}
			else
			{
				var element = _headerNode.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == @"CLIENTINN");
				if (element != null)
				{
					_headerNode.Items.Remove(element);
				}
				element = _headerNode.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == @"CLIENTKPP");
				if (element != null)
				{
					_headerNode.Items.Remove(element);
				}
				element = _headerNode.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == @"CLIENTGLN");
				if (element != null)
				{
					_headerNode.Items.Remove(element);
				}
			}
			if (confirmSchema.UseOurClientData)
			{
				if (_headerNode.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"OURCLIENTINN") != true)
				{
					_headerNode.Items.Add(CreateElement(@"OURCLIENTINN", @"string", true)); 
				}
				if (_headerNode.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"OURCLIENTKPP") != true)
				{
					_headerNode.Items.Add(CreateElement(@"OURCLIENTKPP", @"string", true));
				}
				if (_headerNode.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"OURCLIENTGLN") != true)
				{
					_headerNode.Items.Add(CreateElement(@"OURCLIENTGLN", @"string", true));
				}
			}
			else
			{
				var element = _headerNode.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == @"OURCLIENTINN");
				if (element != null)
				{
					_headerNode.Items.Remove(element);
				}
				element = _headerNode.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == @"OURCLIENTKPP");
				if (element != null)
				{
					_headerNode.Items.Remove(element);
				}
				element = _headerNode.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == @"OURCLIENTGLN");
				if (element != null)
				{
					_headerNode.Items.Remove(element);
				}
			}


			if (confirmSchema.UseLocationData)
			{
				if (_headerNode.Items.OfType<XmlSchemaElement>().Any(el => el.Name == @"LOCATIONGLN") != true)
				{
					_headerNode.Items.Add(CreateElement(@"LOCATIONGLN", @"string", true));
				}
			}
			else
			{
				var element = _headerNode.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == @"LOCATIONGLN");
				if (element != null)
				{
					_headerNode.Items.Remove(element);
				}
			}
			// The type check comes before any use check, so an attributed field of any type other
			// than string, int or decimal throws even if neither schema uses it.
			foreach (var field in typeof(ReplyItemRecord).GetFields(BindingFlags.Instance | BindingFlags.Public))
			{
				var attr = Attribute.GetCustomAttribute(field, typeof(DisplayFieldAttribute)) as DisplayFieldAttribute;
				if (attr != null)
				{
					var fieldName = attr.FieldName;
					string type;
					if (field.FieldType == typeof(string))
					{
						type = @"string";
					}
					else if (field.FieldType == typeof(int))
					{
						type = @"int";
					}
					else if (field.FieldType == typeof(decimal))
					{
						type = @"decimal";
					}
					else
					{
						throw new InternalException(null, "Неподдерживаемый тип поля [{0}]", fieldName); 
					}

					if (confirmSchema.UseSpecificationField(fieldName))
					{
						if (_itemNode.Items.OfType<XmlSchemaElement>().Any(el => el.Name == fieldName) != true)
						{
							// Added item fields are nillable except ARTICLE, SPECITEM, DISPLAYITEM
							// and CARDFULLNAME.
							_itemNode.Items.Add(CreateElement(fieldName, type, !fieldName.In(_Article, "SPECITEM", "DISPLAYITEM", "CARDFULLNAME")));
						}
					}
					else
					{
						var element = _itemNode.Items.OfType<XmlSchemaElement>().FirstOrDefault(el => el.Name == fieldName);
						if (element != null)
						{
							_itemNode.Items.Remove(element);
						}
					}
				}
			}
		}
		#endregion Публичные методы

		#region Вспомогательное

		/// <summary>
		/// Builds an optional element (minOccurs 0, maxOccurs 1) whose type is a built-in XSD type;
		/// for example "int" becomes xs:int.
		/// </summary>
		private XmlSchemaElement CreateElement(string name, string type, bool nillable)
		{
			var res = new XmlSchemaElement();
			res.Name = name;
			res.SchemaTypeName = new XmlQualifiedName(type, "http://www.w3.org/2001/XMLSchema");
			res.IsNillable = nillable;
			res.MinOccurs = 0;
			res.MaxOccurs = 1;
			return res;
		}

		#endregion Вспомогательное
	}
}
