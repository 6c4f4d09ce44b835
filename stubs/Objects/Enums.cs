// Stand-in for the maker's platform: business enums of its object model (document states, exchange
// states, price rounding modes, barcode and tax kinds). The values are worked out from the filters'
// callers (see DESIGN.md); where the filters read back what they wrote, the meaning survives the trip.
using System;

namespace Britevex.Objects
{
	// Stored as a number in DocState columns. None, Accepted and Realized are the same states as Saved,
	// Confirmed and Displayed: the WI/WE queries of UtdConfirmEncoder (WI in Accepted/Realized, WE in
	// None or Realized) ask what UserConverter.AcceptResultWE asks with Confirmed/Displayed and Saved/
	// Displayed. Saved = 2 is the state the ФНС decoder gives a new UI (DOCSTATE = 2).
	public enum DocState
	{
		Preformed = 0,
		Formed = 1,
		Saved = 2,
		None = Saved,
		Confirmed = 3,
		Accepted = Confirmed,
		Displayed = 4,
		Realized = Displayed,
		Exported = 5,
		NotCompleted = 6,
		ExchangeStarted = 7,
		ReceivingStarted = 8,
		Completed = 9,
	}

	// Two kinds of value in one column:
	// - the result of a confirmation (RESULT of a REPLY), numbered like the ФНС КодИтога codes that
	//   UtdFnsDocWriter writes (1 accepted, 2 with differences, 3 rejected). Our encoder writes Accept/
	//   Difference/Reject; the readers of a confirmation test OK and SomeAccepted, the ФНС reader maps
	//   code 1 to ConfirmReception, and the writers test Confirmed (ФНС success code) and ReplyXml
	//   (ANSWERTYPE "УКД", which goes with a Difference kept only when System.UseUCD is "УКД"); hence the
	//   aliases. Accepted and Refused (ФНС codes 3 and 2 as UtdFnsDecoder names them) are not OK.
	// - the transport flags of ApperakDecoder, in bits above the results. A UD just exported
	//   (Unloaded, NotConfirmed) has no flag yet: 0, which the UD error receipt requires.
	[Flags]
	public enum UtdExchangeState
	{
		Unloaded = 0,
		NotConfirmed = 0,
		Accept = 1,
		OK = Accept,
		Confirmed = Accept,
		ConfirmReception = Accept,
		Difference = 2,
		SomeAccepted = Difference,
		ReplyXml = Difference,
		Reject = 3,
		Accepted = 4,
		Refused = 5,
		WaitSend = 0x08,
		Sent = 0x10,
		WithComments = 0x20,
		Completed = 0x40,
		Rejected = 0x80,
	}

	// Price rounding mode of a document (PRICEROUNDMODE). Nine distinct modes; NoRound is 0, so the XML
	// decoder's fallback default(DocPrice) is NoRound as the JSON decoder's is. RoundSumAndOneSum = 3,
	// the mode the ФНС decoder gives a new UI. Arithmetic: CalcerRecObject.Calc.
	public enum DocPrice
	{
		NoRound = 0,
		RoundPriceAndOneSum = 1,
		RoundPriceAndTwoSum = 2,
		RoundSumAndOneSum = 3,
		RoundSumAndTwoSum = 4,
		WithoutVAT = 5,
		IncludingVAT = 6,
		WithoutVATRound = 7,
		IncludingVATRound = 8,
	}

	// Document operation code (OPCODE); a new UI gets 64, the ordinary receipt.
	public enum Operation
	{
		RevisionForDefect = 65,
	}

	[Flags]
	public enum StoreUnitsFlags
	{
		Closed = 1,
		MainArticle = 2,
		ProductUnitValueFlag = 4,
	}

	public enum BarcodeType
	{
		LocalBarcode = 1,
		WeightedItem = 2,
		WeightedItemNoPack = 3,
		OSU = 4,
		OSU2 = 5,
	}

	public enum TaxIdentity
	{
		VAT = 1,
	}

	public enum TaxRegion
	{
		Default = 0,
	}

	// Article card type: the key of SAArticleTypes; only numbers are used.
	public enum CardType
	{
	}
}
