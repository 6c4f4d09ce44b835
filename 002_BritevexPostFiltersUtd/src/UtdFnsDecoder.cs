/*
 * Turns an XML universal transfer document, single-file or multi-file, into a virtual post
 * package, or reads an acknowledgement reply from such a file. Load parses the file, checks that
 * the receiver id matches the one given at construction, and keeps either the document node or the
 * reply node. CreateVirtualPackage then fills document, extension, line and marking-code tables
 * through UserConverter lookups, while DecodeConfirm reads the reply's result code. The table and
 * column register is rebuilt on each package build, and FilterPostObjectList reads it back through
 * IRegisterFillData to learn which fields to fill.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Data;
using System.IO;
using Britevex.Core;
using Britevex.Post;
using Britevex.Post.Connection;
using Britevex.Post.Filters.Xml;
using Britevex.Server.Database;
using Britevex.Objects;

namespace Britevex.Post.Filters.Utd
{
	/// <summary>
	/// Декодирование УПД формата ФНС.
	/// </summary>
	internal class UtdFnsDecoder : IRegisterFillData
	{
		private readonly IOracleDatabase _dbConnection;
		private readonly IFilterLog _logHelper;
		private readonly int _postLocation;

		private XmlNode _nodeDoc;
		private XmlNode _nodeReplyInfo;
		private string _eDocId;
		private string _supplierUtdId;
		/// <summary>
		/// Map from schema name to table name to the set of column names to fill. It is null until
		/// ClearRegisterList runs, and only the "UI" schema is ever added.
		/// </summary>
		private Dictionary<string, Dictionary<string, HashSet<string>>> _registerTablesAndColumns;
		private readonly string _docExchId;


		/// <summary>
		/// Every argument except postLocation is checked. docExchId is trimmed and kept as the
		/// receiver id that Load will expect to find in the file.
		/// </summary>
		internal UtdFnsDecoder (IOracleDatabase dbConnection, int postLocation, IFilterLog logHelper, string docExchId)
		{
			if (dbConnection == null) {
				throw new ArgumentNullException("dbConnection");
			}
			if (logHelper == null) {
				throw new ArgumentNullException("logHelper");
			}
			if (string.IsNullOrEmpty(docExchId)) {
				throw new ArgumentNullException("docExchId");
			}
			_dbConnection = dbConnection;
			_logHelper = logHelper;
			_docExchId = docExchId.Trim();
			_postLocation = postLocation;
		}

		/// <summary>
		/// Used only by GetPostObjectInfo. It leaves _docExchId null, so Load skips the receiver-id
		/// comparison.
		/// </summary>
		private UtdFnsDecoder ()
		{
		}

		/// <summary>
		/// Проверка что указанный файл это УДД формата ФНС.
		/// </summary>
		/// <param name="packageName"></param>
		/// <returns></returns>
		public static bool IsPhysicalPackage (string packageName)
		{
			// Returns false rather than throwing for any input that can't be read. The extension
			// check comes first, so non-XML paths are rejected without opening the file.
			if (string.IsNullOrEmpty(packageName)) {
				return false;
			}
			// проверка расширения
			if (!Path.GetExtension(packageName).Equals(".XML", StringComparison.OrdinalIgnoreCase)) {
				return false;
			}
			// Any load or parse exception is caught and turned into false. A file passes if it has
			// either a Файл or a Файлы element.
			try {
				XmlDocument doc = new XmlDocument();
				doc.Load(packageName);
				XmlNode nodeFile = doc.FindNode("Файл", false);
				if (nodeFile == null) {
					nodeFile = doc.FindNode("Файлы", false);
				}
				// проверка тегов
				return (nodeFile != null);
			} catch (Exception) {
				return false;
			}
		}


		/// <summary>
		/// Loader
		/// </summary>
		/// <param name="inputPackage"></param>
		public void Load (string inputPackage)
		{
			if (string.IsNullOrEmpty(inputPackage)) {
				throw new ArgumentNullException("inputPackage");
			}
			XmlDocument doc = new XmlDocument();
			doc.Load(inputPackage);
			XmlNode nodeFile = doc.FindNode("Файл", false);
			// In the multi-file layout, Файл siblings under Файлы are walked in order, and the
			// first one that contains a Документ element is chosen.
			if (nodeFile == null) {
				// Многофайловый формат
				XmlNode nodeFiles = doc.FindNode("Файлы", false);
				if (nodeFiles == null) {
					throw new BaseException("Не найден тег [{0}]", "Файл");
				}
				nodeFile = nodeFiles.FindNode("Файл");
				XmlNode nodeDocType = nodeFile.FindNode("Документ", false);
				while (nodeDocType == null) {
					nodeFile = nodeFile.NextNode("Файл");
					if (nodeFile == null) {
						throw new BaseException("Не найден тег [{0}]", "Документ");
					}
					nodeDocType = nodeFile.FindNode("Документ", false);
				}
			}
			XmlNode nodeXMLHeader = nodeFile.FindNode("СвУчДокОбор");
			string docExchId = nodeXMLHeader.GetAttributeValue("ИдПол").Trim();
			if (string.IsNullOrEmpty(docExchId)) {
				throw new BaseException("Не заполнено значение {0}.{1}", "СвУчДокОбор", "ИдПол");
			}
			// The receiver id is compared without regard to case under the current culture. A
			// mismatch stops the load, so a file meant for another participant is never decoded.
			if ((!string.IsNullOrEmpty(_docExchId)) && (!string.Equals(_docExchId, docExchId, StringComparison.CurrentCultureIgnoreCase))) {
				throw new BaseException("Неверное значение  {0}.{1}. Принято [{2}], ожидалось [{3}].",
					"СвУчДокОбор", "ИдПол", docExchId, _docExchId);
			}
			// A file with ИнфПок is a reply, and _nodeDoc stays unset. Otherwise Документ is kept.
			// That is why CreateVirtualPackage and DecodeConfirm each check a different node.
			_nodeReplyInfo = nodeFile.FindNode("ИнфПок", false);
			if (_nodeReplyInfo == null) {
				_nodeDoc = nodeFile.FindNode("Документ");
			}
			_eDocId = nodeFile.GetAttributeValue("ИдФайл");
			_supplierUtdId = nodeXMLHeader.GetAttributeValue("ИдОтпр");
		}

		public void CreateVirtualPackage (string outputVirtualPackage, string comment)
		{
			// _nodeDoc is set only when Load found a document, not a reply, so this also rejects
			// reply files.
			if (_nodeDoc == null) {
				throw new InvalidOperationException("Не вызван UtdFnsDecoder.Load");
			}
			// The register is reset before CreatePostObject fills it, so the tables and columns
			// reported through IRegisterFillData belong only to this package.
			ClearRegisterList();
			using (PostObjectSchemeFactory schemeFactory = new PostObjectSchemeFactory(_dbConnection)) {
				FilterPostObjectList postObjectList = new FilterPostObjectList(_logHelper, this, schemeFactory.DbaseVersion.ToString());
				using (FilterPostObjectList.Saver saver = new FilterPostObjectList.Saver(postObjectList, outputVirtualPackage, comment)) {
					XmlNode invoiceTable = _nodeDoc.FindNode("ТаблСчФакт", false);
					if (invoiceTable == null) {
						throw new BaseException("Нет таблицы счета-фактуры");
					}
					DateTime docDate;
					string locationInn;
					string locationKpp;
					string clientInn;
					string clientKpp;
					string supplierDoc;
					string ourselfClientInn;
					string ourselfClientKpp;
					string utdFunction;
					string consigneeInn;
					string consigneeKpp;
					string shipperInn;
					string shipperKpp;
					ReadDocHeader(out docDate, out locationInn, out locationKpp, out clientInn, out clientKpp, out supplierDoc,
						out ourselfClientInn, out ourselfClientKpp, out utdFunction, out consigneeInn, out consigneeKpp,
						out shipperInn, out shipperKpp);
					// UserConverter turns tax ids, barcodes and marking codes into local database
					// keys. Every lookup below goes through it.
					UserConverter userConverter = new UserConverter(_dbConnection.Connection, _postLocation);
					string uiDoc = userConverter.GenerateDocNoUIDatebyINN2(locationInn, locationKpp, clientInn, clientKpp, 
						supplierDoc, docDate);
					PostObject postObject = CreatePostObject(schemeFactory, uiDoc);
					#region UI_SMDOCUMENTS
					// One header row per package. Its TOTALSUM is written only after all lines
					// have been summed.
					DataTable smDocuments = postObject.Content.Tables["SMDOCUMENTS"];
					DataRow smDocumentRow = smDocuments.NewRow();
					smDocuments.Rows.Add(smDocumentRow);
					smDocumentRow["ID"] = uiDoc;
					smDocumentRow["DOCTYPE"] = "UI";
					smDocumentRow["BORNIN"] = new byte[16];
					smDocumentRow["CLIENTINDEX"] = userConverter.ClientByINN(clientInn, clientKpp);
					smDocumentRow["CREATEDAT"] = docDate;
					smDocumentRow["CURRENCYMULTORDER"] = 0;
					smDocumentRow["CURRENCYRATE"] = 1;
					smDocumentRow["CURRENCYTYPE"] = 0;
					smDocumentRow["DOCSTATE"] = 2;
					smDocumentRow["ISROUBLES"] = Britevex.Core.Safe.ToSmBool(true, false);
					smDocumentRow["LOCATION"] = userConverter.LocationByINNKPP(locationInn, locationKpp);
					smDocumentRow["OPCODE"] = 64;
					smDocumentRow["PRICEROUNDMODE"] = 3;
					smDocumentRow["TOTALSUMCUR"] = 0;
					#endregion
					#region UI_SMWAYBILLSEXT
					DataTable smUtdExтs = postObject.Content.Tables["SMWAYBILLSEXT"];
					DataRow smUtdExtRow = smUtdExтs.NewRow();
					smUtdExтs.Rows.Add(smUtdExtRow);
					smUtdExtRow["ID"] = uiDoc;
					smUtdExtRow["DOCTYPE"] = "UI";
					smUtdExtRow["EDOID"] = _eDocId;
					smUtdExtRow["GOODSOWNER"] = Britevex.Core.Safe.ToSmBool(false, false);
					smUtdExtRow["OURSELFCLIENT"] = userConverter.ClientByINN(ourselfClientInn, ourselfClientKpp);
					smUtdExtRow["PAYCASH"] = Britevex.Core.Safe.ToSmBool(false, false);
					smUtdExtRow["SUPPLIERDOC"] = supplierDoc;
					smUtdExtRow["EXCHANGESTATE"] = -1;
					smUtdExtRow["OURUTDID"] = _docExchId;
					smUtdExtRow["SUPPLIERUTDID"] = _supplierUtdId;
					smUtdExtRow["UTDFUNCTION"] = utdFunction;
					// Consignee and shipper are looked up only when ReadDocHeader found an INN for
					// them. Otherwise the columns are left unset.
					if (!string.IsNullOrEmpty(consigneeInn)) {
						smUtdExtRow["CONSIGNEE"] = userConverter.ClientByINN(consigneeInn, consigneeKpp);
					}
					if (!string.IsNullOrEmpty(shipperInn)) {
						smUtdExtRow["SHIPPER"] = userConverter.ClientByINN(shipperInn, shipperKpp);
					}
					#endregion
					DataTable smSpecWe = postObject.Content.Tables["SMSPECWE"];
					DataTable smSpecTobaccoWe = postObject.Content.Tables["SMSPECTOBACCOWE"];
					decimal totalSum = 0;
					// Each СведТов element becomes one line row. displayItem numbers them 1, 2, 3
					// … in file order, and the marking rows use the same SPECITEM to link back to
					// their line.
					XmlNode postinvoiceSpec = invoiceTable.FindNode("СведТов", false);
					int displayItem = 1;
					HashSet<int> lines = new HashSet<int>();
					for (; postinvoiceSpec != null; postinvoiceSpec = postinvoiceSpec.NextNode("СведТов")) {
						int numGd = Convert.ToInt32(postinvoiceSpec.GetAttributeValue("НомСтр"));
						#region Поиск штрихкода товара
						XmlNodeList prodNodes = postinvoiceSpec.FindNodes("НомСредИдентТов");
						string barcode = string.Empty;
						// Takes the first ИнфПолФХЖ2 whose Идентиф equals "штрихкод" under
						// ordinal, case-sensitive comparison. Its Значен is the barcode used to
						// find the article.
						for (XmlNode infoNode = postinvoiceSpec.FindNode("ИнфПолФХЖ2", false); infoNode != null; infoNode = infoNode.NextNode("ИнфПолФХЖ2")) {
							if (0 == string.CompareOrdinal(infoNode.GetAttributeValue("Идентиф"), "штрихкод")) {
								barcode = infoNode.GetAttributeValue("Значен");
								break;
							}
						}
						// A line with no barcode, or with a barcode that matches no article,
						// aborts the whole package with the line number in the message.
						if (string.IsNullOrEmpty(barcode)) {
							throw new BaseException("Не задан штрихкод товара в позиции №{0}", numGd);
						}
						string article = userConverter.ArticleByBarcode(barcode);
						if (string.IsNullOrEmpty(article)) {
							throw new BaseException("Не найден артикул по штрихкоду товара [{1}] в позиции №{0}", numGd, barcode);
						}
						#endregion

						// A missing, zero or negative quantity is treated as 1.
						decimal quantity = postinvoiceSpec.GetAttributeNDecimal("КолТов") ?? 1;
						if (quantity <= 0) {
							quantity = 1;
						}
						decimal price = postinvoiceSpec.GetAttributeNDecimal("ЦенаТов") ?? 0;
						decimal? totalNDS = postinvoiceSpec.GetAttributeNDecimal("СтТовУчНал");

						decimal totalNoNDS = postinvoiceSpec.GetAttributeNDecimal("СтТовБезНДС") ?? 0;
						// When СтТовУчНал is absent, the line total is quantity × price. For
						// example, 3 × 10.5 gives 31.5.
						decimal total = !totalNDS.HasValue ? (quantity*price) : totalNDS.Value;
						string taxRate = postinvoiceSpec.GetAttributeValue("НалСт");
						int vatRate;
						// Percent forms and fraction forms map to the same rate, so "18%" and
						// "18/118" both give 18. Any value not listed, including a missing one,
						// gives 0.
						switch (taxRate) {
						case "0%":
							vatRate = 0;
							break;
						case "10%":
							vatRate = 10;
							break;
						case "18%":
							vatRate = 18;
							break;
						case "20%":
							vatRate = 20;
							break;
						case "10/110":
							vatRate = 10;
							break;
						case "18/118":
							vatRate = 18;
							break;
						case "20/120":
							vatRate = 20;
							break;
						default:
							vatRate = 0;
							break;
						}
						totalSum += total;
						#region UI_SMSPECWE
						DataRow smSpecWeRow = smSpecWe.NewRow();
						smSpecWe.Rows.Add(smSpecWeRow);
						smSpecWeRow["DOCID"] = uiDoc;
						smSpecWeRow["DOCTYPE"] = "UI";
						smSpecWeRow["SPECITEM"] = displayItem;
						// DISPLAYITEM keeps the file's line number but must be unique. Negative
						// numbers become 0, and a repeated number is raised by 1000 until it is
						// free. For example, line numbers 1, 2, 1, 1 give 1, 2, 1001, 2001.
						if (numGd < 0) {
							numGd = 0;
						}
						while (!lines.Add(numGd)) {
							numGd += 1000;
						}
						smSpecWeRow["DISPLAYITEM"] = numGd;
						smSpecWeRow["ARTICLE"] = article;
						smSpecWeRow["ITEMPRICE"] = 0;
						smSpecWeRow["ITEMPRICENOTAX"] = price;
						smSpecWeRow["ITEMPRICECUR"] = 0;
						smSpecWeRow["QUANTITY"] = quantity;
						smSpecWeRow["TOTALPRICE"] = total;
						smSpecWeRow["TOTALPRICENOTAX"] = totalNoNDS;
						smSpecWeRow["TOTALPRICECUR"] = 0;
						smSpecWeRow["VATRATE"] = vatRate;
						// VAT is the gap between the totals with and without tax. For example, 120
						// and 100 give 20. It is 0 when either total is 0 or when the untaxed
						// total is not below the taxed one.
						smSpecWeRow["VATSUM"] = (total == 0 || totalNoNDS == 0 || totalNoNDS >= total) ? 0 : (total - totalNoNDS);
						smSpecWeRow["STATEREGULATION"] = 0;
						#endregion
						#region DataMatrixes DataPackages UI_SMSPECTOBACCOWE
						// Marking codes sit under ДопСведТов and then НомСредИдентТов. Each
						// non-blank КИЗ gives a row with MARKCODE and its converted BARCODE, and
						// each non-blank НомУпак gives a row with PACKAGECODE and PACKBARCODE.
						for (XmlNode groupProduct = postinvoiceSpec.FindNode("ДопСведТов", false); groupProduct != null; groupProduct = groupProduct.NextNode("ДопСведТов")) {
							for (XmlNode prodInfo = groupProduct.FindNode("НомСредИдентТов", false); prodInfo != null; prodInfo = prodInfo.NextNode("НомСредИдентТов")) {
								XmlNode nodeMatrixes = prodInfo.FindNode("КИЗ", false);
								for (; nodeMatrixes != null; nodeMatrixes = nodeMatrixes.NextNode("КИЗ")) {
									string dataMatrixCode = nodeMatrixes.InnerText.Trim();
									if (!string.IsNullOrEmpty(dataMatrixCode)) {
										DataRow dataMatrixRow = smSpecTobaccoWe.NewRow();
										smSpecTobaccoWe.Rows.Add(dataMatrixRow);
										dataMatrixRow["DOCTYPE"] = "UI";
										dataMatrixRow["DOCID"] = uiDoc;
										dataMatrixRow["SPECITEM"] = displayItem;
										dataMatrixRow["MARKCODE"] = dataMatrixCode;
										dataMatrixRow["BARCODE"] = userConverter.BarcodeKey(dataMatrixCode);
									}
								}
								XmlNode nodePack = prodInfo.FindNode("НомУпак", false);
								for (; nodePack != null; nodePack = nodePack.NextNode("НомУпак")) {
									string dataPackCode = nodePack.InnerText.Trim();
									if (!string.IsNullOrEmpty(dataPackCode)) {
										DataRow dataMatrixRow = smSpecTobaccoWe.NewRow();
										smSpecTobaccoWe.Rows.Add(dataMatrixRow);
										dataMatrixRow["DOCTYPE"] = "UI";
										dataMatrixRow["DOCID"] = uiDoc;
										dataMatrixRow["SPECITEM"] = displayItem;
										dataMatrixRow["PACKAGECODE"] = dataPackCode;
										dataMatrixRow["PACKBARCODE"] = userConverter.BarcodeKey(dataPackCode);
									}
								}

							}
						}
						#endregion
						displayItem++;
					}
					smDocumentRow["TOTALSUM"] = totalSum;
					// The finished object is added to the list inside the saver's using block, so
					// it is part of what the saver writes when it is disposed.
					FilterPostObjectInfo postObjectInfo = new FilterPostObjectInfo(postObject.Id, "UI", PostAction.Move);
					postObjectList.Add(postObjectInfo, postObject);
				}
			}
		}


		/// <summary>
		/// Создать объект документа
		/// </summary>
		/// <param name="factory"></param>
		/// <param name="docUI"></param>
		/// <returns></returns>
		private PostObject CreatePostObject (PostObjectSchemeFactory factory, string docUI)
		{
			// The identifier produced for the document must be non-empty, because it becomes the
			// object key and the ID or DOCID of every row.
			if (string.IsNullOrEmpty(docUI)) {
				throw new ArgumentNullException("docWE");
			}
			PostObject postObject = new PostObject(factory, new SupermagObject("UI", docUI));
			// Only columns named here are reported to FilterPostObjectList through
			// NeedRegisterColumn. A column set in CreateVirtualPackage but missing from these
			// lists would not be reported.
			RegisterTableAndCoumns("SMDOCUMENTS",
				"ID",
				"DOCTYPE",
				"BORNIN",
				"CLIENTINDEX",
				"CREATEDAT",
				"CURRENCYMULTORDER",
				"CURRENCYRATE",
				"CURRENCYTYPE",
				"DOCSTATE",
				"ISROUBLES",
				"LOCATION",
				"OPCODE",
				"PRICEROUNDMODE",
				"TOTALSUM",
				"TOTALSUMCUR");
			RegisterTableAndCoumns("SMWAYBILLSEXT",
				"ID",
				"DOCTYPE",
				"EDOID",
				"GOODSOWNER",
				"OURSELFCLIENT",
				"PAYCASH",
				"SUPPLIERDOC",
				"EXCHANGESTATE",
				"OURUTDID",
				"SUPPLIERUTDID",
				"UTDFUNCTION",
				"SHIPPER",
				"CONSIGNEE");
			RegisterTableAndCoumns("SMSPECWE",
				"DOCID",
				"DOCTYPE",
				"SPECITEM",
				"DISPLAYITEM",
				"ARTICLE",
				"ITEMPRICE",
				"ITEMPRICENOTAX",
				"ITEMPRICECUR",
				"QUANTITY",
				"TOTALPRICE",
				"TOTALPRICENOTAX",
				"TOTALPRICECUR",
				"VATRATE",
				"VATSUM");
			RegisterTableAndCoumns("SMSPECTOBACCOWE",
				"DOCID",
				"DOCTYPE",
				"SPECITEM",
				"MARKCODE",
				"BARCODE",
				"PACKAGECODE",
				"PACKBARCODE");
			return postObject;
		}

		private void ReadDocHeader (out DateTime docDate,
			out string locationInn, out string locationKpp,
			out string clientInn, out string clientKpp,
			out string supplierDoc,
			out string ourselfClientInn, out string ourselfClientKpp,
			out string utdFunction,
			out string consigneeInn, out string consigneeKpp,
			out string shipperInn, out string shipperKpp)
		{
			// The invoice header is read without the false flag. The optional elements that follow
			// are read with false and checked for null.
			XmlNode nodePostInvoice = _nodeDoc.FindNode("СвСчФакт");
			docDate = ToDate(nodePostInvoice.GetAttributeValue("ДатаСчФ"));
			supplierDoc = nodePostInvoice.GetAttributeValue("НомерСчФ");
			// The local location comes from the consignee, or from the buyer if there is no
			// consignee. Our own client comes from the buyer, or from the consignee if there is no
			// buyer. At least one of the two must be present.
			XmlNode nodeConsignee = nodePostInvoice.FindNode("ГрузПолуч", false);
			XmlNode nodeOurselfClientEntry = nodeConsignee;
			XmlNode nodeBuyerEntry = nodePostInvoice.FindNode("СвПокуп", false);
			if (nodeOurselfClientEntry == null) {
				nodeOurselfClientEntry = nodeBuyerEntry;
				if (nodeOurselfClientEntry == null) {
					throw new BaseException(@"Не задан грузополучатель <ГрузПолуч> и покупатель <СвПокуп>");
				}
			}
			if (nodeBuyerEntry == null) {
				nodeBuyerEntry = nodeOurselfClientEntry;
			}
			locationInn = GetClientINN(nodeOurselfClientEntry);
			locationKpp = GetClientKPP(nodeOurselfClientEntry);
			ourselfClientInn = GetClientINN(nodeBuyerEntry);
			ourselfClientKpp = GetClientKPP(nodeBuyerEntry);
			if (nodeConsignee != null) {
				consigneeInn = GetClientINN(nodeConsignee);
				consigneeKpp = GetClientKPP(nodeConsignee);
			} else {
				consigneeInn = consigneeKpp = string.Empty;
			}
			// The supplier comes from СвПрод, or from the shipper ГрузОтпр under ГрузОт if СвПрод
			// is absent. A file with neither is rejected.
			XmlNode nodeSupplierEntry = nodePostInvoice.FindNode("СвПрод", false);
			XmlNode nodeAmountOnCode = nodePostInvoice.FindNode("ГрузОт", false);
			XmlNode nodeShipperEntry = (nodeAmountOnCode == null) ? null : nodeAmountOnCode.FindNode("ГрузОтпр", false);
			if (nodeSupplierEntry == null) {
				nodeSupplierEntry = nodeShipperEntry;
				if (nodeSupplierEntry == null) {
					throw new BaseException(@"Не задан поставщик <СвПрод> и грузоотправитель <ГрузОтпр>");
				}
			}
			clientInn = GetClientINN(nodeSupplierEntry);
			clientKpp = GetClientKPP(nodeSupplierEntry);
			if (nodeShipperEntry != null) {
				shipperInn = GetClientINN(nodeShipperEntry);
				shipperKpp = GetClientKPP(nodeShipperEntry);
			} else {
				// When ГрузОт holds ОнЖе instead of a separate shipper, the shipper takes the
				// supplier's INN and KPP. With neither present, both stay empty.
				nodeShipperEntry = (nodeAmountOnCode == null) ? null : nodeAmountOnCode.FindNode("ОнЖе", false);
				if (nodeShipperEntry != null) {
					shipperInn = clientInn;
					shipperKpp = clientKpp;
				} else {
					shipperInn = shipperKpp = string.Empty;
				}
			}
			utdFunction = _nodeDoc.GetAttributeValue("Функция");
		}

		private string GetClientKPP(XmlNode node)
		{
			if (node == null) {
				throw new ArgumentNullException("node");
			}
			// Only legal-entity details carry a KPP here. A missing ИдСв, or an
			// individual-entrepreneur entry, gives an empty string.
			XmlNode nodeIdSv = node.FindNode("ИдСв", false);
			if (nodeIdSv == null) {
				return string.Empty;
			}
			XmlNode nodeSvUchl = nodeIdSv.FindNode("СвЮЛУч", false);
			if (nodeSvUchl == null) {
				return string.Empty;
			}
			return nodeSvUchl.GetAttributeValue("КПП");
		}

		/// <summary>
		/// Получить ИНН клиента.
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		private string GetClientINN (XmlNode node)
		{
			if (node == null) {
				throw new ArgumentNullException("node");
			}
			// Tries the legal-entity INN (ИННЮЛ) first, then the entrepreneur INN (ИННФЛ). If
			// neither element exists, it returns an empty string.
			XmlNode nodeIdSv = node.FindNode("ИдСв", false);
			if (nodeIdSv == null) {
				return string.Empty;
			}
			XmlNode nodeSvUchl = nodeIdSv.FindNode("СвЮЛУч", false);
			if (nodeSvUchl == null) {
				XmlNode nodeIP = nodeIdSv.FindNode("СвИП", false);
				if (nodeIP == null) {
					return string.Empty;
				}
				return nodeIP.GetAttributeValue("ИННФЛ");
			}
			return nodeSvUchl.GetAttributeValue("ИННЮЛ");
		}

		private DateTime ToDate (string date)
		{
			// Accepts only a two-digit day, two-digit month and four-digit year separated by dots.
			// Any other form makes ParseExact throw.
			return DateTime.ParseExact(date, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
		}

		void ClearRegisterList ()
		{
			// Replaces the map instead of clearing it, so a fresh register is built for each
			// CreateVirtualPackage call.
			_registerTablesAndColumns = new Dictionary<string, Dictionary<string, HashSet<string>>>();
		}

		void RegisterTableAndCoumns (string tableName, params string[] columnNames)
		{
			// Every registration goes under the "UI" schema name. The interface methods below look
			// tables up by that same name.
			RegisterTable("UI", tableName);
			for (int i = 0; i < columnNames.Length; i++) {
				RegisterTableColumn("UI", tableName, columnNames[i]);
			}
		}


		/// <summary>
		/// Пометить имя таблицы таблицы которую необходимо заполнить
		/// </summary>
		/// <param name="schemaName"></param>
		/// <param name="tableName"></param>
		void RegisterTable (string schemaName, string tableName)
		{
			Dictionary<string, HashSet<string>> tableCollection;
			// Missing levels are created as needed, and registering the same table again leaves
			// its columns in place.
			if (!_registerTablesAndColumns.TryGetValue(schemaName, out tableCollection)) {
				tableCollection = new Dictionary<string, HashSet<string>>();
				_registerTablesAndColumns.Add(schemaName, tableCollection);
			}
			if (!tableCollection.ContainsKey(tableName)) {
				tableCollection.Add(tableName, new HashSet<string>());
			}
		}

		/// <summary>
		/// Пометить поле которое необходимо заполнить
		/// </summary>
		/// <param name="schemaName"></param>
		/// <param name="tableName"></param>
		/// <param name="columnName"></param>
		void RegisterTableColumn (string schemaName, string tableName, string columnName)
		{
			Dictionary<string, HashSet<string>> tableCollection;
			if (!_registerTablesAndColumns.TryGetValue(schemaName, out tableCollection)) {
				tableCollection = new Dictionary<string, HashSet<string>>();
				_registerTablesAndColumns.Add(schemaName, tableCollection);
			}
			HashSet<string> fieldCollection;
			if (!tableCollection.TryGetValue(tableName, out fieldCollection)) {
				fieldCollection = new HashSet<string>();
				tableCollection.Add(tableName, fieldCollection);
			}
			// HashSet.Add ignores duplicates, so a column registered twice is stored once.
			fieldCollection.Add(columnName);
		}

		/// <summary>
		/// Нужно ли заполнять используемую схему документов таблицу
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="xmlSchemaName"></param>
		/// <param name="schemaKey"></param>
		/// <returns></returns>
		bool IRegisterFillData.NeedRegisterTable (string tableName, string xmlSchemaName, SupermagObject schemaKey)
		{
			Dictionary<string, HashSet<string>> tableCollection;
			// An unknown schema or table answers false rather than throwing.
			if (!_registerTablesAndColumns.TryGetValue(xmlSchemaName, out tableCollection)) {
				return false;
			}
			return tableCollection.ContainsKey(tableName);
		}

		/// <summary>
		/// Нужно ли заполнять используемую схему документов таблицу
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="columnName"></param>
		/// <param name="xmlSchemaName"></param>
		/// <param name="schemaKey"></param>
		/// <returns></returns>
		bool IRegisterFillData.NeedRegisterColumn (string tableName, string columnName, string xmlSchemaName, SupermagObject schemaKey)
		{
			Dictionary<string, HashSet<string>> tableCollection;
			if (!_registerTablesAndColumns.TryGetValue(xmlSchemaName, out tableCollection)) {
				return false;
			}
			HashSet<string> fieldCollection;
			if (!tableCollection.TryGetValue(tableName, out fieldCollection)) {
				return false;
			}
			return fieldCollection.Contains(columnName);
		}


		#region Получение информации о файле

		/// <summary>
		/// Получить информацию о файле ФНС
		/// </summary>
		/// <param name="packagePath">Путь к файлу</param>
		/// <returns>Информация о файле</returns>
		public static ReadOnlyCollection<PostObjectRecord> GetPostObjectInfo (string packagePath)
		{
			// Builds a decoder with no receiver id, so any valid file loads whatever its ИдПол.
			// The result is the file's ИдФайл under the type "WE".
			UtdFnsDecoder decoder = new UtdFnsDecoder();
			decoder.Load(packagePath);
			return Array.AsReadOnly(new[] { new PostObjectRecord("WE", decoder._eDocId) });
		}

		#endregion


		#region Файл квитанции/уведомления

		/// <summary>
		/// Файл является квитанцией
		/// </summary>
		public bool IsConfirmPackage
		{
			// True only after Load has found ИнфПок, which is the same condition that leaves
			// _nodeDoc unset.
			get { return (_nodeReplyInfo != null); }
		}

		/// <summary>
		/// Decode confirm
		/// </summary>
		public UDConfirmData DecodeConfirm ()
		{
			if (!IsConfirmPackage) {
				throw new InvalidOperationException("Не вызван UtdFnsDecoder.Load");
			}
			// Invoice number and date come from СодФХЖ4. An empty number is rejected, and a badly
			// formatted date throws from ToDate.
			XmlNode nodeSvOperDocDescr = _nodeReplyInfo.FindNode("СодФХЖ4", true);
			string necID = nodeSvOperDocDescr.GetAttributeValue("НомСчФИнфПр");
			if (string.IsNullOrEmpty(necID)) {
				throw new BaseException(@"Не задан номер счёт-фактуры [Файл.ИнфПок.СодФХЖ4.НомСчФИнфПр]");
			}
			DateTime docDate = ToDate(nodeSvOperDocDescr.GetAttributeValue("ДатаСчФИнфПр"));
			XmlNode nodeSvPol = nodeSvOperDocDescr.FindNode("СвПрин");
			XmlNode nodeOperResult = nodeSvPol.FindNode("КодСодОпер");
			string status = nodeOperResult.GetAttributeValue("КодИтога");
			UtdExchangeState exchangeState;
			// The result code maps "1" to ConfirmReception, "2" to Refused and "3" to Accepted.
			// Any other code, including an empty one, stops decoding.
			switch (status) {
				case "1":
					exchangeState = UtdExchangeState.ConfirmReception;
					break;
				case "3":
					exchangeState = UtdExchangeState.Accepted;
					break;
				case "2":
					exchangeState = UtdExchangeState.Refused;
					break;
				default:
					throw new BaseException("Недопустимое значение [СвПрин.КодСодОпер.КодИтога]={0}", status);
			}
			UDConfirmData data = new UDConfirmData(necID, docDate, exchangeState);
			return data;
		}

		#endregion


	}
}
