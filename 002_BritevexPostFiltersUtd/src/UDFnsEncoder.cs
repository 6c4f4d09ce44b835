/*
 * Turns each post object into its own document: DoEncode creates a fresh writer and writes the
 * root and participant ids first. It then looks up four parties (our client, client, shipper,
 * consignee) by index in SMClientInfo and writes the header. Last, it walks the spec rows,
 * querying each item's name and barcode and collecting corrected marking codes from the matching
 * tobacco rows. SaveAll must come after the DoEncode calls; it writes one file per writer, each
 * named after that writer's package.
 */
namespace Britevex.Post.Filters.Utd {
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.IO;

	using Britevex.Core;
	using Britevex.Objects;
	using Britevex.Post;
	using Britevex.Server;
	using Britevex.Server.Database;

	class UDFnsEncoder : IUDEncoder {
		readonly OracleTransConn _connection;
		readonly UserConverter _userConverter;
		/// <summary>
		/// Stays null until the first DoEncode call, and then holds one writer per encoded post
		/// object; IsEmpty and SaveAll both test for this null.
		/// </summary>
		List<UtdFnsDocWriter> _writers;

		public UDFnsEncoder(OracleTransConn connection, int postLocation) {
			if (connection == null) {
				throw new ArgumentNullException("connection");
			}
			_connection = connection;
			// The converter is built with the post location and is used later to correct marking
			// codes before they are written.
			_userConverter = new UserConverter(connection, postLocation);
		}


		public void DoEncode(FilterPostObjectInfo postObjectInfo, PostObject postObject) {
			if (_writers == null) {
				_writers = new List<UtdFnsDocWriter>();
			}
			var writer = new UtdFnsDocWriter();
			_writers.Add(writer);
			
			writer.AppendRoot();
			
			// Only the first row of SMDOCUMENTS and SMDOCUD is read, so an empty table makes
			// Rows[0] throw before anything else is written.
			var docRow = postObject.Content.Tables["SMDOCUMENTS"].Rows[0];
			var ud = postObject.Content.Tables["SMDOCUD"].Rows[0];
			writer.AppendClients(Convert.ToString(ud["OURUTDID"]), Convert.ToString(ud["SUPPLIERUTDID"]));
			string ourClientName, ourClientINN, ourClientKPP, clientName, clientINN, clientKPP;
			// A party whose index converts to null is still written to the header, with empty
			// name, INN and KPP supplied by GetClientInfo.
			GetClientInfo(SafeConvert.ToType<long?>(ud["OURSELFCLIENT"]), out ourClientName, out ourClientINN, out ourClientKPP);
			GetClientInfo(SafeConvert.ToType<long?>(docRow["CLIENTINDEX"]), out clientName, out clientINN, out clientKPP);
			
			string shipperName, shipperInn, shipperKpp;
			string consigneeName, consigneeInn, consigneeKpp;
			GetClientInfo(SafeConvert.ToType<long?>(ud["SHIPPER"]), out shipperName, out shipperInn, out shipperKpp);
			GetClientInfo(SafeConvert.ToType<long?>(ud["CONSIGNEE"]), out consigneeName, out consigneeInn, out consigneeKpp);
			writer.AppendDocHeader(
				Convert.ToString(ud["SUPPLIERINVOICE"]), SafeConvert.ToType<DateTime?>(ud["SUPPLINVOICECREATE"]),
				ourClientName, ourClientINN, ourClientKPP,
				clientName, clientINN, clientKPP,
				shipperName, shipperInn, shipperKpp,
				consigneeName, consigneeInn, consigneeKpp
				);

			DataTable specTable = postObject.Content.Tables["SMSPECUD"];
			DataTable specTobaccoTable = postObject.Content.Tables["SMSPECTOBACCOUD"];
			string docType = Convert.ToString(ud["DOCTYPE"]);
			string docId = Convert.ToString(ud["ID"]);
			for (int i = 0; i < specTable.Rows.Count; i++) {
				var specRow = specTable.Rows[i];

				int specItem = Convert.ToInt32(specRow["SPECITEM"]);
				// The filter matches tobacco rows on the UD row's DOCTYPE and ID plus this row's
				// SpecItem, with values passed through the Safe helpers; for example, spec item 3
				// picks only rows whose SpecItem is 3.
				DataRow[] specTobaccoRows = specTobaccoTable.Select("DocType=" + Safe.ToDotNetSqlString(docType) + " and DocID=" + Safe.ToDotNetSqlString(docId) + " and SpecItem=" + Safe.ToDotNetSqlNumber(specItem));

				EncodeSpecRow(writer, specRow, specTobaccoRows);
			}
		}

