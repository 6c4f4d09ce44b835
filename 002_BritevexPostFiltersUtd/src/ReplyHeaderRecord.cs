/*
 * Plain field bag for the header of a reply document: the linked object, document dates, exchange
 * result, identifiers, and INN, KPP and GLN codes for the client and our side, with no defaults or
 * validation.
 */
using System;
using Britevex.Core;
using Britevex.Objects;

namespace Britevex.Post.Filters.Utd
{
	public class ReplyHeaderRecord
	{
		public SupermagObject ZentemexObject;
		public DateTime DocDate;
		/// <summary>
		/// Nullable dates and numbers keep "not supplied" distinct from a real value.
		/// </summary>
		public DateTime? DocDateWI;
		public UtdExchangeState Result;
		public string EdoId;
		public string SupplierDoc;
		public string SupplierInvoice;
		public DateTime? SupplierInvoiceDate;
		public int? SupplierCorrectInvoice;
		public string SupplierUtdId;
		public string ClientInn;
		public string ClientKpp;
		public string ClientGln;
		public string OurClientInn;
		public string OurClientKpp;
		public string OurClientGln;
		public string LocationGln;
		public string OurUtdId;
		public string OurselfClientName;
		public string UtdFunction;
	}
}
