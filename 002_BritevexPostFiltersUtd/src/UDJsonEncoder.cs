/*
 * Encodes a UD document to JSON by extending JsonEncoder. DoEncode first runs the base encoding
 * and then sets the document's ExchangeStatus in SMDocUD to NotConfirmed. For each field,
 * EncodeField takes the base value and, for chosen table and column pairs, replaces it with a
 * lookup through UserConverter. These lookups cover client and location INN and KPP, country code
 * and supplier article. For tobacco marks the value goes to either MARKCODE or PACKAGECODE,
 * depending on the row's barcode. The Check methods turn a null lookup result into a
 * BaseException, which stops the encoding.
 */
using System;
using System.Data;
using Britevex.Core;
using Britevex.Post.Filters.Json;
using Britevex.Server;
using Britevex.Server.Database;
using Newtonsoft.Json.Schema;
using Britevex.Post.VirtualPackage;
using Britevex.Objects;

namespace Britevex.Post.Filters.Utd
{
	internal class UDJsonEncoder : JsonEncoder, IUDEncoder
	{
		private readonly UserConverter _userConverter;

		public UDJsonEncoder(OracleTransConn connection, int postLocation, IPostJsonSchemaFactory schemaFactory, string packageName)
			: base(connection, schemaFactory, packageName)
		{
			// Built once per encoder from the same connection and post location, and reused for
			// every field lookup.
			_userConverter = new UserConverter(connection, postLocation);
		}

		public override void DoEncode(FilterPostObjectInfo postObjectInfo, Britevex.Post.PostObject postObject)
		{
			base.DoEncode(postObjectInfo, postObject);
			// Runs only after base.DoEncode has returned, so the status is not changed if the base
			// encoding throws.
			var sql = SqlText.Format(@"Update Supermag.SMDocUD set ExchangeStatus={0:N} where DocType={1:S} and ID={2:S}", UtdExchangeState.NotConfirmed, postObject.Id.ObjectType, postObject.Id.ObjectId);
			OracleRunner.ExecuteNonQuery(sql, Connection);
		}

