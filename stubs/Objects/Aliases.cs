// Stand-in for the maker's platform: the aliases of its object model (document type codes, class
// aliases, post-object table and column names) and the attribute that ties a function to an object type.
using System;

namespace Britevex.Objects
{
	// Two-letter document type codes, as DocType columns hold them (the filters use "UI", "UD", "WE",
	// "WI", "OE", "PP", "EP", "OC", "PK"; SMSpecCO holds contract lines).
	public static class DocType
	{
		public const string Order = "OR";
		public const string Receipt = "WI";
		public const string WayExpense = "WE";
		public const string Contract = "CO";
		public const string Pallet = "PK";
		public const string CompetitorPrice = "EP";
		public const string Sales = "WO";
	}

	public static class ClassAlias
	{
		public const string UI = "UI";
		public const string WI = "WI";
		public const string WE = "WE";
	}

	// Table and column names inside PostObject.Content.
	public static class MemWBAlias
	{
		public const string SmDocuments = "SMDOCUMENTS";
		public const string SmWayBillsExt = "SMWAYBILLSEXT";
		public const string SmDocProps = "SMDOCPROPS";
		public const string SmSpecWE = "SMSPECWE";
		public const string SmSpecTobaccoWE = "SMSPECTOBACCOWE";
		public const string SmSpecOsuCodeWE = "SMSPECOSUCODEWE";

		public const string Opcode = "OPCODE";
		public const string DocState = "DOCSTATE";
		public const string CreatedAt = "CREATEDAT";
		public const string ClientIndex = "CLIENTINDEX";
		public const string Location = "LOCATION";
		public const string SupplierDoc = "SUPPLIERDOC";
		public const string SupplierInvoice = "SUPPLIERINVOICE";
		public const string SupplInvoiceCreate = "SUPPLINVOICECREATE";
		public const string SupplierCorrectInvoice = "SUPPLIERCORRECTINVOICE";
		public const string EdoId = "EDOID";
		public const string OurUtdId = "OURUTDID";
		public const string SupplierUtdId = "SUPPLIERUTDID";
		public const string UtdFunction = "UTDFUNCTION";
		public const string OurselfClient = "OURSELFCLIENT";
		public const string ParamValue = "PARAMVALUE";
		public const string MarkCode = "MARKCODE";
		public const string Article = "ARTICLE";
		public const string SpecItem = "SPECITEM";
		public const string OsuCode = "OSUCODE";
		public const string Quantity = "QUANTITY";
	}

	// The object type (e.g. "WE") a UserConverter function serves.
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ObjectTypeAttribute : Attribute
	{
		public ObjectTypeAttribute(string objectType)
		{
			ObjectType = objectType;
		}

		public string ObjectType { get; }
	}
}
