/*
 * Wraps the JSON schema of a confirmation reply, which is either loaded on demand from a UI or UD
 * file in the schemes directory or supplied ready-made. Validation walks PACKAGE, then REPLY's
 * single item schema (the header), then ACCEPTED, ITEMS and ITEMS' single item schema. From these
 * it derives the party and location flags and the article key. The getters validate lazily while
 * the key is still None. The static helpers read or rename the key in schema text, and
 * SetOptionalFields edits the cached header and item nodes in place so that Text returns the
 * reshaped schema.
 */
namespace Britevex.Post.Filters.Utd {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Schema;
	using Britevex.Core;
	using Britevex.Server;
	using Britevex.Server.Database;
	using Britevex.Objects;

	public class UtdConfirmSchemaJson : IUtdConfirmSchema {
		const string _UIConfirmFileName = "UICONFIRM.JSON";
		const string _UDConfirmFileName = "UDCONFIRM.JSON";
		const string _SupplierArticle = "SUPPLIERARTICLE";
		const string _Article = "ARTICLE";
		const string _Barcode = "BARCODE";

		readonly string _schemesDirectory;
		/// <summary>
		/// None means no validation has yet succeeded; once a key is set it is never replaced, even
		/// by a later Validate.
		/// </summary>
		UtdArticleKey _articleKey;
		JSchema _schema;
		/// <summary>
		/// Both nodes are set by DoValidate and point into _schema itself, so SetOptionalFields and
		/// SetArticleKey change the schema through them.
		/// </summary>
		JSchema _headerNode;
		JSchema _itemNode;
		bool _useClientData;
		bool _useOwnClientData;
		bool _useLocationGln;
		readonly string _confirmFileName;


		/// <summary>
		/// Only "UI" and "UD" are accepted. A null directory becomes empty, which makes Load throw
		/// on first use.
		/// </summary>
		public UtdConfirmSchemaJson(string schemesDirectory, string utdObjectType) {
			_schemesDirectory = schemesDirectory ?? String.Empty;
			switch (utdObjectType) {
				case "UI":
					_confirmFileName = _UIConfirmFileName;
					break;
				case "UD":
					_confirmFileName = _UDConfirmFileName;
					break;
				default:
					throw new ArgumentException("Недопустимое значение utdObjectType=" + utdObjectType);
			}
		}


		/// <summary>
		/// The schema is given directly, so Load is never called; _confirmFileName here serves only
		/// as the name shown in error messages.
		/// </summary>
		public UtdConfirmSchemaJson(JSchema schema) {
			if (schema == null) {
				throw new ArgumentException("schema");
			}
			_schema = schema;
			_confirmFileName = "УПД";
		}
		
		
		/// <summary>
		/// Loads the schema on first use and fills the flags and nodes. On failure the article key
		/// stays None, so getters guarded by ArticleKey == None retry.
		/// </summary>
		public void Validate() {
			try {
				if (_schema == null) {
					Load();
				}
				// The out arguments are the fields themselves, so the flags are rewritten on every
				// call and may be partly updated if DoValidate throws later on.
				var ak = DoValidate(out _useClientData, out _useOwnClientData, out _useLocationGln);
				if (_articleKey == UtdArticleKey.None) {
					_articleKey = ak;
				}
			}
			catch (Exception ex) {
				// Every failure, including a missing file or a UserException from the schema
				// checks, is rethrown wrapped with the schema file name.
				throw new BaseException(ex, "Ошибка анализа схемы {0}", _confirmFileName);
			}
		}


		/// <summary>
		/// This getter and the three flag getters below share the same lazy pattern: Validate runs
		/// only while the key is still None.
		/// </summary>
		public UtdArticleKey ArticleKey {
			get {
				if (_articleKey == UtdArticleKey.None) {
					Validate();
				}
				return _articleKey;
			}
		}


		public bool UseClientData {
			get {
				if (_articleKey == UtdArticleKey.None) {
					Validate();
				}
				return _useClientData;
			}
		}


