#region Using directives

using System;
using System.Data;

using Britevex.Core;
using Britevex.Objects;
using Britevex.Interfaces;
using Britevex.Server.Database;
using Britevex.Post.Filters.Xml;

#endregion


namespace Britevex.Post.Filters.Utd
{
	/// <summary>
	/// Checks whether recalculating a document's prices under a new rounding mode would change any
	/// specification line.
	/// </summary>
	class UtdPriceCalcer
	{
		private readonly OracleTransConn _connection;
		
		private CalcerRecObject _calcer		= null;
		private XmlPriceCalcerData _data	= null;

		public UtdPriceCalcer(OracleTransConn connection)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}

			_connection	= connection;
		}

		/// <summary>
		/// The calculator and its scheme are loaded once per instance, on first use.
		/// </summary>
		private void Initialize()
		{
			if (_calcer == null)
			{
				_data		= new XmlPriceCalcerData(_connection);
				
				Britevex.Server.CalcerSchemeLoader.LoadScheme(_connection);

				_calcer		= new CalcerRecObject();
				_calcer.LoadScheme(_connection);
			}
		}

		private ISmPriceTaxCalcerRec PriceCalcerRec
		{
			get { return _calcer; }
		}

		public bool VerifyPriceRoundMode(DocPrice? priceRoundMode, PostObject postObject, IXmlWarningLogger warningLogger)
		{
			//	возвращает true, если установка новых правил округления не сможет поменять цены у строк документа
			//	\false, если новые правила могут изменить цены строк
			// \при этом, из функции не выходим до тех пор, пока не исследуем все строки до конца (иначе могут быть проблемы при откатах цен)

			if (postObject == null)
			{
				throw new ArgumentNullException("postObject");
			}

			if (warningLogger == null)
			{
				throw new ArgumentNullException("warningLogger");
			}
			
			Initialize();

			// Row 0 is taken as the single document header row; an empty SMDOCUMENTS table throws
			// here.
			var smDocumentsTbl	= postObject.Content.Tables["SMDOCUMENTS"]; 

			var tmpPriceRoundModeObj = smDocumentsTbl.Rows[0]["PRICEROUNDMODE"];  // backup @PriceRoundMode

			// AcceptChanges makes the current values the Original version, so the recalculation
			// below can be compared against it and rolled back with RejectChanges.
			smDocumentsTbl.Rows[0].AcceptChanges();

			if (priceRoundMode.HasValue)
				smDocumentsTbl.Rows[0]["PRICEROUNDMODE"] = (int)priceRoundMode.Value;

			// calculation process:

			var smSpecTbl = postObject.Content.Tables["SMSPECWE"];

			// Same baseline for every line; without it, earlier pending edits would be compared
			// and lost on rollback.
			for (int ii = 0; ii < smSpecTbl.Rows.Count; ++ii)
			{
				smSpecTbl.Rows[ii].AcceptChanges();
			}

			var priceDoc = new PriceDocument(_connection, postObject, _data, warningLogger);

			priceDoc.Calculate(this.PriceCalcerRec, null);

			// verification if price is update:
			
			bool tmpRes = true;

			// Every row is rolled back even after a mismatch is found; only the comparison is
			// skipped once tmpRes is false.
			for (int ii = 0; ii < smSpecTbl.Rows.Count; ++ii)  // undo all changes in calc stage
			{
				var row = smSpecTbl.Rows[ii];
				// Rows without an Original version were added during calculation; they are neither
				// compared nor rolled back.
				if (row.HasVersion(DataRowVersion.Original))
				{
					if (tmpRes == true)
					{
						var q = SafeConvert.ToNDecimal(row["QUANTITY"]);

						// A null or zero quantity line always counts as unchanged.
						if (q > 0)
						{
							// else if q = 0 - always ok (tmpRes = true)

							tmpRes = tmpRes
								&& PriceIsEqual(row, "ITEMPRICE")
								&& PriceIsEqual(row, "ITEMPRICENOTAX")
								&& PriceIsEqual(row, "TOTALPRICE")
								&& PriceIsEqual(row, "TOTALPRICENOTAX");
						}
					}

					row.RejectChanges();
				}
			}

			// Rolls the header back to its accepted state, which already holds the new mode, so
			// the saved value is restored explicitly below.
			smDocumentsTbl.Rows[0].RejectChanges(); // undo all changes in calc stage

			// and return the value back
			if (priceRoundMode.HasValue)
				smDocumentsTbl.Rows[0]["PRICEROUNDMODE"] = tmpPriceRoundModeObj;  // return

			return tmpRes;
		}

		/// <summary>
		/// Compares original and current values rounded to 4 decimals, with null read as 0; 1.23454
		/// and 1.2345 are equal, 1.2346 and 1.2345 are not.
		/// </summary>
		static bool PriceIsEqual(DataRow row, string columnName)
		{
			decimal origRes = Math.Round(SafeConvert.ToNDecimal(row[columnName, DataRowVersion.Original]) ?? 0, 4);
			decimal currRes = Math.Round(SafeConvert.ToNDecimal(row[columnName, DataRowVersion.Current]) ?? 0, 4);

			return origRes == currRes;
		}
	}
}
