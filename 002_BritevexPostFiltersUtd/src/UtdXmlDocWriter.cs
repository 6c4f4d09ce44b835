/*
 * Builds the same UTD acceptance-reply package as XML by extending XmlDocument, so the writer is
 * itself the document being filled. The call order matches the JSON writer: AppendRoot once,
 * AppendReply per reply, then AppendReplyAcceptedItem for that reply's items. The fields _root,
 * _reply and _accepted are cursors into the tree. Compared with the JSON form, dates are written
 * without time, decimals use XmlHelper.ToDecimal, PACKAGE carries an SMVersion attribute, and
 * marks become PACKAGECODE or MARKCODE child elements in enumeration order.
 */
#region Using directives

using System;
using System.Linq;
using System.Xml;
using System.Reflection;

using Britevex.Core;
using Britevex.Objects;

#endregion


namespace Britevex.Post.Filters.Utd
{
	#region Implements UtdXmlDocWriter

	public class UtdXmlDocWriter : XmlDocument, IUtdDocWriter
	{
		private const string _tagPackage		= "PACKAGE";
		private const string _tagReply			= "REPLY";
		private const string _tagAccepted		= "ACCEPTED";
		private const string _tagItem			= "ITEM";
		private const string _tagMarks			= "MARKS";
		private const string _tagOSUCodes		= "OSUCODES";
		private readonly IUtdConfirmSchema _uiConfirmSchema;

		/// <summary>
		/// Set once by AppendRoot. _reply is replaced by each AppendReply, and _accepted is reset
		/// there.
		/// </summary>
		private XmlElement _root;
		private XmlElement _reply;
		private XmlElement _accepted;

		public UtdXmlDocWriter(IUtdConfirmSchema uiConfirmSchema)
		{
			if (uiConfirmSchema == null)
			{
				throw new ArgumentNullException("uiConfirmSchema");
			}

			_uiConfirmSchema = uiConfirmSchema;
		}

		/// <summary>
		/// The XML declaration is appended before PACKAGE because XmlDocument accepts a declaration
		/// only as the first node. A second call throws InvalidOperationException.
		/// </summary>
		public void AppendRoot()
		{
			if (_root != null)
			{
				throw new InvalidOperationException("UtdXmlDocWriter.AppendRoot");
			}

			AppendChild(CreateXmlDeclaration("1.0", "UTF-8", null));

			_root = CreateElement(_tagPackage);
			AppendChild(_root);

			string dummyGuid = Guid.NewGuid().ToString();

			_root.Attributes.Append(CreateAttributeSimple("name", dummyGuid));
			// SMVersion holds the string built by CheckZentemexVersion.FormatVersion.
			_root.Attributes.Append(CreateAttributeSimple("SMVersion", CheckZentemexVersion.FormatVersion(new ZentemexVersion())));
		}

		/// <summary>
		/// Element order is fixed as ID, CREATEDAT, RESULT, an optional ANSWERTYPE, EDOID, then the
		/// supplier fields. This differs from the JSON property order, where EDOID precedes
		/// CREATEDAT.
		/// </summary>
		public void AppendReply(ReplyHeaderRecord data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			_accepted = null;

			_reply = CreateElement(_tagReply);
			_root.AppendChild(_reply);

			_reply.Attributes.Append(CreateAttributeSimple("description", "Результат приемки"));
			_reply.AppendChild(CreateElementSimple("ID", data.ZentemexObject.ObjectType + data.ZentemexObject.ObjectId));

			// ToDateNoTime drops the time part, unlike the date-time strings in the JSON writer.
			_reply.AppendChild(CreateElementSimple("CREATEDAT", XmlHelper.ToDateNoTime(data.DocDate)));
			_reply.AppendChild(CreateElementSimple("RESULT", Convert.ToString((int)data.Result)));

			if (data.Result == UtdExchangeState.ReplyXml)
			{
				_reply.AppendChild(CreateElementSimple("ANSWERTYPE", "УКД"));
			}

			_reply.AppendChild(CreateElementSimple("EDOID", data.EdoId));

			_reply.AppendChild(CreateElementSimple("SUPPLIERDOC", data.SupplierDoc));

			_reply.AppendChild(CreateElementSimple("SUPPLIERINVOICE", data.SupplierInvoice));
			// Without a supplier invoice date, the element is still written, but empty.
			_reply.AppendChild(CreateElementSimple("SUPPLINVOICECREATE", data.SupplierInvoiceDate.HasValue ? XmlHelper.ToDateNoTime(data.SupplierInvoiceDate.Value) : string.Empty));
			// The cast selects Convert.ToString(object), which turns null into an empty string.
			_reply.AppendChild(CreateElementSimple("SUPPLIERCORRECTINVOICE", Convert.ToString((object)data.SupplierCorrectInvoice)));

			if (data.DocDateWI.HasValue)
			{
				_reply.AppendChild(CreateElementSimple("CREATEDATWI", XmlHelper.ToDateNoTime(data.DocDateWI.Value)));
			}

			if (_uiConfirmSchema.UseClientData)
			{
				_reply.AppendChild(CreateElementSimple("CLIENTINN", data.ClientInn));
				_reply.AppendChild(CreateElementSimple("CLIENTKPP", data.ClientKpp));
				_reply.AppendChild(CreateElementSimple("CLIENTGLN", data.ClientGln));
			}

			if (_uiConfirmSchema.UseOurClientData)
			{
				_reply.AppendChild(CreateElementSimple("OURCLIENTINN", data.OurClientInn));
				_reply.AppendChild(CreateElementSimple("OURCLIENTKPP", data.OurClientKpp));
				_reply.AppendChild(CreateElementSimple("OURCLIENTGLN", data.OurClientGln));
			}

			if (_uiConfirmSchema.UseLocationData)
			{
				_reply.AppendChild(CreateElementSimple("LOCATIONGLN", data.LocationGln));
			}
		}

