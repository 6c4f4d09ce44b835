/*
 * Builds a confirmation reply for a UI post object. It picks Accept, Reject or Difference from the
 * document state and the UTD mode, fills a header from the post object's tables and from client
 * and location lookups, and hands the header to the IUtdDocWriter. For Reject and Difference, and
 * for Accept after a detected difference, it also reads the linked WI document's spec lines and
 * appends one reply item per article or per line. _docWI is set while the result is chosen and is
 * read afterwards when items are appended. _packageOpened makes the writer's root get appended
 * once per encoder, however many objects are encoded before Save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Post.Connection;
using Britevex.Server.Database;

namespace Britevex.Post.Filters.Utd
{
	public class UtdConfirmEncoder
	{
		/// <summary>
		/// utdMode is not checked for null; it is only compared against the mode literal used
		/// below.
		/// </summary>
		public UtdConfirmEncoder(OracleTransConn connection, string utdMode, IUtdConfirmSchema uiConfirmSchema, IUtdDocWriter utdDocWriter)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");
			if (uiConfirmSchema == null)
				throw new ArgumentNullException("uiConfirmSchema");
			if (utdDocWriter == null)
				throw new ArgumentNullException("utdDocWriter");
			_uiConfirmSchema = uiConfirmSchema;
			_connection  = connection;
			_utdDocWriter = utdDocWriter;
			_utdMode = utdMode;
		}
		
		/// <summary>
		/// Only UI objects are accepted; any other object type throws a BaseException.
		/// </summary>
		public UtdExchangeState DoEncode(FilterPostObjectInfo postObjectInfo, PostObject postObject)
		{
			if (postObjectInfo == null)
				throw new ArgumentNullException("postObjectInfo");
			if (postObject == null)
				throw new ArgumentNullException("postObject");
			if (postObject.Id.ObjectType != ClassAlias.UI)
				throw new BaseException(null, "Неверный тип документа {0}", postObject.Id);
			return DoEncodeConfirmUI(postObject);
		}
		
		/// <summary>
		/// Stays true until the first encoded object opens the root element.
		/// </summary>
		public bool IsEmpty { get { return (!_packageOpened); } }
		
		public void Save(string fileName)
		{
			_utdDocWriter.Save(fileName);
		}
		
		private UtdExchangeState DoEncodeConfirmUI(PostObject postObject)
		{
			// Expects at least one row in both SmDocuments and SmWayBillsExt; only the first row
			// of each is read.
			DataRow rowSmDocuments = postObject.Content.Tables[MemWBAlias.SmDocuments].Rows[0];
			DataRow rowSMWayBillsExt = postObject.Content.Tables[MemWBAlias.SmWayBillsExt].Rows[0];
			
			UtdExchangeState result;
			bool isDefect = (SafeConvert.ToType<Operation>(rowSmDocuments[MemWBAlias.Opcode]) == Operation.RevisionForDefect);
			bool hasDifference = false;
			
			DocState docState = SafeConvert.ToType<DocState>(rowSmDocuments[MemWBAlias.DocState]);
			// Realized documents are always rejected, and the WI is looked up so that its items
			// can be listed. For None, the result depends on the mode. Any other state throws.
			switch (docState)
			{
				case DocState.Realized:
					result = UtdExchangeState.Reject;
					GetDocWI(postObject);
					break;

				case DocState.None:
					// Outside that mode a None document is accepted without looking for a WI, so
					// no items are appended.
					if (_utdMode != "Без накладной поставщика") 
					{
						result = UtdExchangeState.Accept;
					}
					else
					{
						// IsDifference also stores the WI id in _docWI. A found WI is downgraded
						// to Accept for a defect revision, or when UseUCD is not set to "УКД", but
						// hasDifference stays true so the items are still written. Example: a
						// found WI, a non-defect opcode and no UseUCD row gives Accept, and the
						// items are appended.
						result = IsDifference(postObject) ? UtdExchangeState.Difference : UtdExchangeState.Accept;
						if (result == UtdExchangeState.Difference)
						{
							hasDifference = true;
							
							if (isDefect)
								result = UtdExchangeState.Accept;
							else if (!GetUseUCD(postObject.Content.Tables[MemWBAlias.SmDocProps]))
								result = UtdExchangeState.Accept;
						}
					}
					break;
				
				default:
					throw new BaseException(null, "Документ {0} имеет неподходящий статус {1}", postObject.Id, docState);
			}
			
			ReplyHeaderRecord headerRecord = new ReplyHeaderRecord();
			headerRecord.ZentemexObject = postObject.Id;
			headerRecord.DocDate = Convert.ToDateTime(rowSmDocuments[MemWBAlias.CreatedAt]);
			headerRecord.Result = result;
			headerRecord.SupplierDoc = Convert.ToString(rowSMWayBillsExt[MemWBAlias.SupplierDoc]);
			headerRecord.SupplierInvoice = Convert.ToString(rowSMWayBillsExt[MemWBAlias.SupplierInvoice]);
			headerRecord.SupplierInvoiceDate = SafeConvert.ToNDateTime(rowSMWayBillsExt[MemWBAlias.SupplInvoiceCreate]);
			headerRecord.SupplierCorrectInvoice = SafeConvert.ToNInt32(rowSMWayBillsExt[MemWBAlias.SupplierCorrectInvoice]);
			headerRecord.EdoId = Convert.ToString(rowSMWayBillsExt[MemWBAlias.EdoId]);
			headerRecord.OurUtdId = Convert.ToString(rowSMWayBillsExt[MemWBAlias.OurUtdId]);
			string serviceId = Convert.ToString(rowSMWayBillsExt[MemWBAlias.SupplierUtdId]);
			headerRecord.SupplierUtdId = serviceId;
			headerRecord.UtdFunction = Convert.ToString(rowSMWayBillsExt[MemWBAlias.UtdFunction]);
			
			// Validated before any of the schema's Use flags below are read.
			_uiConfirmSchema.Validate();

			string clientInn, clientKpp, clientGln;
			if (_uiConfirmSchema.UseClientData)
			{
				long? clientIndex = SafeConvert.ToNInt64(rowSmDocuments[MemWBAlias.ClientIndex]);
				ReadClientData(clientIndex, out clientInn, out clientKpp, out clientGln);
			}
			else
			{
				clientInn = clientKpp = clientGln = string.Empty;
			}
			
			long? ourselfClient = null;
			string ourClientInn, ourClientKpp, ourClientGln;
			// Read once and shared by the our-client lookup and the location GLN lookup.
			if (_uiConfirmSchema.UseOurClientData || _uiConfirmSchema.UseLocationData)
				ourselfClient = SafeConvert.ToNInt64(rowSMWayBillsExt[MemWBAlias.OurselfClient]);
			
			if (_uiConfirmSchema.UseOurClientData)
				ReadClientData(ourselfClient, out ourClientInn, out ourClientKpp, out ourClientGln);
			else
				ourClientInn = ourClientKpp = ourClientGln = string.Empty;			

			string locationGln;
			if (_uiConfirmSchema.UseLocationData)
			{
				int? location = SafeConvert.ToNInt32(rowSmDocuments[MemWBAlias.Location]);
				// The location GLN lookup prefers the row tied to ourselfClient, which stays null
				// when our-client data is not used.
				locationGln = ReadLocationGln(location, ourselfClient);	
			}
			else
			{
				locationGln = string.Empty;
			}
			
			headerRecord.ClientInn = clientInn;
			headerRecord.ClientKpp = clientKpp;
			headerRecord.ClientGln = clientGln;			
			headerRecord.OurClientInn = ourClientInn;
			headerRecord.OurClientKpp = ourClientKpp;
			headerRecord.OurClientGln = ourClientGln;
			headerRecord.LocationGln = locationGln;

			// Only the first encoded object appends the root; later objects append into the same
			// package.
			if (!_packageOpened)
			{
				_utdDocWriter.AppendRoot();
				_packageOpened = true;
			}

			string ourselfClientName;
			// Read again regardless of the schema flags, so the name is filled whenever an
			// OurselfClient id is present.
			long? clientID = SafeConvert.ToType<long?>(rowSMWayBillsExt[MemWBAlias.OurselfClient]);
			if (clientID != null)
			{
				string sqlGetName = SqlText.Format("Select Name from Supermag.SMClientInfo where ID={0:N}", clientID.Value);
				ourselfClientName = OracleRunner.ExecuteScalar<string>(sqlGetName, _connection);
			}
			else
				ourselfClientName = string.Empty;
			headerRecord.OurselfClientName = ourselfClientName;

			// A null Location is kept as null, as the location lookup above tolerates it.
			int? locID = SafeConvert.ToNInt32(rowSmDocuments[MemWBAlias.Location]);

            // Date of the latest accepted or realized WI based on this UI; this does not depend on
            // _docWI.
            headerRecord.DocDateWI = ReadDocDateWI(postObject.Id.ObjectId);
			
			// The header goes out before any items, so the items written below follow their
			// header.
			_utdDocWriter.AppendReply(headerRecord);
			
			switch (result)
			{
				case UtdExchangeState.Difference:
					AppendItemsReply(postObject);
					break;
					
				case UtdExchangeState.Reject:
					
					AppendItemsReply(postObject);

					// After the items, every mark from the post object's tobacco table is posted
					// for the document location, which may be null.
					PostMarco(locID, GetAllMarks(postObject));
					break;

				case UtdExchangeState.Accept:
					if (hasDifference)
						AppendItemsReply(postObject);
					break;
			}
			
			return result;
       }

		/// <summary>
		/// Sorted by CreatedAt descending, so the scalar taken is the most recent date.
		/// </summary>
		private DateTime? ReadDocDateWI(string docUI)
		{
			string sqlDocWI = SqlText.Format("Select D.CreatedAt from Supermag.SMDocuments D, Supermag.SMCommonBases B where D.DocType={0:S} and D.DocType=B.DocType and D.ID=B.ID and B.BaseDocType={1:S} and B.BaseID={2:S} and D.DocState in ({3:N},{4:N}) order by D.CreatedAt desc",
			                                 ClassAlias.WI, ClassAlias.UI, docUI, DocState.Accepted, DocState.Realized);
			return OracleRunner.ExecuteScalar<DateTime?>(sqlDocWI, _connection);
		}
		
		/// <summary>
		/// False when no System.UseUCD property row exists. Otherwise only the first matching row
		/// is compared with "УКД".
		/// </summary>
		private bool GetUseUCD(DataTable docPropsTable)
		{
			DataRow[] rows = docPropsTable.Select("PARAMNAME=" + Safe.ToDotNetSqlString("System.UseUCD"));
			if (Safe.IsEmpty(rows)) return false;
			return (Convert.ToString(rows[0][MemWBAlias.ParamValue]) == "УКД");
		}
		
		/// <summary>
		/// Returns an empty list when the post object has no tobacco table. Each mark is stored
		/// without separators.
		/// </summary>
		private IEnumerable<string> GetAllMarks(PostObject postObject)
		{
			List<string> result = new List<string>();

			DataTable tobaccoTable = postObject.Content.Tables[MemWBAlias.SmSpecTobaccoWE];
			if (tobaccoTable != null)
			{
				for (int index = 0; index < tobaccoTable.Rows.Count; index++)
				{
					string markCode = Convert.ToString(tobaccoTable.Rows[index][MemWBAlias.MarkCode]);
					string markWithoutSeparators = BarcodeRecognizerEngine.TobaccoMarkWithoutSeparators(markCode, false);
					result.Add(markWithoutSeparators);
				}
			}

			return result;
		}
		
		/// <summary>
		/// Scans spec rows with this article in order and returns the OSU code of the first one
		/// whose spec item has an OSU row. It returns an empty string when either table is missing
		/// or nothing matches.
		/// </summary>
		private string GetArticleOSUCode(PostObject postObject, string article)
		{
            DataTable specTable = postObject.Content.Tables[MemWBAlias.SmSpecWE];
            DataTable specOSUCodeTable = postObject.Content.Tables[MemWBAlias.SmSpecOsuCodeWE];

			if (specTable != null && specOSUCodeTable != null)
			{
				for (int indexSpec = 0; indexSpec < specTable.Rows.Count; indexSpec++)
				{
					if (article.Equals(Convert.ToString(specTable.Rows[indexSpec][MemWBAlias.Article])))
					{
						int specPos = Convert.ToInt32(specTable.Rows[indexSpec][MemWBAlias.SpecItem]);

						for (int osuIndex = 0; osuIndex < specOSUCodeTable.Rows.Count; osuIndex++)
						{
							if (specPos == Convert.ToInt32(specOSUCodeTable.Rows[osuIndex][MemWBAlias.SpecItem]))
								return Convert.ToString(specOSUCodeTable.Rows[osuIndex][MemWBAlias.OsuCode]);
						}
					}
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// Sums quantities per article over the spec rows; for example, rows of 2 and 3 for one
		/// article give 5.
		/// </summary>
		private Dictionary<string, decimal> GetAllArticlesQty(PostObject postObject)
		{
			Dictionary<string, decimal> result = new Dictionary<string, decimal>();
			
			DataTable specTable = postObject.Content.Tables[MemWBAlias.SmSpecWE];
			if (specTable != null)
			{
				for (int indexSpec = 0; indexSpec < specTable.Rows.Count; indexSpec++)
				{
					string article = Convert.ToString(specTable.Rows[indexSpec][MemWBAlias.Article]);
					decimal quantity = Convert.ToDecimal(specTable.Rows[indexSpec][MemWBAlias.Quantity]);
					
					if (result.ContainsKey(article))
						result[article] += quantity;
					else
						result.Add(article, quantity);
				}
			}

			return result;
		}

		/// <summary>
		/// Returns three empty strings when the index is null or no client row is found; otherwise
		/// it returns the INN, KPP and GLN columns as read.
		/// </summary>
		private void ReadClientData(long? clientIndex, out string clientInn, out string clientKpp, out string clientGln)
		{
			if (clientIndex == null)
			{
				clientInn = clientKpp = clientGln = string.Empty;
				return;
			}
			
			string sql = SqlText.Format("Select INN, KPP, GLN from Supermag.SMClientInfo where ID={0:N}", clientIndex);
			Tuple<string, string, string> rec = OracleRunner.ExecuteRecord<string, string, string>(sql, _connection);
			if (rec == null)
			{
				clientInn = clientKpp = clientGln = string.Empty;
				return;
			}
			clientInn = rec.Item1;
			clientKpp = rec.Item2;
			clientGln = rec.Item3;
		}
		
		/// <summary>
		/// A null location gives an empty string. When our client is known, the client-specific
		/// location GLN is tried first. An empty result falls back to the store location's GLN, and
		/// null becomes an empty string.
		/// </summary>
		private string ReadLocationGln(int? location, long? ourClientIndex)
		{
			if (location == null) return string.Empty;

			string sql;
			string locGln;
            if (ourClientIndex != null)
            {
                sql = SqlText.Format("Select GLN from Supermag.SMOwnClientLocs where LocID={0:N} and ClientID={1:N}",
                                                location, ourClientIndex);
                locGln = OracleRunner.ExecuteScalar<string>(sql, _connection);
            }
            else
                locGln = string.Empty;

			if (string.IsNullOrEmpty(locGln))
			{
				sql = SqlText.Format("Select GLN from Supermag.SMStoreLocations where ID={0:N}", location);
				locGln = OracleRunner.ExecuteScalar<string>(sql, _connection);
			}
			
			return locGln ?? string.Empty;
		}
		
		/// <summary>
		/// Inserts each mark into TTMarks through anonymous PL/SQL blocks. Once the buffer passes
		/// 8000 characters the block is closed, executed and restarted, so each block holds at most
		/// one insert past that size. The last block calls PostCISMarcoIn for the location, and
		/// everything runs in one transaction committed at the end. With no marks, only the
		/// procedure call runs.
		/// </summary>
		private void PostMarco(int? location, IEnumerable<string> marks)
		{
			using (OracleSafeTransaction trans = new OracleSafeTransaction(_connection))
			{
				StringBuilder sqlText = new StringBuilder("begin\n");
				foreach (string markCode in marks)
				{
					if (sqlText.Length > 8000)
					{
						sqlText.AppendLine("end;");
						OracleRunner.ExecuteNonQuery(sqlText.ToString(), _connection);
						sqlText.Clear();
						sqlText.AppendLine("begin");
					}
					
					sqlText.AppendFormat(SqlText.Formatter, "Insert into Supermag.TTMarks(MarkCode) values({0:S});", markCode);
					sqlText.AppendLine();
				}
				
				sqlText.AppendFormat(SqlText.Formatter, "Supermag.Process.PostCISMarcoIn({0:N});", location);
				sqlText.AppendLine();
				sqlText.AppendLine("end;");
				OracleRunner.ExecuteNonQuery(sqlText.ToString(), _connection);
				trans.Commit();
			}
		}
		
		/// <summary>
		/// In the mode without a supplier waybill, it looks for a WI based directly on this UI.
		/// Otherwise it looks for a WI based on a WE in state None that is itself a base of this
		/// UI. The WI must be accepted or realized, and max picks the highest id. The id is kept in
		/// _docWI, and the method returns true when one is found.
		/// </summary>
		private bool IsDifference(PostObject postObject)
		{
			string sqlDocWI;
			if (_utdMode == "Без накладной поставщика")
			{
				sqlDocWI = SqlText.Format("select max(WI.ID) from Supermag.SMDocuments WI, Supermag.SMCommonBases BWI where WI.DocType={0:S} and BWI.DocType=WI.DocType and BWI.ID=WI.ID and WI.DocState in ({1:N},{2:N}) and BWI.BaseDocType={3:S} and BWI.BaseID={4:S}",
				                          ClassAlias.WI, DocState.Accepted, DocState.Realized, 
				                          ClassAlias.UI, postObject.Id.ObjectId);
			}
			else
			{
				sqlDocWI = SqlText.Format("Select max(WI.ID) from Supermag.SMDocuments WI, Supermag.SMCommonBases BWI, Supermag.SMDocuments WE, Supermag.SMCommonBases BUI where WI.DocType={0:S} and WE.DocType={1:S} and BWI.DocType=WI.DocType and BWI.ID=WI.ID and WI.DocState in ({2:N},{3:N}) and BWI.BaseDocType=WE.DocType and BWI.BaseID=WE.ID and WE.DocState={4:N} and BUI.BaseDocType=WE.DocType and BUI.BaseID=WE.ID and BUI.DocType={5:S} and BUI.ID={6:S}",
				                          ClassAlias.WI, ClassAlias.WE, DocState.Accepted, DocState.Realized, DocState.None, ClassAlias.UI, postObject.Id.ObjectId);
			}
			_docWI = OracleRunner.ExecuteScalar<string>(sqlDocWI, _connection);
			return !string.IsNullOrEmpty(_docWI);
		}

		/// <summary>
		/// Runs the same lookup as IsDifference but only stores _docWI, so Reject can list the WI
		/// items.
		/// </summary>
		private void GetDocWI(PostObject postObject)
		{
			string sqlDocWI;
			if (_utdMode == "Без накладной поставщика")
			{
				sqlDocWI = SqlText.Format("select max(WI.ID) from Supermag.SMDocuments WI, Supermag.SMCommonBases BWI where WI.DocType={0:S} and BWI.DocType=WI.DocType and BWI.ID=WI.ID and WI.DocState in ({1:N},{2:N}) and BWI.BaseDocType={3:S} and BWI.BaseID={4:S}",
				                          ClassAlias.WI, DocState.Accepted, DocState.Realized, 
				                          ClassAlias.UI, postObject.Id.ObjectId);
			}
			else
			{
				sqlDocWI = SqlText.Format("Select max(WI.ID) from Supermag.SMDocuments WI, Supermag.SMCommonBases BWI, Supermag.SMDocuments WE, Supermag.SMCommonBases BUI where WI.DocType={0:S} and WE.DocType={1:S} and BWI.DocType=WI.DocType and BWI.ID=WI.ID and WI.DocState in ({2:N},{3:N}) and BWI.BaseDocType=WE.DocType and BWI.BaseID=WE.ID and WE.DocState={4:N} and BUI.BaseDocType=WE.DocType and BUI.BaseID=WE.ID and BUI.DocType={5:S} and BUI.ID={6:S}",
				                          ClassAlias.WI, ClassAlias.WE, DocState.Accepted, DocState.Realized, DocState.None, ClassAlias.UI, postObject.Id.ObjectId);
			}
			_docWI = OracleRunner.ExecuteScalar<string>(sqlDocWI, _connection);
		}

		/// <summary>
		/// The key must be non-empty for the barcode and supplier-article kinds, otherwise it
		/// throws with the article in the message. Any other key kind throws.
		/// </summary>
		private string GetArticleKey(string article, string barcode, string suppArticle)
		{
			switch (_uiConfirmSchema.ArticleKey)
			{
				case UtdArticleKey.Article:
					return article;

				case UtdArticleKey.Barcode:
					if (string.IsNullOrEmpty(barcode))
						throw new BaseException(null, "Не задан штрихкод для артикула [{0}]", article);
					return barcode;

				case UtdArticleKey.SupplierArticle:
					if (string.IsNullOrEmpty(suppArticle))
						throw new BaseException(null, "Не указан артикул поставщика для артикула [{0}]", article);
					return suppArticle;

				default:
					throw new BaseException("Неподдерживаемый тип ключа товара УПД");
			}
		}

		/// <summary>
		/// Reads the spec lines of _docWI and groups them by article. It then attaches marks to
		/// non-OSU lines and counts marks per spec item for OSU lines. Finally it builds one OSU
		/// code per OSU spec line. _docWI must already be set by IsDifference or GetDocWI.
		/// </summary>
		private Dictionary<string, ReplyArticleRecord> ReadSpecWI(PostObject postObject)
		{
			Dictionary<string, ReplyArticleRecord> specMap = new Dictionary<string, ReplyArticleRecord>();
			
			// Without the supplier-article key, SuppArticle is selected as an empty literal.
			string suppArticleExpr = "''";
			if (_uiConfirmSchema.ArticleKey == UtdArticleKey.SupplierArticle)
			{
				DataTable smDocumentsTable = postObject.Content.Tables[MemWBAlias.SmDocuments];
				// The document's ClientIndex is used as the supplier id in the supply-case
				// subquery.
				long supp = Convert.ToInt64(smDocumentsTable.Rows[0][MemWBAlias.ClientIndex]);
				suppArticleExpr = SqlText.Format("(Select C.SupplierArticle from SMSupplyCase C where C.IDSupplier={0:N} and C.SupplierArticle is not null and C.Article=S.Article)", supp);			
			}
			
			// VAT is outer-joined, so rate and sum may be null. The barcode is the store unit
			// flagged as main article first, then the smallest quantity, with null counted as 1,
			// then the sort key. A non-zero IsOSU count is read as true.
			string sqlQuery = SqlText.Format("Select S.SpecItem, S.DisplayItem, S.Article, S.Quantity, S.ItemPrice, S.ItemPriceNoTax, "+
			                                 "V.TaxRate VatRate, "+
			                                 "V.TaxSum VatSum, S.TotalPrice, S.TotalPriceNoTax, C.Name CardName, C.MeasCode, C.MeasUnitType,"+
			                                 suppArticleExpr+" SuppArticle,"+
			                                 "(select MIN(SU.Barcode) KEEP (DENSE_RANK FIRST ORDER BY bitand(SU.Flags,{2:N}) DESC, nvl(SU.Quantity,1), Supermag.Users.SortKeyForBarcode(SU.Barcode)) from Supermag.SVStoreUnits SU"+
			                                 "\twhere SU.Article=S.Article) Barcode,"+
			                                 "(select count(*) from Supermag.SACodesTNVED TNV where TNV.ID=C.IDCodeTNVED and TNV.IsMark<>'0' and TNV.IsOSU<>'0') IsOSU " +
			                                 "from Supermag.SMSpec S, Supermag.SVSpecVatWI V, Supermag.SVCardName C where V.DocType(+)=S.DocType and V.DocID(+)=S.DocID and V.SpecItem(+)=S.SpecItem and C.Article=S.Article and S.DocType={0:S} and S.DocID={1:S}",
			                                 ClassAlias.WI, _docWI, StoreUnitsFlags.MainArticle);

			using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sqlQuery, _connection))
			{
				while (reader.Read())
				{
					string article = reader.GetString("Article");
					int specItem = reader.GetInt("SpecItem");
					ReplySpecWIRecord specWIRecord = new ReplySpecWIRecord(reader.GetInt("DisplayItem"),
					                                                       reader.GetDecimal("Quantity"),
					                                                       reader.Get<decimal?>("ItemPrice"),
					                                                       reader.Get<decimal?>("ItemPriceNoTax"),
					                                                       reader.GetDecimal("TotalPrice"),
					                                                       reader.Get<decimal?>("TotalPriceNoTax"),
					                                                       reader.Get<decimal?>("VatRate"),
					                                                       reader.Get<decimal?>("VatSum"));					
					
					ReplyArticleRecord articleRecord;
					
					if (!specMap.TryGetValue(article, out articleRecord))
					{
						// The card, barcode and OSU fields come from the first row read for the
						// article; later rows only add spec lines.
						articleRecord = new ReplyArticleRecord(reader.GetString("CardName"), reader.GetString("MeasCode"), reader.GetInt("MeasUnitType"), 
						                                       reader.GetString("SuppArticle"), reader.GetString("Barcode"), reader.GetBoolean("IsOSU"));
						articleRecord.SpecRecords.Add(specItem, specWIRecord);
						specMap.Add(article, articleRecord);
					}
					else
					{
						articleRecord.SpecRecords.Add(specItem, specWIRecord);
					}
				}
			}
						
			// Counts marks per spec item for non-weight OSU articles; these counts become the OSU
			// quantity below.
			Dictionary<int, int> packetsForOsu = new Dictionary<int, int>();

 			// IsPackage is 0 when the mark's quantity is 1 and 1 otherwise.
 			sqlQuery = SqlText.Format("Select TB.SpecItem, TB.MarkCode, decode(TB.Quantity, 1, 0, 1) as IsPackage from Supermag.SMSpecTobacco TB where TB.DocType={0:S} and TB.DocID={1:S}", 
			                          ClassAlias.WI, _docWI);
			using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(sqlQuery, _connection))
			{
				while (reader.Read())
				{
					int specItem = reader.GetInt(0);
					string markCode = BarcodeRecognizerEngine.TobaccoMarkWithoutSeparators(reader.GetString(1), true);
					bool isPackage = reader.GetBoolean(2);
					
					// Marks that are empty after stripping separators are skipped.
					if (!string.IsNullOrEmpty(markCode))
					{
						// For the non-weight OSU article that owns the spec item, each mark adds one
						// to that spec item's pack count. Non-OSU marks go to the first article that
						// owns the spec item.
						foreach (string article in specMap.Keys)
						{
							ReplyArticleRecord articleRecord = specMap[article];

							if (articleRecord.IsOSU)
							{
								if (specMap[article].MeasType != 0 /*весовой*/ && articleRecord.SpecRecords.ContainsKey(specItem))
								{
									if (packetsForOsu.ContainsKey(specItem))
										packetsForOsu[specItem] += 1;
									else
										packetsForOsu.Add(specItem, 1);
								}
							}
							else
							{
								if (articleRecord.SpecRecords.ContainsKey(specItem))
								{
									articleRecord.SpecRecords[specItem].MarkCodes[markCode] = isPackage;
									break;
								}
							}
						}
					}
			 	}
			}

			foreach (string article in specMap.Keys)
			{
				if (specMap[article].IsOSU)
				{
					foreach (int specItem in specMap[article].SpecRecords.Keys)
					{
						// The lookup depends only on the article, so every spec line of an article
						// starts from the same stored code.
						string osuCode = GetArticleOSUCode(postObject, article);
						// Если весовой товар - вычисляем значение реквизита "Количество" ОСУ
						// это либо фактическая масса, либо длина в м (для шоколада), если дискретный - кол-во пачек в позиции
						string quantity;
						if (specMap[article].MeasType == 0 /*весовой*/)
						{
							quantity = specMap[article].SpecRecords[specItem].Quantity.ToString();
						}
						else
						{
							// A non-weight line without marks gets the quantity "1". For example,
							// a spec item with three marks gives "3".
							int packNum = packetsForOsu.ContainsKey(specItem) ? packetsForOsu[specItem] : 0;
							quantity = (packNum > 0) ? packNum.ToString() : "1";
						}
						
						// A stored code of 18 or more characters keeps its first 18 characters,
						// and the rest is replaced by the quantity when it differs; for example, a
						// stored tail of "1" with quantity "3" becomes the first 18 characters
						// plus "3". A shorter or empty code is generated by SMGetOSUCode instead.
						if (osuCode.Length >= 18)
						{
							if (!osuCode.Substring(18).Equals(quantity))
							{
								osuCode = osuCode.Substring(0, 18) + quantity;
							}
						}
						else
						{
							sqlQuery = SqlText.Format("Select SMGetOSUCode({0:S},{1:S}) from dual", article, quantity);
							osuCode = OracleRunner.ExecuteScalar<string>(sqlQuery, _connection);
						}
						
						// An empty code is not stored, so that line carries no OSU code.
						if (!string.IsNullOrEmpty(osuCode))
						{
							specMap[article].SpecRecords[specItem].OSUCodes.Add(osuCode);
						}
					}
				}
			}

			return specMap;
		}
		
		/// <summary>
		/// The article key is computed before any item of that article is written, so a missing
		/// barcode or supplier article throws before its items. With row-specific fields, one item
		/// per spec line is written with its prices and VAT, where null values become 0. Otherwise
		/// one item per article is written with the summed quantity and merged codes.
		/// </summary>
		private void AppendItemsReply(PostObject postObject)
		{
			Dictionary<string, ReplyArticleRecord> specMap = ReadSpecWI(postObject);
			foreach (string article in specMap.Keys)
			{
				string articleKey = GetArticleKey(article, specMap[article].Barcode, specMap[article].SuppArticle);

				// Evaluated by reflection on every article.
				if (UseRowSpecificField)
				{
					var specRecords = specMap[article].SpecRecords;
					foreach (int specItem in specRecords.Keys)
					{
						var specRecord = specRecords[specItem];
						ReplyItemRecord itemRecord = new ReplyItemRecord(articleKey, _uiConfirmSchema.ArticleKey, specRecord.Quantity, specRecord.MarkCodes, specRecord.OSUCodes)
													{
														Article = article,
					                                   	BarcodeExternal = specMap[article].Barcode,
					                                   	CardFullName = specMap[article].CardName,
					                                   	CardMeasurementCode = specMap[article].MeasCode,
					                                   	SpecItem = specItem,
					                                   	DisplayItem = specRecord.DisplayItem,
					                                   	ItemPrice = specRecord.ItemPrice ?? 0,
					                                   	ItemPriceNoTax = specRecord.ItemPriceNoTax ?? 0,
					                                   	TotalPrice = specRecord.TotalPrice,
					                                   	TotalPriceNoTax = specRecord.TotalPriceNoTax ?? 0,
					                                   	VatRate = specRecord.VatRate ?? 0,
					                                   	VatSum = specRecord.VatSum ?? 0
														};

						_utdDocWriter.AppendReplyAcceptedItem(_docWI, itemRecord);
					}
				}
				else
				{
					ReplyItemRecord itemRecord = new ReplyItemRecord(articleKey, _uiConfirmSchema.ArticleKey, specMap[article].Quantity, specMap[article].MarkCodes, specMap[article].OSUCodes)
					                        	{
					                        		Article = article,
					                        		BarcodeExternal = specMap[article].Barcode,
					                        		CardFullName = specMap[article].CardName,
					                        		CardMeasurementCode = specMap[article].MeasCode
					                        	};
					_utdDocWriter.AppendReplyAcceptedItem(_docWI, itemRecord);
				}
			}
		}

		/// <summary>
		/// True when any public instance field of ReplyItemRecord has both RowSpecific and
		/// DisplayField attributes and the schema uses that display field name.
		/// </summary>
		private bool UseRowSpecificField
		{
			get
			{
				FieldInfo[] fields = typeof (ReplyItemRecord).GetFields(BindingFlags.Instance | BindingFlags.Public);
				return fields.Any(field =>
					{
						if (Attribute.GetCustomAttribute(field, typeof (RowSpecificAttribute)) == null)
							return false;
						
						var attr = Attribute.GetCustomAttribute(field, typeof (DisplayFieldAttribute)) as DisplayFieldAttribute;
						if (attr == null) return false;
						return _uiConfirmSchema.UseSpecificationField(attr.FieldName);
					});
			}
		}
		
		private readonly OracleTransConn _connection;
		private readonly IUtdConfirmSchema _uiConfirmSchema;		
		private readonly IUtdDocWriter _utdDocWriter;
		private readonly string _utdMode;
		
		/// <summary>
		/// Set by IsDifference or GetDocWI, and read by ReadSpecWI and AppendItemsReply. It is not
		/// reset between DoEncode calls.
		/// </summary>
		private string _docWI;
		/// <summary>
		/// Set once the root is appended; IsEmpty reports its negation.
		/// </summary>
		private bool _packageOpened;
	}
}
