/*
 * Decodes a UTD XML document into a post object and adds two corrections. CorrectUtd rewrites
 * tobacco spec elements so that each one carries a MARKCODE. Every post object the base decoder
 * builds gets its PRICEROUNDMODE chosen by testing candidate rounding modes with UtdPriceCalcer on
 * the filter's connection.
 */
using System.Collections.Generic;
using System.Xml;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Post.Filters.Xml;

namespace Britevex.Post.Filters.Utd
{
	internal class UtdXmlDecoder : XmlFilterDocumentDecoder
	{
		/// <summary>
		/// DetectPriceRoundMode uses this to reach the filter's Connection.
		/// </summary>
		private XmlFilterBase _filter;

		public UtdXmlDecoder(int dbaseId, string xmlContent, XmlFilterBase filter, IFilterLog logHelper, IXmlWarningLogger warningLogger, IPostXmlSchemaFactory schemaFactory, bool fieldAbsence)
			: base(dbaseId, xmlContent, filter, logHelper, warningLogger, schemaFactory, fieldAbsence)
		{
			_filter = filter;
		}

		public void CorrectUtd()
		{
			// Returns quietly if PACKAGE, POSTOBJECT or UI is absent. df is reused below as a
			// scratch node.
			var df = this.FindNode("PACKAGE");
			if (df == null) return;
			var ob = df.FindNode("POSTOBJECT");
			if (ob == null) return;
			var ui = ob.FindNode("UI");
			if (ui == null) return;
			var specTobElements = ui.FindNodes("SMSPECTOBACCOWE");
			var tobPackageCodes = new HashSet<string>();
			// First pass: collect every MARKCODE text so package codes can be matched against it.
			for (var i = 0; i < specTobElements.Count; i++)
			{
				df = specTobElements[i].FindNode("MARKCODE");
				if (df == null) continue;
				var tobPackageCode = df.InnerText;
				tobPackageCodes.Add(tobPackageCode);
			}
			var nodesToRemove = new List<XmlNode>();
			// Second pass, on PACKAGECODE. Example: element A has MARKCODE 1 and element B has
			// only PACKAGECODE 1, so B duplicates A and is queued for removal. An unmatched
			// PACKAGECODE 2 is renamed to MARKCODE 2.
			for (var i = 0; i < specTobElements.Count; i++)
			{
				df = specTobElements[i].FindNode("PACKAGECODE");
				if (df == null) continue;
				var tobPackageCode = df.InnerText;
				if (tobPackageCodes.Contains(tobPackageCode))
				{
					var packageNode = specTobElements[i].FindNode("MARKCODE");
					// The element has its own mark, so the matching package code is dropped.
					if (packageNode != null) specTobElements[i].RemoveChild(df);
					else nodesToRemove.Add(specTobElements[i]);
				}
				else
				{
					var markNode = CreateElement("MARKCODE");
					markNode.AppendChild(CreateTextNode(tobPackageCode));
					specTobElements[i].ReplaceChild(markNode, df);
				}
			}
			// Removal waits until both passes finish, so specTobElements is not changed while it
			// is indexed.
			for (var i = 0; i < nodesToRemove.Count; i++)
			{
				ui.RemoveChild(nodesToRemove[i]);
			}
		}

		protected override PostObject GetPostObject(XmlNode dsNode, SupermagObject postObjectId, PostObjectSchemeFactory factory, System.Xml.Schema.XmlSchemaGroupBase xsdObject)
		{
			var po = base.GetPostObject(dsNode, postObjectId, factory, xsdObject);
			DetectPriceRoundMode(po);
			return po;
		}

		private void DetectPriceRoundMode(PostObject postObject)
		{
			var calcer = new UtdPriceCalcer(_filter.Connection);
			// If the price check passes with no mode, the document is left as it is.
			if (calcer.VerifyPriceRoundMode(null, postObject, WarningLogger)) return;
			DocPrice priceRoundMode;
			// Modes are tried in a fixed order and the first that verifies is kept. If none does,
			// default(DocPrice) is stored.
			if (calcer.VerifyPriceRoundMode(DocPrice.WithoutVAT, postObject, WarningLogger)) priceRoundMode = DocPrice.WithoutVAT;
			else if (calcer.VerifyPriceRoundMode(DocPrice.IncludingVAT, postObject, WarningLogger)) priceRoundMode = DocPrice.IncludingVAT;
			else if (calcer.VerifyPriceRoundMode(DocPrice.WithoutVATRound, postObject, WarningLogger)) priceRoundMode = DocPrice.WithoutVATRound;
			else if (calcer.VerifyPriceRoundMode(DocPrice.IncludingVATRound, postObject, WarningLogger)) priceRoundMode = DocPrice.IncludingVATRound;
			else priceRoundMode = default(DocPrice);
			var table = postObject.Content.Tables["SMDOCUMENTS"];
			// Only the first SMDOCUMENTS row is written, and the value is stored as the enum's
			// integer.
			table.Rows[0]["PRICEROUNDMODE"] = (int)priceRoundMode;
		}
	}
}
