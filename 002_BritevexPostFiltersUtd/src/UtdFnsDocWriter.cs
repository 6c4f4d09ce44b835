/*
 * Builds an XmlDocument in the UPD XML layout, with a "Файл" root at form version 5.01. AppendRoot
 * must run first, because every other append method writes under _root. The caller then takes one
 * of two paths. The reply path calls AppendReply and writes the buyer's response with КНД 1115132.
 * The invoice path calls AppendClients, then AppendDocHeader, then AppendSpecItem once per line,
 * and writes the seller's document with КНД 1115131. The ids stored by AppendReply or
 * AppendClients feed the package name, which both name properties build lazily and cache in the
 * single _packageName field. Counterparty names and item names are cut to 1000 characters. VAT
 * rates and article key types outside the accepted sets throw BaseException.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using Britevex.Core;
using Britevex.Interfaces;
using Britevex.Objects;
using Britevex.Server;
using Britevex.Post.Filters.Xml;

namespace Britevex.Post.Filters.Utd
{
	internal class UtdFnsDocWriter : XmlDocument, IUtdDocWriter
	{
		/// <summary>
		/// Result codes for the КодИтога attribute. AppendReply writes Success for a Confirmed
		/// state and Reject for any other state.
		/// </summary>
		public const string ResultCode_Success = "1";
		public const string ResultCode_Difference = "2";
		public const string ResultCode_Reject = "3";

		private XmlElement _root;
		private XmlElement _document;
		private XmlElement _specification;
		/// <summary>
		/// Set by AppendReply or AppendClients. Must be set before either package name is first
		/// read, because the name is built from it.
		/// </summary>
		private string _ourUtdId;
		private string _supplierUtdId;
		private string _packageName;

		public void AppendRoot()
		{
			// A second call throws, so the declaration and the root are added only once.
			if (_root != null)
				throw new InvalidOperationException("UtdFnsDocWriter.AppendRoot");

			AppendChild(CreateXmlDeclaration("1.0", "windows-1251", null));
			_root = CreateElement("Файл");
			AppendChild(_root);

			_root.Attributes.Append(CreateAttributeSimple("ВерсФорм", "5.01"));
			// The program version text is built from a new ZentemexVersion formatted by
			// CheckZentemexVersion.
			_root.Attributes.Append(CreateAttributeSimple("ВерсПрог", "Супермаг+ " + CheckZentemexVersion.FormatVersion(new ZentemexVersion())));
		}

		public void AppendReply(ReplyHeaderRecord data)
		{
			if (data == null)
				throw new ArgumentNullException("data");

			// The ids are stored before ConfirmPackageName is read on the next line, since the
			// name is built from them on first access.
			_ourUtdId = data.OurUtdId;
			_supplierUtdId = data.SupplierUtdId;

			_root.Attributes.Append(CreateAttributeSimple("ИдФайл", ConfirmPackageName));

			var nodeSide = CreateElement("СвУчДокОбор");
			_root.AppendChild(nodeSide);
			nodeSide.Attributes.Append(CreateAttributeSimple("ИдОтпр", data.OurUtdId));
			nodeSide.Attributes.Append(CreateAttributeSimple("ИдПол", data.SupplierUtdId));

			var nodeInfPok = CreateElement("ИнфПок");
			_root.AppendChild(nodeInfPok);
			nodeInfPok.Attributes.Append(CreateAttributeSimple("КНД", "1115132"));
			// Date and time use dots, as in "31.01.2024" and "14.05.09". Each comes from its own
			// DateTime.Now call.
			nodeInfPok.Attributes.Append(CreateAttributeSimple("ДатаИнфПок", DateTime.Now.ToString("dd.MM.yyyy")));
			nodeInfPok.Attributes.Append(CreateAttributeSimple("ВремИнфПок", DateTime.Now.ToString("HH.mm.ss")));
			nodeInfPok.Attributes.Append(CreateAttributeSimple("НаимЭконСубСост", data.OurselfClientName));

			var nodeGenerator = CreateElement("СодФХЖ4");
			nodeInfPok.AppendChild(nodeGenerator);
			// The function "СЧФДОП" gets the combined invoice and shipping document name. Any
			// other function value gets the shipping-document name only.
			var generatorName = data.UtdFunction == "СЧФДОП" ? "Счет-фактура и документ об отгрузке товаров (выполнении работ), передаче имущественных прав (документ об оказании услуг)" : "Документ об отгрузке товаров (выполнении работ), передаче имущественных прав (документ об оказании услуг)";
			nodeGenerator.Attributes.Append(CreateAttributeSimple("НаимДокОпрПр", generatorName));
			nodeGenerator.Attributes.Append(CreateAttributeSimple("Функция", data.UtdFunction));
			if (!string.IsNullOrEmpty(data.SupplierInvoice))
				nodeGenerator.Attributes.Append(CreateAttributeSimple("НомСчФИнфПр", data.SupplierInvoice));
			// If the supplier invoice date is missing, today's date is written instead.
			nodeGenerator.Attributes.Append(CreateAttributeSimple("ДатаСчФИнфПр", (data.SupplierInvoiceDate ?? DateTime.Now).ToString("dd.MM.yyyy")));

			var nodeAccept = CreateElement("СвПрин");
			nodeGenerator.AppendChild(nodeAccept);

			var nodeAcceptRes = CreateElement("КодСодОпер");
			nodeAccept.AppendChild(nodeAcceptRes);
			// Confirmed maps to "1". Every other state maps to "3", so ResultCode_Difference is
			// never produced here.
			nodeAcceptRes.Attributes.Append(CreateAttributeSimple("КодИтога", data.Result == UtdExchangeState.Confirmed ? ResultCode_Success : ResultCode_Reject));
		}
		
		public void AppendReplyAcceptedItem(string docWI, ReplyItemRecord item)
		{
		}

		public void AppendClients(string ourUtdId, string supplierUtdId)
		{
			_ourUtdId = ourUtdId;
			_supplierUtdId = supplierUtdId;
			
			var nodeSide = CreateElement("СвУчДокОбор");
			_root.AppendChild(nodeSide);
			// PackageName is read after both ids are stored, so they appear in the ИдФайл value.
			_root.Attributes.Append(CreateAttributeSimple("ИдФайл", PackageName));
			// Both ids must be non-empty, otherwise BaseException is thrown.
			if (string.IsNullOrEmpty(ourUtdId)) throw new BaseException("Не заполнено поле «Собственный идентификатор участника обмена УПД»");
			if (string.IsNullOrEmpty(supplierUtdId)) throw new BaseException("Не заполнено поле «Идентификатор участника обмена УПД поставщика»");
			nodeSide.Attributes.Append(CreateAttributeSimple("ИдОтпр", ourUtdId));
			nodeSide.Attributes.Append(CreateAttributeSimple("ИдПол", supplierUtdId));
		}

		public void AppendDocHeader(string supplierInvoice, DateTime? supplInvoiceCreate,
			string ourselfClientName, string ourselfClientInn, string ourselfClientKpp,
			string clientName, string clientInn, string clientKpp,
			string shipperName, string shipperInn, string shipperKpp,
			string consigneeName, string consigneeInn, string consigneeKpp)
		{
			// Our own and the client's name and INN, plus the invoice number and date, are
			// required. KPP values and the shipper and consignee parties are optional.
			if (string.IsNullOrEmpty(ourselfClientName))
				throw new ArgumentException("Не задан собственный контрагент");

			if (string.IsNullOrEmpty(ourselfClientInn))
				throw new ArgumentException("Не задан ИНН собственного контрагента");

			if (string.IsNullOrEmpty(clientName))
				throw new ArgumentException("Не задан контрагент");

			if (string.IsNullOrEmpty(clientInn))
				throw new ArgumentException("Не задан ИНН контрагента");

			if (string.IsNullOrEmpty(supplierInvoice))
				throw new ArgumentException("Не задан номер счета-фактуры поставщика");

			if (!supplInvoiceCreate.HasValue)
				throw new ArgumentException("Не задана дата счета-фактуры поставщика");

			if (ourselfClientName.Length > 1000)
				ourselfClientName = ourselfClientName.Substring(0, 1000);

			// Resetting the field makes the next AppendSpecItem open a new ТаблСчФакт under this
			// Документ, instead of adding to a previous one.
			_specification = null;
			_document = CreateElement("Документ");
			_root.AppendChild(_document);
			_document.Attributes.Append(CreateAttributeSimple("КНД", "1115131"));
			_document.Attributes.Append(CreateAttributeSimple("Функция", "СЧФДОП"));
			_document.Attributes.Append(CreateAttributeSimple("ДатаИнфПр", DateTime.Today.ToString("dd.MM.yyyy")));
			_document.Attributes.Append(CreateAttributeSimple("ВремИнфПр", DateTime.Now.ToString("HH.mm.ss")));
			_document.Attributes.Append(CreateAttributeSimple("НаимЭконСубСост", ourselfClientName));

			var generator = CreateElement("СвСчФакт");
			_document.AppendChild(generator);
			generator.Attributes.Append(CreateAttributeSimple("НомерСчФ", supplierInvoice));
			generator.Attributes.Append(CreateAttributeSimple("ДатаСчФ", supplInvoiceCreate.Value.ToString("dd.MM.yyyy")));
			// ISO 4217 numeric code 643 (Russian ruble) is always written.
			generator.Attributes.Append(CreateAttributeSimple("КодОКВ", "643"));

			var nodeClient = CreateElement("СвПокуп");
			generator.AppendChild(nodeClient);
			WriteClient(nodeClient, clientName, clientInn, clientKpp);

			var nodeSelf = CreateElement("СвПрод");
			generator.AppendChild(nodeSelf);
			// The buyer block is written before the seller block. Our own organisation fills the
			// seller role.
			WriteClient(nodeSelf, ourselfClientName, ourselfClientInn, ourselfClientKpp);

			// The shipper block is written only when both its INN and name are non-empty. The
			// consignee block below follows the same rule.
			if (!string.IsNullOrEmpty(shipperInn) && !string.IsNullOrEmpty(shipperName))
			{
				var nodeShipper = CreateElement("ГрузОт");
				generator.AppendChild(nodeShipper);
				WriteClient(nodeShipper, shipperName, shipperInn, shipperKpp);
			}

			if (!string.IsNullOrEmpty(consigneeInn) && !string.IsNullOrEmpty(consigneeName))
			{
				var nodeConsignee = CreateElement("ГрузПолуч");
				generator.AppendChild(nodeConsignee);
				WriteClient(nodeConsignee, consigneeName, consigneeInn, consigneeKpp);
			}
		}

		/// <summary>
		/// Wraps the party in ИдСв/СвЮЛУч. The name is cut to 1000 characters, and KPP is omitted
		/// when empty.
		/// </summary>
		private void WriteClient(XmlElement nodeClient, string name, string inn, string kpp)
		{
			var nodeId = CreateElement("ИдСв");
			nodeClient.AppendChild(nodeId);
			var nodeJur = CreateElement("СвЮЛУч");
			nodeId.AppendChild(nodeJur);
			if (name.Length > 1000)
				name = name.Substring(0, 1000);
			nodeJur.Attributes.Append(CreateAttributeSimple("НаимОрг", name));
			nodeJur.Attributes.Append(CreateAttributeSimple("ИННЮЛ", inn));
			if (!string.IsNullOrEmpty(kpp))
				nodeJur.Attributes.Append(CreateAttributeSimple("КПП", kpp));
		}

		/// <summary>
		/// Requires AppendDocHeader to have run, because items go under _document. The table
		/// element is created on the first item after each header.
		/// </summary>
		public void AppendSpecItem(int displayItem, string articleKey, UtdArticleKey articleKeyType, string cardName, decimal quantity, decimal? priceNoTax, decimal? totalPriceNoTax, int vatRate, decimal vatSum, decimal? totalPrice, List<string> marks)
		{
			if (_specification == null)
			{
				_specification = CreateElement("ТаблСчФакт");
				_document.AppendChild(_specification);
			}

			cardName = cardName ?? string.Empty;
			if (cardName.Length > 1000)
				cardName = cardName.Substring(0, 1000);

			var nodeItem = CreateElement("СведТов");
			_specification.AppendChild(nodeItem);
			nodeItem.Attributes.Append(CreateAttributeSimple("НомСтр", displayItem.ToString()));
			nodeItem.Attributes.Append(CreateAttributeSimple("НаимТов", cardName));
			// Quantity and price use XmlHelper.ToDecimal's default form. The totals and VAT sum
			// are written with 2 decimals.
			nodeItem.Attributes.Append(CreateAttributeSimple("КолТов", XmlHelper.ToDecimal(quantity)));
			if (priceNoTax != null)
				nodeItem.Attributes.Append(CreateAttributeSimple("ЦенаТов", XmlHelper.ToDecimal(priceNoTax.Value)));
			if (totalPriceNoTax != null)
				nodeItem.Attributes.Append(CreateAttributeSimple("СтТовБезНДС", XmlHelper.ToDecimal(totalPriceNoTax.Value, 2)));
			// An unsupported rate throws here, after the item node has already been attached.
			nodeItem.Attributes.Append(CreateAttributeSimple("НалСт", FormatVatRate(vatRate)));
			if (totalPrice != null)
				nodeItem.Attributes.Append(CreateAttributeSimple("СтТовУчНал", XmlHelper.ToDecimal(totalPrice.Value, 2)));

			// Every item is written as excise-free.
			var nodeExcise = CreateElement("Акциз");
			nodeItem.AppendChild(nodeExcise);
			var nodeBezAkciz = CreateElement("БезАкциз");
			nodeExcise.AppendChild(nodeBezAkciz);
			nodeBezAkciz.AppendChild(CreateTextNode("без акциза"));

			// The VAT amount sits in a СумНал element nested inside another СумНал.
			var nodeNal = CreateElement("СумНал");
			nodeItem.AppendChild(nodeNal);
			var nodeNalSum = CreateElement("СумНал");
			nodeNal.AppendChild(nodeNalSum);
			nodeNalSum.AppendChild(CreateTextNode(XmlHelper.ToDecimal(vatSum, 2)));

			var nodeStrVal = CreateElement("ИнфПолФХЖ2");
			nodeItem.AppendChild(nodeStrVal);
			// Only UtdArticleKey.Barcode passes FormatArtKeyType. Any other key type throws.
			nodeStrVal.Attributes.Append(CreateAttributeSimple("Идентиф", FormatArtKeyType(articleKeyType)));
			nodeStrVal.Attributes.Append(CreateAttributeSimple("Значен", articleKey));

			// The marking block appears only for a non-empty list. Each mark becomes one КИЗ
			// element, in list order.
			if (!Safe.IsEmpty(marks))
			{
				var nodeMarking = CreateElement("ДопСведТов");
				nodeItem.AppendChild(nodeMarking);
				var nodeMarkingCodes = CreateElement("НомСредИдентТов");
				nodeMarking.AppendChild(nodeMarkingCodes);
				nodeMarkingCodes.Attributes.Append(CreateAttributeSimple("ИдентТрансУпак", "cis"));

				for (var i = 0; i < marks.Count; i++)
				{
					var nodeMark = CreateElement("КИЗ");
					nodeMarkingCodes.AppendChild(nodeMark);
					nodeMark.AppendChild(CreateTextNode(marks[i]));
				}
			}
		}

		private string FormatArtKeyType(UtdArticleKey articleKeyType)
		{
			switch (articleKeyType)
			{
				case UtdArticleKey.Barcode:
					return "штрихкод";
			}
			throw new BaseException("Недопустимый тип ключа товара: [{0}]", articleKeyType.ToString());
		}
	
		private string FormatVatRate(int vatRate)
		{
			// A rate from the listed set is written with a percent sign, so 20 becomes "20%". Any
			// other value throws.
			if (vatRate.In(0, 10, 18, 20))
				return vatRate + "%";
			
			throw new BaseException("Недопустимая ставка НДС: [{0}]", vatRate);
		}

		/// <summary>
		/// The name is built on first access from the two ids, the current day and a new GUID, then
		/// cached for this instance. For example:
		/// ON_NSCHFDOPPOKMARK_&lt;supplier&gt;_&lt;our&gt;_20240131_&lt;GUID&gt;, all upper-cased.
		/// </summary>
		public string ConfirmPackageName
		{
			get
			{
				// This cache is shared with PackageName, so whichever property is read first fixes
				// the name that both of them return.
				if (string.IsNullOrEmpty(_packageName))
					_packageName = ("ON_NSCHFDOPPOKMARK_" + _supplierUtdId + "_" + _ourUtdId + "_" + DateTime.Today.ToString("yyyyMMdd") + "_" + Guid.NewGuid().ToString()).ToUpperInvariant();
				return _packageName;
			}
		}

		public string PackageName
		{
			get
			{
				// Returns the ON_NSCHFDOPPRMARK_ form only if ConfirmPackageName has not been read
				// earlier on this instance.
				if (string.IsNullOrEmpty(_packageName))
					_packageName = ("ON_NSCHFDOPPRMARK_" + _supplierUtdId + "_" + _ourUtdId + "_" + DateTime.Today.ToString("yyyyMMdd") + "_" + Guid.NewGuid().ToString()).ToUpperInvariant();
				return _packageName;
			}
		}

		#region private methods

		/// <summary>
		/// Creates the attribute through this document, so it can be attached to this document's
		/// elements.
		/// </summary>
		private XmlAttribute CreateAttributeSimple(string name, string value)
		{
			var result = CreateAttribute(name);
			result.Value = value;
			return result;
		}

		/// <summary>
		/// Returns an element whose only child is a text node holding the value.
		/// </summary>
		private XmlElement CreateElementSimple(string name, string value)
		{
			var result = CreateElement(name);
			result.AppendChild(CreateTextNode(value));
			return result;
		}

		#endregion
	}
}
