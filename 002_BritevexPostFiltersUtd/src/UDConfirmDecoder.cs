/*
 * Applies a confirmation reply to a shipping UD document inside one transaction. Decode finds the
 * document either by its id or by supplier invoice number and date. It then builds PL/SQL
 * begin…end blocks that set the exchange status, move the document state one step at a time toward
 * Completed or back toward NotCompleted, and flag tobacco spec rows as accepted.
 */
using System;
using System.Linq;
using System.Text;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server.Database;

namespace Britevex.Post.Filters.Utd
{
	internal class UDConfirmDecoder
	{
		/// <summary>
		/// The lookup queries, the transaction and every executed block all use this one
		/// connection.
		/// </summary>
		private readonly OracleTransConn _connection;

		public UDConfirmDecoder(OracleTransConn connection)
		{
			if (connection == null) throw new ArgumentNullException("connection");
			_connection = connection;
		}

		public void Decode(UDConfirmData confirmData)
		{
			if (confirmData == null) throw new ArgumentNullException("confirmData");

			using (var tx = new OracleSafeTransaction(_connection))
			{
				string sql;
				DocState? docState2;
				string docId2;
				// With no object id, the document is found by invoice. The newest match (latest
				// CreatedAt, then highest ID) wins, and its id is written back into
				// confirmData.Id, so the caller sees the resolved document.
				if (String.IsNullOrEmpty(confirmData.Id.ObjectId))
				{
					sql = SqlText.Format("Select D.DocState, D.ID from Supermag.SMDocuments D, Supermag.SMDocUD U where D.DocType=U.DocType and D.ID=U.ID and U.SupplierInvoice={0:S} and U.SupplInvoiceCreate={1:D} order by D.CreatedAt desc, D.ID desc", confirmData.SupplierInvoice, confirmData.SupplierInvoiceDate);
					using (var reader = OracleRunner.ExecuteSafeReader(sql, _connection))
					{
						if (!reader.Read()) throw new BaseException(null, "Документ УПД на отгрузку для счёт-фактуры №{0} от {1} не найден", confirmData.SupplierInvoice, confirmData.SupplierInvoiceDate);
						docState2 = reader.Get<DocState>(0);
						docId2 = reader.GetString(1);
						confirmData.Id = new SupermagObject("UD", docId2);
					}
				}
				else
				{
					// When an id is given, only type UD is accepted, and a missing row raises an
					// error instead of going on with no state.
					if (confirmData.Id.ObjectType != "UD") throw new BaseException(null, "Неверный тип документа УПД на отгрузку [{0}]", confirmData.Id.ObjectType);
					docId2 = confirmData.Id.ObjectId;
					sql = SqlText.Format("Select DocState from Supermag.SMDocuments where ID={0:S} and DocType={1:S}", docId2, "UD");
					docState2 = OracleRunner.ExecuteScalar<DocState?>(sql, _connection);
					if (!docState2.HasValue) throw new BaseException(null, "Документ УПД на отгрузку {0} {1} не найден", docId2, "UD");
				}

				// Both branches guarantee a value here: the invoice branch reads a non-nullable
				// state, and the id branch throws when none is found.
				var docState2value = docState2.Value;

				var sb = new StringBuilder("begin\n");
				sb.AppendFormat(SqlText.Formatter, "Update Supermag.SMDocUD set ExchangeStatus={0:N} where ID={1:S} and DocType={2:S};",
					confirmData.Result, docId2, "UD");
				sb.AppendLine();

				// States move one step per statement rather than jumping. Example: OK with state
				// ExchangeStarted emits updates to ReceivingStarted and then Completed, while a
				// document already Completed gets none.
				var ok = confirmData.Result == UtdExchangeState.OK;
				if (ok)
				{
					if (docState2value == DocState.NotCompleted) sb.AppendFormat(SqlText.Formatter,
						"Update Supermag.SMDocuments set DocState={0:N} where ID={1:S} and DocType={2:S};", DocState.ExchangeStarted, docId2, "UD");
					if (docState2value.In(DocState.NotCompleted, DocState.ExchangeStarted)) sb.AppendFormat(SqlText.Formatter,
						"Update Supermag.SMDocuments set DocState={0:N} where ID={1:S} and DocType={2:S};", DocState.ReceivingStarted, docId2, "UD");
					if (docState2value.In(DocState.NotCompleted, DocState.ExchangeStarted, DocState.ReceivingStarted)) sb.AppendFormat(SqlText.Formatter,
						"Update Supermag.SMDocuments set DocState={0:N} where ID={1:S} and DocType={2:S};", DocState.Completed, docId2, "UD");
				}
				else
				{
					// Any other result walks back down the same ladder: ReceivingStarted emits
					// ExchangeStarted and then NotCompleted, while NotCompleted emits nothing.
					if (docState2value == DocState.Completed) sb.AppendFormat(SqlText.Formatter,
						"Update Supermag.SMDocuments set DocState={0:N} where ID={1:S} and DocType={2:S};", DocState.ReceivingStarted, docId2, "UD");
					if (docState2value.In(DocState.Completed, DocState.ReceivingStarted)) sb.AppendFormat(SqlText.Formatter,
						"Update Supermag.SMDocuments set DocState={0:N} where ID={1:S} and DocType={2:S};", DocState.ExchangeStarted, docId2, "UD");
					if (docState2value.In(DocState.Completed, DocState.ReceivingStarted, DocState.ExchangeStarted)) sb.AppendFormat(SqlText.Formatter,
						"Update Supermag.SMDocuments set DocState={0:N} where ID={1:S} and DocType={2:S};", DocState.NotCompleted, docId2, "UD");
				}

				// Every tobacco spec row of the document first takes the ok flag. For a partial
				// acceptance, the listed marks are set accepted below.
				sb.AppendFormat(SqlText.Formatter, "Update Supermag.SMSpecTobaccoUD set Accepted={0:B} where DocID={1:S} and DocType={2:S};", ok, docId2, "UD");

				if (confirmData.Result == UtdExchangeState.SomeAccepted)
				{
					// Marks of all accepted items are flattened into IN-clause fragments on
					// T.MARKCODE, with one update statement per fragment.
					var marks = Safe.CreateInStatementArray("T.MARKCODE", confirmData.AcceptedItems.SelectMany(it => it.Marks).ToArray());
					for (int i = 0; i < marks.Length; i++)
					{
						// Once the text passes 9000 characters, the current block is closed,
						// executed and replaced by a new one. The check comes before appending, so
						// a block can exceed the limit by one statement. Blocks already run share
						// the connection and depend on the final commit.
						if (sb.Length > 9000)
						{
							sb.AppendLine(" end;");
							OracleRunner.ExecuteNonQuery(sb.ToString(), _connection);
							sb.Clear();
							sb.AppendLine("begin ");
						}
						sb.AppendLine();
						sb.AppendFormat(SqlText.Formatter, "Update Supermag.SMSpecTobaccoUD T set Accepted={0:B} where T.DocID={1:S} and T.DocType={2:S} and ", true, docId2, "UD");
						sb.Append(marks[i]).Append(';');
					}
				}

				// The last or only block always closes here, even when no marks were added.
				sb.AppendLine(" end;");

				OracleRunner.ExecuteNonQuery(sb.ToString(), _connection);

				// Commit runs only after every block has executed; an exception before this point
				// skips it.
				tx.Commit();
			}
		}
	}
}