		void EncodeSpecRow(UtdFnsDocWriter writer, DataRow specRow, DataRow[] specTobaccoRows) {
			List<string> listMarkCodes = new List<string>();
			string docType = Convert.ToString(specRow["DOCTYPE"]);
			string docId = Convert.ToString(specRow["DOCID"]);
			int specItem = Convert.ToInt32(specRow["SPECITEM"]);
			string name, barcode;

			// The barcode subquery ranks the article's store units: units with the
			// ProductUnitValueFlag bit set come first, then the smallest quantity (a null quantity
			// counts as 1), and MIN breaks remaining ties. A flagged unit with quantity 10
			// therefore beats an unflagged unit with quantity 1.
			string sql = SqlText.Format(@"Select C.Name, (select MIN(SU.Barcode) KEEP (DENSE_RANK FIRST ORDER BY bitand(SU.Flags,{3:N}) DESC, nvl(SU.Quantity,1)) from Supermag.SVStoreUnits SU where SU.Article = S.Article) as Barcode from Supermag.SVCardName C, Supermag.SMSpecUD S where C.Article=S.Article and S.DocType={0:S} and S.DocID={1:S} and S.SpecItem={2:N}",
				docType, docId, specItem, StoreUnitsFlags.ProductUnitValueFlag);
			var tuple = OracleRunner.ExecuteRecord<string, string>(sql, _connection);
			name = tuple.Item1;
			barcode = tuple.Item2;
			for (int i = 0; i < specTobaccoRows.Length; i++) {
				// 78067 Метки для товаров, подлежащих обязательной маркировке, формируются без префикса
				var markCode = _userConverter.CorrectKIZ(Convert.ToString(specTobaccoRows[i]["MARKCODEFULL"]));
				// Codes that come back empty after correction are dropped, so an item may end up
				// with fewer codes than it has tobacco rows.
				if (!String.IsNullOrEmpty(markCode)) {
					listMarkCodes.Add(markCode);
				}
			}
			// The item is always keyed by barcode. A null VAT sum becomes 0, while the other price
			// fields may stay null.
			writer.AppendSpecItem(
				Convert.ToInt32(specRow["DISPLAYITEM"]), barcode, UtdArticleKey.Barcode, name, Convert.ToDecimal(specRow["QUANTITY"]),
				SafeConvert.ToNDecimal(specRow["ITEMPRICENOTAX"]), SafeConvert.ToNDecimal(specRow["TOTALPRICENOTAX"]), Convert.ToInt32(specRow["VATRATE"]), SafeConvert.ToNDecimal(specRow["VATSUM"]) ?? 0M,
				SafeConvert.ToNDecimal(specRow["TOTALPRICE"]), listMarkCodes);
		}

		/// <summary>
		/// True only until the first DoEncode call, whatever that call wrote.
		/// </summary>
		public bool IsEmpty {
			get {
				return _writers == null;
			}
		}
		/// <summary>
		/// Returns null when nothing was encoded; otherwise returns the written paths in encoding
		/// order.
		/// </summary>
		public string[] SaveAll(string fileName) {
			if (_writers == null) {
				return null;
			}
			string[] files = new string[_writers.Count];
			for (int i = 0; i < _writers.Count; i++) {
				// Only the directory of fileName is used, so "C:\out\a.xml" with package "P1"
				// gives "C:\out\P1.XML". Two writers with the same package name would write to the
				// same path.
				files[i] = Path.Combine(Path.GetDirectoryName(fileName), _writers[i].PackageName + ".XML");
				_writers[i].Save(files[i]);
			}
			return files;
		}

		/// <summary>
		/// Yields empty strings both when the index is null and when no SMClientInfo row matches
		/// it.
		/// </summary>
		void GetClientInfo(long? clientIndex, out string name, out string inn, out string kpp) {
			if (!clientIndex.HasValue) {
				name = inn = kpp = string.Empty;
				return;
			}
			string sql = SqlText.Format("Select Name, INN, KPP from Supermag.SMClientInfo where ID={0:N}", clientIndex.Value);
			var tuple = OracleRunner.ExecuteRecord<string,string,string>(sql, _connection);
			if (tuple == null) {
				name = inn = kpp = string.Empty;
				return;
			}
			name = tuple.Item1;
			inn = tuple.Item2;
			kpp = tuple.Item3;
		}
	}
}
