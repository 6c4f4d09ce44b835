/*
 * Builds a UTD acceptance-reply package as an in-memory JSON tree and writes it to a file. Calls
 * must run in order: AppendRoot once, then AppendReply for each reply, then
 * AppendReplyAcceptedItem for the items of the reply just appended, then Save. The private fields
 * point to the package, its reply array, the current reply and that reply's ACCEPTED object. Items
 * therefore always attach to the latest reply. The IUtdConfirmSchema passed to the constructor
 * decides which optional header blocks and item fields are written. The layout matches
 * UtdXmlDocWriter, with JSON objects and arrays standing in for elements.
 */
#region Using directives

using System;
using System.Text;
using System.Reflection;
using System.IO;

using Britevex.Core;
using Britevex.Objects;
using Britevex.Post.Filters.Json;
using Britevex.Post.Filters.Xml;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;

#endregion


namespace Britevex.Post.Filters.Utd
{
	public class UtdJsonDocWriter: IUtdDocWriter
	{
		/// <summary>
		/// Null until AppendRoot runs. A non-null value makes a second AppendRoot throw and lets
		/// Save proceed.
		/// </summary>
		private JObject _joPackage;		// <PACKAGE>
		/// <summary>
		/// Held by reference after AppendRoot, so replies added to it later show up inside the
		/// PACKAGE object without walking the tree.
		/// </summary>
		private JArray _jaReplies;		//	<REPLY>
		private JObject _joReply;		//	  <REPLY>
		/// <summary>
		/// AppendReply clears this, so the first item of each new reply creates its own ACCEPTED
		/// object.
		/// </summary>
		private JObject _joAccepted;	//	   <ACCEPTED>
		private JArray _jaAccepted;		//	    <ITEMS> - массив принятых товаров

		/// <summary>
		/// Decides which optional header blocks and reflected item fields are written. It is
		/// required and cannot be replaced after construction.
		/// </summary>
		private readonly IUtdConfirmSchema _uiConfirmSchema;
		
		public UtdJsonDocWriter(IUtdConfirmSchema uiConfirmSchema)
		{
			if (uiConfirmSchema == null)
			{
				throw new ArgumentNullException("uiConfirmSchema");
			}

			_uiConfirmSchema = uiConfirmSchema;
		}

		/// <summary>
		/// Creates {"PACKAGE": {"name": &lt;new GUID&gt;, "REPLY": []}}. A second call throws
		/// InvalidOperationException rather than starting a new package.
		/// </summary>
		public void AppendRoot()
		{
			if (_joPackage != null)
			{
				throw new InvalidOperationException("UtdJsonDocWriter.AppendRoot");
			}

			var guid = Guid.NewGuid().ToString();

			_joPackage =
				new JObject(
					new JProperty("PACKAGE",
					            	new JObject(
					            		new JProperty("name", guid),
					            		new JProperty("REPLY", _jaReplies = new JArray())
					            		)));
		}

		/// <summary>
		/// Builds one reply header object and appends it to the REPLY array. AppendRoot must
		/// already have run, or this throws InvalidOperationException.
		/// </summary>
		public void AppendReply(ReplyHeaderRecord data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			if (_jaReplies == null)
			{
				throw new InvalidOperationException("UtdJsonDocWriter.AppendReply");
			}

			// Clears the accepted-items cursor so items for this reply never land in the previous
			// reply's ACCEPTED.
			_joAccepted		= null;
			_jaAccepted		= null;

			// The two branches differ only by ANSWERTYPE, which is written just when Result is
			// ReplyXml. Dates in both go through JsonSafeConvert.ToSchemaType with a
			// string/date-time schema and the property name.
			if (data.Result == UtdExchangeState.ReplyXml)
			{
				_joReply =
					new JObject(
						new JProperty("description", "Результат приемки"),
						new JProperty("ID", data.ZentemexObject.ObjectType + data.ZentemexObject.ObjectId),
						new JProperty("EDOID", data.EdoId),
						new JProperty("CREATEDAT", JsonSafeConvert.ToSchemaType(data.DocDate, new JSchema { Type = JSchemaType.String, Format = "date-time" }, "CREATEDAT")),
						new JProperty("RESULT", (int)data.Result),

						new JProperty("ANSWERTYPE", "УКД"),

						new JProperty("SUPPLIERDOC", data.SupplierDoc),
						new JProperty("SUPPLIERINVOICE", data.SupplierInvoice),
						new JProperty("SUPPLINVOICECREATE", JsonSafeConvert.ToSchemaType(data.SupplierInvoiceDate, new JSchema { Type = JSchemaType.String, Format = "date-time" }, "SUPPLINVOICECREATE")),
						new JProperty("SUPPLIERCORRECTINVOICE", data.SupplierCorrectInvoice)
						);
			}
			else
			{
				_joReply =
					new JObject(
						new JProperty("description", "Результат приемки"),
						new JProperty("ID", data.ZentemexObject.ObjectType + data.ZentemexObject.ObjectId),
						new JProperty("EDOID", data.EdoId),
						new JProperty("CREATEDAT", JsonSafeConvert.ToSchemaType(data.DocDate, new JSchema { Type = JSchemaType.String, Format = "date-time" }, "CREATEDAT")),
						new JProperty("RESULT", (int)data.Result),

						new JProperty("SUPPLIERDOC", data.SupplierDoc),
						new JProperty("SUPPLIERINVOICE", data.SupplierInvoice),
						new JProperty("SUPPLINVOICECREATE", JsonSafeConvert.ToSchemaType(data.SupplierInvoiceDate, new JSchema { Type = JSchemaType.String, Format = "date-time" }, "SUPPLINVOICECREATE")),
						new JProperty("SUPPLIERCORRECTINVOICE", data.SupplierCorrectInvoice)
						);
			}

			// CREATEDATWI is left out entirely, not written as null, when DocDateWI has no value.
			if (data.DocDateWI.HasValue)
			{
				_joReply.Add(new JProperty("CREATEDATWI", JsonSafeConvert.ToSchemaType(data.DocDateWI.Value, new JSchema { Type = JSchemaType.String, Format = "date-time" }, "CREATEDATWI")));
			}

			// Each optional block adds its properties after the fixed header, in the order shown,
			// only when the schema enables it.
			if (_uiConfirmSchema.UseClientData)
			{
				_joReply.Add(new JProperty("CLIENTINN", data.ClientInn));
				_joReply.Add(new JProperty("CLIENTKPP", data.ClientKpp));
				_joReply.Add(new JProperty("CLIENTGLN", data.ClientGln));
			}

			if (_uiConfirmSchema.UseOurClientData)
			{
				_joReply.Add(new JProperty("OURCLIENTINN", data.OurClientInn));
				_joReply.Add(new JProperty("OURCLIENTKPP", data.OurClientKpp));
				_joReply.Add(new JProperty("OURCLIENTGLN", data.OurClientGln));
			}

			if (_uiConfirmSchema.UseLocationData)
			{
				_joReply.Add(new JProperty("LOCATIONGLN", data.LocationGln));
			}

			// The reply is added to the array after its optional properties. Since the JObject is
			// held by reference, an ACCEPTED object added later still appears in the output.
			_jaReplies.Add(_joReply);
		}

