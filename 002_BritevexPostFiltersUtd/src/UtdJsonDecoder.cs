/*
 * Turns a JSON package from a UTD exchange into data for the database. It sorts the package into
 * one of three kinds by its top-level content: a PACKAGE with a REPLY array (confirmations), a
 * PACKAGE without REPLY (documents for the base decoder), or an APPERAK object. For a "UI"
 * document, GetPostObject works on a cloned schema, and DecodeUI rewrites both the JSON tables and
 * that schema in place. It turns INN/KPP pairs, supplier articles, country codes and mark codes
 * into database keys through UserConverter, and stamps every table with a generated document
 * number. The price rounding mode is then checked and written to the document row. DecodeConfirm
 * reads the REPLY array that ParsePostObjects stored, so it needs that method to have run first.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Post.Filters.Json;
using Britevex.Post.Filters.Xml;
using Britevex.Post.VirtualPackage;
using Britevex.Server.Database;

namespace Britevex.Post.Filters.Utd
{
  /// <summary>
  /// Класс реализует декодер данных JSON из УТД сообщения для сохранения в БД
  /// </summary>
  public class UtdJsonDecoder : JsonDecoder
  {
    /// <summary>
    /// Ид внешнего объекта
    /// </summary>
    private readonly string _docExchId;

    /// <summary>
    /// Receives warnings from the price rounding checks in DetectPriceRoundMode. Only the internal
    /// constructor sets it.
    /// </summary>
    private readonly IXmlWarningLogger _warningLogger;

    /// <summary>
    /// Passed to UserConverter and used by every lookup in DecodeUI.
    /// </summary>
    private readonly int _postLocation;

    /// <summary>
    /// REPLY array of the PACKAGE object. When it is not null the package is a confirmation
    /// package, and DecodeConfirm iterates it.
    /// </summary>
    private JArray _jaReply;

    /// <summary>
    /// Set only when the package has no PACKAGE object. When it is not null the package is an
    /// APPERAK package.
    /// </summary>
    private JObject _joApperak;

    /// <summary>
    /// Конструктор декодера
    /// </summary>
    /// <param name="dbConnection">Соединение с БД</param>
    /// <param name="logHelper">Помошник для ведения лога соответствующего отправителю документа</param>
    /// <param name="schemasDirectory">Директория Json схем</param>
    /// <param name="priceCalcer">Калькулятор цен</param>
    /// <param name="docExchId">ИД создаваемого ВЭД</param>
    internal UtdJsonDecoder(IOracleDatabase dbConnection, int postLocation, IFilterLog logHelper,
      string schemasDirectory, XmlPriceCalcer priceCalcer, string docExchId, IXmlWarningLogger warningLogger)
      : base(dbConnection, logHelper, schemasDirectory, priceCalcer)
    {
      // docExchId must be non-empty because DecodeUI uses it as the default of the OURUTDID
      // property.
      if (string.IsNullOrEmpty(docExchId))
        throw new ArgumentNullException("docExchId");
      if (warningLogger == null)
        throw new ArgumentNullException("warningLogger");
      _docExchId = docExchId;
      _warningLogger = warningLogger;
      _postLocation = postLocation;
    }

    /// <summary>
    /// Takes a schema factory instead of a schema directory and takes no warning logger, so
    /// _warningLogger stays null with this constructor.
    /// </summary>
    protected UtdJsonDecoder(IOracleDatabase dbConnection, int postLocation, IFilterLog logHelper, IPostJsonSchemaFactory schemaFactory, XmlPriceCalcer priceCalcer, string docExchId)
      : base(dbConnection, logHelper, schemaFactory, priceCalcer)
    {
      if (string.IsNullOrEmpty(docExchId))
        throw new ArgumentNullException("docExchId");
      _docExchId = docExchId;
      _postLocation = postLocation;
    }

    /// <summary>
    /// Leaves every field at its default, so _docExchId and _warningLogger are null.
    /// </summary>
    internal UtdJsonDecoder()
    {
    }

    /// <summary>
    /// Перегрузка получения экземпляра пакета
    /// </summary>
    /// <param name="joPostObject">JSON объект пакета</param>
    /// <param name="postObjectId">ИД пакета</param>
    /// <param name="factory">Фабрика, которая создает структуру пакета в зависимости от содержимого</param>
    /// <param name="postSchema">Структура пакета</param>
    /// <returns>Экземпляр PostObject</returns>
    protected override PostObject GetPostObject(JObject joPostObject, ZentemexObject postObjectId, PostObjectSchemeFactory factory,
      PostJsonSchema postSchema)
    {
      var name = PostJsonSchema.SchemaNameById(postObjectId);
      // Only a "UI" document gets the extra decoding; any other schema goes straight to the base
      // decoder.
      if (name == "UI")
      {
        //postSchema модифицируется при DecodeUI, поэтому работаем с его клоном.
        postSchema = postSchema.Clone();
        //Получаем схему таблиц для документа
        var token = joPostObject.Value<JObject>(name);
        var tablesSchema = GetTablesSchema(postSchema, postObjectId);
        // Replaces the incoming id with ("UI", generated document number), so the base decoder
        // builds the object under that number.
        postObjectId = DecodeUI(token, tablesSchema);
      }
      var postObject = base.GetPostObject(joPostObject, postObjectId, factory, postSchema);

      // Runs after base decoding because it reads and writes the decoded SMDOCUMENTS table in
      // postObject.Content.
      DetectPriceRoundMode(postObject);

      return postObject;
    }

    /// <summary>
    /// Decides the package kind and fills either _jaReply, _joApperak or, through the base method,
    /// the document objects.
    /// </summary>
    protected override void ParsePostObjects()
    {
      if (FullPackage == null)
        throw new InvalidOperationException("Не считан FullPackage");

      var packageObject = FullPackage.Value<JObject>("PACKAGE");
      if (packageObject != null)
      {
        _jaReply = packageObject.Value<JArray>("REPLY");

        // Only a PACKAGE without REPLY is parsed as documents. A PACKAGE with REPLY is kept for
        // DecodeConfirm and leaves _joApperak null.
        if (_jaReply == null)
          base.ParsePostObjects();
      }
      else
      {
        // Without PACKAGE the package must be APPERAK; any other content is rejected with an
        // exception.
        _joApperak = FullPackage.Value<JObject>("APPERAK");
        if (_joApperak == null)
          throw new BaseException("Не распознано содержимое JSON пакета");
      }
    }

    /// <summary>
    /// Changes joTables and jsTables in place. It adds ids and resolved keys to the JSON rows, adds
    /// matching properties with defaults to the schema, and removes the schema properties whose
    /// values became ids. It returns the new document id.
    /// </summary>
    private ZentemexObject DecodeUI(JObject joTables, JSchema jsTables)
    {
      var uc = new UserConverter(DbConnection.Connection, _postLocation);

      var joDocuments = joTables.Value<JArray>("SMDOCUMENTS");
      // SMDOCUMENTS and SMWAYBILLSEXT are required and only their first element is used.
      // SMCOMMONBASES is optional and may leave joCommonBases null.
      if (joDocuments == null || joDocuments.Count == 0)
        throw new BaseException("Нет тега SMDOCUMENTS");
      var joDocument = (JObject) joDocuments[0];

      joDocuments = joTables.Value<JArray>("SMWAYBILLSEXT");
      if (joDocuments == null || joDocuments.Count == 0)
        throw new BaseException("Нет тега SMWAYBILLSEXT");
      var joWaybillsExt = (JObject) joDocuments[0];

      joDocuments = joTables.Value<JArray>("SMCOMMONBASES");
      var joCommonBases = joDocuments != null && joDocuments.Count > 0 ? (JObject) joDocuments[0] : null;

      var jaSpecWE = joTables.Value<JArray>("SMSPECWE");
      var jaSpecTobaccoWE = joTables.Value<JArray>("SMSPECTOBACCOWE");

      // All five table schemas are read with the dictionary indexer, so a missing one throws
      // KeyNotFoundException.
      var smDocuments = jsTables.Properties["SMDOCUMENTS"];
      var smWaybillsExt = jsTables.Properties["SMWAYBILLSEXT"];
      var smCommonBases = jsTables.Properties["SMCOMMONBASES"];
      var smSpecWE = jsTables.Properties["SMSPECWE"];
      var smSpecTobaccoWE = jsTables.Properties["SMSPECTOBACCOWE"];

      // These values are read before the matching schema properties are removed below, and they
      // feed the lookups that follow.
      var clientKPP = joDocument.Value<string>("CLIENTKPP");
      var clientINN = joDocument.Value<string>("CLIENTINN");
      var locationKPP = joDocument.Value<string>("LOCATIONKPP");
      var supplierDoc = joWaybillsExt.Value<string>("SUPPLIERDOC");
      var createdAt = joDocument.Value<DateTime?>("CREATEDAT");

      var cosigneclientinn = joWaybillsExt.Value<string>("CONSIGNECLIENTINN");
      var consigneclientkpp = joWaybillsExt.Value<string>("CONSIGNECLIENTKPP");
      //Для документа и расширения УТД добавляем обязательное свойство DOCTYPE
      smDocuments.Items[0].Properties.Add("DOCTYPE", new JSchema
      {
        Type = JSchemaType.String,
        Default = "UI"
      });

      // Properties.Add throws if the key already exists, so the incoming table schemas must not
      // already declare any property added here.
      smWaybillsExt.Items[0].Properties.Add("DOCTYPE", new JSchema
      {
        Type = JSchemaType.String,
        Default = "UI"
      });

      smCommonBases.Items[0].Properties.Add("DOCTYPE", new JSchema
      {
        Type = JSchemaType.String,
        Default = "UI"
      });

      smSpecWE.Items[0].Properties.Add("DOCTYPE", new JSchema
      {
        Type = JSchemaType.String,
        Default = "UI"
      });

      smSpecTobaccoWE.Items[0].Properties.Add("DOCTYPE", new JSchema
      {
        Type = JSchemaType.String,
        Default = "UI"
      });
      //Обязательное свойство расширения УТД - OURUTDID, передаем ему значение параметра _docExchId.
      smWaybillsExt.Items[0].Properties.Add("OURUTDID", new JSchema
      {
        Type = JSchemaType.String,
        Default = _docExchId
      });

      //Обязательне свойства документа, которые хардкодим
      smDocuments.Items[0].Properties.Add("TOTALSUMCUR", new JSchema
      {
        Type = JSchemaType.Number,
        Default = 0M
      });
      smDocuments.Items[0].Properties.Add("OPCODE", new JSchema
      {
        Type = JSchemaType.Integer,
        Default = 64
      });
      smDocuments.Items[0].Properties.Add("DOCSTATE", new JSchema
      {
        Type = JSchemaType.Integer,
        Default = 2
      });
      smDocuments.Items[0].Properties.Add("ISROUBLES", new JSchema
      {
        Type = JSchemaType.String,
        Default = Safe.ToSmBool(true, false)
      });
      // Only a starting value: DetectPriceRoundMode may later overwrite PRICEROUNDMODE in the
      // decoded document row.
      smDocuments.Items[0].Properties.Add("PRICEROUNDMODE", new JSchema
      {
        Type = JSchemaType.Integer,
        Default = (int)DocPrice.RoundSumAndOneSum
      });
      smDocuments.Items[0].Properties.Add("CURRENCYMULTORDER", new JSchema
      {
        Type = JSchemaType.Integer,
        Default = 0
      });
      smDocuments.Items[0].Properties.Add("CURRENCYRATE", new JSchema
      {
        Type = JSchemaType.Number,
        Default = 1M
      });
      smDocuments.Items[0].Properties.Add("CURRENCYTYPE", new JSchema
      {
        Type = JSchemaType.Integer,
        Default = 0
      });
      //Обязательные свойства строк - добавляем для связанных таблиц с документом.
      smSpecWE.Items[0].Properties.Add("ITEMPRICECUR", new JSchema
      {
        Type = JSchemaType.Number,
        Default = 0M
      });
      smSpecWE.Items[0].Properties.Add("TOTALPRICECUR", new JSchema
      {
        Type = JSchemaType.Number,
        Default = 0M
      });
      smWaybillsExt.Items[0].Properties.Add("EXCHANGESTATE", new JSchema
      {
        Type = JSchemaType.Number,
        Default = -1
      });

      //Проставляем ИД-шник документу
      var docno = uc.GenerateDocNoUIDatebyINN2(cosigneclientinn, locationKPP, clientINN, clientKPP, supplierDoc, createdAt);
      // The generated number is built from consignee INN, location KPP, client INN/KPP, supplier
      // document number and creation date. It becomes the ID of the document, its extension and
      // its common bases, and the DOCID of every spec row, which ties all the tables to one
      // document.
      joDocument.Add("ID", new JValue(docno));
      joWaybillsExt.Add("ID", new JValue(docno));
      if (joCommonBases != null)
        joCommonBases.Add("ID", new JValue(docno));

      smDocuments.Items[0].Properties.Add("ID", new JSchema
      {
        Type = JSchemaType.String
      });

      smWaybillsExt.Items[0].Properties.Add("ID", new JSchema
      {
        Type = JSchemaType.String
      });

      // The ID property is added to the common-bases schema even when the JSON has no
      // SMCOMMONBASES row.
      smCommonBases.Items[0].Properties.Add("ID", new JSchema
      {
        Type = JSchemaType.String
      });

      smSpecWE.Items[0].Properties.Add("DOCID", new JSchema
      {
        Type = JSchemaType.String
      });

      smSpecTobaccoWE.Items[0].Properties.Add("DOCID", new JSchema
      {
        Type = JSchemaType.String
      });

      // The location is found from the consignee INN together with the document's LOCATIONKPP.
      var location = uc.LocationByINNKPP(cosigneclientinn, locationKPP);
      joDocument.Add("LOCATION", new JValue(location));
      smDocuments.Items[0].Properties.Add("LOCATION", new JSchema
      {
        Type = JSchemaType.Integer
      });

      // CLIENTINDEX comes from the document's own client INN/KPP, while OURSELFCLIENT below comes
      // from the consignee INN/KPP in the extension.
      var clientIndex = uc.ClientByINN(clientINN, clientKPP);
      joDocument.Add("CLIENTINDEX", new JValue(clientIndex));
      smDocuments.Items[0].Properties.Add("CLIENTINDEX", new JSchema
      {
        Type = JSchemaType.Integer
      });

      var ourselfClientIndex = uc.ClientByINN(cosigneclientinn, consigneclientkpp);
      joWaybillsExt.Add("OURSELFCLIENT", new JValue(ourselfClientIndex));
      smWaybillsExt.Items[0].Properties.Add("OURSELFCLIENT", new JSchema
      {
        Type = JSchemaType.Integer
      });

      // For each goods row, the article is resolved from the supplier article within the client's
      // INN/KPP, and the country name is resolved from the OKCM code.
      for (int i = 0; i < jaSpecWE.Count; i++)
      {
        var joSpec = (JObject)jaSpecWE[i];
        var supplierArticle = joSpec.Value<string>("SUPPLIERARTICLE");
        var countryOKCM = joSpec.Value<string>("COUNTRYOKCM");
        joSpec.Add("DOCID", new JValue(docno));

        var supplierArticleFound = uc.ArticleBySupplierArticle(supplierArticle, clientINN, clientKPP);
        joSpec.Add("ARTICLE", new JValue(supplierArticleFound));

        var countryNameByOKCM = uc.CountryNameByCode(countryOKCM);
        joSpec.Add("COUNTRY", new JValue(countryNameByOKCM));

        var itemPriceCur = joSpec.Value<decimal?>("ITEMPRICECUR");
        var totalPriceCur = joSpec.Value<decimal?>("TOTALPRICECUR");
        // Currency prices are copied from the rouble prices only when both are absent. For
        // example, ITEMPRICE 10.5 and TOTALPRICE 21 with no currency fields give ITEMPRICECUR 10.5
        // and TOTALPRICECUR 21. If only one currency price is given, nothing is copied.
        if (itemPriceCur == null && totalPriceCur == null)
        {
          var itemPrice = joSpec.Value<decimal>("ITEMPRICE");
          joSpec.Add("ITEMPRICECUR", new JValue(itemPrice));

          var totalPrice = joSpec.Value<decimal>("TOTALPRICE");
          joSpec.Add("TOTALPRICECUR", new JValue(totalPrice));
        }
      }

      smSpecWE.Items[0].Properties.Add("ARTICLE", new JSchema
      {
        Type = JSchemaType.String
      });

      smSpecWE.Items[0].Properties.Add("COUNTRY", new JSchema
      {
        Type = JSchemaType.String
      });

      for (int i = 0; i < jaSpecTobaccoWE.Count; i++)
      {
        var joSpec = (JObject)jaSpecTobaccoWE[i];
        joSpec.Add("DOCID", new JValue(docno));

        string code;
        string barcode;
        // MARKCODE is preferred. A PACKAGECODE value is copied into MARKCODE, so every tobacco row
        // ends up with MARKCODE and a BARCODE key derived from the same code.
        if (joSpec.Property("MARKCODE") != null)
        {
          code = joSpec.Value<string>("MARKCODE");
          barcode = uc.BarcodeKey(code);
        }
        else if (joSpec.Property("PACKAGECODE") != null)
        {
          code = joSpec.Value<string>("PACKAGECODE");
          barcode = uc.BarcodeKey(code);
          joSpec.Add("MARKCODE", new JValue(code));
        }
        else
          throw new BaseException(
            "В JSON объекте SMSPECTOBACCOWE должно быть одно из свойств: MARKCODE или PACKAGECODE");

        joSpec.Add("BARCODE", new JValue(barcode));
      }

      smSpecTobaccoWE.Items[0].Properties.Add("BARCODE", new JSchema
      {
        Type = JSchemaType.String
      });

      //Удаляем у схем свойства, значения которых конвертировали в ИД
      smDocuments.Items[0].Properties.Remove("CLIENTKPP");
      smDocuments.Items[0].Properties.Remove("CLIENTINN");
      smDocuments.Items[0].Properties.Remove("LOCATIONKPP");

      smWaybillsExt.Items[0].Properties.Remove("CONSIGNECLIENTINN");
      smWaybillsExt.Items[0].Properties.Remove("CONSIGNECLIENTKPP");

      smSpecWE.Items[0].Properties.Remove("SUPPLIERARTICLE");
      smSpecWE.Items[0].Properties.Remove("COUNTRYOKCM");

      // PACKAGECODE leaves the schema because its value now lives in MARKCODE; MARKCODE itself
      // stays.
      smSpecTobaccoWE.Items[0].Properties.Remove("PACKAGECODE");

      // GetPostObject passes this id to the base decoder in place of the incoming one.
      return new ZentemexObject("UI", docno);
    }

    /// <summary>
    /// Being an iterator, this method does not check confirmSchema or read _jaReply until the first
    /// MoveNext. Each reply yields one UDConfirmData.
    /// </summary>
    internal IEnumerable<UDConfirmData> DecodeConfirm(IUtdConfirmSchema confirmSchema)
    {
      if (confirmSchema == null)
        throw new ArgumentNullException("confirmSchema");

      foreach (JObject joReply in _jaReply)
      {
        // Example: "UD12345" becomes id "12345", while "UD" alone (length 2) or "12345" is kept
        // unchanged. The type is always "UD".
        var idAndType = joReply.Value<string>("ID");
        ZentemexObject id;
        //ID начиная с 2.0 передается с префиксом UD
        if (idAndType.Length > 2 && idAndType.Substring(0, 2) == "UD")
          id = new ZentemexObject("UD", idAndType.Substring(2));
        else
          id = new ZentemexObject("UD", idAndType);
        // The integer RESULT is converted to UtdExchangeState.
        var result = SafeConvert.ToType<UtdExchangeState>(joReply.Value<int>("RESULT"));

        var data = new UDConfirmData(confirmSchema.ArticleKey, id, result);

        // ACCEPTED and its ITEMS are optional. Without them the yielded data carries no spec rows.
        var joAccepted = joReply.Value<JObject>("ACCEPTED");
        if (joAccepted != null)
        {
          var ja = joAccepted.Value<JArray>("ITEMS");

          if (ja != null)
          {
            foreach (JObject joSpec in ja)
            {
              string key;
              // The key field depends on confirmSchema.ArticleKey; an unlisted key kind gives an
              // empty key.
              switch (confirmSchema.ArticleKey)
              {
                case UtdArticleKey.Article:
                  key = joSpec.Value<string>("ARTICLE");
                  break;
                case UtdArticleKey.Barcode:
                  key = joSpec.Value<string>("BARCODE");
                  break;
                case UtdArticleKey.SupplierArticle:
                  key = joSpec.Value<string>("SUPPLIERARTICLE");
                  break;
                default:
                  key = string.Empty;
                  break;
              }

              var quantity = joSpec.Value<decimal>("QUANTITY");

              var marks = new List<string>();
              JToken tmpToken;
              // MARKS comes in two shapes: an object with MARKCODE and PACKAGECODE arrays, merged
              // with marks first and packages second, or a plain array. Blank entries are skipped
              // and the others trimmed, so [" A1 ", "", null] gives ["A1"].
              if (joSpec.TryGetValue("MARKS", out tmpToken))
              {
                var tokenMarks = tmpToken as JObject;
                if (tokenMarks != null)
                {
                  var marksToken = tokenMarks.Value<JArray>("MARKCODE");
                  if (marksToken != null)
                  {
                    foreach (var tmpJToken in marksToken)
                    {
                      var mark = (string) tmpJToken;
                      if (!string.IsNullOrWhiteSpace(mark))
                        marks.Add(mark.Trim());
                    }
                  }
                  marksToken = tokenMarks.Value<JArray>("PACKAGECODE");
                  if (marksToken != null)
                  {
                    foreach (var tmpJToken in marksToken)
                    {
                      var package = (string) tmpJToken;
                      if (!string.IsNullOrWhiteSpace(package))
                        marks.Add(package.Trim());
                    }
                  }
                }
                else
                {
                  var tokenPackages = tmpToken as JArray;
                  if (tokenPackages != null)
                  {
                    foreach (var tmpJToken in tokenPackages)
                    {
                      var package = (string) tmpJToken;
                      if (!string.IsNullOrWhiteSpace(package))
                        marks.Add(package.Trim());
                    }
                  }
                }
              }

              data.AddSpec(key, quantity, marks);
            }
          }
        }
        // Yielded only after all of the reply's accepted items have been added.
        yield return data;
      }
    }

    /// <summary>
    /// Флаг, указывающий, что данный пакет является пакетом УТД
    /// </summary>
    public bool IsUtdPackage
    {
      // True once the base parser has set PostObjects.
      get { return PostObjects != null; }
    }

    /// <summary>
    /// Флаг, указывающий, что данный пакет является подтверждающим УТД
    /// </summary>
    public bool IsConfirmPackage
    {
      get { return _jaReply != null; }
    }

    /// <summary>
    /// Флаг, указывающий, что данный пакет является АПЕРАК пакетом
    /// </summary>
    public bool IsApperakPackage
    {
      get { return _joApperak != null; }
    }

    /// <summary>
    /// First checks the document with no explicit mode. If that passes, the row is left unchanged.
    /// Otherwise it tries the modes in a fixed order, picks the first that verifies, and falls back
    /// to NoRound when none does.
    /// </summary>
    private void DetectPriceRoundMode(PostObject postObject)
    {
      var priceCalcer = new UtdPriceCalcer(DbConnection.Connection);
      if (priceCalcer.VerifyPriceRoundMode(null, postObject, _warningLogger))
        return;
      DocPrice priceRoundMode;
      if (priceCalcer.VerifyPriceRoundMode(DocPrice.RoundPriceAndOneSum, postObject, _warningLogger))
        priceRoundMode = DocPrice.RoundPriceAndOneSum;
      else if (priceCalcer.VerifyPriceRoundMode(DocPrice.RoundPriceAndTwoSum, postObject, _warningLogger))
        priceRoundMode = DocPrice.RoundPriceAndTwoSum;
      else if (priceCalcer.VerifyPriceRoundMode(DocPrice.RoundSumAndOneSum, postObject, _warningLogger))
        priceRoundMode = DocPrice.RoundSumAndOneSum;
      else if (priceCalcer.VerifyPriceRoundMode(DocPrice.RoundSumAndTwoSum, postObject, _warningLogger))
        priceRoundMode = DocPrice.RoundSumAndTwoSum;
      else
        priceRoundMode = DocPrice.NoRound;
      // The chosen mode goes into the first row of the decoded SMDOCUMENTS table.
      var dt = postObject.Content.Tables["SMDOCUMENTS"];
      dt.Rows[0]["PRICEROUNDMODE"] = (int)priceRoundMode;
    }
  }
}
