/*
 * Converts between database objects and exchange files in one of three formats, chosen by the
 * location's "Format" parameter: "JSON", "XML" or "ФНС XML". Encoding walks the input package's
 * objects and creates one encoder per object type (UI or UD) on first use, then saves the output
 * files and, if requested, copies each one into a LOG subfolder as a .BAK file. Decoding first
 * classifies the file. Confirmation data is applied to the database and logged, Apperak notices
 * are decoded and the file is deleted on success, and anything else becomes a virtual package;
 * only that last case returns true. Package listing filters the default file list through a cached
 * physical-package check, and the reply-package hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Post.Connection;
using Britevex.Post.Filters.Json;
using Britevex.Post.Filters.Xml;
using Britevex.Post.VirtualPackage;
using Britevex.Server;
using Britevex.Server.Database;

namespace Britevex.Post.Filters.Utd {
	/// <summary>
	/// ClassInterfaceType.None generates no automatic class interface, so COM clients reach the
	/// filter only through the interfaces it implements.
	/// </summary>
	[ComVisible(true), Guid("2C4497BE-A3F1-45AD-BBF5-A7820F5FB1FF")]
	[ClassInterface(ClassInterfaceType.None)]
	public class UtdFilter : XmlFilterBase {
		#region Fields section

		/// <summary>
		/// Schema directories that GetSchemasDirectory has already found to exist. Once a path is
		/// added, it is not checked again for the life of this instance.
		/// </summary>
		private readonly HashSet<string> _schemasPath = new HashSet<string>();
		/// <summary>
		/// Maps a package name to its physical-package result. It is keyed by name alone and is
		/// dropped and recreated by IsPhysicalPackage once it holds more than 10000 entries.
		/// </summary>
		private Dictionary<string, bool> _isPhysicalPackageCache;

		#endregion

		#region Com register functions

		[ComRegisterFunction]
		static void RegisterFilter(Type t) {
			// Returns for any type other than UtdFilter, so the registry entries are written only
			// for this exact class.
			if (t != typeof(UtdFilter))
				return;
			// Registers under "utd", the same id that FilterId returns and that UnregisterFilter
			// removes.
			RegisterFilter(typeof (UtdFilter), "utd", 
				"УПД фильтр");
			ComRegister.RegisterSingleVersion(t);
		}

		[ComUnregisterFunction]
		static void UnregisterFilter(Type t) {
			if (t != typeof (UtdFilter))
				return;
			UnregisterFilter("utd");
		}

		#endregion

		public sealed override string FilterId { get { return "utd"; } }

		#region EncodePackageImpl

		/// <summary>
		/// A missing or unrecognised format yields ".INVALIDFORMAT" instead of throwing. Both XML
		/// variants share ".XML", so "ФНС XML" gives ".XML".
		/// </summary>
		protected override string PhysicalPackageExtension(int targetId) {
			// ReSharper disable AssignNullToNotNullAttribute
			var format = PostLocations[targetId].GetParameterString("Format");
			switch (format) {
				case "JSON":
					return ".JSON";
				case "XML":
				case "ФНС XML":
					return ".XML";
			}
			return ".INVALIDFORMAT";
		}

		protected override void EncodePackageImpl(FilterArguments args, out bool usePostReplyPackage
			, out string[] physicalPackagesNames) {
			physicalPackagesNames = null;
			usePostReplyPackage = false;
			var logHelper = new FilterLogHelper(this, args.InputPackage, args.OutputPackage,
				args.PostReply, SessionParameters.GetInt(PostSessionParameter.LoadingOfficeId), true);
			// Encoders are created lazily. A package holding only UD objects never builds the UI
			// encoder and never reads that encoder's parameters.
			UtdConfirmEncoder confirmEncoder = null;
			UtdFnsDocWriter utdFnsDocWriter = null;
			IUDEncoder udEncoder = null;
			var writeBackFile = PostLocations[args.DbaseId].GetParameterBool("SaveBakSend");

			using (var list = new FilterPostObjectList(logHelper, args.InputPackage, Database)) {
				for (int i = 0; i < list.Count; i++) {
					try {
						switch (list[i].Key.Id.ObjectType) {
							case "UI":
								// CreateConfirmEncoder sets utdFnsDocWriter only for "ФНС XML". If
								// it throws, the error is logged for this object and creation is
								// tried again on the next UI object.
								if (confirmEncoder == null)
									confirmEncoder = CreateConfirmEncoder(args, out utdFnsDocWriter);
								confirmEncoder.DoEncode(list[i].Key, list[i].Value);
								break;
							case "UD":
								if (udEncoder == null)
									udEncoder = CreateUDEncoder(args, logHelper);
								udEncoder.DoEncode(list[i].Key, list[i].Value);
								break;
							// Unsupported types throw into the catch below, so one bad object is
							// logged and the remaining objects are still encoded.
							default:
								throw new BaseException(null, "Неподдерживаемый фильтром УПД тип документа {0}",
									list[i].Key.Id.ObjectType);
						}
					}
					catch (Exception ex) {
						logHelper.LogError(ex, list[i].Key.Id);
					}
				}

				if (confirmEncoder != null && !confirmEncoder.IsEmpty) {
					if (utdFnsDocWriter != null) {
						// The FNS writer decides the file name itself, and the file is placed in
						// the output package's folder. For example, output "C:\out\p1.XML" with
						// ConfirmPackageName "N" gives "C:\out\N.XML", which is reported back
						// through physicalPackagesNames.
						var fileName = Path.Combine(Path.GetDirectoryName(args.OutputPackage)
							, utdFnsDocWriter.ConfirmPackageName + ".XML");
						physicalPackagesNames = new [] { fileName };
						confirmEncoder.Save(fileName);
						if (writeBackFile) {
							WriteBackFile(fileName);
						}
					}
					else {
						// Other formats write straight to OutputPackage and leave
						// physicalPackagesNames null, so the caller falls back to the default
						// name.
						confirmEncoder.Save(args.OutputPackage);
						if (writeBackFile) {
							WriteBackFile(args.OutputPackage);
						}
					}
				}

				if (udEncoder == null || udEncoder.IsEmpty) return;
				// When UD output exists, its names replace any name assigned in the UI branch
				// above.
				physicalPackagesNames = udEncoder.SaveAll(args.OutputPackage);
				if (!writeBackFile) return;
				// If SaveAll returns no names, the UD output is taken to be in OutputPackage, so
				// that file is backed up instead.
				if (!Safe.IsEmpty(physicalPackagesNames)) {
					for (int i = 0; i < physicalPackagesNames.Length; i++) {
						WriteBackFile(physicalPackagesNames[i]);
					}
				}
				else {
					WriteBackFile(args.OutputPackage);
				}
			}
		}


	    /// <summary>
	    /// For example, "C:\out\a.XML" is copied to "C:\out\LOG\a.BAK", and an existing backup is
	    /// overwritten. The extension is dropped, so "a.XML" and "a.JSON" share one backup name.
	    /// </summary>
	    private void WriteBackFile(string fileName) {
			string baseDir = Path.GetDirectoryName(fileName);
	        string directory = Path.Combine(baseDir, "LOG");

			if (!Directory.Exists(directory)) {
				Directory.CreateDirectory(directory);
            }

			File.Copy(fileName, Path.Combine(directory, Path.GetFileNameWithoutExtension(fileName) + ".BAK")
	            , true);
        }

		/// <summary>
		/// Builds the encoder for UI objects by pairing a schema with a matching document writer.
		/// Format, schema path and UtdMode all come from the target location's parameters.
		/// </summary>
		private UtdConfirmEncoder CreateConfirmEncoder(FilterArguments args, out UtdFnsDocWriter utdFnsDocWriter) {
			utdFnsDocWriter = null;
			var format = PostLocations[args.DbaseId].GetParameterString("Format");
			IUtdConfirmSchema schema;
			var schemasPath = PostLocations[args.DbaseId].GetParameterString("SchemasPath");
			var utdMode = PostLocations[args.DbaseId].GetParameterString("UtdMode");
			IUtdDocWriter docWriter;
			switch (format) {
				case "XML":
					schema = new UtdConfirmSchemaXml(schemasPath, "UI");
					docWriter = new UtdXmlDocWriter(schema);
					break;
				case "JSON":
					schema = new UtdConfirmSchemaJson(schemasPath, "UI");
					docWriter = new UtdJsonDocWriter(schema);
					break;
				case "ФНС XML":
					schema = new UIConfirmSchemaFns();
					// The chained assignment hands the FNS writer back to the caller, which needs
					// its ConfirmPackageName to name the output file.
					docWriter = utdFnsDocWriter = new UtdFnsDocWriter();
					break;
				default:
					throw new BaseException(null, "Неподдерживаемый формат УПД фильтра [{0}]", format);
			}
			var encoder = new UtdConfirmEncoder(Connection, utdMode, schema, docWriter);
			return encoder;
		}

		/// <summary>
		/// XML and JSON encoders read their schemas from a directory that GetSchemasDirectory has
		/// checked, and they receive the input package name without its extension. The FNS encoder
		/// needs neither.
		/// </summary>
		private IUDEncoder CreateUDEncoder(FilterArguments args, FilterLogHelper logHelper) {
			var docExchId = PostLocations[args.DbaseId].GetParameterString("DocExchID");
			var format = PostLocations[args.DbaseId].GetParameterString("Format");
			switch (format) {
				case "XML": {
					var xmlSchemaFactory = new UtdXmlSchemaFactory(GetSchemasDirectory(args.DbaseId)
						, docExchId);
					var udEncoder = new UDXmlEncoder(Connection, args.DbaseId, logHelper
						, xmlSchemaFactory, Path.GetFileNameWithoutExtension(args.InputPackage));
					return udEncoder;
				}
				case "JSON": {
					var jsonSchemaFactory =new PostJsonSchemaFactory(GetSchemasDirectory(args.DbaseId));
					var udEncoder = new UDJsonEncoder(Connection, args.DbaseId, jsonSchemaFactory
						, Path.GetFileNameWithoutExtension(args.InputPackage));
					return udEncoder;
				}
				case "ФНС XML": {
					var udEncoder = new UDFnsEncoder(Connection, args.DbaseId);
					return udEncoder;
				}
				default:
					throw new BaseException(null, "Неподдерживаемый формат УПД фильтра [{0}]", format);
			}
		}

		#endregion

		#region DecodePackageImpl

		/// <summary>
		/// Returns true only when a virtual package was written to OutputPackage. Confirmations and
		/// notices return false. A sharing violation also returns false instead of failing, while
		/// other IO errors and an unknown format propagate.
		/// </summary>
		protected override bool DecodePackageImpl(FilterArguments args) {
			var logHelper = new FilterLogHelper(this, args.InputPackage, args.OutputPackage,
				args.PostReply, SessionParameters.GetInt(PostSessionParameter.LoadingOfficeId), false);
			var format = PostLocations[args.DbaseId].GetParameterString("Format");
			try {
				switch (format) {
					case "JSON":
						return DecodePackageJson(args.DbaseId, args.InputPackage, args.OutputPackage, logHelper);
					case "XML":
						return DecodePackageXml(args.DbaseId, args.InputPackage, args.OutputPackage, logHelper);
					case "ФНС XML":
						return DecodePackageFns(args.DbaseId, args.InputPackage, args.OutputPackage, logHelper);
				}
				throw new BaseException("Некорректное значение параметра «Формат данных фильтра УПД»");
			}
			catch (IOException ex) {
				if (ServiceFunc.IsSharingViolation(ex)) {
					return false;
				}
				throw;
			}
		}

		/// <summary>
		/// The whole file is read into memory before parsing, and DocExchID must be set before any
		/// decoding starts.
		/// </summary>
		private bool DecodePackageXml(int postLocationId, string inputPackage, string outputPackage
			, IFilterLog logHelper) {
			string doc;
			using (var reader = new StreamReader(inputPackage))
				doc = reader.ReadToEnd();

			var docExchId = PostLocations[postLocationId].GetParameterString("DocExchID");
			if (string.IsNullOrEmpty(docExchId))
				throw new UserException("Не задан параметр фильтра УПД «Собственный идентификатор участника документооборота»");
			var xmlSchemaFactory = new UtdXmlSchemaFactory(GetSchemasDirectory(postLocationId), docExchId);
			var pkg = new UtdXmlDecoder(postLocationId, doc, this, logHelper, new DummyWarningLogger(), xmlSchemaFactory
				, PostLocations[postLocationId].GetParameterBool("FieldAbsence"));

			// The classification order matters: a PACKAGE/REPLY confirmation is checked first,
			// then an Apperak notice, and only otherwise is the file treated as a document.
			if (IsConfirmXmlPackage(pkg)) {
				var schemasPath = PostLocations[postLocationId].GetParameterString("SchemasPath");
				IUtdConfirmSchema schema = new UtdConfirmSchemaXml(schemasPath, "UD");
				var reader = new UDConfirmXmlReader(pkg, schema);

				// Импорт квитанции
				foreach (var confirmData in reader.ReadAll()) {
					DecodeConfirmData(postLocationId, inputPackage, confirmData);
				}
				return false;
			}
			if (ApperakXml.IsApperakPackage(pkg)) {
				var decoder = new ApperakDecoder(Connection, postLocationId);
				var apperak = ApperakXml.ReadApperak(pkg);
				// The input file is deleted only when Decode reports success, so a notice that
				// fails to decode stays in place.
				if (decoder.Decode(apperak))
					File.Delete(inputPackage);
				return false;
			}
			// CorrectUtd runs on the parsed document before it is turned into the virtual package.
			pkg.CorrectUtd();
			pkg.CreateVirtualPackage(Database, outputPackage, @"Приём УПД из " + Path.GetFileName(inputPackage));
			return true;
		}

		private bool DecodePackageJson(int postLocationId, string inputPackage, string outputPackage
			, IFilterLog logHelper) {
			var docExchId = PostLocations[postLocationId].GetParameterString("DocExchID");
			if (string.IsNullOrEmpty(docExchId))
				throw new UserException("Не задан параметр фильтра УПД «Собственный идентификатор участника документооборота»");
			var decoder = new UtdJsonDecoder(Database, postLocationId,
				logHelper, GetSchemasDirectory(postLocationId), PriceCalcer, docExchId, new DummyWarningLogger());
			// Load must run before the IsConfirmPackage, IsApperakPackage and IsUtdPackage flags
			// are read.
			decoder.Load(inputPackage);
			if (decoder.IsConfirmPackage) {
				var schemasPath = PostLocations[postLocationId].GetParameterString("SchemasPath");
				IUtdConfirmSchema schema = new UtdConfirmSchemaJson(schemasPath, "UD");

				// Импорт квитанции
				foreach (var confirmData in decoder.DecodeConfirm(schema)) {
					DecodeConfirmData(postLocationId, inputPackage, confirmData);
				}

				return false;
			}
			if (decoder.IsApperakPackage) {
				var apperakDecoder = new ApperakDecoder(Connection, postLocationId);
				var data = ApperakJson.ReadApperak(decoder.FullPackage);
				// As in the XML path, the notice file is removed only after it decodes successfully.
				if (apperakDecoder.Decode(data))
					File.Delete(inputPackage);
				return false;
			}
			// A file that is neither a confirmation, a notice nor a recognised document is an
			// error here, not a silent skip.
			if (!decoder.IsUtdPackage) {
				throw new BaseException(null, "Пакет [{0}] не распознан", inputPackage);
			}
			decoder.CreateVirtualPackage(outputPackage, @"Импорт из " + Path.GetFileName(inputPackage));
			return true;
		}

		private bool DecodePackageFns(int postLocationId, string inputPackage, string outputPackage
			, IFilterLog logHelper) {
			var docExchId = PostLocations[postLocationId].GetParameterString("DocExchID");
			if (string.IsNullOrEmpty(docExchId))
				throw new UserException("Не задан параметр фильтра УПД «Собственный идентификатор участника документооборота»");
			var decoder = new UtdFnsDecoder(Database, postLocationId, logHelper, docExchId);
			decoder.Load(inputPackage);
			// FNS files yield a single confirmation per file, whereas XML and JSON may carry
			// several. There is also no Apperak check on this path.
			if (decoder.IsConfirmPackage) {
				// Импорт квитанции
				var confirmData = decoder.DecodeConfirm();
				DecodeConfirmData(postLocationId, inputPackage, confirmData);
				return false;
			}
			decoder.CreateVirtualPackage(outputPackage, @"Импорт из " + Path.GetFileName(inputPackage));
			return true;
		}

		/// <summary>
		/// Adds one row to the import log for the object, recording the source location's title,
		/// the server time, a Failed flag equal to !success and the package file name without its
		/// folder. Objects with an empty type are not logged.
		/// </summary>
		private void LogObject(int postLocationId, SupermagObject id, bool success
			, string packageName) {
			if (string.IsNullOrEmpty(id.ObjectType))
				return;
			var objDb = PostLocations[postLocationId].Title;
			var sql = SqlText.Format("Insert into Supermag.SMPostInLog" +
				 "( ObjType, ObjID, SourceDb, ImportTime, Failed, VPName) values({0:S}, {1:S}, {2:S}, SYSDATE, {3:B}, {4:S})",
				id.ObjectType, id.ObjectId, objDb, !success
				, Path.GetFileName(packageName));
			OracleRunner.ExecuteNonQuery(sql, Connection);
		}

		/// <summary>
		/// A file counts as a confirmation only if it has a PACKAGE node with a REPLY node under
		/// it. A missing PACKAGE returns false immediately.
		/// </summary>
		private bool IsConfirmXmlPackage(XmlNode doc) {
			var packageNode = XmlHelper.FindNode(doc, "PACKAGE", false);
			if (packageNode == null)
				return false;
			packageNode = XmlHelper.FindNode(packageNode, "REPLY", false);
			return packageNode != null;
		}

		/// <summary>
		/// A decode failure is logged as failed and then rethrown to the caller. After a successful
		/// decode, errors from success logging or SaveBack are swallowed so the import is not
		/// reported as failed.
		/// </summary>
		private void DecodeConfirmData(int postLocationId, string inputPackage, UDConfirmData confirmData) {
			var decoder = new UDConfirmDecoder(Connection);
			try {
				decoder.Decode(confirmData);
			}
			catch (Exception) {
				LogObject(postLocationId, confirmData.Id, false, inputPackage);
				throw;
			}
			try {
				LogObject(postLocationId, confirmData.Id, true, inputPackage);
				SaveBack(postLocationId, inputPackage);
			}
			catch (Exception) {
			}
		}

		/// <summary>
		/// Throws if the configured folder does not exist. A folder that passes once is cached in
		/// _schemasPath and returned on later calls without checking the disk again.
		/// </summary>
		private string GetSchemasDirectory(int dbaseId) {
			var schemasDirectory = Safe.AvoidNull(PostLocations[dbaseId].GetParameterString("SchemasPath"));

			if (!_schemasPath.Contains(schemasDirectory)) {
				if (!Directory.Exists(schemasDirectory)) {
					throw new BaseException(string.Format(
						"Неверное имя папки, содержащей схемы почтовых объектов {0}.", schemasDirectory));
				}
				_schemasPath.Add(schemasDirectory);
			}
			return schemasDirectory;
		}

		#endregion

		/// <summary>
		/// Discards all warnings, so warnings from the XML and JSON decoders are not reported
		/// anywhere.
		/// </summary>
		private class DummyWarningLogger : IXmlWarningLogger {
			void IXmlWarningLogger.LogWarning(string message) { }
		}

		/// <summary>
		/// Narrows the default file list to the files this filter recognises, keeping their
		/// original order. For example, with 5 files of which 3 qualify, a new array of 3 is
		/// returned. Any failure is logged and rethrown.
		/// </summary>
		protected override void GetPackagesNamesImpl(int sourceId, out string[] physicalPackages,
			out int packagesCount) {
			try {
				string[] allPackages;
				int allPackagesCount;
				DefaultGetPackagesNames(sourceId, out allPackages, out allPackagesCount);
				if (allPackages.Length != allPackagesCount)
					throw new InternalException("allPackages.Length != allPackagesCount");

				var isPhysical = new bool[allPackagesCount];
				packagesCount = 0;
				for (int i = 0; i < allPackagesCount; ++i) {
					try {
						// The assignment records each file's result for the copy pass below. An
						// exception during classification leaves the entry false, so that file is
						// simply skipped.
						if (isPhysical[i] = IsPhysicalPackage(sourceId, allPackages[i]))
							++packagesCount;
					}
					catch (Exception) {
						// Not physical package
					}
				}
				// When every file qualifies, the original array is returned unchanged and not
				// copied.
				if (packagesCount == allPackages.Length) {
					physicalPackages = allPackages;
					return;
				}

				physicalPackages = new string[packagesCount];
				int index = 0, x = 0;
				for (; x < allPackages.Length; ++x) {
					if (isPhysical[x])
						physicalPackages[index++] = allPackages[x];
				}
				if (index != packagesCount)
					throw new InternalException("Ошибка алгоритма распознавания входных физических пакетов");
			}
			catch (Exception ex) {
				ServerErrorHandler.LogException(ex);
				throw;
			}
		}

		/// <summary>
		/// Classifies a file for the location's format and caches the result. Once the cache
		/// exceeds 10000 entries it is discarded entirely and not trimmed.
		/// </summary>
		private bool IsPhysicalPackage(int postLocationId, string packageName) {
			const int maxCacheSize = 10000;
			bool isPhysical;
			if (_isPhysicalPackageCache == null || _isPhysicalPackageCache.Count > maxCacheSize)
				_isPhysicalPackageCache = new Dictionary<string, bool>();
			else if (_isPhysicalPackageCache.TryGetValue(packageName, out isPhysical))
				return isPhysical;

			var format = PostLocations[postLocationId].GetParameterString("Format");
			switch (format) {
				case "JSON":
					isPhysical = string.Equals(Path.GetExtension(packageName), @".JSON", StringComparison.OrdinalIgnoreCase);
					break;
				case "XML":
					// An Apperak-typed file must also pass ApperakXml.IsApperakPackage. Other
					// recognised types never count as physical.
					switch (Singleton<XmlPackageTypeRecognizer>.Instance.RecognizePackage(packageName)) {
						case XmlPackageType.Utd:
							isPhysical = true;
							break;
						case XmlPackageType.UtdApperak:
							isPhysical = ApperakXml.IsApperakPackage(packageName);
							break;
						default:
							isPhysical = false;
							break;
					}
					break;
				case "ФНС XML":
					isPhysical = UtdFnsDecoder.IsPhysicalPackage(packageName);
					break;
				default:
					// An unknown format returns false without caching, so the format is read again
					// on the next call.
					return false;
			}
			_isPhysicalPackageCache.Add(packageName, isPhysical);
			return isPhysical;
		}

		#region ReplyPackage

		/// <summary>
		/// Reply packages are not used: encoding writes nothing, decoding reports nothing, and the
		/// name list below is always empty.
		/// </summary>
		protected override void EncodeReplyPackageImpl(int targetId
			, IPostReplyControl replyControl, IPostReplyInfo replyInfo) {
		}

		protected override bool DecodeReplyPackageImpl(int sourceId, string inputReplyPackage
			, out IPostReplyControl replyControl) {
			replyControl = null;
			return false;
		}

		protected override void GetReplyPackagesNamesImpl(int sourceId, out string[] physicalPackages,
			out int packagesCount) {
			physicalPackages = new string[0];
			packagesCount = 0;
		}

		#endregion

		/// <summary>
		/// fileIsBusy is always false here. For JSON and XML, Apperak notices are checked before
		/// regular documents, and an unknown format yields an empty collection.
		/// </summary>
		protected override System.Collections.ObjectModel.ReadOnlyCollection<PostObjectRecord>
			GetPostObjectsInfoImpl(int sourceId, string fullPath, out bool fileIsBusy) {
			fileIsBusy = false;
			string format;
			using (new UseSmModule(Connection, 18))
				format = PostLocations[sourceId].GetParameterString("Format");
			switch (format) {
				case "JSON":
					if (ApperakJson.IsApperakPackage(fullPath))
						return ApperakJson.GetPostObjectsInfo(fullPath);
					return Json.JsonDecoder.GetPostObjectsInfo(fullPath);
				case "XML":
					if (ApperakXml.IsApperakPackage(fullPath))
						return ApperakXml.GetPostObjectsInfo(fullPath);
					var docDecoder = new XmlFilterDocumentDecoder(fullPath);
					return docDecoder.GetPostObjectsInfo();
				case "ФНС XML":
					return UtdFnsDecoder.GetPostObjectInfo(fullPath);
				default:
					return Array.AsReadOnly(new PostObjectRecord[0]);
			}
		}
	}
}