		/// <summary>
		/// Appends one item to the current reply's ACCEPTED.ITEMS. docWI is read only on the first
		/// item of a reply; later values for the same reply are ignored.
		/// </summary>
		public void AppendReplyAcceptedItem(string docWI, ReplyItemRecord item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}

			// AppendReply must run first, since the item attaches to _joReply.
			if (_joReply == null)
			{
				throw new InvalidOperationException("UtdJsonDocWriter.AppendReplyAcceptedItem");
			}

			// ACCEPTED is created lazily, so a reply with no items has no ACCEPTED property at
			// all.
			if (_joAccepted == null)
			{
				_jaAccepted = new JArray();
				_joAccepted =
					new JObject(
						new JProperty("DOCWI", docWI),
						new JProperty("ITEMS", _jaAccepted)
						);
				_joReply.Add("ACCEPTED", _joAccepted);
			}

			// The arrays are linked into the item before they are filled, so an item with no marks
			// or OSU codes still carries empty arrays.
			var markCodesArray		= new JArray();
			var packageCodesArray	= new JArray();
			var osuCodesArray	 	= new JArray();

			// The item's key property name follows ArticleKeyType. Any other enum value throws
			// ArgumentException, by which point ACCEPTED may already be attached to the reply.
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
			var jobjItem = 
				new JObject(
					new JProperty(acKey, item.ArticleKey),
					new JProperty("QUANTITY", item.Quantity),
					new JProperty("MARKS",
						new JObject(
							new JProperty("MARKCODE", markCodesArray),
							new JProperty("PACKAGECODE", packageCodesArray)
						)),
					new JProperty("OSUCODES", osuCodesArray)
				);
			// Reflected specification fields are placed after OSUCODES in the item object.
			AddOptionalFields(jobjItem, item);

			_jaAccepted.Add(jobjItem);

			// Each mark goes to one array based on its bool value. For example, {"A": true, "B":
			// false} gives PACKAGECODE ["A"] and MARKCODE ["B"].
			if (item.Marks != null)
			{
				foreach (var mark in item.Marks)
				{
					if (mark.Value)
					{
						packageCodesArray.Add(mark.Key);
					}
					else
					{
						markCodesArray.Add(mark.Key);
					}
				}
			}

			if (item.OSUCodes != null)
			{
				foreach (var osu in item.OSUCodes)
				{
					osuCodesArray.Add(osu);
				}
			}
		}

		/// <summary>
		/// Walks the public instance fields of ReplyItemRecord. Each field that has a
		/// DisplayFieldAttribute and whose FieldName the schema accepts is written under that name.
		/// With UIConfirmSchemaFns, nothing is written.
		/// </summary>
		private void AddOptionalFields(JObject joParentNode, ReplyItemRecord item)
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
						// Only string, int and decimal values are written, as raw JSON values. Any
						// other field type throws BaseException, but only once the schema selects
						// that field.
						if (tFld.FieldType == typeof(string) || tFld.FieldType == typeof(int) || tFld.FieldType == typeof(decimal))
						{
							joParentNode.Add(new JProperty(fieldName, value));
						}
						else
						{
							throw new BaseException("Не поддерживаемый тип данных");
						}
					}
				}
			}
		}

		/// <summary>
		/// Overwrites the target file. The file name must be non-empty and AppendRoot must have
		/// run.
		/// </summary>
		public void Save(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				throw new ArgumentNullException("fileName");
			}

			if (_joPackage == null)
			{
				throw new InvalidOperationException("UtdJsonDocWriter.Save");
			}

			// Encoding.UTF8 makes StreamWriter emit a byte-order mark. JsonTextWriter defaults to
			// unindented output, and disposing both writers flushes the file.
			using (var sr = new StreamWriter(fileName, false, Encoding.UTF8))
			using (var writer = new JsonTextWriter(sr))
			{
				_joPackage.WriteTo(writer);
			}
		}
	}
}
