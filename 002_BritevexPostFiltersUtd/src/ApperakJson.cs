/*
 * Reads a receipt package stored as a JSON file whose top-level object holds an "APPERAK" section,
 * and turns that section into ApperakData. IsApperakPackage leaves the check to UtdJsonDecoder.
 * GetPostObjectsInfo loads the file and parses it through ReadApperak.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Britevex.Core;
using Britevex.Post.Connection;

namespace Britevex.Post.Filters.Utd
{
	static class ApperakJson
	{
		public static bool IsApperakPackage(string packagePath)
		{
			var decoder = new UtdJsonDecoder();
			decoder.Load(packagePath);
			return decoder.IsApperakPackage;
		}

		public static ReadOnlyCollection<PostObjectRecord> GetPostObjectsInfo(string packagePath)
		{
			var package = LoadPackage(packagePath);
			var apperakData = ReadApperak(package);
			// Always returns exactly one record, whose object type and id come from the ID split
			// done in ReadApperak.
			return Array.AsReadOnly(new[] { new PostObjectRecord(apperakData.Id.ObjectType, apperakData.Id.ObjectId, 0, null, "Квитанция ЭДО") });
		}

		public static ApperakData ReadApperak(JObject fullPacakge)
		{
			var apperakJson = fullPacakge.Value<JObject>("APPERAK");
			var id = apperakJson.Value<string>("ID");
			var result = SafeConvert.ToType<ApperakResult>(apperakJson.Value<int>("RESULT"));
			var createdAt = apperakJson.Value<DateTime>("CREATEDAT");
			var sendDateTime = apperakJson.Value<DateTime>("SENDDATTIM");
			var edoId = apperakJson.Value<string>("EDOID");
			var clientGln = apperakJson.Value<string>("CLIENTGLN");
			var errorText = apperakJson.Value<string>("ERRORTEXT");
			// The first two characters of ID become the object type and the rest the object id, so
			// "AB12345" gives ("AB", "12345"). An ID shorter than two characters gives a default
			// SupermagObject.
			var objId = id.Length < 2 ? default(SupermagObject) : new SupermagObject(id.Substring(0, 2), id.Substring(2));
			var result2 = new ApperakData(objId, result, createdAt, sendDateTime, edoId, clientGln, errorText);
			return result2;
		}

		private static JObject LoadPackage(string packagePath)
		{
			// The file is read as UTF-8. Both readers are disposed once JObject.Load has read the
			// whole object into memory.
			using (var file = new StreamReader(packagePath, Encoding.UTF8))
			using (var jsonReader = new JsonTextReader(file))
			{
				var package = JObject.Load(jsonReader);
				return package;
			}
		}
	}
}
