/*
 * Exposes database lookups and conversions on an Oracle connection: articles by barcode or mark
 * code, measurement, country and currency codes, store locations, clients and document numbers.
 * Each public member forwards to one of several private nested converters, which share the one
 * connection and keep per-instance dictionaries of earlier answers. Reading and number-generating
 * methods usually resolve a client by GLN or INN/KPP first, then a store location, and only then
 * call the server-side generator. Lookup failures and ambiguous matches throw BaseException, while
 * -2 serves as a sentinel for "no key given" that the wrappers turn into an empty string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Oracle.ManagedDataAccess.Client;
using Britevex.Core;
using Britevex.Interfaces;
using Britevex.Objects;
using Britevex.Objects.References;
using Britevex.Server;
using Britevex.Server.Database;

namespace Britevex.Post.Filters
{
	/// <summary>
	/// Facade whose public methods mostly delegate to one private helper each; many carry Category
	/// and Description attributes that state whether a method serves XML import or export. Because
	/// the helpers cache results for the lifetime of the object, one instance returns the same
	/// answers and generated numbers for repeated inputs.
	/// </summary>
	public class UserConverter
	{
		/// <summary>
		/// Category names used in the Category attributes below; a method tagged XmlImport maps
		/// external codes to internal ids, and a method tagged XmlExport maps internal ids to
		/// external codes.
		/// </summary>
		public const string CategoryXmlExport = @"XmlExport";
		public const string CategoryXmlImport = @"XmlImport";

		/// <summary>
		/// Each of these strings equals the name of a public method further down
		/// (CardPropertyValue, StoreLocPropertyValue, CardAlternativeMeasureValue), so the method
		/// can be referred to by name without a hard-coded literal.
		/// </summary>
		public const string CardPropertyValueFn = @"CardPropertyValue";
	    public const string StoreLocPropertyValueFn = @"StoreLocPropertyValue";
		public const string CardAlternativeMeasureValueFn = @"CardAlternativeMeasureValue";

		public const string CardAlternativeMeasurementCodeMercuryFn = @"CardAlternativeMeasurementCodeMercury";

	    /// <summary>
	    /// One helper per subject area. All of them except SystemConverter are built on the
	    /// connection passed to the constructor, so their queries run in that connection's context.
	    /// </summary>
	    private readonly ArticleConverter _articleConverter;
		private readonly StoreLocationConverter _storeLocationConverter;
		private readonly ReferencesConverter _referencesConverter;
		private readonly ClientConverter _clientConverter;
		private readonly DocumentConverter _documentConverter;
		private readonly SystemConverter _systemConverter;
		/// <summary>
		/// Set only through the write-only PostObject property and read by DocumentConverter
		/// through its own PostObject getter. It stays null until a caller assigns it.
		/// </summary>
		private PostObject _postObject;

		/// <summary>
		/// The connection is checked before any helper is built, so no helper ever holds a null
		/// connection. postLocation goes only to DocumentConverter, which uses it to look up
		/// location-specific filter parameters.
		/// </summary>
		public UserConverter(OracleTransConn connection, int postLocation)
		{
			if (connection == null)
				throw new ArgumentNullException(@"connection");
			_articleConverter = new ArticleConverter(connection);
			_storeLocationConverter = new StoreLocationConverter(connection);
			_referencesConverter = new ReferencesConverter(connection);
			_clientConverter = new ClientConverter(connection);
			// Passing this lets DocumentConverter reach _storeLocationConverter, _clientConverter
			// and _postObject on demand through its properties. The constructor of
			// DocumentConverter does not touch them, so the order of these assignments does not
			// matter for it.
			_documentConverter = new DocumentConverter(connection, postLocation, this);
			_systemConverter = new SystemConverter();
		}

		/// <summary>
		/// Write-only; whatever is assigned becomes visible to DocumentConverter.PostObject at
		/// once, because that getter reads the field on every call.
		/// </summary>
		public PostObject PostObject
		{
			set
			{
				_postObject = value;
			}
		}

		/// <summary>
		/// Works like an SQL DECODE over the pairs in args; see SystemConverter.Decode for how an
		/// odd or even argument count changes what happens when nothing matches.
		/// </summary>
		public object Decode(object value, params object[] args)
		{
			return _systemConverter.Decode(value, args);
		}

		public object Nvl(object value1, object value2)
		{
			return _systemConverter.Nvl(value1, value2);
		}

		public string Format(string format, params object[] values)
		{
			return _systemConverter.Format(format, values);
		}


		#region Article converter

		/// <summary>
		/// The int cardType is cast to CardType without a range check. Null group numbers are later
		/// treated as 0 when the article prefix is built.
		/// </summary>
		public string ArticleFromNewBarcode(string barcode, int cardType, int? group1, int? group2, int? group3, int? group4)
		{
			return _articleConverter.ArticleFromNewBarcode(barcode, (CardType) cardType, group1, group2, group3, group4);
		}

		[Category(CategoryXmlImport), Description("Возвращает существующий артикул товара Супермага по его штрихкоду")]
		[return: Description(@"Артикул товара")]
		public string ArticleByBarcode([Description(@"Штрихкод товара")]string barcode)
		{
			return _articleConverter.ArticleByBarcode(barcode);
		}

		[Description("Возвращает существующий артикул товара Супермага по его штрихкоду, КИЗ или ОСУ")]
		[Category(CategoryXmlImport)]
        [return: Description(@"Артикул товара")]
        public string ArticleByBarcodeUI([Description(@"Штрихкод товара")]string barcode, [Description(@"Список КИЗ")]string[] markCodes, [Description(@"Список кодов ОСУ")]string[] osuCodes)
		{
			return _articleConverter.ArticleByBarcodeUI(barcode, markCodes, osuCodes);
		}

		[Description("Возвращает существующий артикул товара Супермага по его коду (артикулу Супермага, артикулу контрагента или штрихкоду), КИЗ или ОСУ")]
		[Category(CategoryXmlImport)]
		[return: Description("Артикул товара")]
		public string ArticleBySupplierCodeUI(
			[Description("Произвольный код товара (артикул Супермага, артикул контрагента или штрихкод)")]string cardCode,
			[Description("ИНН поставщика")]string inn,
			[Description("КПП поставщика (параметр КПП может быть не задан, если в БД есть только один контрагент с указанным ИНН и произвольным КПП)")]string kpp,
			[Description(@"Список КИЗ")]string[] markCodes,
			[Description(@"Список кодов ОСУ")]string[] osuCodes)
		{
			if (!string.IsNullOrEmpty(cardCode))
			{
				// A non-empty card name proves that cardCode already is a valid internal article,
				// so it is returned unchanged without a barcode lookup.
				if (!string.IsNullOrEmpty(_articleConverter.CardFullName(cardCode)))
					return cardCode;
				if (!string.IsNullOrEmpty(inn))
				{
					// ClientByINN inside this call throws when no client or several clients match
					// the INN/KPP, so an unknown supplier ends the whole lookup with an exception
					// rather than falling through to the barcode stage.
					string articleBySupplierArticle = _clientConverter.ArticleBySupplierArticle(cardCode, inn, kpp);
					if (!string.IsNullOrEmpty(articleBySupplierArticle))
						return articleBySupplierArticle;
				}
			}
			// Reached when cardCode is empty or matched neither as an article nor as a supplier
			// article. An empty cardCode skips the plain barcode search and goes straight to
			// markCodes or osuCodes.
			return _articleConverter.ArticleByBarcodeUI(cardCode, markCodes, osuCodes);
		}

		/// <summary>
		/// Converts classifier level codes into the class ID; trailing nulls are ignored and a null
		/// in any other position throws (see ArticleConverter.CardClassId).
		/// </summary>
		public int CardClassId(params int?[] levelCodes)
		{
			return _articleConverter.CardClassId(levelCodes);
		}

		/// <summary>
		/// Joins name parts with single spaces; see ArticleConverter.CardName for how empty parts
		/// are handled.
		/// </summary>
		public string CardName(params string[] nameParts)
		{
			return _articleConverter.CardName(nameParts);
		}

		/// <summary>
		/// The pack name is resolved before the check: a pack title when packId is given, otherwise
		/// the measurement name. That text is what goes into the trial insert.
		/// </summary>
		public string VerifyNewBarcode(string barcode, decimal quantity, int? packId, int measurementId, decimal? weight, int? tareWidth, int? tareLength, int? tareHeight)
		{
			return _articleConverter.VerifyNewBarcode(barcode, quantity, PackName(packId, measurementId), weight, tareWidth, tareLength, tareHeight);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает штрих код поставщика по артикулу")]
		[return: Description(@"Название товара")]
		public string BarcodeExternal([Description(@"Артикул")]string article)
		{
			return _articleConverter.BarcodeExternal(article);
		}

		[Category(CategoryXmlImport), Description(@"Получение ключевой части штрихкода из любого штрихкода")]
		[return: Description(@"Ключевая часть штрихкода")]
		public string BarcodeKey([Description(@"Штрихкод, в том числе КИЗ")]string barcode)
		{
			return _articleConverter.BarcodeKey(barcode);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает название товара по артикулу")]
		[return: Description(@"Название товара")]
		public string CardFullName([Description(@"Артикул")]string article)
		{
			return _articleConverter.CardFullName(article);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает код ОКЕИ для единицы измерения артикула")]
		[return: Description(@"Код ОКЕИ")]
		public string CardMeasurementCode([Description(@"Артикул")]string article)
		{
			// Two-stage lookup: the article gives a measurement id from the cached card-name
			// record, then the id gives the OKEI code. An unknown or empty article returns null
			// before the second stage.
			int? measurementId = _articleConverter.CardMeasurementId(article);
			if (!measurementId.HasValue)
				return null;
			return _referencesConverter.MeasurementCode(measurementId.Value);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает код ISO для единицы измерения артикула")]
		[return: Description(@"Код ISO")]
		public string CardMeasurementCodeISO([Description(@"Артикул")]string article)
		{
			int? measurementId = _articleConverter.CardMeasurementId(article);
			if (!measurementId.HasValue)
				return null;
			return _referencesConverter.MeasurementCodeISO(measurementId.Value);
		}

		/// <summary>
		/// A given packId takes precedence; measurementId is used only when packId is null.
		/// </summary>
		public string PackName(int? packId, int measurementId)
		{
			return _referencesConverter.PackName(packId, measurementId);
		}

		[Category(CategoryXmlExport), Description("Возвращает название единицы измерения по коду")]
		[return: Description("Название единицы измерения")]
		public string MeasurementName([Description("Код единицы измерения")]int measurementId)
		{
			return _referencesConverter.MeasurementName(measurementId);
		}

		[Category(CategoryXmlExport), Description("Возвращает краткое название единицы измерения по коду")]
		[return: Description("Краткое название единицы измерения")]
		public string MeasurementAbbreviation([Description("Код единицы измерения")]int measurementId)
		{
			return _referencesConverter.MeasurementAbbreviation(measurementId);
		}

		[Category(CategoryXmlExport), Description("Возвращает краткое название единицы измерения по артикулу")]
		[return: Description("Краткое название единицы измерения")]
		public string CardMeasurementAbbreviation([Description("Артикул")]string article)
		{
			int? measurementId = _articleConverter.CardMeasurementId(article);
			if (!measurementId.HasValue)
				return null;
			return _referencesConverter.MeasurementAbbreviation(measurementId.Value);
		}

		[Category(CategoryXmlExport), Description("Возвращает код ОКЕИ для единицы измерения по коду")]
		[return: Description("Код ОКЕИ")]
		public string MeasurementCode([Description("Код единицы измерения")]int measurementId)
		{
			return _referencesConverter.MeasurementCode(measurementId);
		}

		[Category(CategoryXmlExport), Description("Возвращает код ISO для единицы измерения по коду")]
		[return: Description("Код ISO")]
		public string MeasurementCodeISO([Description("Код единицы измерения")]int measurementId)
		{
			return _referencesConverter.MeasurementCodeISO(measurementId);
		}

		[Category(CategoryXmlImport), Description("Возвращает название страны по её буквенному коду или цифровому код страны (ОКСМ)")]
		[return: Description("Название страны или исходное значение countryCode, если нет в справочнике")]
		public string CountryNameByCode([Description("Короткий буквенный код страны или цифровой код страны (ОКСМ)")]string countryCode)
		{
			return _referencesConverter.CountryNameByCode(countryCode);
		}

		[Category(CategoryXmlExport), Description("Возвращает буквенный код страны по её названию")]
		[return: Description("Код страны (короткое название)")]
		public string CountryShortByName([Description("Название страны")]string countryName)
		{
			return _referencesConverter.CountryShortByName(countryName);
		}

		[Category(CategoryXmlExport), Description("Возвращает цифровой код страны (ОКСМ) по её названию")]
		[return: Description("Цифровой код страны (ОКСМ)")]
		public string CountryCodeByName([Description("Название страны")]string countryName)
		{
			return _referencesConverter.CountryCodeByName(countryName);
		}

		[Category(CategoryXmlImport), Description(@"Возвращает идентификатор страны в Супермаге по цифровому коду страны (ОКСМ)")]
		[return: Description(@"Идентификатор страны в Супермаге")]
		public string CountryIdByCode([Description("Цифровой код страны (ОКСМ)")]string code)
		{
			// A missing code or an unknown code becomes an empty string rather than null, so it
			// can be written directly into an XML value.
			int? countryId = _referencesConverter.CountryIdByCode(code);
			return countryId.HasValue ? countryId.Value.ToString() : string.Empty;
		}

		[Category(CategoryXmlExport), Description("Возвращает цифровой код валюты ОКВ по её идентификатору")]
		[return: Description("Код валюты ОКВ")]
		public string CurrencyCode([Description("Идентификатор типа валюты")]int currencyType)
		{
			return _referencesConverter.CurrencyCode(currencyType);
		}

		[Category(CategoryXmlImport), Description("Возвращает идентификатор типа валюты по коду валюты ОКВ")]
		[return: Description("Идентификатор типа валюты")]
		public int CurrencyTypeByOKV([Description("Код валюты ОКВ")]string okvCode)
		{
			return _referencesConverter.CurrencyTypeByOKV(okvCode);
		}

		[Category(CategoryXmlExport), Description("Возвращает код валюты ISO по её идентификатору")]
		[return: Description("Код валюты ISO")]
		public string CurrencyCodeISO([Description("Идентификатор типа валюты")]int currencyType)
		{
			return _referencesConverter.CurrencyCodeISO(currencyType);
		}

		[Category(CategoryXmlImport), Description("Возвращает идентификатор типа валюты по коду валюты ISO")]
		[return: Description("Идентификатор типа валюты")]
		public int CurrencyTypeByISO([Description("Код валюты ISO")]string isoCode)
		{
			return _referencesConverter.CurrencyTypeByISO(isoCode);
		}
		#endregion

		#region Store converter

		/// <summary>
		/// Returns the location ids as strings; the store-location helper leaves out the -1 key and
		/// locations that are not active.
		/// </summary>
		public IEnumerable<string> AllActiveStoreLocations()
		{
			return _storeLocationConverter.AllActiveStoreLocations();
		}

		[Category(CategoryXmlExport), Description(@"Возвращает номер GLN (Global Location Number) места хранения для EDI")]
		[return: Description(@"Номер GLN")]
		public string LocationGLN([Description(@"Код места хранения")]int locationId)
		{
			return _storeLocationConverter.LocationGLN(locationId);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает номер GLN места хранения собственного контрагента, а при его отсутствии GLN места хранения")]
		[return: Description(@"Номер GLN")]
		public string LocationGLN2([Description(@"Код собственного контрагента")]long ownClientId, [Description(@"Код места хранения")]int locationId)
		{
			return _storeLocationConverter.LocationGLN2(ownClientId, locationId);
		}

		[Category(CategoryXmlImport), Description(@"Возвращает код места хранения по его GLN (Global Location Number)")]
		[return: Description(@"Код места хранения в Супермаге")]
		public string LocationByGLN([Description(@"GLN (Global Location Number) места хранения")]string locationGLN)
		{
			// LocationByGLN never returns a sentinel here: not found and ambiguous both throw, so
			// every returned string is a real location id.
			return _storeLocationConverter.LocationByGLN(locationGLN).ToString(CultureInfo.InvariantCulture);
		}

		[Category(CategoryXmlExport), Description("Возвращает КПП места хранения")]
		[return: Description("КПП места хранения")]
		public string LocationKPP([Description("Код места хранения")]int locationId)
		{
			return _storeLocationConverter.LocationKPP(locationId);
		}

		[Category(CategoryXmlImport), Description(@"Возвращает код места хранения по его КПП")]
		[return: Description(@"Код места хранения в Супермаге")]
		public string LocationByKPP([Description(@"КПП места хранения")]string kpp)
		{
			// -2 comes back only when kpp is null or empty; a KPP that matches no location throws
			// instead of returning -2.
			int result = _storeLocationConverter.LocationByKPP(kpp);
			if (result == -2)
				return string.Empty;
			return result.ToString(CultureInfo.InvariantCulture);
		}

		[Category(CategoryXmlImport), Description(@"Возвращает код места хранения по его КПП. Если есть несколько мест хранений с таким КПП, то выбирает из них то, которое связано с собственным контрагентом с указанным ИНН.")]
		[return: Description(@"Код места хранения в Супермаге")]
		public string LocationByINNKPP([Description("ИНН собственного контрагента. Может быть не задан.")]string inn, [Description("КПП места хранения")]string kpp)
		{
			// -2 comes back when INN is given and KPP is empty, or, with no INN, from the same
			// rule as LocationByKPP.
			int result = _storeLocationConverter.LocationByINNKPP(inn, kpp, _clientConverter);
			if (result == -2)
				return string.Empty;
			return result.ToString(CultureInfo.InvariantCulture);
		}
		#endregion

		#region Client converter
		[Category(CategoryXmlExport), Description(@"Возвращает номер GLN (Global Location Number) контрагента для EDI")]
		[return: Description(@"Номер GLN")]
		public string ClientGLN([Description(@"Код контрагента")]long clientId)
		{
			return _clientConverter.ClientGLN(clientId);
		}

		[Category(CategoryXmlImport), Description(@"Возвращает код контрагента по его GLN (Global Location Number)")]
		[return: Description(@"Код контрагента в Супермаге")]
		public string ClientByGLN([Description(@"GLN (Global Location Number) контрагента")]string clientGLN)
		{
			// A null or empty GLN is returned as it is, without a query; any other GLN must match
			// exactly one client or the call throws.
			if (string.IsNullOrEmpty(clientGLN))
				return clientGLN;
			return _clientConverter.ClientByGLN(clientGLN).ToString(CultureInfo.InvariantCulture);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает ИНН контрагента")]
		[return: Description(@"ИНН контрагента")]
		public string ClientINN([Description(@"Код контрагента")]long clientId)
		{
			return _clientConverter.ClientINN(clientId);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает КПП контрагента")]
		[return: Description(@"КПП контрагента")]
		public string ClientKPP([Description(@"Код контрагента")]long clientId)
		{
			return _clientConverter.ClientKPP(clientId);
		}

		[Category(CategoryXmlImport), Description(@"Возвращает код контрагента по его  ИНН и КПП")]
		[return: Description(@"Код контрагента в Супермаге")]
		public string ClientByINN([Description(@"ИНН контрагента")]string inn, [Description("КПП контрагента (параметр КПП может быть не задан, если в БД есть только один контрагент с указанным ИНН и произвольным КПП)")]string kpp)
		{
			// -2 means the INN was empty. A not-found INN or an ambiguous INN throws from
			// ClientByINN, so it never reaches this point as -2.
			long result = _clientConverter.ClientByINN(inn, kpp);
			if (result == -2)
				return string.Empty;
			return result.ToString(CultureInfo.InvariantCulture);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает артикул поставщика для конкретного документа")]
		[return: Description(@"Артикул поставщика")]
		public string SupplierArticle([Description(@"Тип документа")]string docType, [Description(@"Номер документа")]string docId, [Description(@"Артикул")]string article)
		{
			return _clientConverter.SupplierArticle(docType, docId, article);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает название артикула поставщика для конкретного документа")]
		[return: Description(@"Название артикула поставщика")]
		public string SupplierArticleName([Description(@"Тип документа")]string docType, [Description(@"Номер документа")]string docId, [Description(@"Артикул")]string article)
		{
			return _clientConverter.SupplierArticleName(docType, docId, article);
		}

		[Category(CategoryXmlImport), Description(@"Возвращает артикул в Супермаге по артикулу поставщика")]
		[return: Description(@"Артикул в Супермаге")]
		public string ArticleBySupplierArticle([Description(@"Артикул поставщика")]string supplierArticle, [Description(@"ИНН поставщика")]string inn, [Description("КПП поставщика (параметр КПП может быть не задан, если в БД есть только один контрагент с указанным ИНН и произвольным КПП)")]string kpp)
		{
			return _clientConverter.ArticleBySupplierArticle(supplierArticle, inn, kpp);
		}

		/// <summary>
		/// The WE and CO price pairs differ only in the price column and in where the row comes
		/// from: the base supplier invoice of the document, or the contract that the database
		/// function picks for the document and article.
		/// </summary>
		[Category(CategoryXmlExport), Description(@"Возвращает полную цену из накладной поставщика - основания указанного документа")]
		[return: Description(@"Цена накладной поставщика полная")]
		public decimal? PriceFullFromWE([Description(@"Тип документа")]string docType, [Description(@"Номер документа")]string docId, [Description(@"Артикул")]string article)
		{
			return _documentConverter.PriceFullFromWE(docType, docId, article);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает цену без налогов из накладной поставщика - основания указанного документа")]
		[return: Description(@"Цена накладной поставщика без налогов")]
		public decimal? PriceNoTaxFromWE([Description(@"Тип документа")]string docType, [Description(@"Номер документа")]string docId, [Description(@"Артикул")]string article)
		{
			return _documentConverter.PriceNoTaxFromWE(docType, docId, article);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает полную цену из контракта с поставщиком, подобранного для указанного документа")]
		[return: Description(@"Цена контракта с поставщиком полная")]
		public decimal? PriceFullFromCO([Description(@"Тип документа")]string docType, [Description(@"Номер документа")]string docId, [Description(@"Артикул")]string article)
		{
			return _documentConverter.PriceFullFromCO(docType, docId, article);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает цену без налогов из контракта с поставщиком, подобранного для указанного документа")]
		[return: Description(@"Цена контракта с поставщиком без налогов")]
		public decimal? PriceNoTaxFromCO([Description(@"Тип документа")]string docType, [Description(@"Номер документа")]string docId, [Description(@"Артикул")]string article)
		{
			return _documentConverter.PriceNoTaxFromCO(docType, docId, article);
		}
		#endregion

		/// <summary>
		/// Returns the first order that the document is based on, ordered by BaseID, or null when
		/// there is none.
		/// </summary>
		public string BaseOrderID(string docType, string docId)
		{
			return _documentConverter.BaseOrderID(docType, docId);
		}

		public string BaseOrderDate(string docType, string docId)
		{
			return _documentConverter.BaseOrderDate(docType, docId);
		}

		public string BaseOrderQuantity(string docType, string docId, string article)
		{
			return _documentConverter.BaseOrderQuantity(docType, docId, article);
		}

		/// <summary>
		/// The helper is an iterator, so the specItem check, the database calls and any exception
		/// happen only when the caller starts enumerating the result, not at this call.
		/// </summary>
		[Category(CategoryXmlExport), Description(@"Формирование таблицы марок КИЗ с учётом доверительного приёма")]
		[return: Description(@"Список марок КИЗ для пункта спецификации")]
		public IEnumerable<string> SpecTobaccoWI([Description(@"Номер документа «Приходная накладная»")]string docWI, [Description(@"Позиция спецификации")]string specItem)
		{
			return _documentConverter.SpecTobaccoWI(docWI, specItem);
		}

		#region Generate doc no converter

		[ObjectType("WE")]
		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага с использованием GLN поставщика и м.х.")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoWE([Description("GLN (Global Location Number) места хранения")]string locationGLN, [Description("GLN (Global Location Number) контрагента")]string clientGLN, [Description("Накладная поставщика")]string supplierDoc)
		{
			// The WE and UI generators below share one engine and differ only in the document type
			// literal, the key used to find the client (GLN or INN/KPP), and whether the document
			// date must be given and matched (the final true/false).
			return _documentConverter.GenerateDocNoUIWE.GenerateByGLN("WE", locationGLN, clientGLN, supplierDoc, null, false);
		}

		[ObjectType("WE")]
		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага с использованием GLN поставщика и м.х. и с контролем даты документа")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoWEDate([Description("GLN (Global Location Number) места хранения")]string locationGLN, [Description("GLN (Global Location Number) контрагента")]string clientGLN, [Description("Накладная поставщика")]string supplierDoc, [Description("Дата документа")]DateTime? docDate)
		{
			// Date-controlled variant: docDate must be present and not DateTime.MinValue, and a
			// duplicate in the database is looked for only among documents created on that date.
			return _documentConverter.GenerateDocNoUIWE.GenerateByGLN("WE", locationGLN, clientGLN, supplierDoc, docDate, true);
		}

		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага с использованием ИНН поставщика и КПП м.х."), ObjectType("WE")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoWEbyINN([Description("КПП места хранения")]string locationKpp, [Description("ИНН контрагента")]string clientInn, [Description("КПП контрагента (параметр КПП может быть не задан, если в БД есть только один контрагент с указанным ИНН и произвольным КПП)")]string clientKpp, [Description("Накладная поставщика")]string supplierDoc)
		{
			// A null locationInn makes LocationByINNKPP fall back to resolving the location by KPP
			// alone.
			return _documentConverter.GenerateDocNoUIWE.GenerateByINN("WE", null, locationKpp, clientInn, clientKpp, supplierDoc, null, false);
		}

		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага с использованием ИНН контрагента с контролем даты документа"), ObjectType("WE")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoWEDatebyINN([Description("КПП места хранения")]string locationKpp, [Description("ИНН контрагента")]string clientInn, [Description("КПП контрагента (параметр КПП может быть не задан, если в БД есть только один контрагент с указанным ИНН и произвольным КПП)")]string clientKpp, [Description("Накладная поставщика")]string supplierDoc, [Description("Дата документа")]DateTime? docDate)
		{
			return _documentConverter.GenerateDocNoUIWE.GenerateByINN("WE", null, locationKpp, clientInn, clientKpp, supplierDoc, docDate, true);
		}

		[ObjectType("WE")]
		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага с использованием ИНН собственного контрагента и контролем даты документа")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoWEDatebyINN2([Description("ИНН собственного контрагента, связанного с местом хранения")]string locationInn, [Description("КПП места хранения")]string locationKpp, [Description("ИНН контрагента")]string clientInn, [Description("КПП контрагента (параметр КПП может быть не задан, если в БД есть только один контрагент с указанным ИНН и произвольным КПП)")]string clientKpp, [Description("Накладная поставщика")]string supplierDoc, [Description("Дата документа")]DateTime? docDate)
		{
			// Passing the own-client INN lets several locations that share one KPP be narrowed to
			// those linked to that own client.
			return _documentConverter.GenerateDocNoUIWE.GenerateByINN("WE", locationInn, locationKpp, clientInn, clientKpp, supplierDoc, docDate, true);
		}

		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага с использованием GLN поставщика и м.х."), ObjectType("UI")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoUI([Description("GLN (Global Location Number) места хранения")]string locationGLN, [Description("GLN (Global Location Number) контрагента")]string clientGLN, [Description("Накладная поставщика")]string supplierDoc)
		{
			return _documentConverter.GenerateDocNoUIWE.GenerateByGLN("UI", locationGLN, clientGLN, supplierDoc, null, false);
		}

		[ObjectType("UI")]
		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага с использованием GLN поставщика и м.х. и с контролем даты документа")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoUIDate([Description("GLN (Global Location Number) места хранения")]string locationGLN, [Description("GLN (Global Location Number) контрагента")]string clientGLN, [Description("Накладная поставщика")]string supplierDoc, [Description("Дата документа")]DateTime? docDate)
		{
			return _documentConverter.GenerateDocNoUIWE.GenerateByGLN("UI", locationGLN, clientGLN, supplierDoc, docDate, true);
		}

		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага с использованием ИНН поставщика и КПП м.х."), ObjectType("UI")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoUIbyINN([Description("КПП места хранения")]string locationKpp, [Description("ИНН контрагента")]string clientInn, [Description("КПП контрагента (параметр КПП может быть не задан, если в БД есть только один контрагент с указанным ИНН и произвольным КПП)")]string clientKpp, [Description("Накладная поставщика")]string supplierDoc)
		{
			return _documentConverter.GenerateDocNoUIWE.GenerateByINN("UI", null, locationKpp, clientInn, clientKpp, supplierDoc, null, false);
		}

		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага с использованием ИНН контрагента с контролем даты документа"), ObjectType("UI")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoUIDatebyINN([Description("КПП места хранения")]string locationKpp, [Description("ИНН контрагента")]string clientInn, [Description("КПП контрагента (параметр КПП может быть не задан, если в БД есть только один контрагент с указанным ИНН и произвольным КПП)")]string clientKpp, [Description("Накладная поставщика")]string supplierDoc, [Description("Дата документа")]DateTime? docDate)
		{
			return _documentConverter.GenerateDocNoUIWE.GenerateByINN("UI", null, locationKpp, clientInn, clientKpp, supplierDoc, docDate, true);
		}

		[ObjectType("UI")]
		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага с использованием ИНН собственного контрагента и контролем даты документа")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoUIDatebyINN2([Description("ИНН собственного контрагента, связанного с местом хранения")]string locationInn, [Description("КПП места хранения")]string locationKpp, [Description("ИНН контрагента")]string clientInn, [Description("КПП контрагента (параметр КПП может быть не задан, если в БД есть только один контрагент с указанным ИНН и произвольным КПП)")]string clientKpp, [Description("Накладная поставщика")]string supplierDoc, [Description("Дата документа")]DateTime? docDate)
		{
			return _documentConverter.GenerateDocNoUIWE.GenerateByINN("UI", locationInn, locationKpp, clientInn, clientKpp, supplierDoc, docDate, true);
		}

		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага при приёме упаковочного листа"), ObjectType("PK")]
		[return: Description(@"Номер нового или существующего документа Супермага")]
		public string GenerateDocNoPK([Description("GLN (Global Location Number) места хранения")]string locationGLN, [Description("GLN (Global Location Number) контрагента. Может быть NULL.")]string clientGLN, [Description("Код упаковки")]string barcode)
		{
			// Unlike the WE/UI generators, this can return the number of a packing-list document
			// that already exists for the same package code, instead of throwing on a duplicate.
			return _documentConverter.GenerateDocNoPK(locationGLN, clientGLN, barcode);
		}

		[Category(CategoryXmlImport), Description(@"Возвращает номер документа «Упаковочный лист» по коду упаковки среди документов данного контрагента и документов не привязанных ни к какому контрагенту"), ObjectType("PK")]
		[return: Description(@"Номер существующего документа «Упаковочный лист»")]
		public string DocPKByBarcode([Description("GLN (Global Location Number) контрагента")]string clientGLN, [Description("Код упаковки")]string barcode)
		{
			return _documentConverter.DocPKByBarcode(clientGLN, barcode);
		}

		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага при приёме подтверждения заказа поставщику"), ObjectType("OE")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoOE([Description("GLN (Global Location Number) места хранения")]string locationGLN, [Description("GLN (Global Location Number) контрагента")]string clientGLN, [Description("Подтверждение заказа поставщику")]string supplierDoc)
		{
			return _documentConverter.GenerateDocNoOE(locationGLN, clientGLN, supplierDoc);
		}

		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага при приёме подтверждения заказа поставщику с контролем даты документа"), ObjectType("OE")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoOEDate([Description("GLN (Global Location Number) места хранения")]string locationGLN, [Description("GLN (Global Location Number) контрагента")]string clientGLN, [Description("Подтверждение заказа поставщику")]string supplierDoc, [Description("Дата документа")]DateTime? docDate)
		{
			return _documentConverter.GenerateDocNoOEDate(locationGLN, clientGLN, supplierDoc, docDate);
		}

		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага при приёме прайс-листа поставщика"), ObjectType("PP")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoPP([Description("Номер договора с поставщиком")]string contactId, [Description("GLN (Global Location Number) контрагента")]string clientGLN, [Description("Дата принятия цен")]DateTime startPrice)
		{
			return _documentConverter.GenerateDocNoPP(contactId, clientGLN, startPrice);
		}

		[Category(CategoryXmlImport), Description(@"Возвращает номер документа «Контракт с поставщиком» по GLN контрагента и номеру договора с поставщиком"), ObjectType("PP")]
		[return: Description(@"Номер существующего документа «Контракт с поставщиком»")]
		public string DocCOByConrtactID([Description("Номер договора с поставщиком")]string contactId, [Description("GLN (Global Location Number) контрагента")]string clientGLN)
		{
			// The public signature takes contactId first, but the helper expects clientGLN first;
			// the arguments are swapped on purpose to match it.
			return _clientConverter.DocCOByConrtactID(clientGLN, contactId);
		}

		[Category(CategoryXmlImport), Description(@"Возвращает действительный статус нового документа, в зависимости задан статус принятого документа или нет"), ObjectType("PP")]
		[return: Description(@"Действительный статус нового документа")]
		public int RepareDocStatePP([Description("Статус документа")]int? docStateId)
		{
			// A null state becomes Confirmed; any given state is passed through unchanged.
			return _documentConverter.RepareDocStatePP(docStateId);
		}

		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага при приёме цен конкурента"), ObjectType("EP")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoEP([Description("GLN (Global Location Number) места хранения")]string locationGLN)
		{
			return _documentConverter.GenerateDocNoEP(locationGLN);
		}

		[Category(CategoryXmlImport), Description(@"Генерирует номер документа Супермага при приёме заказа от клиента"), ObjectType("OC")]
		[return: Description(@"Номер нового документа Супермага")]
		public string GenerateDocNoOC([Description("GLN (Global Location Number) места хранения")]string locationGLN)
		{
			return _documentConverter.GenerateDocNoOC(locationGLN);
		}
		#endregion

		[Category(CategoryXmlExport), Description(@"Возвращает значение дополнительной характеристики товара")]
		[return: Description(@"Значение дополнительной характеристики товара")]
		public string CardPropertyValue([Description(@"Артикул")]string article, [Description(@"Идентификатор дополнительной характеристики товара")]string propertyId)
		{
			return _articleConverter.CardPropertyValue(article, propertyId);
		}

        [Category(CategoryXmlExport), Description(@"Возвращает значение дополнительной характеристики места хранения")]
        [return: Description(@"Значение дополнительной характеристики места хранения")]
        public string StoreLocPropertyValue([Description(@"Идентификатор места хранения")]int locId, [Description(@"Идентификатор дополнительной характеристики места хранения")]string propertyId)
        {
            return _storeLocationConverter.StoreLocPropertyValue(locId, propertyId);
        }

		[Category(CategoryXmlExport), Description(@"Возвращает значение количества в альтернативной единице измерения товара")]
		[return: Description(@"Значение количества в альтернативной единице измерения товара")]
		public decimal? CardAlternativeMeasureValue([Description(@"Артикул")]string article, [Description(@"Оригинальное количество")]decimal? originalQuantity, [Description(@"Идентификатор альтернативной единицы измерения товара")]int altUnitId)
		{
			// Null quantity in, null out; see ArticleConverter.CardAlternativeMeasureValue for the
			// stored function call.
			return _articleConverter.CardAlternativeMeasureValue(article, originalQuantity, altUnitId);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает срок годности в днях артикула")]
		[return: Description(@"Срок годности в днях")]
		public string CardUseTimeDaysValue([Description(@"Артикул")]string article)
		{
			// Returns a whole number of days as text, or an empty string when the shelf life is
			// missing or kept in a unit that cannot be converted.
			return _articleConverter.CardUseTimeDaysValue(article);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает комментарий к складу внешнего контрагента")]
		[return: Description(@"Комментарий к складу внешнего контрагента")]
		public string CommentClientsStore([Description(@"Тип документа")]string docType, [Description(@"Идентификатор документа")]string docId)
		{
			return _documentConverter.CommentClientsStore(docType, docId);
		}

		[Category(CategoryXmlExport), Description(@"Результат приёма накладной поставщика")]
		[return: Description(@"1 - принята; 2 - принята с расхождениями; 3 - не принята; 0-приём ожидается; -1 - ошибочное состояние")]
		public string AcceptResultWE([Description(@"Идентификатор документа «Накладная поставщика»")]string docWE)
		{
			// The returned codes are computed in DocumentConverter.AcceptResultWE from the states
			// of the supplier invoice and of its receipt documents.
			return _documentConverter.AcceptResultWE(docWE);
		}

		[Category(CategoryXmlExport), Description(@"Ставка НДС товара")]
		[return: Description(@"Ставка НДС в процентах")]
		public decimal VatRate([Description(@"Артикул")]string article, [Description(@"Код контрагента")]long client, [Description(@"Дата операции")]DateTime date, [Description(@"Место хранения")]int location)
		{
			return _articleConverter.VatRate(article, client, date, location);
		}

		[Category(CategoryXmlExport), Description(@"Ставка НДС товара на текущую дату")]
		[return: Description(@"Ставка НДС в процентах")]
		public decimal VatRateCurrent([Description(@"Артикул")]string article)
		{
			// -2 for both client and location makes VatRate use the default tax region and skip
			// the client VAT-payer check; DateTime.Today selects the card tax record valid today.
			return _articleConverter.VatRate(article, -2, DateTime.Today, -2);
		}

		[Category(CategoryXmlExport), Description(@"Коррекция марки КИЗ формата GS1")]
		[return: Description(@"Код GS1 без символов разделителей и с отрезанными контрольными секциями 91, 92, 93")]
		public string CorrectKIZ(
			[Description(@"Марка КИЗ")]string markCode)
		{
			// The true argument passed to TobaccoMarkWithoutSeparators is what asks for the check
			// sections to be cut off, as the return description says.
			return _articleConverter.CorrectKIZ(markCode);
		}

		[Category(CategoryXmlExport), Description(@"Возвращает дату документа торговой системы")]
		[return: Description(@"Дата документа торговой системы")]
		public string DocDate([Description(@"Тип документа")]string docType, [Description(@"Идентификатор документа")]string docId)
		{
			// Returns the document's CreatedAt in XML local-time format, or an empty string when
			// the document does not exist.
			return _documentConverter.DocDate(docType, docId);
		}

		#region Implementation

		/// <summary>
		/// Article lookups and generation. Its three dictionaries cache answers per instance,
		/// including negative answers, so a repeated input does not query the database again.
		/// </summary>
		private class ArticleConverter
		{
			private readonly OracleTransConn _connection;
			private readonly IReference<CardType, ArticleDefinition> _refArticleDefinition;
			private readonly ServerBarcodeRecognizer _barcodeRecognizer;

			/// <summary>
			/// barcode -&gt; article generated by ArticleFromNewBarcode; a null value marks a
			/// barcode that was already rejected once.
			/// </summary>
			private readonly Dictionary<string, string> _barcodeArticleMap;
			/// <summary>
			/// article -&gt; external barcode, where a null value means no suitable barcode was
			/// found and also stops repeated queries.
			/// </summary>
			private readonly Dictionary<string, string> _articleBarcodeMap;
			/// <summary>
			/// article -&gt; (name, measurement id); a null tuple records that the article does not
			/// exist.
			/// </summary>
			private readonly Dictionary<string, Tuple<string, int>> _articleNameMap;

			public ArticleConverter(OracleTransConn connection)
			{
				_connection = connection;
				_barcodeArticleMap = new Dictionary<string, string>();
				_refArticleDefinition = new ReferenceEngine<CardType, ArticleDefinition>(connection);
				_articleBarcodeMap = new Dictionary<string, string>();
				_articleNameMap = new Dictionary<string, Tuple<string, int>>();
				// The recognizer gets its own reference engines on the same connection; it is used
				// to cut the key part from mark codes and to read barcode and quantity from OSU
				// codes.
				_barcodeRecognizer = new ServerBarcodeRecognizer(new ReferenceEngine<int, BarcodeDefinition>(connection), new ReferenceEngine<string, ObjectType>(connection), connection);
			}

			/// <summary>
			/// Allocates a new article for a barcode that must not be in use yet. Calling again
			/// with the same barcode returns the same article and does not touch the counter again.
			/// </summary>
			public string ArticleFromNewBarcode(string barcode, CardType cardType, int? group1, int? group2, int? group3, int? group4)
			{
				if (string.IsNullOrEmpty(barcode))
					throw new BaseException("Не задан штриховой код товара");
				string result;
				// A cached null means an earlier call already threw for this barcode;
				// HiddenException is thrown so the repeat fails again without the message being
				// reported a second time.
				if (_barcodeArticleMap.TryGetValue(barcode, out result))
				{
					if (string.IsNullOrEmpty(result))
						throw new HiddenException();
					return result;
				}
				// A non-null result means the barcode row exists: an empty article means the
				// barcode is flagged as unusable, anything else means it already belongs to that
				// article. Both cases are cached as null before throwing.
				result = FindByBarcode(barcode);
				if (result != null)
				{
					_barcodeArticleMap.Add(barcode, null);
					if (string.IsNullOrEmpty(result))
						throw new BaseException(string.Format(CultureInfo.InvariantCulture, "Штриховой код «{0}» помечен как недопустимый к использованию.", barcode));
					throw new BaseException(string.Format(CultureInfo.InvariantCulture, "Штриховой код «{0}» уже назначен артикулу «{1}».", barcode, result));
				}
				// Null groups count as 0, so with a group width of 2 a missing group still adds
				// "00" to the prefix.
				result = GenerateArticle(cardType, group1 == null ? 0 : group1.Value, group2 == null ? 0 : group2.Value, group3 == null ? 0 : group3.Value, group4 == null ? 0 : group4.Value);
				_barcodeArticleMap.Add(barcode, result);
				return result;
			}

			/// <summary>
			/// Exact barcode match first. For a 14-character code that starts with '0' it tries
			/// again without that zero, and then without all leading zeros. Example:
			/// "00012345678905" -&gt; "0012345678905" -&gt; "12345678905".
			/// </summary>
			public string ArticleByBarcode(string barcode)
			{
				if (string.IsNullOrEmpty(barcode))
					return null;
				string result = FindByBarcode(barcode);
				if (string.IsNullOrEmpty(result) && barcode.Length == 14 && barcode[0] == '0')
				{
					barcode = barcode.Substring(1);
					result = FindByBarcode(barcode);
					if (string.IsNullOrEmpty(result) && barcode[0] == '0')
					{
						barcode = barcode.TrimStart('0');
						result = FindByBarcode(barcode);
					}
				}
				return result;
			}

			/// <summary>
			/// Maps a complex article to its base article, but only when exactly one base row
			/// exists. No rows, several rows or an empty input all return complexArticle unchanged.
			/// </summary>
			private string GetBaseArticle(string complexArticle)
			{
				if (string.IsNullOrEmpty(complexArticle))
					return complexArticle;
				const string sql = @"Select Article from Supermag.SMComplexArticles where ComplexArticle={0:S}";
				string result = null;
				using (var reader = OracleRunner.ExecuteSafeReader(SqlText.Format(sql, complexArticle), _connection))
				{
					while (reader.Read())
					{
						if (string.IsNullOrEmpty(result))
							result = reader.GetString(0);
						else
							return complexArticle; // не одно значение
					}
				}
				if (string.IsNullOrEmpty(result))
					return complexArticle; // не найдено в таблице составных артикулов
				return result;
			}

			/// <summary>
			/// When the plain barcode finds nothing, mark codes are tried in order, and OSU codes
			/// only when markCodes counts as empty under Safe.IsEmpty. Mark and OSU hits are passed
			/// through GetBaseArticle; a direct barcode hit is not.
			/// </summary>
			public string ArticleByBarcodeUI(string barcode, string[] markCodes, string[] osuCodes)
			{
				string result = string.IsNullOrWhiteSpace(barcode) ? null : ArticleByBarcode(barcode);
				if (string.IsNullOrEmpty(result))
				{
					if (!Safe.IsEmpty(markCodes))
					{
						for (int i = 0; i < markCodes.Length; i++)
						{
							// The key part cut from the mark code is then searched as an ordinary
							// barcode, and the first mark that yields an article ends the loop.
							barcode = BarcodeKey(markCodes[i]);
						    if (!string.IsNullOrEmpty(barcode))
						    {
						        result = FindByBarcode(barcode);
						        if (!string.IsNullOrEmpty(result))
						            return GetBaseArticle(result);
						    }
						}
					}
					else if (osuCodes != null)
					{
						for (int i = 0; i < osuCodes.Length; i++)
						{
							decimal quantity = default(decimal);
							// GetOsu fills quantity by reference. A code counts only when it
							// yields a barcode and a positive quantity, so OSU codes with zero
							// quantity are skipped.
							barcode = _barcodeRecognizer.GetOsu(osuCodes[i], ref quantity);
							if (!string.IsNullOrEmpty(barcode) && quantity > 0)
							{
								result = FindByBarcode(barcode);
								if (!string.IsNullOrEmpty(result))
									return GetBaseArticle(result);
							}
						}
					}
				}
				return result;
			}

			/// <summary>
			/// Null parts count as empty and every part is trimmed; a space is added before each
			/// non-empty part after the first position. Example: ["Milk", " ", "2.5%"] -&gt; "Milk
			/// 2.5%".
			/// </summary>
			public string CardName(string[] nameParts)
			{
				if (nameParts == null) // Проверка аргументов
					throw new ArgumentNullException("nameParts");
				StringBuilder sb = new StringBuilder(255);
				for (int i = 0; i < nameParts.Length; i++)
				{
					string part = Safe.AvoidNull(nameParts[i]).Trim();
					if (i > 0 && !string.IsNullOrEmpty(part))
						sb.Append(' ');
					sb.Append(part);
				}
				return sb.ToString();
			}

			/// <summary>
			/// Trailing null levels are dropped first. Example: [5, 2, null, null] leaves two
			/// levels, while [1, null, 3] throws with the path "1.?.3.". An empty array returns 0
			/// without a query.
			/// </summary>
			public int CardClassId(int?[] levelCodes)
			{
				if (levelCodes == null) // Проверка аргументов
					throw new ArgumentNullException("levelCodes");
				if (levelCodes.Length == 0)
					return 0;
				int i = levelCodes.Length;
				for (; i > 0; i--)
					if (levelCodes[i - 1] != null)
						break;
				int[] levelCodes2 = new int[i];
				for (i = 0; i < levelCodes2.Length; i++)
					if (levelCodes[i] != null)
						levelCodes2[i] = levelCodes[i].Value;
					else
					{
						string path = string.Empty;
						for (int j = 0; j < levelCodes2.Length; j++)
							path += (levelCodes[j] != null ? levelCodes[j].Value.ToString() : "?") + ".";
						throw new BaseException(
							string.Format(CultureInfo.InvariantCulture, "Некорректная группа классификатора {0}", path));
					}
				// The ClassifierTree path built from the remaining levels is compared with the
				// tree column to find the class row.
				ClassifierTree tree = new ClassifierTree(levelCodes2);
				string sql = string.Format(CultureInfo.InvariantCulture, @"Select ID from Supermag.SACardClass where tree = {0}", Safe.ToSqlString(tree.Path));
				int classId;
				// The catch wraps every failure, including the not-found BaseException thrown just
				// above, so callers always get the same not-found message with the cause attached.
				try
				{
					var classIdNullable = OracleRunner.ExecuteScalar<int?>(sql, _connection);
					if (classIdNullable == null)
						throw new BaseException(
							string.Format(CultureInfo.InvariantCulture, "Не найдена группа классификатора {0}", tree.Path));
					classId = classIdNullable.Value;
				}
				catch (Exception error)
				{
					throw new BaseException(string.Format(CultureInfo.InvariantCulture, "Не найдена группа классификатора {0}", tree.Path), error);
				}
				return classId;
			}

			/// <summary>
			/// Tests barcode data by inserting a temporary store-unit row with no article and then
			/// rolling it back. A failed insert becomes a BaseException naming the barcode; success
			/// returns "OK" and leaves nothing in the database.
			/// </summary>
			public string VerifyNewBarcode(
				string barcode, 
				decimal quantity, 
				string packName, 
				decimal? weight, 
				int? tareWidth, 
				int? tareLength, 
				int? tareHeight)
			{
				string sql = string.Format(CultureInfo.InvariantCulture, "Insert into Supermag.SVStoreUnits(BARCODE,ARTICLE,BARCODETYPE," +
					"QUANTITY,UNITNAME,WEIGHT,TAREWIDTH,TARELENGTH,TAREHEIGHT) values({0},null," +
					"{1},{2},{3},{4},{5},{6},{7})",
					Safe.ToSqlString(barcode), 
					(int)BarcodeType.LocalBarcode, 
					Safe.ToSqlNumber(quantity), 
					Safe.ToSqlString(packName), 
					weight == null ? "null" : Safe.ToSqlNumber(weight.Value), 
					tareWidth == null ? "null" : Safe.ToSqlNumber(tareWidth.Value), 
					tareLength == null ? "null" : Safe.ToSqlNumber(tareLength.Value),
					tareHeight == null ? "null" : Safe.ToSqlNumber(tareHeight.Value));

				using (OracleSafeTransaction transaction = new OracleSafeTransaction(_connection))
				using (OracleSafeCommand command = _connection.CreateCommand(sql))
				{
					try
					{
						command.ExecuteNonQuery();
					}
					catch (Exception error)
					{
						throw new BaseException(string.Format(CultureInfo.InvariantCulture, "Некорректные данные для штрихового кода «{0}»", barcode), error);
					}
					// The rollback runs only after a successful insert. If the insert fails, the
					// exception leaves the using block first, and the transaction is disposed
					// without a commit.
					transaction.Rollback();
				}
				return "OK";
			}

			/// <summary>
			/// An empty article throws, while an article without a barcode caches and returns null;
			/// later calls for that article skip the query.
			/// </summary>
			public string BarcodeExternal(string article)
			{
				if (string.IsNullOrEmpty(article))
					throw new BaseException("Не задан артикул товара");
				string result;
				if (_articleBarcodeMap.TryGetValue(article, out result))
					return result;
				result = FindExternalBarcode(article);
				_articleBarcodeMap[article] = result;
				return result;
			}

			public string BarcodeKey(string barcode)
			{
				return _barcodeRecognizer.GetArticleKey(barcode);
			}

			/// <summary>
			/// CardFullName and CardMeasurementId fill and read the same cache, so whichever runs
			/// first for an article costs the only query.
			/// </summary>
			public string CardFullName(string article)
			{
				if (string.IsNullOrEmpty(article))
					return null;
				Tuple<string, int> nameAndMeasurement;
				if (!_articleNameMap.TryGetValue(article, out nameAndMeasurement))
				{
					nameAndMeasurement = FindCardNameRecord(article);
					_articleNameMap[article] = nameAndMeasurement;
				}
				if (nameAndMeasurement == null)
					return null;
				return nameAndMeasurement.Item1;
			}

			public int? CardMeasurementId(string article)
			{
				if (string.IsNullOrEmpty(article))
					return null;
				Tuple<string, int> nameAndMeasurement;
				if (!_articleNameMap.TryGetValue(article, out nameAndMeasurement))
				{
					nameAndMeasurement = FindCardNameRecord(article);
					_articleNameMap[article] = nameAndMeasurement;
				}
				if (nameAndMeasurement == null)
					return null;
				return nameAndMeasurement.Item2;
			}

			private string GenerateArticle(
				CardType cardType,
				int group1,
				int group2,
				int group3,
				int group4)
			{
				// All widths and the prefix come from the article definition reference for the
				// card type. A zero width leaves that group out of the article.
				string prefix = Convert.ToString(_refArticleDefinition.GetValue(cardType, ArticleDefinition.Prefix));
				int numberSize = Convert.ToInt32(_refArticleDefinition.GetValue(cardType, ArticleDefinition.NumberSize));
				int group1Size = Convert.ToInt32(_refArticleDefinition.GetValue(cardType, ArticleDefinition.FirstGroupChars));
				int group2Size = Convert.ToInt32(_refArticleDefinition.GetValue(cardType, ArticleDefinition.SecondGroupChars));
				int group3Size = Convert.ToInt32(_refArticleDefinition.GetValue(cardType, ArticleDefinition.ThirdGroupChars));
				int group4Size = Convert.ToInt32(_refArticleDefinition.GetValue(cardType, ArticleDefinition.FourthGroupChars));
				StringBuilder builder = new StringBuilder(prefix, prefix.Length + group1Size + group2Size + group3Size + group4Size);
				// Each group number is padded with leading zeros to its width. Example: prefix
				// "A", group1 = 7 with width 2 and group2 = 45 with width 3 give "A07045".
				if (group1Size > 0)
					builder.Append(SafeString.Right(group1.ToString().PadLeft(group1Size, '0'), group1Size));
				if (group2Size > 0)
					builder.Append(SafeString.Right(group2.ToString().PadLeft(group2Size, '0'), group2Size));
				if (group3Size > 0)
					builder.Append(SafeString.Right(group3.ToString().PadLeft(group3Size, '0'), group3Size));
				if (group4Size > 0)
					builder.Append(SafeString.Right(group4.ToString().PadLeft(group4Size, '0'), group4Size));
				return GenerateArticle(cardType, builder.ToString(), numberSize);
			}

			/// <summary>
			/// Reads LastNum with FOR UPDATE, so the counter row stays locked until Commit, then
			/// increases it until the candidate article is free. Example: prefix "A07045",
			/// numberSize 4, LastNum 12 -&gt; "A070450013"; if that article exists, "A070450014" is
			/// tried next.
			/// </summary>
			private string GenerateArticle(CardType cardType, string prefix, int numberSize)
			{
				string sql;
				string result;
				using (OracleSafeTransaction transaction = new OracleSafeTransaction(_connection))
				{
					sql = string.Format(CultureInfo.InvariantCulture, "Select LastNum from Supermag.SAArticleTypes where ID = {0} for update of LastNum", Safe.ToSqlNumber((int)cardType));
					decimal lastNum = OracleRunner.ExecuteScalar<decimal>(sql, transaction);
					do
					{
						lastNum++;
						result = prefix + lastNum.ToString("F0", CultureInfo.InvariantCulture).PadLeft(numberSize, '0');
					}
					while (IsArticleExist(result, transaction));
					// The counter is stored as the last number actually used, so numbers skipped
					// because they were taken are not tried again.
					sql = string.Format(CultureInfo.InvariantCulture, "Update Supermag.SAArticleTypes set LastNum = {0} where ID = {1}", Safe.ToSqlNumber(lastNum), Safe.ToSqlNumber((int)cardType));
					OracleRunner.ExecuteNonQuery(sql, transaction);
					transaction.Commit();
				}
				return result;
			}

			/// <summary>
			/// Runs inside the locking transaction, so its reads happen while the counter row is
			/// held.
			/// </summary>
			private bool IsArticleExist(string article, OracleSafeTransaction transaction)
			{
				decimal count = OracleRunner.ExecuteScalar<decimal>(@"select count(*) from Supermag.SMCard where Article=" + Safe.ToSqlString(article), transaction);
				return count != 0;
			}

			/// <summary>
			/// Returns null when no row exists; a row whose article is empty is passed back as it
			/// is, and callers treat that as different from null.
			/// </summary>
			private string FindByBarcode(string barcode)
			{
				const string sql = @"Select Article from Supermag.SVStoreUnits where Barcode=";
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql + Safe.ToSqlString(barcode), _connection))
				{
					if (!reader.Read())
						return null;
					return reader.GetString("ARTICLE");
				}
			}

			/// <summary>
			/// A barcode with the Closed flag bit set is preferred and the highest one is taken.
			/// Otherwise the first barcode in descending order is used, leaving out weighted and
			/// OSU types and codes that start with '2'.
			/// </summary>
			private string FindExternalBarcode(string article)
			{
				string sql = SqlText.Format(@"Select max(BARCODE) from Supermag.SVStoreUnits where Article={0:S} and bitand(Flags,{1:N})<>0", article, StoreUnitsFlags.Closed);
				string barcode = OracleRunner.ExecuteScalar<string>(sql, _connection);
				if (!string.IsNullOrEmpty(barcode))
					return barcode;
				sql = SqlText.Format(@"Select BARCODE from Supermag.SVStoreUnits where Article={0:S} and BarcodeType not in ({1:N},{2:N},{3:N},{4:N}) and Barcode not like '2%' order by Barcode desc", article, BarcodeType.WeightedItem, BarcodeType.WeightedItemNoPack, BarcodeType.OSU, BarcodeType.OSU2);
				return OracleRunner.ExecuteScalar<string>(sql, _connection);
			}

			private Tuple<string, int> FindCardNameRecord(string article)
			{
				const string sql = @"Select Name, IDMeasurement from Supermag.SVCardName where Article={0:S}";
				return OracleRunner.ExecuteRecord<string, int>(SqlText.Format(sql, article), _connection);
			}

			/// <summary>
			/// propertyId is matched against the property definition Name, not its ID.
			/// </summary>
			public string CardPropertyValue(string article, string propertyId)
			{
				string sql = SqlText.Format(@"Select CP.PropVal from Supermag.SMCardProperties CP, Supermag.SACardPropDef PD " +
					" where CP.Article = {0:S} and CP.PropID = PD.ID and PD.Name = {1:S}", 
					article, 
					propertyId);
				return OracleRunner.ExecuteScalar<string>(sql, _connection);
			}

			public decimal? CardAlternativeMeasureValue(string article, decimal? originalQuantity, int altUnitId)
			{
				if (originalQuantity == null)
					return null;
				// Calls the stored function with an explicit ReturnValue parameter. A DBNull
				// result makes Convert.ToDecimal throw InvalidCastException, which the catch below
				// turns into null.
				using (OracleSafeCommand cmd = _connection.CreateCommand("Supermag.SMGetArtMeasurQuantity2"))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add("pArticle", OracleDbType.Varchar2, 50).Value = article;
					cmd.Parameters.Add("pAltMeasID", OracleDbType.Decimal).Value = Convert.ToDecimal(altUnitId);
					cmd.Parameters.Add("pOriginalQuantity", OracleDbType.Decimal).Value = Convert.ToDecimal(originalQuantity);
					var parm = cmd.CreateParameter();
					parm.ParameterName = "Result";
					parm.DbType = DbType.Decimal;
					parm.Direction = ParameterDirection.ReturnValue;
					cmd.Parameters.Add(parm);
					OracleRunner.ExecuteNonQuery(cmd);
					try
					{
						return parm.Value != null ? Convert.ToDecimal(parm.Value) : (decimal?) null;
					}
					catch
					{
						return null;
					}
				}
			}

			/// <summary>
			/// Both columns are first read as strings to detect NULL before the typed reads. Unit 0
			/// is hours, 1 days, 2 months (30 days), 3 years (365 days). Example: 36 hours -&gt;
			/// 1.5 -&gt; "1"; 2 months -&gt; "60".
			/// </summary>
			public string CardUseTimeDaysValue(string article)
			{
				string query = "Select UseTime, UseTimeDim from Supermag.SmCard where Article =" + Safe.ToSqlString(article);
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(query, _connection))
				{
					if (!reader.Read())
						return string.Empty;
					string val = reader.GetString("UseTime");
					if (string.IsNullOrEmpty(val))
						return string.Empty;
					decimal useTimeDecimal = reader.GetDecimal("UseTime");
                    val = reader.GetString("UseTimeDim");
					if (string.IsNullOrEmpty(val))
						return string.Empty;
                    int useTimeDim = reader.GetInt("UseTimeDim");
                    switch (useTimeDim)
                    {
                        case 0:
							// Час
							useTimeDecimal = useTimeDecimal != 0 ? useTimeDecimal / 24 : 0;
                            break;
                        case 2:
							// Месяц
							useTimeDecimal = useTimeDecimal != 0 ? useTimeDecimal * 30 : 0;
                            break;
                        case 3:
							// Год
							useTimeDecimal = useTimeDecimal != 0 ? useTimeDecimal * 365 : 0;
                            break;
                        case 1:
                            // Сутки - расчёт не требуется
                            break;
                        default:
                            // Часы работы и д.р. значения - возвращаем пустую строку вне зависимости от продолжительности жизни
                            return string.Empty;
                    }
                    // Math.Floor rounds fractional days down, so anything under 24 hours gives
                    // "0".
                    return Convert.ToInt32(Math.Floor(useTimeDecimal)).ToString();
                }
			}

			/// <summary>
			/// Joins the VAT tax identity, rates, groups and card tax rows valid at the given date.
			/// A location of -2 selects the default region, otherwise the region of the location.
			/// No row gives 0.
			/// </summary>
			public decimal VatRate(string article, long client, DateTime date, int location)
			{
				string sql = SqlText.Format(@"Select TR.TaxPercent from Supermag.SMTaxRate TR, Supermag.SMTaxGroup G, " +
					"Supermag.SMTaxIdentity I, Supermag.SMCardTax CT where I.IdentId={0:N} and " +
					"G.TaxID=I.TaxID and TR.TaxID=G.TaxID and TR.RateID=G.RateID and G.TaxGroupID=CT.TaxGroupID and " +
					"CT.Article={1:S} and {2:D} between CT.DateFrom and CT.DateTo", 
					TaxIdentity.VAT, 
					article, 
					date);
				if (location == -2)
					sql += SqlText.Format(" and CT.RgnID={0:N}", (int)TaxRegion.Default);
				else
					sql += SqlText.Format(" and CT.RgnID=(select L.RgnID from Supermag.SMStoreLocations L where L.ID={0:N})", location);
				// With a real client id, a client marked as not paying VAT removes all rows, so
				// its rate becomes 0.
				if (client != -2)
					sql += SqlText.Format(" and not exists (select * from Supermag.SMClientInfo CL where CL.ID={0:N} and CL.VATPayer={1:B})", client, false);
				return OracleRunner.ExecuteScalar<decimal?>(sql, _connection) ?? 0;
			}

			public string CorrectKIZ(string markCode)
			{
				return BarcodeRecognizerEngine.TobaccoMarkWithoutSeparators(markCode, true);
			}
		}

		/// <summary>
		/// Client lookups through SMClientInfo and the supply-case and contract tables; it keeps no
		/// cache.
		/// </summary>
		private class ClientConverter
		{
			private readonly OracleTransConn _connection;

			public ClientConverter(OracleTransConn connection)
			{
				_connection = connection;
			}

			public string ClientGLN(long clientId)
			{
                string sql = SqlText.Format(@"Select GLN from Supermag.SMClientInfo where ID={0:N}", clientId);
				return OracleRunner.ExecuteScalar<string>(sql, _connection);
			}

			/// <summary>
			/// Exactly one client must have the GLN: none and several both throw.
			/// </summary>
			public long ClientByGLN(string clientGLN)
			{
				long result;
				string sql = SqlText.Format(@"Select ID from Supermag.SMClientInfo where GLN={0:S}", clientGLN);
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _connection))
				{
					if (!reader.Read())
						throw new BaseException("Контрагент с GLN = [{0}] не найден", clientGLN);
					result = reader.GetLong(0);
					if (reader.Read())
						throw new BaseException("Найдено несколько контрагентов с GLN = [{0}]", clientGLN);
				}
				return result;
			}

			public string ClientINN(long clientId)
			{
				string sql = SqlText.Format(@"Select INN from Supermag.SMClientInfo where ID={0:N}", clientId);
				return OracleRunner.ExecuteScalar<string>(sql, _connection);
			}

			public string ClientKPP(long clientId)
			{
				string sql = SqlText.Format(@"Select KPP from Supermag.SMClientInfo where ID={0:N}", clientId);
				return OracleRunner.ExecuteScalar<string>(sql, _connection);
			}

			/// <summary>
			/// Returns -2 for an empty INN. Among several matches it picks the client with the
			/// smallest non-empty GLN. Example: rows (10,""), (11,"B"), (12,"A") -&gt; 12; rows
			/// (10,""), (11,"") -&gt; -2, which then throws.
			/// </summary>
			public long ClientByINN(string inn, string kpp)
			{
				if (string.IsNullOrEmpty(inn))
					return -2;
				long result;
				string gln;
				const string baseSql = @"Select ID, GLN from Supermag.SMClientInfo where INN={0:S}";
				string sql = string.IsNullOrEmpty(kpp) ? SqlText.Format(baseSql, inn) : SqlText.Format(baseSql + " and KPP={1:S}", inn, kpp);
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _connection))
				{
					if (!reader.Read())
					{
						if (string.IsNullOrEmpty(kpp))
							throw new BaseException("Контрагент с ИНН = [{0}] не найден", inn);
						throw new BaseException("Контрагент с ИНН = [{0}], КПП=[{1}] не найден", inn, kpp);
					}
					result = reader.GetLong(0);
					gln = reader.GetString(1);
					while (reader.Read())
					{
						// While the best row so far has no GLN, each further row sets the result
						// to -2; a later row with a GLN can still replace that.
						if (string.IsNullOrEmpty(gln))
							result = -2;
						string gln2 = reader.GetString(1);
						if (!string.IsNullOrEmpty(gln2))
						{
							if (string.IsNullOrEmpty(gln))
							{
								gln = gln2;
								result = reader.GetLong(0);
							}
							else
							{
								// Ordinal-style CompareTo on the GLN strings; equal GLNs leave the
								// choice ambiguous, but a strictly smaller GLN found later still
								// wins.
								int cmpResult = gln2.CompareTo(gln);
								if (cmpResult < 0)
								{
									gln = gln2;
									result = reader.GetLong(0);
								}
								else if(cmpResult == 0)
								{
									// одинаковые GLN - однозначно выбрать нельзя
									result = -2;
								}
							}
						}
					}
					if(result == -2)
						if (string.IsNullOrEmpty(kpp))
							throw new BaseException("Найдено несколько контрагентов с ИНН = [{0}]", inn);
						else 
							throw new BaseException("Найдено несколько контрагентов с ИНН = [{0}], КПП = [{1}]", inn, kpp);
				}
				return result;
			}

		    /// <summary>
		    /// Ищет места хранений собственных контрагентов с указанным ИНН
		    /// </summary>
		    internal List<int> OwnClientLocations(string inn)
		    {
                // An empty INN gives an empty list, which makes the intersection in
                // LocationByINNKPP empty too.
                if(string.IsNullOrEmpty(inn))
                    return new List<int>();

                string sql = SqlText.Format(@"Select L.LocID from Supermag.SMOwnClientLocs L, Supermag.SMClientInfo C where C.INN={0:S} and L.ClientID=C.ID", inn);
                List<int> result = new List<int>();

                using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _connection))
                {
                    while (reader.Read())
                        result.Add(reader.GetInt(0));
                }

                return result;
            }

			/// <summary>
			/// Supplier article and title come through the document's client, so the same article
			/// can map to a different supplier code on each document.
			/// </summary>
			public string SupplierArticle(string docType, string docId, string article)
			{
				string sql = SqlText.Format(@"Select S.SupplierArticle from Supermag.SMSupplyCase S, Supermag.SMDocuments D where " +
					"S.IDSupplier=D.ClientIndex and S.Article={0:S} and D.DocType={1:S} and D.ID={2:S}", 
					article, 
					docType, 
					docId);
				return OracleRunner.ExecuteScalar<string>(sql, _connection);
			}

			public string SupplierArticleName(string docType, string docId, string article)
			{
				string sql = SqlText.Format(@"Select S.SupplierTitle from Supermag.SMSupplyCase S, Supermag.SMDocuments D where " +
					"S.IDSupplier=D.ClientIndex and S.Article={0:S} and D.DocType={1:S} and D.ID={2:S}", 
					article, 
					docType, 
					docId);
				return OracleRunner.ExecuteScalar<string>(sql, _connection);
			}

			/// <summary>
			/// An empty supplier article or an empty INN gives an empty string. Not-found or
			/// ambiguous clients throw from ClientByINN.
			/// </summary>
			public string ArticleBySupplierArticle(string supplierArticle, string inn, string kpp)
			{
				if (string.IsNullOrEmpty(supplierArticle))
					return string.Empty;
				long client = ClientByINN(inn, kpp);
				if (client == -2)
					return string.Empty;
				string sql = SqlText.Format(@"Select Article from Supermag.SMSupplyCase where SupplierArticle={0:S} and IDSupplier={1:N}", supplierArticle, client);
				return OracleRunner.ExecuteScalar<string>(sql, _connection);
			}

			/// <summary>
			/// The contract must be unique for the client and contract number; none and several
			/// both throw.
			/// </summary>
			public string GetContract(long clientId, string contactId)
			{
				string result;

				var query = SqlText.Format(@"Select C.ID from Supermag.SMContracts C, Supermag.SMDocuments D where C.ID = D.ID and C.DocType=D.DocType and D.ClientIndex={0:U}" +
					" and C.ContractID={1:S} and C.DocType={2:S}", clientId, contactId, DocType.Contract);

				using (var reader = OracleRunner.ExecuteSafeReader(query, _connection))
				{
					if (!reader.Read())
						throw new BaseException("Контракт по номеру \"{0}\" с данным контрагентом не найден", contactId);
					result = reader.GetString(0);
					if (reader.Read())
						throw new BaseException("Найдено несколько контрактов  по номеру \"{0}\" с данным контрагентом", contactId);
				}
				return result;
			}

			public string DocCOByConrtactID(string clientGLN, string contactId)
			{
				long clientId = ClientByGLN(clientGLN);
				return GetContract(clientId, contactId);
			}
		}

		/// <summary>
		/// Document-related lookups and number generation. It shares the parent's client and
		/// store-location helpers and keeps its own caches of generated PK and OE numbers and of
		/// trusted WE documents.
		/// </summary>
		private class DocumentConverter
		{
			private readonly UserConverter _parent;
			private readonly OracleTransConn _connection;
			private readonly int _postLocation;
			private readonly GenerateDocNo_UI_WE _generateDocNoUIWE;
			/// <summary>
			/// (clientGLN, barcode) -&gt; packing-list number, so a repeated package in one import
			/// keeps the number it got first.
			/// </summary>
			private readonly Dictionary<Tuple<string, string>, string> _generateDocNoPKMap = new Dictionary<Tuple<string, string>, string>();
			/// <summary>
			/// (clientGLN, supplierDoc, docDate) -&gt; OE number; a hit here skips the duplicate
			/// check on later calls.
			/// </summary>
			private readonly Dictionary<Tuple<string, string, DateTime?>, string> _generateDocNoOEMap = new Dictionary<Tuple<string, string, DateTime?>, string>();
			/// <summary>
			/// receipt document -&gt; trusted supplier invoice as returned by the database
			/// function, null included.
			/// </summary>
			private readonly Dictionary<string, string> _trustedTobaccoWE = new Dictionary<string, string>();

			public DocumentConverter(OracleTransConn connection, int postLocation, UserConverter parent)
			{
				_connection = connection;
				_postLocation = postLocation;
				_parent = parent;
				_generateDocNoUIWE = new GenerateDocNo_UI_WE(this);
			}

			/// <summary>
			/// Read through the parent on each access rather than copied, so all helpers work with
			/// the same instances.
			/// </summary>
			internal StoreLocationConverter StoreLocationConverter
			{
				get
				{
					return _parent._storeLocationConverter;
				}
			}

			internal ClientConverter ClientConverter
			{
				get
				{
					return _parent._clientConverter;
				}
			}

			internal OracleTransConn Connection
			{
				get
				{
					return _connection;
				}
			}

			internal int PostLocation
			{
				get
				{
					return _postLocation;
				}
			}

			public GenerateDocNo_UI_WE GenerateDocNoUIWE
			{
				get
				{
					return _generateDocNoUIWE;
				}
			}

			public PostObject PostObject
			{
				get
				{
					return _parent._postObject;
				}
			}

			public string BaseOrderID(string docType, string docId)
			{
				const string sql = @"Select BaseID from Supermag.SMCommonBases where DocType={0:S} and ID={1:S} and " +
					"BaseDocType={2:S} order by BaseID";
				return OracleRunner.ExecuteScalar<string>(SqlText.Format(sql, docType, docId, DocType.Order), _connection);
			}

			/// <summary>
			/// Takes the creation date of the first base order by order ID and formats it as local
			/// XML date-time; no order gives an empty string.
			/// </summary>
			public string BaseOrderDate(string docType, string docId)
			{
				const string sql = @"Select O.CreatedAt from Supermag.SMCommonBases B, Supermag.SMDocuments O where " +
					"B.DocType={0:S} and B.ID={1:S} and B.BaseDocType={2:S} and O.DocType=B.BaseDocType and O.ID=B.BaseID order by O.ID";
				DateTime? result;
				result = OracleRunner.ExecuteScalar<DateTime?>(SqlText.Format(sql, docType, docId, DocType.Order), _connection);
				if (result == null)
					return string.Empty;
				return XmlConvert.ToString(result.Value, XmlDateTimeSerializationMode.Local);
			}

			/// <summary>
			/// Adds up the article's quantities over every base order, so an article on two orders
			/// reports their sum.
			/// </summary>
			public string BaseOrderQuantity(string docType, string docId, string article)
			{
				const string sql = @"Select Sum(S.Quantity) from Supermag.SMCommonBases B, Supermag.SMSpec S where B.DocType={0:S} " +
					"and B.ID={1:S} and B.BaseDocType={2:S} and S.DocType=B.BaseDocType and S.DocID=B.BaseID and S.Article={3:S}";
				decimal? result;
				result = OracleRunner.ExecuteScalar<decimal?>(SqlText.Format(sql, docType, docId, DocType.Order, article), _connection);
				if (result == null)
					return string.Empty;
				return XmlConvert.ToString(result.Value);
			}

			public string DocDate(string docType, string docId)
			{
				const string sql = @"Select O.CreatedAt from Supermag.SMDocuments O where O.DocType={0:S} and O.ID={1:S}";
				DateTime? result = OracleRunner.ExecuteScalar<DateTime?>(SqlText.Format(sql, docType, docId), _connection);
				if (result == null)
					return string.Empty;
				return XmlConvert.ToString(result.Value, XmlDateTimeSerializationMode.Local);
			}

			/// <summary>
			/// Returns mark codes from the receipt's own tobacco spec, or, when the receipt has a
			/// trusted supplier invoice, from that invoice's lines for the same article.
			/// </summary>
			public IEnumerable<string> SpecTobaccoWI(string docWI, string specItem)
			{
				int iSpecItem;
				if (!int.TryParse(specItem, out iSpecItem))
					throw new ArgumentException($"Недопустимое значение параметра specItem [{specItem ?? @"null"}]", nameof(specItem));
				string docWE;
				// The lookup result is cached even when it is null, so receipts without a trusted
				// invoice are not queried again.
				if (!_trustedTobaccoWE.TryGetValue(docWI, out docWE))
				{
					string sql = SqlText.Format(@"Select Supermag.SMPostGetTrustWE({0:S}) from dual", docWI);
					docWE = OracleRunner.ExecuteScalar<string>(sql, _connection);
					_trustedTobaccoWE[docWI] = docWE;
				}
				if (string.IsNullOrEmpty(docWE))
				{
					string sql = SqlText.Format(@"Select MarkCode from Supermag.SMSpecTobacco where DocType={0:S} and DocID={1:S} and SpecItem={2:N}", DocType.Receipt, docWI, iSpecItem);
					using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _connection))
					{
						while (reader.Read())
							yield return reader.GetString(0);
					}
				}
				else
				{
					// The inner not-exists keeps only the first receipt line of each article, so a
					// later line of the same article gets no marks and the codes are not returned
					// twice.
					string sql = SqlText.Format(
						@"Select TE.MarkCode from Supermag.SMSpecTobaccoWE TE, Supermag.SMSpecWE SE where SE.DocType={0:S} and SE.DocID={1:S} and " + 
						@"TE.DocType=SE.DocType and TE.DocID=SE.DocID and TE.SpecItem=SE.SpecItem and exists(" +
						@"select * from Supermag.SMSpec WI where WI.DocType={2:S} and WI.DocID={3:S} and WI.SpecItem={4:N} and SE.Article=WI.Article and not exists(" +
						@"select * from Supermag.SMSpec W2 where W2.DocType=WI.DocType and W2.DocID=WI.DocID and W2.Article=WI.Article and W2.SpecItem<WI.SpecItem))", 
						DocType.WayExpense, docWE, DocType.Receipt, docWI, iSpecItem);
					using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _connection))
					{
						while (reader.Read())
							yield return reader.GetString(0);
					}
				}
			}

			public decimal? PriceFullFromWE(string docType, string docId, string article)
			{
				const string sql = @"Select max(S.ItemPrice) from Supermag.SMCommonBases B, Supermag.SMSpecWE S where B.DocType={0:S} and " +
					"B.ID={1:S} and B.BaseDocType={2:S} and S.DocType=B.BaseDocType and S.DocID=B.BaseID and S.Article={3:S}";
				return OracleRunner.ExecuteScalar<decimal?>(SqlText.Format(sql, docType, docId, DocType.WayExpense, article), _connection);
			}

			public decimal? PriceNoTaxFromWE(string docType, string docId, string article)
			{
				const string sql = @"Select max(S.ItemPriceNoTax) from Supermag.SMCommonBases B, Supermag.SMSpecWE S where B.DocType={0:S} and " +
					"B.ID={1:S} and B.BaseDocType={2:S} and S.DocType=B.BaseDocType and S.DocID=B.BaseID and S.Article={3:S}";
				return OracleRunner.ExecuteScalar<decimal?>(SqlText.Format(sql, docType, docId, DocType.WayExpense, article), _connection);
			}

			/// <summary>
			/// A missing contract gives null without the second query; the price is the maximum
			/// over that contract's lines for the article.
			/// </summary>
			public decimal? PriceFullFromCO(string docType, string docId, string article)
			{
				const string sql = @"select Supermag.SMGetSuitableContractID({0:S},{1:S},{2:S}) from dual";
				string contractId = OracleRunner.ExecuteScalar<string>(SqlText.Format(sql, docType, docId, article), _connection);
				if (!string.IsNullOrEmpty(contractId))
				{
					const string sql2 = @"Select max(S.ItemPrice) from Supermag.SMSpecCO S where S.DocType={0:S} and " +
						"S.DocID={1:S} and S.Article={2:S}";
					return OracleRunner.ExecuteScalar<decimal?>(SqlText.Format(sql2, DocType.Contract, contractId, article), _connection);
				}
				return null;
			}

			public decimal? PriceNoTaxFromCO(string docType, string docId, string article)
			{
				const string sql = @"select Supermag.SMGetSuitableContractID({0:S},{1:S},{2:S}) from dual";
				string contractId = OracleRunner.ExecuteScalar<string>(SqlText.Format(sql, docType, docId, article), _connection);
				if (!string.IsNullOrEmpty(contractId))
				{
					const string sql2 = @"Select max(S.ItemPriceNoTax) from Supermag.SMSpecCO S where S.DocType={0:S} and " +
						"S.DocID={1:S} and S.Article={2:S}";
					return OracleRunner.ExecuteScalar<decimal?>(SqlText.Format(sql2, DocType.Contract, contractId, article), _connection);
				}
				return null;
			}

			/// <summary>
			/// Looks for an existing packing list by barcode, restricted to the client when a GLN
			/// is given. Otherwise it generates a new number for the location. The location GLN is
			/// not part of the cache key.
			/// </summary>
			public string GenerateDocNoPK(string locationGLN, string clientGLN, string barcode)
			{
				if (string.IsNullOrEmpty(locationGLN))
					throw new BaseException("Не указан GLN места хранения");
				if (string.IsNullOrEmpty(barcode))
					throw new BaseException("Не указан код упаковки");
				string result;
				var key = Tuple.Create(clientGLN, barcode);
				if (_generateDocNoPKMap.TryGetValue(key, out result))
					return result;
				string sql;
				if (string.IsNullOrEmpty(clientGLN))
				{
					sql = SqlText.Format(@"Select ID from Supermag.SVDocNoPricePK where Barcode={0:S}", barcode);
				}
				else
				{
					// ClientByGLN throws when the GLN is unknown, so an unknown client cannot
					// silently fall back to the unfiltered search.
					long client = ClientConverter.ClientByGLN(clientGLN);
					sql = SqlText.Format(@"Select ID from Supermag.SVDocNoPricePK where Barcode={0:S} and ClientIndex={1:N}", barcode, client);
				}
				result = OracleRunner.ExecuteScalar<string>(sql, _connection);
				if (!string.IsNullOrEmpty(result))
				{
					_generateDocNoPKMap[key] = result;
					return result;
				}
				int location = StoreLocationConverter.LocationByGLN(locationGLN);
				sql = SqlText.Format("Select Supermag.Documents.GenerateDocNoSrv({0:S},{1:N}) from dual", DocType.Pallet, location);
				result = OracleRunner.ExecuteScalar<string>(sql, _connection);
				_generateDocNoPKMap[key] = result;
				return result;
			}

			/// <summary>
			/// With a client GLN, the client's own documents are searched first and then documents
			/// with no client. Without a GLN, any document with the barcode is accepted.
			/// </summary>
			public string DocPKByBarcode(string clientGLN, string barcode)
			{
				if (string.IsNullOrEmpty(barcode))
					throw new BaseException("Не указан код упаковки");
				string sql; string result;
				if (string.IsNullOrEmpty(clientGLN))
				{
					sql = SqlText.Format(@"Select ID from Supermag.SVDocNoPricePK where Barcode={0:S}", barcode);
					result = OracleRunner.ExecuteScalar<string>(sql, _connection);
					if (string.IsNullOrEmpty(result))
					{
						throw new BaseException("Документ «Упаковочный лист» с кодом упаковки [{0}] не найден", barcode);
					}
				}
				else
				{
					long client = ClientConverter.ClientByGLN(clientGLN);
					sql = SqlText.Format(@"Select ID from Supermag.SVDocNoPricePK where Barcode={0:S} and ClientIndex={1:N}", barcode, client);
					result = OracleRunner.ExecuteScalar<string>(sql, _connection);
					if (string.IsNullOrEmpty(result))
					{
						sql = SqlText.Format(@"Select ID from Supermag.SVDocNoPricePK where Barcode={0:S} and ClientIndex is null", barcode);
						result = OracleRunner.ExecuteScalar<string>(sql, _connection);
					}
    				if (string.IsNullOrEmpty(result))
					{
						throw new BaseException("Документ «Упаковочный лист» для контрагента [{0}] с кодом упаковки [{1}] не найден", client, barcode);
					}
				}
				return result;
			}

			public string GenerateDocNoOE(string locationGLN, string clientGLN, string supplierDoc)
			{
				return GenerateDocNoOETotal(locationGLN, clientGLN, supplierDoc, null, false);
			}

			public string GenerateDocNoOEDate(string locationGLN, string clientGLN, string supplierDoc, DateTime? docDate)
			{
				return GenerateDocNoOETotal(locationGLN, clientGLN, supplierDoc, docDate, true);
			}

			/// <summary>
			/// Checks run in order: required values, cache, client, duplicate in the database,
			/// location, new number. Because the cache comes before the duplicate check, a second
			/// call with the same key returns the cached number instead of throwing.
			/// </summary>
			private string GenerateDocNoOETotal(string locationGLN, string clientGLN, string supplierDoc, DateTime? docDate, bool isdateControl)
			{
				if (string.IsNullOrEmpty(supplierDoc))
					throw new BaseException("Не указан номер подтверждения заказа поставщику");
				if (string.IsNullOrEmpty(locationGLN))
					throw new BaseException("Не указан GLN места хранения");
				if (string.IsNullOrEmpty(clientGLN))
					throw new BaseException("Не указан GLN контрагента");

				if (isdateControl)
				{
					if (!docDate.HasValue || docDate == DateTime.MinValue)
						throw new BaseException("Не указана дата документа");
				}

				string result;
				var key = Tuple.Create(clientGLN, supplierDoc, docDate);
				if (_generateDocNoOEMap.TryGetValue(key, out result))
					return result;
				long client = ClientConverter.ClientByGLN(clientGLN);
				// Builds an exists check on the OE document view for the client and the
				// confirmation number; the date condition is appended before the closing
				// parenthesis.
				string sql = SqlText.Format(@"Select count(*) from dual where exists(" +
					"select * from Supermag.SVDocuments{0:U} where DocType={0:S} and ClientIndex={1:N} and ConfirmDocID={2:S}",
					"OE", client, supplierDoc);

				if (isdateControl)
				{											
					var createdDate = Convert.ToDateTime(docDate);
					sql += SqlText.Format(@" and CreateDat={0:D}", createdDate);
				}
				sql = sql + ")";

				bool exists = OracleRunner.ExecuteScalar<bool>(sql, _connection);
				if (exists)
				{
					string errorMessage = string.Format("Подтверждение заказа поставщику № «{0}» от контрагента с ид. {1}", supplierDoc, client);
					if (isdateControl)
					{
						var createdDate = Convert.ToDateTime(docDate);
						string createddateStr = createdDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
						errorMessage += string.Format(" за {0}", createddateStr);
					}
						
					errorMessage += " уже есть в БД";
					throw new BaseException(errorMessage);
				}
				int location = StoreLocationConverter.LocationByGLN(locationGLN);
				sql = SqlText.Format("Select Supermag.Documents.GenerateDocNoSrv({0:S},{1:N}) from dual", "OE", location);
				result = OracleRunner.ExecuteScalar<string>(sql, _connection);
				_generateDocNoOEMap[key] = result;
				return result;
			}

			/// <summary>
			/// Resolves client, then contract, then the contract's location, and generates a PP
			/// number there. It has no cache, so every call gets a new number.
			/// </summary>
			public string GenerateDocNoPP(string contactId, string clientGLN, DateTime startPrice)
			{
				if (string.IsNullOrEmpty(contactId))
					throw new BaseException("Не указан номер контракта с поставщиком");
				if (string.IsNullOrEmpty(clientGLN))
					throw new BaseException("Не указан GLN контрагента");
				if (startPrice == DateTime.MinValue)
					throw new BaseException("Не указана дата принятия цен");
				long clientId = ClientConverter.ClientByGLN(clientGLN);
				string smContractID = ClientConverter.GetContract(clientId, contactId);
				int location = StoreLocationConverter.LocationByContract(smContractID);
				string sql = SqlText.Format("Select Supermag.Documents.GenerateDocNoSrv({0:S},{1:N}) from dual", "PP", location);
				string result = OracleRunner.ExecuteScalar<string>(sql, _connection);
				return result;
			}

			public int RepareDocStatePP(int? docStateId)
			{
				return docStateId == null ? Convert.ToInt32(DocState.Confirmed) : Convert.ToInt32(docStateId);
			}

			public string GenerateDocNoEP(string locationGLN)
			{
				if (string.IsNullOrEmpty(locationGLN))
					throw new BaseException("Не указан GLN места хранения");
				int location = StoreLocationConverter.LocationByGLN(locationGLN);
				string sql = SqlText.Format("Select Supermag.Documents.GenerateDocNoSrv({0:S},{1:N}) from dual", DocType.CompetitorPrice, location);
				string result = OracleRunner.ExecuteScalar<string>(sql, _connection);
				return result;
			}

			public string GenerateDocNoOC(string locationGLN)
			{
				if (string.IsNullOrEmpty(locationGLN))
					throw new BaseException("Не указан GLN места хранения");
				int location = StoreLocationConverter.LocationByGLN(locationGLN);
				string sql = SqlText.Format("Select Supermag.Documents.GenerateDocNoSrv({0:S},{1:N}) from dual", "OC", location);
				string result = OracleRunner.ExecuteScalar<string>(sql, _connection);
				return result;
			}

			public string CommentClientsStore(string docType, string docId)
			{
				// A Sales document uses the unloading address and every other type the loading
				// address; the comment of the first matching client address is returned.
				string addressField = docType == DocType.Sales ? @"DT.AddressUnLoading" : @"DT.AddressLoading";
				string query = SqlText.Format(@"select CA.Commentary AS Commentary from Supermag.SmDocuments D, Supermag.SMDocTransport DT, Supermag.SMClientAddrs CA" +
					" where D.Id = {0:S} and D.DocType = {1:S} and DT.DocID = D.Id and DT.DocType = D.DocType and CA.IdClient = D.ClientIndex" +
					" and CA.Address = " + addressField + " and rownum = 1",	
					docId, docType);

				using (var reader = OracleRunner.ExecuteSafeReader(query, _connection))
				{
					if (!reader.Read())
						return string.Empty;
					return reader.GetString("Commentary");
				}
			}

			/// <summary>
			/// Расчёт итогового статуса приёма накладной поставщика - после приёма
			/// </summary>
			/// <param name="docWE">Идентификатор документа «Накладная поставщика»</param>
			/// <returns>
			/// <para> "-1" - ошибка (нет накладной поставщика или статус её приходной накладной не соответствует ожидаемым)</para>
			/// <para> "0" - приём ожидается</para>
			/// <para> "1" - принята</para>
			/// <para> "2" - принята с расхождениями</para>
			/// <para> "3" - не принята (приходная накладная не создана)</para>
			/// </returns>
			public string AcceptResultWE(string docWE)
			{
				// Reads the supplier invoice state together with the highest state among receipts
				// based on it; that highest state stays null when no receipt exists.
				const string sql = @"Select WE.DocState, (Select max(WI.DocState) from Supermag.SMDocuments WI, " +
					@"Supermag.SMCommonBases B where WI.DocType={0:S} and B.DocType=WI.DocType and B.ID=WI.ID and " +
					@"B.BaseDocType=WE.DocType and B.BaseID=WE.ID) as DocStateWI from Supermag.SMDocuments WE " +
					@"where WE.DocType={1:S} and WE.ID={2:S}";
				DocState docStateWE;
				DocState? docStateWI;
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(SqlText.Format(sql, DocType.Receipt, DocType.WayExpense, docWE), _connection))
				{
					if (!reader.Read())
						return "-1";         // накладная поставщика не найдена
					docStateWE = reader.Get<DocState>(0);
					docStateWI = reader.Get<DocState?>(1);
				}
				// Confirmed means acceptance is pending. Displayed requires a confirmed or
				// displayed receipt. Saved with no receipt means not accepted, and Saved with a
				// confirmed or displayed receipt means accepted with differences.
				switch (docStateWE)
				{
					case DocState.Confirmed:
						return "0";          // приём ожидается
					case DocState.Displayed:
						if (docStateWI != null && Safe.In(docStateWI.Value, DocState.Confirmed, DocState.Displayed))
							return "1";          // принята
						return "-1";         // приходная накладная не найдена или её статус не соответствует ожидаемым
					case DocState.Saved:
						if (docStateWI == null)
							return "3";          // приходная накладная по каким-либо причинам не была создана
						if (Safe.In(docStateWI.Value, DocState.Confirmed, DocState.Displayed))
							return "2";          // принята с расхождениями
						return "-1";
					default:
						return "-1";         // некорректное значение статуса документа «Накладная поставщика»
				}
			}
		}

		/// <summary>
		/// Number generator for WE and UI documents. _docIdMap hands out the same number for the
		/// same key across calls, and the database check prevents numbers for supplier documents
		/// that are already saved.
		/// </summary>
		private class GenerateDocNo_UI_WE
		{
			private readonly DocumentConverter _parent;

			/// <summary>
			/// Loaded on first use and then kept for this instance, so changes to the parameter
			/// made later are not seen.
			/// </summary>
			private bool? _allowRepeatedGet;

			private readonly Dictionary<DocNoKey, string> _docIdMap = new Dictionary<DocNoKey, string>();

			public GenerateDocNo_UI_WE(DocumentConverter parent)
			{
				_parent = parent;
			}

			private bool TryGetExistsDoc(DocNoKey key, out string docId)
			{
				return _docIdMap.TryGetValue(key, out docId);
			}

			/// <summary>
			/// A location-specific value for the parameter overrides the general one through nvl;
			/// the result is true only when the value equals the exact mode text in the literal.
			/// </summary>
			private bool AllowRepeatedGet()
			{
				if (_allowRepeatedGet == null)
				{
					string query = SqlText.Format("Select nvl((select V.ParamValue from SMPostFiltersParamLoc V where V.LocID = {2:N} and V.ParamID = {0:S}), " + 
						"ParamValue) from Supermag.SSPostFiltersParam P where P.FilterID = {1:S} and P.ParamID = {0:S}",
						"UtdMode",
						"utd",
						_parent.PostLocation);
					string val = OracleRunner.ExecuteScalar<string>(query, _parent.Connection);
					_allowRepeatedGet = val == "Без накладной поставщика";
				}
				return _allowRepeatedGet.Value;
			}

			/// <summary>
			/// Scans the client's documents with this supplier number in ID order. The last
			/// Saved-state ID ends up in ignored and the last other-state ID in saved. Only UI
			/// documents found solely in Saved state can be reused, and only when AllowRepeatedGet
			/// allows it; every other match throws.
			/// </summary>
			private bool TryGetExistsDbDoc(DocNoKey key, long clientIndex, bool isDateControl, out string docId)
			{
				docId = "";
				string sql = SqlText.Format(@"Select d.ID, d.DocState from Supermag.SVDocuments{0:U} d where d.ClientIndex={1:N} and d.SupplierDoc={2:S}", key.DocType, clientIndex, key.SupplierDoc);

				if (isDateControl)
				{
					var createdDate = Convert.ToDateTime(key.DocDate);
					sql += SqlText.Format(@" and d.CreateDat={0:D}", createdDate);
				}
				sql += " order by d.ID";
				string ignored = "";
				string saved = "";
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _parent.Connection))
				{
					while (reader.Read())
					{
						var state = (DocState) reader.GetInt(1);
						if (state == DocState.Saved)
							ignored = reader.GetString(0);
						else
							saved = reader.GetString(0);
					}
				}
				if (string.IsNullOrEmpty(ignored) && string.IsNullOrEmpty(saved))
					return false;
				if (key.DocType == "UI" && !string.IsNullOrEmpty(ignored) && string.IsNullOrEmpty(saved) && AllowRepeatedGet())
				{
					docId = ignored;
					_docIdMap[key] = docId;
					return true;
				}
				string errorMessage = string.Format("Документ {0}.{1} от контрагента с ид. {2}", key.DocType, key.SupplierDoc, clientIndex);
				if (isDateControl)
				{
					var createdDate = Convert.ToDateTime(key.DocDate);
					string createddateStr = createdDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
					errorMessage += string.Format(" за {0}", createddateStr);
				}
				errorMessage += " уже есть в БД";
				throw new BaseException(errorMessage);
			}

			/// <summary>
			/// The generated number is cached under the key, so the next call with the same key
			/// returns it from memory.
			/// </summary>
			private string NewDocId(DocNoKey key, int location)
			{
				string sql = SqlText.Format("Select Supermag.Documents.GenerateDocNoSrv({0:S},{1:N}) from dual", key.DocType, location);
				string result = OracleRunner.ExecuteScalar<string>(sql, _parent.Connection);
				_docIdMap[key] = result;
				return result;
			}

			/// <summary>
			/// Required values are checked first; building the key also checks supplierDoc and
			/// docType. The memory cache then comes before any database work, so a repeat call
			/// neither resolves the client again nor throws as a duplicate.
			/// </summary>
			public string GenerateByGLN(string docType, string locationGLN, string clientGLN, string supplierDoc, DateTime? docDate, bool isDateControl)
			{
				if (string.IsNullOrEmpty(locationGLN))
					throw new BaseException("Не указан GLN места хранения");
				if (string.IsNullOrEmpty(clientGLN))
					throw new BaseException("Не указан GLN контрагента");

				if (isDateControl)
				{
					if (!docDate.HasValue || docDate == DateTime.MinValue)
						throw new BaseException("Не указана дата документа");
				}

				// docDate is part of the key even without date control, where it is normally null;
				// a date passed in then still makes a different key.
				var key = new DocNoKey(docType, supplierDoc, docDate, clientGLN);
				string result;
				if (TryGetExistsDoc(key, out result))
					return result;
				long client = _parent.ClientConverter.ClientByGLN(clientGLN);
				if (TryGetExistsDbDoc(key, client, isDateControl, out result))
					return result;
				int location = _parent.StoreLocationConverter.LocationByGLN(locationGLN);
				return NewDocId(key, location);
			}

			public string GenerateByINN(string docType, string locationInn, string locationKpp, string clientInn, string clientKpp, string supplierDoc, DateTime? docDate, bool isDateControl)
			{
				if (string.IsNullOrEmpty(locationKpp))
					throw new BaseException("Не указан КПП места хранения");
				if (string.IsNullOrEmpty(clientInn))
					throw new BaseException("Не указан ИНН контрагента");

				if (isDateControl)
				{
					if (!docDate.HasValue || docDate == DateTime.MinValue)
						throw new BaseException("Не указана дата документа");
				}

				// The client part of the key is INN, a tab, then KPP. Example: INN "123", KPP null
				// -> "123\t", which is a different key from the KPP "456" case, "123\t456".
				var key = new DocNoKey(docType, supplierDoc, docDate, clientInn + "\t" + clientKpp);
				string result;
				if (TryGetExistsDoc(key, out result))
					return result;
				long client = _parent.ClientConverter.ClientByINN(clientInn, clientKpp);
				if (TryGetExistsDbDoc(key, client, isDateControl, out result))
					return result;
				int location = _parent.StoreLocationConverter.LocationByINNKPP(locationInn, locationKpp, _parent.ClientConverter);
				return NewDocId(key, location);
			}

			/// <summary>
			/// Used as a dictionary key; as a struct with no own Equals override it is compared
			/// field by field, so all four fields must match.
			/// </summary>
			private struct DocNoKey
			{
				public readonly string DocType;
				public readonly string SupplierDoc;
				public readonly DateTime? DocDate;
				public readonly string ClientKey;

				public DocNoKey(string docType, string supplierDoc, DateTime? docDate, string clientKey)
				{
					if (string.IsNullOrEmpty(supplierDoc))
						throw new BaseException("Не указан номер накладной поставщика");
					if (string.IsNullOrEmpty(docType))
						throw new BaseException("Не указан тип документа");
					// Only WE and UI are accepted; any other type throws before a key exists.
					switch (docType)
					{
						case "WE":
						case "UI":
							break;
						default:
							throw new BaseException("Указан неверный тип документа");
					}
					DocType = docType;
					SupplierDoc = supplierDoc;
					DocDate = docDate;
					ClientKey = clientKey;
				}
			}
		}

		/// <summary>
		/// Store-location lookups; several of them choose between ordinary locations and own-client
		/// locations, and break ties by the smallest GLN.
		/// </summary>
		private class StoreLocationConverter
		{
			private readonly OracleTransConn _connection;
			private readonly IReference<int, StoreLocation> _refStoreLocation;

			public StoreLocationConverter(OracleTransConn connection)
			{
				_connection = connection;
				_refStoreLocation = new ReferenceEngine<int, StoreLocation>(connection);
			}

			public IEnumerable<string> AllActiveStoreLocations()
			{
				var locations = _refStoreLocation.Keys;
				// The -1 key and locations whose IsActive value does not read as true are left
				// out.
				for (int i = 0; i < locations.Count; i++)
					if (locations[i] != -1 && Safe.ToBool(Convert.ToString(_refStoreLocation.GetValue(locations[i], StoreLocation.IsActive))))
						yield return locations[i].ToString();
			}

			public string LocationGLN(int locationId)
			{
				string sql = string.Format(CultureInfo.InvariantCulture, @"Select GLN from Supermag.SMStoreLocations where ID={0}", Safe.ToSqlNumber(locationId));
				return OracleRunner.ExecuteScalar<string>(sql, _connection);
			}

			/// <summary>
			/// The GLN of the own-client location link wins; when it is empty or missing, the
			/// location's own GLN is returned.
			/// </summary>
			public string LocationGLN2(long ownClientId, int locationId)
			{
				// если есть место хранения от собственного контрагента то берём его GLN
				string sql = SqlText.Format(@"Select GLN from Supermag.SMOwnClientLocs where ClientID={0:N} and LocID={1:N}", ownClientId, locationId);
				string result = OracleRunner.ExecuteScalar<string>(sql, _connection);
				if (!string.IsNullOrEmpty(result))
					return result;
				// выбираем стандартное место хранения местного контрагента (это который в списке на вкладке «Места хранения собственных контрагентов» не присутствует)
				return LocationGLN(locationId);
			}

			/// <summary>
			/// Возвращает код места хранения по его GLN
			/// </summary>
			/// <param name="locationGLN">GLN места хранения</param>
			/// <returns>Код места хранения</returns>
			public int LocationByGLN(string locationGLN)
			{
				// Own-client links and store locations are both searched. Example: link gives 5
				// and location gives 5 -> 5; link 5 and location 7 -> throws; no link and location
				// 7 -> 7; neither -> throws.
				int result = -2;
				string sql = SqlText.Format(@"Select distinct LocID from Supermag.SMOwnClientLocs where GLN={0:S}", locationGLN);
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _connection))
				{
					if (reader.Read())
						result = reader.GetInt(0);
					if (reader.Read())
						throw new BaseException("Найдено несколько собственных контрагентов с GLN места хранения = [{0}]", locationGLN);
				}
				sql = SqlText.Format(@"Select ID from Supermag.SMStoreLocations where GLN={0:S}", locationGLN);
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _connection))
				{
					if (!reader.Read())
					{
						if (result == -2)
							throw new BaseException("Место хранения с GLN = [{0}] не найдено", locationGLN);
						return result;
					}
					if (result == -2)
					{
						result = reader.GetInt(0);
					}
					else if(result != reader.GetInt(0))
					{
						throw new BaseException("Найдено несколько мест хранений / мест хранений собственных контрагентов с GLN = [{0}]", locationGLN);
					}
					if (reader.Read())
					{
						throw new BaseException("Найдено несколько мест хранений с GLN = [{0}]", locationGLN);
					}
				}
				return result;
			}

			public string LocationKPP(int locationId)
			{
				string sql = SqlText.Format(@"Select KPP from Supermag.SMStoreLocations where ID={0:N}", locationId);
				return OracleRunner.ExecuteScalar<string>(sql, _connection);
			}

			/// <summary>
			/// Ordinary locations with the KPP come first; own-client links are searched only when
			/// none exist. When several match, the one with the smallest GLN is taken, and if none
			/// of them has a GLN the call throws.
			/// </summary>
			public int LocationByKPP(string kpp)
			{
				if (string.IsNullOrEmpty(kpp))
					return -2;
				int result;
				List<int> locations = null;
				string sql = SqlText.Format(@"Select ID from Supermag.SMStoreLocations where KPP={0:S}", kpp);
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _connection))
				{
					if (reader.Read())
					{
						result = reader.GetInt(0);
						while (reader.Read())
						{
							// The list is created only when a second row appears, so a single
							// match skips LocationWithMinGLN completely.
							if (locations == null)
							{
								locations = new List<int>();
								locations.Add(result);
							}
							locations.Add(reader.GetInt(0));
						}
					}
					else
					{
						sql = SqlText.Format("Select distinct L.LocID from Supermag.SMOwnClientLocs L, Supermag.SMClientInfo C where L.KPP={0:S} and L.ClientID=C.ID", kpp);
						using (OracleSafeReader reader2 = OracleRunner.ExecuteSafeReader(sql, _connection))
						{
							if (!reader2.Read())
								throw new BaseException("Место хранения с КПП = [{0}] не найдено", kpp);
							result = reader2.GetInt(0);
							while (reader2.Read())
							{
								if (locations == null)
								{
									locations = new List<int>();
									locations.Add(result);
								}
								locations.Add(reader2.GetInt(0));
							}
						}
					}
					if (locations != null)
					{
						result = LocationWithMinGLN(locations);
						if (result == -2)
							throw new BaseException("Найдено несколько мест хранений с КПП = [{0}]", kpp);
					}
				}
				return result;
			}

		    /// <summary>
		    /// Возвращает код места хранения или -2, если КПП не указан
		    /// </summary>
		    /// <returns>Код места хранения или -2, если КПП не указан</returns>
		    public int LocationByINNKPP(string inn, string kpp, ClientConverter clientConverter)
			{
                // Without an INN this is the same as LocationByKPP. With an INN but no KPP it
                // returns -2.
                if(string.IsNullOrEmpty(inn))
                    return LocationByKPP(kpp);
                if (string.IsNullOrEmpty(kpp))
					return -2;
                if (clientConverter == null)
                    throw new ArgumentNullException("clientConverter");

                string sql = SqlText.Format("Select distinct L.LocID from Supermag.SMOwnClientLocs L, Supermag.SMClientInfo C where L.KPP={0:S} and L.ClientID=C.ID and C.INN={1:S}", kpp, inn);
				List<int> locations = null;
                using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _connection))
                {
                    while (reader.Read())
					{
						if (locations == null)
							locations = new List<int>();
						locations.Add(reader.GetInt(0));
					}
                }
                if (locations == null)
				{
					sql = SqlText.Format(@"Select ID from Supermag.SMStoreLocations where KPP={0:S}", kpp);
					using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _connection))
					{
						while (reader.Read())
						{
							if (locations == null)
								locations = new List<int>();
							locations.Add(reader.GetInt(0));
						}
					}
				}
				// Example: KPP locations [3,4,5] and own-client locations [4,5,9] intersect to
				// [4,5], and the one with the smallest GLN is taken. If neither has a GLN, the
				// smallest GLN of [3,4,5] is taken, and if that is also missing the call throws.
				if (locations != null)
				{
					if (locations.Count == 1)	// если однозначность есть - то ещё ИНН не требуется
						return locations[0];
					// если есть несколько, то нужно отсечь по ИНН контрагента
                    List<int> ownClientLocs = clientConverter.OwnClientLocations(inn);
					int[] res = locations.Intersect(ownClientLocs).ToArray();
					if (res.Length == 1)
						return res[0];
					int locationId;
					if (res.Length > 1)
					{
						locationId = LocationWithMinGLN(res);
						if (locationId == -2)
							locationId = LocationWithMinGLN(locations);
					}
					else
						locationId = LocationWithMinGLN(locations);
					if (locationId == -2)
						throw new BaseException("Найдено несколько мест хранений с КПП=[{0}] (с учётом ИНН=[{1}])", kpp, inn);
					return locationId;
				}
                throw new BaseException("Место хранения с КПП = [{0}] с учётом ИНН=[{1}] не найдено", kpp, inn);
			}

			/// <summary>
			/// Из коллекции локаций (старые мест хранения) возвращает код места хранения с минимальным GLN. 
			/// </summary>
			private int LocationWithMinGLN(ICollection<int> locations)
			{
				// Rows without a GLN are left out and equal GLNs are ordered by ID; an empty
				// collection or no GLN at all gives -2.
				if (Safe.IsEmptyTyped(locations))
					return -2;
				// выбираем то которое минимального GLN (порядок сортировки ASCENDING)
				string sql = @"Select ID, GLN from Supermag.SMStoreLocations where GLN is not null and " + Safe.CreateInStatement("ID", locations) + " order by GLN, ID";
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sql, _connection))
				{
					if (!reader.Read())
						return -2;
					return reader.GetInt(0);
				}
			}

			/// <summary>
			/// Returns the Location column of the contract document found by its ID.
			/// </summary>
			public int LocationByContract(string smContractID)
			{
				string sql = SqlText.Format(@"Select Location from Supermag.SMDocuments where DocType={0:S} and ID={1:S}", DocType.Contract, smContractID);
				return OracleRunner.ExecuteScalar<int>(sql, _connection);
			}

			/// <summary>
			/// Like CardPropertyValue, the property is matched by definition Name.
			/// </summary>
			public string StoreLocPropertyValue(int locId, string propertyId)
			{
				string sql = SqlText.Format(@"Select CP.PropVal from Supermag.SMStoreProperties CP, Supermag.SAStorePropDef PD " +
					" where CP.StoreLoc = {0:U} and CP.PropID = PD.ID and PD.Name = {1:S}",
					locId,
					propertyId);
				return OracleRunner.ExecuteScalar<string>(sql, _connection);
			}
		}

		/// <summary>
		/// Конвертер справочников
		/// NB! Все методы конвертера должны возвращать неизменяемые типы данных!
		/// </summary>
		private class ReferencesConverter
		{
			private OracleTransConn _connection;
			private IReference<int, Measurement> _refMeasurement;
			private IReference<int, PackTitles> _refPack;
			private IReference<int, Country> _refCountry;
			private Dictionary<string, string> _countryShortNames;
			private Dictionary<string, int> _countryNameId;
			private Dictionary<string, int> _countryCodeId;
			private IReference<int, Currencies> _refCurrencies;
			private Dictionary<string, int> _currencyOkvCodes;
			private Dictionary<string, int> _currencyIsoCodes;

			/// <summary>
			/// Each reference engine and dictionary is created on first access, so properties that
			/// are never used cost no query.
			/// </summary>
			private IReference<int, Measurement> RefMeasurement
			{
				get
				{
					if (_refMeasurement == null)
						_refMeasurement = new ReferenceEngine<int, Measurement>(_connection);
					return _refMeasurement;
				}
			}

			private IReference<int, PackTitles> RefPack
			{
				get
				{
					if (_refPack == null)
						_refPack = new ReferenceEngine<int, PackTitles>(_connection);
					return _refPack;
				}
			}

			private IReference<int, Country> RefCountry
			{
				get
				{
					if (_refCountry == null)
						_refCountry = new ReferenceEngine<int, Country>(_connection);
					return _refCountry;
				}
			}

			/// <summary>
			/// Names are upper-cased in the current culture, so lookups ignore case; when two
			/// countries share a name, the later key overwrites the earlier one.
			/// </summary>
			private Dictionary<string, int> CountryNameId
			{
				get
				{
					if (_countryNameId == null)
					{
						_countryNameId = new Dictionary<string, int>();
						var keys = RefCountry.Keys;
						for (int i = 0; i < keys.Count; i++)
							_countryNameId[RefCountry.GetName(keys[i]).ToUpper()] = keys[i];
					}
					return _countryNameId;
				}
			}

			private Dictionary<string, int> CountryCodeId
			{
				get
				{
					if (_countryCodeId == null)
					{
						_countryCodeId = new Dictionary<string, int>();
						var keys = RefCountry.Keys;
						for (int i = 0; i < keys.Count; i++)
							_countryCodeId[Convert.ToString(RefCountry.GetValue(keys[i], Country.Code))] = keys[i];
					}
					return _countryCodeId;
				}
			}

			private IReference<int, Currencies> RefCurrencies
			{
				get
				{
					if (_refCurrencies == null)
						_refCurrencies = new ReferenceEngine<int, Currencies>(_connection);
					return _refCurrencies;
				}
			}

			public ReferencesConverter(OracleTransConn connection)
			{
				_connection = connection;
			}

			public string PackName(int? packId, int measurementId)
			{
				if (packId == null)
					return RefMeasurement.GetName(measurementId);
				return RefPack.GetName(packId.Value);
			}

			public string MeasurementName(int measurementId)
			{
				return RefMeasurement.GetName(measurementId);
			}

			public string MeasurementAbbreviation(int measurementId)
			{
				return Convert.ToString(RefMeasurement.GetValue(measurementId, Measurement.OKEIShortTitle));
			}

			public string MeasurementCode(int measurementId)
			{
				return Convert.ToString(RefMeasurement.GetValue(measurementId, Measurement.OKEI));
			}

			public string MeasurementCodeISO(int measurementId)
			{
				return Convert.ToString(RefMeasurement.GetValue(measurementId, Measurement.ISO));
			}

			/// <summary>
			/// Tries the numeric code first, then the short letter code. RefCountry has already
			/// been created by CountryIdByCode, so reading _refCountry directly here is not null.
			/// An unmatched code is returned unchanged.
			/// </summary>
			public string CountryNameByCode(string countryCode)
			{
				if (string.IsNullOrEmpty(countryCode))
					return string.Empty;
				var id = CountryIdByCode(countryCode);
				if (id != null)
					return _refCountry.GetName(id.Value);
				// The short-name map is built once, on the first lookup that the numeric code does
				// not satisfy.
				if (_countryShortNames == null)
				{
					_countryShortNames = new Dictionary<string, string>();
					var keys = RefCountry.Keys;
					for (int i = 0; i < keys.Count; i++)
					{
						string country = Convert.ToString(RefCountry.GetValue(keys[i], Country.ShortName));
						if (!string.IsNullOrEmpty(country))
							_countryShortNames[country] = RefCountry.GetName(keys[i]);
					}
				}
				string result;
				// NB! Возвращает исходный countryCode в случае отсутствия в справочнике (для EDI - если внесут новые страны в справочник)
				if (_countryShortNames.TryGetValue(countryCode, out result))
					return result;
				return countryCode;
			}

			/// <summary>
			/// countryName must not be null because it is upper-cased before the lookup; an unknown
			/// name gives an empty string.
			/// </summary>
			public string CountryShortByName(string countryName)
			{
				int id;
				if (CountryNameId.TryGetValue(countryName.ToUpper(), out id))
					return Convert.ToString(RefCountry.GetValue(id, Country.ShortName));
				return string.Empty;
			}

			public string CountryCodeByName(string countryName)
			{
				int id;
				if (CountryNameId.TryGetValue(countryName.ToUpper(), out id))
					return Convert.ToString(RefCountry.GetValue(id, Country.Code));
				return string.Empty;
			}

			public int? CountryIdByCode(string code)
			{
				if (string.IsNullOrEmpty(code))
					return null;
				int id;
				if (CountryCodeId.TryGetValue(code, out id))
					return id;
				return null;
			}

			public string CurrencyCode(int currencyType)
			{
				return Convert.ToString(RefCurrencies.GetValue(currencyType, Currencies.ISOCode));
			}

			/// <summary>
			/// Matches against the same currency field that CurrencyCode returns, so the two
			/// methods convert in opposite directions. An unknown code throws.
			/// </summary>
			public int CurrencyTypeByOKV(string okvCode)
			{
				if (string.IsNullOrEmpty(okvCode))
					return 0; // RUR
				if (_currencyOkvCodes == null)
				{
					_currencyOkvCodes = new Dictionary<string, int>();
					var keys = RefCurrencies.Keys;
					for (int i = 0; i < keys.Count; i++)
					{
						string code = Convert.ToString(RefCurrencies.GetValue(keys[i], Currencies.ISOCode));
						if (!string.IsNullOrEmpty(code))
							_currencyOkvCodes[code] = keys[i];
					}
				}
				int result;
				if (_currencyOkvCodes.TryGetValue(okvCode, out result))
					return result;
				throw new BaseException("Код валюты ОКВ [{0}] отсутствует в справочнике валют", okvCode);
			}

			public string CurrencyCodeISO(int currencyType)
			{
				return Convert.ToString(RefCurrencies.GetValue(currencyType, Currencies.Code));
			}

			/// <summary>
			/// Matches against the field that CurrencyCodeISO returns. Currencies with an empty
			/// code are never keys.
			/// </summary>
			public int CurrencyTypeByISO(string isoCode)
			{
				if (string.IsNullOrEmpty(isoCode))
					return 0; // RUR
				if (_currencyIsoCodes == null)
				{
					_currencyIsoCodes = new Dictionary<string, int>();
					var keys = RefCurrencies.Keys;
					for (int i = 0; i < keys.Count; i++)
					{
						string code = Convert.ToString(RefCurrencies.GetValue(keys[i], Currencies.Code));
						if (!string.IsNullOrEmpty(code))
							_currencyIsoCodes[code] = keys[i];
					}
				}
				int result;
				if (_currencyIsoCodes.TryGetValue(isoCode, out result))
					return result;
				throw new BaseException("Код валюты ISO [{0}] отсутствует в справочнике валют", isoCode);
			}
		}

		private class SystemConverter
		{
			/// <summary>
			/// With an even number of args every pair is (match, result) and no match throws. With
			/// an odd count the last arg is the default. Example: Decode(2, 1,"a", 2,"b") -&gt;
			/// "b"; Decode(3, 1,"a", "z") -&gt; "z"; Decode(3, 1,"a") throws.
			/// </summary>
			public object Decode(object value, params object[] args)
			{
				if (args.Length % 2 == 0)
				{
					for (int i = 0; i < args.Length / 2; i++)
						if (value == null)
						{
							if (args[i * 2] == null)
								return args[i * 2 + 1];
						}
						else if (value.Equals(args[i * 2]))
							return args[i * 2 + 1];
					throw new BaseException(string.Format(CultureInfo.CurrentCulture, "Значение «{0}» не имеет соответствия в таблице декодирования", value));
				}
				for (int i = 0; i < args.Length / 2; i++)
					if (value == null)
					{
						if (args[i * 2] == null)
							return args[i * 2 + 1];
					}
					else if (value.Equals(args[i * 2]))
						return args[i * 2 + 1];
				// The default result when the arg count is odd; with a single arg it is returned
				// for any value.
				return args[args.Length - 1];
			}

			public object Nvl(object value1, object value2)
			{
				// Safe.IsNullValue decides what counts as empty, so value2 is returned exactly in
				// the cases that method reports.
				if (Safe.IsNullValue(value1))
					return value2;
				return value1;
			}

			public string Format(string format, object[] values)
			{
				// The invariant culture makes decimal separators and dates the same whatever the
				// server locale is.
				return string.Format(CultureInfo.InvariantCulture, format, values);
			}
		}
		#endregion
	}
}
