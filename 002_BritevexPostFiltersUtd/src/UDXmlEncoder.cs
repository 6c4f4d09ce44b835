namespace Britevex.Post.Filters.Utd {
	using System;
	using System.Data;
	using System.Xml;
	using Britevex.Post.Filters.Xml;
	using Britevex.Core;
	using Britevex.Objects;
	using Britevex.Server;
	using Britevex.Server.Database;

	/// <summary>
	/// Writes UD documents into the package XML and marks each one as unloaded in the database.
	/// </summary>
	class UDXmlEncoder : XmlFilterDocumentEncoder, IUDEncoder {
		readonly DataSet _dropContent;
		readonly OracleTransConn _connection;


		public UDXmlEncoder(OracleTransConn connection, int dbaseId, IFilterLog logHelper, IPostXmlSchemaFactory schemaFactory, string rootName)
			: base(dbaseId, logHelper, new NullWarningLogger(), schemaFactory, rootName) {
			if (connection == null) {
				throw new ArgumentException("connection");
			}
			_dropContent = new DataSet();
			_connection = connection;
		}


		public void DoEncode(FilterPostObjectInfo postObjectInfo, PostObject postObject) {
			EncodePostObject(postObjectInfo, postObject, _dropContent);
			// The status update comes after encoding, so a document that failed to encode is not
			// marked "Unloaded" and is picked up again on the next run.
			PrepareMarkcodeAndPackagecode();
            // в случае ошибок во всей УПД, например, корректировочные УКД документы уже прошли в прогоне:
            // 18686 Невозможно создать корректировочный документ, товаровладелец одного из них, с которым связан корректируемый документ, ранее заменен другим юридическим лицом
            // и после появления осн. документа устанавливается статус "Выгружен", - приводит к потере (выгрузили, но не загрузили) документов при следующем прогоне
            // поэтому подвинул установку статуса, чтобы его не было если документ не записался
            string sql = SqlText.Format("Update Supermag.SMDocUD set ExchangeStatus={0:N} where DocType={1:S} and ID={2:S}",
				UtdExchangeState.Unloaded, postObject.Id.ObjectType, postObject.Id.ObjectId);
			OracleRunner.ExecuteNonQuery(sql, _connection);
		}


		public string[] SaveAll(string fileName) {
			base.Save(fileName);
			// Writes a single file and returns null rather than a file list.
			return null;
		}


		protected override OracleTransConn Connection {
			get {
				return _connection;
			}
		}


		/// <summary>
		/// For every tobacco row whose BARCODE is a package barcode, MARKCODE is renamed to
		/// PACKAGECODE. BARCODE is then dropped from every tobacco row, package or not.
		/// </summary>
		void PrepareMarkcodeAndPackagecode() {
			XmlNode node = XmlHelper.FindNode(this, "PACKAGE", true);
			var posts = XmlHelper.FindNodes(node, "POSTOBJECT");
			for (int i = 0; i < posts.Count; i++) {
				node = XmlHelper.FindNode(posts[i], "UD", false);
				if (node != null) {
					var specTobaccos = XmlHelper.FindNodes(node, "SMSPECTOBACCOUD");
					for (int j = 0; j < specTobaccos.Count; j++) {
						node = XmlHelper.FindNode(specTobaccos[j], "BARCODE", false);
						if (node != null) {
							string barcode = node.InnerText;
							if (IsPackageCode(barcode)) {
								XmlNode markCodeNode = XmlHelper.FindNode(specTobaccos[j], "MARKCODE", false);
								if (markCodeNode != null) {
									string codeValue = markCodeNode.InnerText;
									var newCodeNode = CreateElement("PACKAGECODE");
									newCodeNode.AppendChild(CreateTextNode(codeValue));
									specTobaccos[j].ReplaceChild(newCodeNode, markCodeNode);
								}
							}
							specTobaccos[j].RemoveChild(node);
						}
					}
				}
			}
		}


		// Не может быть товаров, где ШК упаковки = ШК товара
		bool IsPackageCode(string barcode) {
			if (string.IsNullOrEmpty(barcode)) {
				return false;
			}
			string sql = SqlText.Format(
				"Select count(*) from dual where exists (select 1 from Supermag.SVStoreUnits U, Supermag.SMComplexArticles C where U.Barcode={0:S} and C.ComplexArticle(+)=U.Article and nvl(C.Amount,U.Quantity) > 1)", barcode);
			// The query returns 1 or 0, so it reads as a bool. A barcode is a package barcode when
			// its unit holds more than one item, by complex article amount or else by unit
			// quantity.
			return OracleRunner.ExecuteScalar<bool>(sql, Connection);
		}


		bool IUDEncoder.IsEmpty {
			get {
				return base.IsEmpty;
			}
		}


		#region " Inner classes "

		/// <summary>
		/// Warnings from the base encoder are discarded.
		/// </summary>
		class NullWarningLogger : IXmlWarningLogger {
			void IXmlWarningLogger.LogWarning(string message) {
			}
		}
		
		#endregion /Inner classes
	}
	
	
	
}