		public bool UseOurClientData {
			get {
				if (_articleKey == UtdArticleKey.None) {
					Validate();
				}
				return _useOwnClientData;
			}
		}


		public bool UseLocationData {
			get {
				if (_articleKey == UtdArticleKey.None) {
					Validate();
				}
				return _useLocationGln;
			}
		}


		/// <summary>
		/// Checks _itemNode rather than the article key; _itemNode is set once the analysis has got
		/// past the ITEMS checks.
		/// </summary>
		public bool UseSpecificationField(string fieldName) {
			if (_itemNode == null) {
				Validate();
			}
			// If Validate fails it throws, so this line is reached only with _itemNode set.
			return _itemNode.Properties.ContainsKey(fieldName);
		}


		void Load() {
			if (String.IsNullOrEmpty(_schemesDirectory)) {
				throw new InvalidOperationException("Не задан каталог JSON схем");
			}
			string fileName = Path.Combine(_schemesDirectory, _confirmFileName);
			// A missing or unreadable file throws here, and Validate wraps the error.
			using (StreamReader sr = new StreamReader(fileName, Encoding.UTF8)) {
				using (JsonReader jReader = new JsonTextReader(sr)) {
					_schema = JSchema.Load(jReader);
				}
			}
		}


		/// <summary>
		/// Serializes the current _schema, including any edits made through _headerNode or
		/// _itemNode.
		/// </summary>
		public string Text {
			get {
				if (_articleKey == UtdArticleKey.None) {
					Validate();
				}
				return _schema.ToString();
			}
		}


		private UtdArticleKey DoValidate(out bool useClientData, out bool useOwnClientData, out bool useLocationGln) {
			JSchema itemNode;
			if (!_schema.Properties.TryGetValue("PACKAGE", out itemNode)) {
				throw new UserException("Не найден тег «PACKAGE»");
			}
			if (!itemNode.Properties.TryGetValue("REPLY", out itemNode)) {
				throw new UserException("Не найден тег «REPLY»");
			}
			// REPLY must carry exactly one item schema in Items; zero or several are rejected.
			if (itemNode.Items.Count != 1) {
				throw new UserException("Неверный тип тега «REPLY»");
			}
			_headerNode = itemNode.Items[0];
			// Информация о Покупателе
			bool clientInn = _headerNode.Properties.ContainsKey("CLIENTINN");
			bool clientKpp = _headerNode.Properties.ContainsKey("CLIENTKPP");
			bool clientGln = _headerNode.Properties.ContainsKey("CLIENTGLN");
			// Информация о Поставщике
			bool ourClientInn = _headerNode.Properties.ContainsKey("OURCLIENTINN");
			bool ourClientKpp = _headerNode.Properties.ContainsKey("OURCLIENTKPP");
			bool ourClientGln = _headerNode.Properties.ContainsKey("OURCLIENTGLN");
			// The client flag is true only when all three tags exist, and a partial set throws.
			// For example, CLIENTINN and CLIENTGLN without CLIENTKPP give false and then the
			// exception.
			useClientData = (clientGln && clientInn) ? clientKpp : false;
			if (!useClientData) {
				if (clientGln || clientInn || clientKpp) {
					throw new UserException("Теги CLIENTINN, CLIENTKPP и CLIENTGLN должны быть определены в схеме совместно");
				}
			}
			useOwnClientData = (ourClientGln && ourClientInn) ? ourClientKpp : false;
			if (!useOwnClientData) {
				if (ourClientGln || ourClientInn || ourClientKpp) {
					throw new UserException("Теги OURCLIENTINN, OURCLIENTKPP и OURCLIENTGLN должны быть определены в схеме совместно");
				}
			}
			// LOCATIONGLN stands alone and is never required together with other tags.
			useLocationGln = _headerNode.Properties.ContainsKey("LOCATIONGLN");
			if (!_headerNode.Properties.TryGetValue("ACCEPTED", out itemNode)) {
				throw new UserException("Не найден тег «ACCEPTED»");
			}
			if (!itemNode.Properties.TryGetValue("ITEMS", out itemNode)) {
				throw new UserException("Не найден тег «ITEMS»");
			}
			if (itemNode.Items.Count != 1) {
				throw new UserException("Неверный тип тега «ITEMS»");
			}
			_itemNode = itemNode.Items[0];
			// The keys are checked in a fixed priority order: supplier article, then barcode, then
			// article. An item with both BARCODE and ARTICLE yields Barcode.
			if (_itemNode.Properties.ContainsKey(_SupplierArticle)) {
				return UtdArticleKey.SupplierArticle;
			}
			if (_itemNode.Properties.ContainsKey(_Barcode)) {
				return UtdArticleKey.Barcode;
			}
			if (_itemNode.Properties.ContainsKey(_Article)) {
				return UtdArticleKey.Article;
			}
			throw new UserException("Не распознано ключевое поле [SUPPLIERARTICLE, ARTICLE, BARCODE]");
		}


