/*
 * Applies one receipt to the document it names. The object type, UI or UD, picks the table to
 * read, the table to update and the state column. The decoder then locks the document and reads
 * its state, creation date and client GLN. These are checked against the receipt before a new
 * exchange state is written. Every mismatch raises BaseException. The only failure reported by
 * return value is a lock that cannot be taken. The lock, the read and the update all run on the
 * OracleTransConn passed to the constructor.
 */
using System;

using Britevex.Core;
using Britevex.Interfaces;
using Britevex.Objects;
using Britevex.Server.Database;

using Tuple = System.Tuple;

namespace Britevex.Post.Filters.Utd
{
	internal class ApperakDecoder
	{
		private readonly OracleTransConn _connection;
		private readonly int _postLocationId;

		public ApperakDecoder(OracleTransConn connection, int postLocationId)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");
			_connection = connection;
			_postLocationId = postLocationId;
		}

		/// <summary>
		/// Returns false when the document lock is not obtained and true once the update has run.
		/// Any failed check throws before anything is written.
		/// </summary>
		public bool Decode(ApperakData data)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			// These names feed the SQL below: docTable is read from, docVaribleName is the table
			// that gets updated, and exchangeStatFld names the state column in both queries.
			// docTypeName appears only in error texts.
			string docTable, docVaribleName, exchangeStatFld, docTypeName;
			switch (data.Id.ObjectType)
			{
				case "UI": //УПД на приход
					docTable = "SVDocumentsUI";
					docVaribleName = "SMWayBillsExt";
					exchangeStatFld = "ExchangeState";
					docTypeName = "УПД на приход";
					break;
				case "UD": //УПД на отгрузку
					docTable = "SVDocumentsUD";
					docVaribleName = "SMDocUD";
					exchangeStatFld = "ExchangeStatus";
					docTypeName = "УПД на отгрузку";
					break;
				default:
					throw new BaseException(null, @"Не распознан идентификатор квитанции [{0}{1}]", data.Id.ObjectType, data.Id.ObjectId);
			}
			// The state is read, checked and updated under the document lock, so two receipts for
			// one document cannot both pass the once-only check.
			using var lockObj = new LockObject(_connection, data.Id, false);
			if (!lockObj.TryLock())
				return false;
			string sql =
				SqlText.Format(@"Select D.DocState, D.{2:U}, D.CreatedAt, (select GLN from Zentemex.SMClientInfo C where C.ID=D.ClientIndex) as ClientGLN from Zentemex.{1:U} D where D.ID={0:S}",
					data.Id.ObjectId, docTable, exchangeStatFld);
			// Item1 is the document state, Item2 the exchange flags, Item3 the creation time and
			// Item4 the client's GLN taken from SMClientInfo through ClientIndex.
			Tuple<DocState, UtdExchangeState, DateTime, string> doc = OracleRunner.ExecuteRecord<DocState, UtdExchangeState, DateTime, string>(sql, _connection);
			if (doc == null)
				throw new BaseException(null, @"{1} № {0} не найден", data.Id.ObjectId, docTypeName);
			// Only the date part is compared, so a receipt stamped 10:00 matches a document
			// created at 18:30 on the same day.
			if (doc.Item3.Date != data.CreatedAt.Date)
				throw new BaseException(null, @"Дата документа в квитанции {0:dd.MM.yyyy} не соответствует дате {3} № {1} - [{2:dd.MM.yyyy}]", data.CreatedAt.Date, 
					data.Id.ObjectId, doc.Item3.Date, docTypeName);
			// The GLN check runs only when both sides are non-empty, so a missing GLN on either
			// side lets the receipt through.
			if (!string.IsNullOrEmpty(doc.Item4) && !string.IsNullOrEmpty(data.ClientGln) && doc.Item4 != data.ClientGln)
				throw new BaseException(null, @"GLN контрагента в квитанции {0} не совпадает с GLN контрагента {3} № {1} - [{2}]", data.ClientGln,
					data.Id.ObjectId, doc.Item4, docTypeName);
			// Once-only guard: a state of Sent|Completed carries the Completed bit, the AND is
			// non-zero, and a second receipt for the same document is refused.
			if ((doc.Item2 & (UtdExchangeState.Completed | UtdExchangeState.Rejected)) != 0)
				throw new BaseException(null, @"Квитанция по {1} № {0} была принята ранее", data.Id.ObjectId, docTypeName);
			switch (data.Id.ObjectType)
			{
				case "UI": //УПД на приход
					switch (data.Result)
					{
						case ApperakResult.Error:
							if (!Safe.In(doc.Item2, UtdExchangeState.WaitSend, UtdExchangeState.Sent, UtdExchangeState.WaitSend | UtdExchangeState.Sent, UtdExchangeState.Sent | UtdExchangeState.WithComments))
								throw new BaseException(null, @"УПД на приход № {0} получен, но ещё не обработан (принят или отклонён). Квитанция [Result=3] не соответствует УПД.", data.Id.ObjectId);
							if (!Safe.In(doc.Item1, DocState.Formed, DocState.Exported))
								throw new BaseException(null, @"Недопустимый статус УПД на приход № {0} [{1}] при приёме квитанции [Result=3].", data.Id.ObjectId, doc.Item1);
							// The new flag is ORed into the old ones, so WaitSend|Sent becomes
							// WaitSend|Sent|Rejected and the earlier bits are kept. The receipt's
							// error text is stored with it.
							sql = SqlText.Format(@"Update Zentemex.{4:U} set {5:U}={0:N}, ExchangeErrorText={1:S} where DocType={2:S} and ID={3:S}",
								doc.Item2 | UtdExchangeState.Rejected, data.ErrorText, data.Id.ObjectType, data.Id.ObjectId, docVaribleName, exchangeStatFld);
							break;
						case ApperakResult.Accepted: //Принят
							// Acceptance here demands exactly Exported with the single flag
							// WaitSend; any extra bit fails the check.
							if (doc.Item1 != DocState.Exported || doc.Item2 != UtdExchangeState.WaitSend)
								throw new BaseException(null, @"Недопустимый статус {3} № {0} [{1},{2}] при приёме квитанции [Result=1].", data.Id.ObjectId, doc.Item1, doc.Item2,
									docTypeName);
							sql = SqlText.Format(@"Update Zentemex.{3:U} set {4:U}={0:N} where DocType={1:S} and ID={2:S}", doc.Item2 | UtdExchangeState.Completed,
								data.Id.ObjectType, data.Id.ObjectId, docVaribleName, exchangeStatFld);
							break;
						case ApperakResult.Rejected: //Отклонен
							if (!(doc.Item1 == DocState.Formed && Safe.In(doc.Item2, UtdExchangeState.WaitSend | UtdExchangeState.Sent, UtdExchangeState.Sent, UtdExchangeState.Sent | UtdExchangeState.WithComments)))
								throw new BaseException(null, @"Недопустимый статус {3} № {0} [{1},{2}] при приёме квитанции [Result=2].", data.Id.ObjectId, doc.Item1, doc.Item2,
									docTypeName);
							// This path sets the Completed bit, as acceptance does, so the
							// once-only guard blocks any later receipt for this document.
							sql = SqlText.Format(@"Update Zentemex.{3:U} set {4:U}={0:N} where DocType={1:S} and ID={2:S}", doc.Item2 | UtdExchangeState.Completed, 
								data.Id.ObjectType, data.Id.ObjectId, docVaribleName, exchangeStatFld);
							break;
						default:
							throw new BaseException(null, "Некорректный результат квитанции [{0}]", data.Result);
					}
					break;
				case "UD": //УПД на отгрузку
					switch (data.Result)
					{
						case ApperakResult.Error:
							// An error receipt for UD is taken only while the exchange state is 0,
							// with no flag set at all, and the document is Preformed.
							if (doc.Item2 != 0)
								throw new BaseException(null, @"Недопустимое состояние обмена УПД на отгрузку № {0}. Квитанция [Result=3] не соответствует УПД.", data.Id.ObjectId);
							if (doc.Item1 != DocState.Preformed)
								throw new BaseException(null, @"Недопустимый статус УПД на отгрузку № {0} [{1}] при приёме квитанции [Result=3].", data.Id.ObjectId, doc.Item1);
							sql = SqlText.Format(@"Update Zentemex.{4:U} set {5:U}={0:N}, ExchangeErrorText={1:S} where DocType={2:S} and ID={3:S}",
								doc.Item2 | UtdExchangeState.Rejected, data.ErrorText, data.Id.ObjectType, data.Id.ObjectId, docVaribleName, exchangeStatFld);
							break;
						case ApperakResult.Accepted: //Принят
							// Only the document state is tested on this path; the exchange flags
							// appear in the message but are not checked.
							if (!Safe.In(doc.Item1, DocState.Preformed, DocState.Exported))
								throw new BaseException(null, @"Недопустимый статус УПД на отгрузку № {0} [{1},{2}] при приёме квитанции [Result=1].", data.Id.ObjectId, doc.Item1, doc.Item2);
							sql = SqlText.Format(@"Update Zentemex.{3:U} set {4:U}={0:N} where DocType={1:S} and ID={2:S}", doc.Item2 | UtdExchangeState.Completed,
								data.Id.ObjectType, data.Id.ObjectId, docVaribleName, exchangeStatFld);
							break;
						default:
							throw new BaseException(null, "Некорректный результат квитанции [{0}]", data.Result);
					}
					break;
				default:
					throw new BaseException(null, @"Не распознан идентификатор квитанции [{0}{1}]", data.Id.ObjectType, data.Id.ObjectId);
			}
			// The update runs only after all checks pass, so a failed check never changes the row.
			OracleRunner.ExecuteNonQuery(sql, _connection);
			return true;
		}
	}
}
