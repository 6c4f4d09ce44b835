/*
 * Turns a confirmation XML document into a lazy sequence of UDConfirmData, one item for each REPLY
 * element under PACKAGE. Each reply supplies a UD object id and a result. Its ACCEPTED/ITEM
 * children add specification rows keyed by the field that the schema's ArticleKey selects, each
 * with a quantity and any marking codes. ReadAll is an iterator, so parsing happens only as the
 * caller enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Britevex.Core;
using Britevex.Objects;
using Britevex.Post.Filters.Xml;

namespace Britevex.Post.Filters.Utd
{
	internal class UDConfirmXmlReader
	{
		public const string TagPackage = "PACKAGE";
		public const string TagReply = "REPLY";
		private const string _tagAccepted = "ACCEPTED";
		private const string _tagItem = "ITEM";
		private const string _tagMarks = "MARKS";

		private readonly XmlFilterDocument _document;
		private readonly IUtdConfirmSchema _confirmSchema;

		public UDConfirmXmlReader(XmlFilterDocument document, IUtdConfirmSchema confirmSchema)
		{
			if (document == null)
				throw new ArgumentNullException("document");
			if (confirmSchema == null)
				throw new ArgumentNullException("confirmSchema");
			_document = document;
			_confirmSchema = confirmSchema;
		}

		public IEnumerable<UDConfirmData> ReadAll()
		{
			XmlNode package = XmlHelper.FindNode(_document, TagPackage, true);
			XmlNode reply = XmlHelper.FindNode(package, TagReply, true);
			while (reply != null)
			{
				string id = XmlHelper.GetValue(reply, "ID");
				ZentemexObject sId;
				// A leading "UD" is stripped only when more characters follow it: "UD123" gives
				// "123", while "UD" or "123" is kept whole.
				if (id.Length > 2 && id.Substring(0, 2) == "UD")
					sId = new ZentemexObject("UD", id.Substring(2));
				else
					sId = new ZentemexObject("UD", id);
				UtdExchangeState conRes = SafeConvert.ToType<UtdExchangeState>(XmlHelper.GetValue(reply, "RESULT"));
				UDConfirmData data = new UDConfirmData(_confirmSchema.ArticleKey, sId, conRes);
				XmlNode acc = XmlHelper.FindNode(reply, _tagAccepted, false);
				if (acc != null)
				{
					XmlNode item = XmlHelper.FindNode(acc, _tagItem, false);
					while (item != null)
					{
						string val;
						// An unrecognised ArticleKey yields an empty key rather than an error.
						switch (_confirmSchema.ArticleKey)
						{
							case UtdArticleKey.Article:
								val = XmlHelper.GetValue(item, "ARTICLE");
								break;
							case UtdArticleKey.Barcode:
								val = XmlHelper.GetValue(item, "BARCODE");
								break;
							case UtdArticleKey.SupplierArticle:
								val = XmlHelper.GetValue(item, "SUPPLIERARTICLE");
								break;
							default:
								val = string.Empty;
								break;
						}
						decimal quantity = XmlHelper.GetDecimalValue(item, "QUANTITY");
						XmlNode mark = XmlHelper.FindNode(item, _tagMarks, false);
						// MARKCODE values are added first and PACKAGECODE values after them. Blank
						// entries are skipped and the rest trimmed, so " AB1 " is stored as "AB1".
						List<string> cods = new List<string>();
						if (mark != null)
						{
							XmlNode markItem = XmlHelper.FindNode(mark, "MARKCODE", false);
							while (markItem != null)
							{
								string markCod = markItem.InnerText;
								if (!string.IsNullOrWhiteSpace(markCod))
									cods.Add(markCod.Trim());
								markItem = XmlHelper.NextNode(markItem, "MARKCODE");
							}
							markItem = XmlHelper.FindNode(mark, "PACKAGECODE", false);
							while (markItem != null)
							{
								string markCod = markItem.InnerText;
								if (!string.IsNullOrWhiteSpace(markCod))
									cods.Add(markCod.Trim());
								markItem = XmlHelper.NextNode(markItem, "PACKAGECODE");
							}
						}
						// Moving to the next ITEM before AddSpec does no harm, because val,
						// quantity and cods have already been read.
						item = XmlHelper.NextNode(item, _tagItem);
						data.AddSpec(val, quantity, cods);
					}
				}
				yield return data;
				reply = XmlHelper.NextNode(reply, TagReply);
			}
		}
	}
}