		/// <summary>
		/// Returns None for empty text or for any failure, which is logged rather than thrown.
		/// </summary>
		public static UtdArticleKey GetArticleKey(string schemaText) {
			if (String.IsNullOrEmpty(schemaText)) {
				return UtdArticleKey.None;
			}
			try {
				using (StringReader sr = new StringReader(schemaText)) {
					using (JsonReader jReader = new JsonTextReader(sr)) {
						JSchema schema = JSchema.Load(jReader);
						// Reading ArticleKey makes the new instance run Validate on the parsed
						// schema.
						return (new UtdConfirmSchemaJson(schema)).ArticleKey;
					}
				}
			}
			catch (Exception e) {
				ServerErrorHandler.LogException(e);
				return UtdArticleKey.None;
			}
		}


		/// <summary>
		/// Renames the item's key property to the requested tag. Other names holding the tag's text
		/// stay as they are, and an item field already named as the new tag gives way to the key.
		/// </summary>
		public static string SetArticleKey(UtdArticleKey articleKey, string schemaText) {
			// A schema whose key cannot be read falls into the default branch below and throws.
			var currentArticleKey = GetArticleKey(schemaText);
			string searchTag;
			switch (currentArticleKey) {
				case UtdArticleKey.SupplierArticle:
					searchTag = _SupplierArticle;
					break;
				case UtdArticleKey.Article:
					searchTag = _Article;
					break;
				case UtdArticleKey.Barcode:
					searchTag = _Barcode;
					break;
				default:
					throw new BaseException("Некорректная схема");
			}
			string newTag;
			switch (articleKey) {
				case UtdArticleKey.SupplierArticle:
					newTag = _SupplierArticle;
					break;
				case UtdArticleKey.Article:
					newTag = _Article;
					break;
				case UtdArticleKey.Barcode:
					newTag = _Barcode;
					break;
				default:
					throw new ArgumentException("Недопустимое значение articleKey");
			}
			var schemaJson = new UtdConfirmSchemaJson(JSchema.Parse(schemaText));
			schemaJson.Validate();
			// For example, moving from ARTICLE to BARCODE removes the ARTICLE entry and stores its
			// definition under BARCODE, overwriting any BARCODE entry that already exists.
			var keyNode = schemaJson._itemNode.Properties[searchTag];
			schemaJson._itemNode.Properties.Remove(searchTag);
			schemaJson._itemNode.Properties[newTag] = keyNode;
			return schemaJson.Text;
		}