		/// <summary>
		/// Appends one ITEM under the current reply's ACCEPTED. docWI is used only when the first
		/// item creates ACCEPTED.
		/// </summary>
		public void AppendReplyAcceptedItem(string docWI, ReplyItemRecord item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}

			if (_reply == null)
			{
				throw new InvalidOperationException("UtdXmlDocWriter.AppendReplyAcceptedItem");
			}

			// ACCEPTED is created lazily, so a reply with no items has no ACCEPTED element.
			if (_accepted == null)
			{
				_accepted = CreateElement(_tagAccepted);
				_accepted.Attributes.Append(CreateAttributeSimple("docWI", docWI));

				_reply.AppendChild(_accepted);
			}

			// ITEM is attached before its children are built. If the article key type is invalid,
			// an empty ITEM stays in the document.
			var xmlItem = CreateElement(_tagItem);
			_accepted.AppendChild(xmlItem);

			string acKey;
			switch (item.ArticleKeyType)
			{
			case UtdArticleKey.Article:
				acKey = "ARTICLE";
				break;

			case UtdArticleKey.Barcode:
				acKey = "BARCODE";
				break;

			case UtdArticleKey.SupplierArticle:
				acKey = "SUPPLIERARTICLE";
				break;

			default:
				throw new ArgumentException("Некорректное значение " + item.ArticleKeyType.ToString(), "articleKeyType");
			}
			xmlItem.AppendChild(CreateElementSimple(acKey, item.ArticleKey));
			xmlItem.AppendChild(CreateElementSimple("QUANTITY", XmlHelper.ToDecimal(item.Quantity)));

			// Optional specification elements sit between QUANTITY and MARKS.
			AddOptionalFields(xmlItem, item);

			// MARKS and OSUCODES are always emitted, and stay empty when the item has no codes.
			var xmlMarks = CreateElement(_tagMarks);
			xmlItem.AppendChild(xmlMarks);
			if (item.Marks != null)
			{
				foreach (var kvp in item.Marks)
				{
					// For example, {"A": true, "B": false} yields
					// <PACKAGECODE>A</PACKAGECODE><MARKCODE>B</MARKCODE>, in enumeration order.
					xmlMarks.AppendChild(CreateElementSimple(kvp.Value ? "PACKAGECODE" : "MARKCODE", kvp.Key));
				}
			}

			var xmlOSU = CreateElement(_tagOSUCodes);
			xmlItem.AppendChild(xmlOSU);
			if (item.OSUCodes != null)
			{
				foreach (var osu in item.OSUCodes)
				{
					xmlOSU.AppendChild(CreateElementSimple("OSUCODE", osu));
				}
			}
		}

		/// <summary>
		/// Uses the same reflection selection as the JSON writer. String and int values go through
		/// Convert.ToString, decimal values through XmlHelper.ToDecimal, and other types throw
		/// BaseException.
		/// </summary>
		private void AddOptionalFields(XmlElement parentNode, ReplyItemRecord item)
		{
			var fields = typeof(ReplyItemRecord).GetFields(BindingFlags.Instance | BindingFlags.Public);
			var type = typeof(ReplyItemRecord);
			for (int ii = 0; ii < fields.Length; ++ii)
			{
				var attrib = Attribute.GetCustomAttribute(fields[ii], typeof(DisplayFieldAttribute)) as DisplayFieldAttribute;
				if (attrib != null)
				{
					var fieldName = attrib.FieldName;
					if (_uiConfirmSchema.UseSpecificationField(fieldName))
					{
						var tFld = type.GetField(fields[ii].Name);
						var value = tFld.GetValue(item);
						if (tFld.FieldType == typeof(string) || tFld.FieldType == typeof(int))
						{
							parentNode.AppendChild(CreateElementSimple(fieldName, Convert.ToString(value)));
						}
						else if (tFld.FieldType == typeof(decimal))
						{
							parentNode.AppendChild(CreateElementSimple(fieldName, XmlHelper.ToDecimal(Convert.ToDecimal(value))));
						}
						else
						{
							throw new BaseException("Не поддерживаемый тип данных");
						}
					}
				}
			}
		}

		private XmlAttribute CreateAttributeSimple(string name, string value)
		{
			var result = CreateAttribute(name);
			result.Value = value;
			return result;
		}

		/// <summary>
		/// A text node is escaped on serialization, so values containing &lt; or &amp; stay
		/// well-formed.
		/// </summary>
		private XmlElement CreateElementSimple(string name, string value)
		{
			var result = CreateElement(name);
			result.AppendChild(CreateTextNode(value));
			return result;
		}

		/// <summary>
		/// Wraps the value in a CDATA section instead of an escaped text node.
		/// </summary>
		private XmlElement CreateElementCData(string name, string value)
		{
			var result = CreateElement(name);
			result.AppendChild(CreateCDataSection(value));
			return result;
		}
	}
	#endregion
}