		protected override object EncodeField(string tableName, string columnName, JSchema columnSchema, DataTable table, DataRow row)
		{
			// Columns not matched below keep this base value. Matched columns whose source column
			// is absent keep it too.
			var result = base.EncodeField(tableName, columnName, columnSchema, table, row);

			// Upper-casing makes the table and column matches below case-insensitive.
			tableName = tableName.ToUpperInvariant();
			columnName = columnName.ToUpperInvariant();

			if (tableName == "SMDOCUMENTS")
			{
				switch (columnName)
				{
					case "CLIENTINN":
						// The INN is looked up from CLIENTINDEX only when that column is present
						// in the table. A null result makes CheckClientInn throw.
						if (table.Columns.Contains("CLIENTINDEX"))
						{
							var clientIndex = Convert.ToInt64(row["CLIENTINDEX"]);
							result = _userConverter.ClientINN(clientIndex);
							CheckClientInn(result, clientIndex);
						}
						break;
					case "CLIENTKPP":
						if (table.Columns.Contains("CLIENTINDEX"))
						{
							var clientIndex = Convert.ToInt64(row["CLIENTINDEX"]);
							result = _userConverter.ClientKPP(clientIndex);
						}
						break;
					case "LOCATIONKPP":
						if (table.Columns.Contains("LOCATION"))
						{
							// A null KPP for the location makes CheckLocationKpp throw. The client
							// KPP cases above and below have no such check, so a null KPP passes
							// through.
							var location = Convert.ToInt32(row["LOCATION"]);
							result = _userConverter.LocationKPP(location);
							CheckLocationKpp(result, location);
						}
						break;
				}
			}
			else if (tableName == "SMDOCUD")
			{
				switch (columnName)
				{
					case "CONSIGNECLIENTINN":
						// The consignee's INN and KPP are taken from the OURSELFCLIENT column
						// rather than CLIENTINDEX.
						if (table.Columns.Contains("OURSELFCLIENT"))
						{
							var clientIndex = Convert.ToInt64(row["OURSELFCLIENT"]);
							result = _userConverter.ClientINN(clientIndex);
							CheckClientInn(result, clientIndex);
						}
						break;
					case "CONSIGNECLIENTKPP":
						if (table.Columns.Contains("OURSELFCLIENT"))
						{
							var clientIndex = Convert.ToInt64(row["OURSELFCLIENT"]);
							result = _userConverter.ClientKPP(clientIndex);
						}
						break;
				}
			}

			else if (tableName == "SMSPECUD")
			{
				switch (columnName)
				{
					case "COUNTRYOKCM":
						if (table.Columns.Contains("COUNTRY"))
						{
							string country = Convert.ToString(row["COUNTRY"]);
							result = _userConverter.CountryCodeByName(country);
						}
						break;
					case "SUPPLIERARTICLE":
						// All three columns must be present. The article is looked up for this
						// document type and id, and a null result throws.
						if (table.Columns.Contains("ARTICLE") && table.Columns.Contains("DOCTYPE") && table.Columns.Contains("DOCID"))
						{
							string article = Convert.ToString(row["ARTICLE"]);
							string docType = Convert.ToString(row["DOCTYPE"]);
							string docId = Convert.ToString(row["DOCID"]);
							result = _userConverter.SupplierArticle(docType, docId, article);
							CheckSupplierArticle(result, article, docId);
						}
						break;
				}
			}

			else if (tableName == "SMSPECTOBACCOUD")
			{
				switch (columnName)
				{
					case "MARKCODE":
						// MARKCODE and PACKAGECODE both read the MARKCODE column. IsPackageCode
						// decides which of the two gets the corrected code, and the other gets
						// ExcludedFieldValue. As a result, each row emits the code under exactly
						// one name.
						var markCode = Convert.ToString(row["MARKCODE"]);
						var barcode = Convert.ToString(row["BARCODE"]);
						if (IsPackageCode(barcode))
							result = ExcludedFieldValue;
						else
							result = _userConverter.CorrectKIZ(markCode);
						break;
					case "PACKAGECODE":
						var packageCode = Convert.ToString(row["MARKCODE"]);
						barcode = Convert.ToString(row["BARCODE"]);
						if (IsPackageCode(barcode))
							result = _userConverter.CorrectKIZ(packageCode);
						else
							result = ExcludedFieldValue;
						break;
				}
			}

			return result;
		}

		private bool IsPackageCode(string barcode)
		{
			// A null or empty barcode counts as not a package without querying, so the code goes
			// to MARKCODE.
			if (string.IsNullOrEmpty(barcode))
				return false;

			// Yields 1 if a store unit with this barcode has a quantity above 1. When an
			// outer-joined complex article exists, nvl uses its Amount instead. For example, a
			// unit with Quantity 10 and no complex article gives 10 > 1, which is true.
			var sql = SqlText.Format(@"Select count(*) from dual where exists (select 1 from Supermag.SVStoreUnits U, Supermag.SMComplexArticles C where U.Barcode={0:S} and C.ComplexArticle(+)=U.Article and nvl(C.Amount,U.Quantity) > 1)", barcode);
			return OracleRunner.ExecuteScalar<bool>(sql, Connection);
		}

		public string[] SaveAll(string fileName)
		{
			base.Save(fileName);
			// Always returns null after saving.
			return null;
		}

		private void CheckSupplierArticle(object value, string article, string docUD)
		{
			if (Safe.IsNullValue(value))
				throw new BaseException("Не задан артикул поставщика для УПД №{0}, артикул «{1}»", docUD, article);
		}

		private void CheckClientInn(object value, long clientIndex)
		{
			if (Safe.IsNullValue(value))
				throw new BaseException("Не задано значение ИНН у контрагента №{0}", clientIndex);
		}

		private void CheckLocationKpp(object value, int locationId)
		{
			if (Safe.IsNullValue(value))
				throw new BaseException("Не задано значение КПП у места хранения №{0}", locationId);
		}

		/// <summary>
		/// Explicit interface member that passes base.IsEmpty through to IUDEncoder.
		/// </summary>
		bool IUDEncoder.IsEmpty { get { return base.IsEmpty; } }
	}
}