		/// <summary>
		/// Brings this schema's header and item nodes into line with another schema's choices. A
		/// missing field is added as nullable, a field already present is left as it is, and an
		/// unused field is removed.
		/// </summary>
		public void SetOptionalFields(IUtdConfirmSchema confirmSchema) {
			if (confirmSchema == null)
				throw new ArgumentNullException("confirmSchema");
			if (_articleKey == UtdArticleKey.None) {
				Validate();
			}
			// Each party group is added or removed as a whole, which keeps the all-or-none rule
			// DoValidate enforces.
			if (confirmSchema.UseClientData) {
				if (!_headerNode.Properties.ContainsKey("CLIENTINN")) {
					_headerNode.Properties.Add("CLIENTINN", CreateElement(JSchemaType.String, true));
				}
				if (!_headerNode.Properties.ContainsKey("CLIENTKPP")) {
					_headerNode.Properties.Add("CLIENTKPP", CreateElement(JSchemaType.String, true));
				}
				if (!_headerNode.Properties.ContainsKey("CLIENTGLN")) {
					_headerNode.Properties.Add("CLIENTGLN", CreateElement(JSchemaType.String, true));
				}
			}
			else {
				_headerNode.Properties.Remove("CLIENTINN");
				_headerNode.Properties.Remove("CLIENTKPP");
				_headerNode.Properties.Remove("CLIENTGLN");
			}
			if (confirmSchema.UseOurClientData) {
				if (!_headerNode.Properties.ContainsKey("OURCLIENTINN")) {
					_headerNode.Properties.Add("OURCLIENTINN", CreateElement(JSchemaType.String, true));
				}
				if (!_headerNode.Properties.ContainsKey("OURCLIENTKPP")) {
					_headerNode.Properties.Add("OURCLIENTKPP", CreateElement(JSchemaType.String, true));
				}
				if (!_headerNode.Properties.ContainsKey("OURCLIENTGLN")) {
					_headerNode.Properties.Add("OURCLIENTGLN", CreateElement(JSchemaType.String, true));
				}
			}
			else {
				_headerNode.Properties.Remove("OURCLIENTINN");
				_headerNode.Properties.Remove("OURCLIENTKPP");
				_headerNode.Properties.Remove("OURCLIENTGLN");
			}
			if (confirmSchema.UseLocationData) {
				if (!_headerNode.Properties.ContainsKey("LOCATIONGLN")) {
					_headerNode.Properties.Add("LOCATIONGLN", CreateElement(JSchemaType.String, true));
				}
			}
			else {
				_headerNode.Properties.Remove("LOCATIONGLN");
			}
			// The candidate item fields are the public instance fields of ReplyItemRecord that
			// carry DisplayFieldAttribute. Only string, int and decimal map to JSON types; any
			// other type throws.
			var fields = typeof(ReplyItemRecord).GetFields(BindingFlags.Public | BindingFlags.Instance);
			for (int i = 0; i < fields.Length; i++) {
				var fa = Attribute.GetCustomAttribute(fields[i], typeof(DisplayFieldAttribute)) as DisplayFieldAttribute;
				if (fa != null) {
					string fieldName = fa.FieldName;
					JSchemaType type;
					if (fields[i].FieldType == typeof(string)) {
						type = JSchemaType.String;
					}
					else if (fields[i].FieldType == typeof(int)) {
						type = JSchemaType.Integer;
					}
					else if (fields[i].FieldType == typeof(decimal)) {
						type = JSchemaType.Number;
					}
					else {
						throw new InternalException(null, "Неподдерживаемый тип поля [{0}]", fieldName);
					}
					// Calling this on confirmSchema may make that schema validate itself first.
					if (confirmSchema.UseSpecificationField(fieldName)) {
						if (!_itemNode.Properties.ContainsKey(fieldName)) {
							// The names listed in the Safe.In call (ARTICLE, SPECITEM,
							// DISPLAYITEM, CARDFULLNAME) are added with a plain type; all other
							// names accept null.
							_itemNode.Properties.Add(fieldName, CreateElement(type, !Safe.In(fieldName, _Article, "SPECITEM", "DISPLAYITEM", "CARDFULLNAME")));
						}
					}
					else {
						_itemNode.Properties.Remove(fieldName);
					}
				}
			}
		}


		/// <summary>
		/// When nillable, the element is an anyOf of the type and null, so a String element accepts
		/// "x" or null; otherwise only the type is accepted.
		/// </summary>
		JSchema CreateElement(JSchemaType type, bool nillable) {
			if (nillable)
				return new JSchema {
					AnyOf = {
						new JSchema{ Type = type },
						new JSchema{ Type = JSchemaType.Null }
					}
				};
			else
				return new JSchema { Type = type };
		}
	}
}
