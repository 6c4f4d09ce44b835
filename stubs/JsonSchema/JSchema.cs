// Stand-in for Newtonsoft.Json.Schema (Json.NET Schema, not used: AGPL or paid): a small object model
// of a JSON schema over Newtonsoft.Json.Linq, with the members the filters call. Keywords read: type (a
// name or an array of names), format, default, properties, items (a schema or an array of schemas) and
// anyOf; any other keyword is kept as read, so ToString() gives the schema back and Parse(ToString())
// is a deep copy. No validation.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Newtonsoft.Json.Schema
{
	[Flags]
	public enum JSchemaType
	{
		None = 0,
		String = 1,
		Number = 2,
		Integer = 4,
		Boolean = 8,
		Object = 16,
		Array = 32,
		Null = 64,
	}

	public class JSchema
	{
		private static readonly Dictionary<string, JSchemaType> TypeNames = Enum.GetValues<JSchemaType>()
			.Where(t => t != JSchemaType.None).ToDictionary(t => t.ToString().ToLowerInvariant());

		private readonly JObject _other = new JObject();
		private bool _itemsArray;

		public IDictionary<string, JSchema> Properties { get; } = new OrderedDictionary<string, JSchema>();
		public IList<JSchema> Items { get; } = new List<JSchema>();
		public IList<JSchema> AnyOf { get; } = new List<JSchema>();
		public JSchemaType? Type { get; set; }
		public string Format { get; set; }
		public JToken Default { get; set; }

		public static JSchema Parse(string json)
		{
			return Read(JObject.Parse(json));
		}

		public static JSchema Load(JsonReader reader)
		{
			return Read((JObject)JToken.ReadFrom(reader));
		}

		public override string ToString()
		{
			return ToJObject().ToString();
		}

		private static JSchema Read(JObject json)
		{
			var schema = new JSchema();
			foreach (var p in json.Properties())
				switch (p.Name)
				{
					case "type":
						schema.Type = p.Value is JArray names ? names.Aggregate(JSchemaType.None, (t, n) => t | TypeOf(n)) : TypeOf(p.Value);
						break;
					case "format":
						schema.Format = (string)p.Value;
						break;
					case "default":
						schema.Default = p.Value.DeepClone();
						break;
					case "properties":
						foreach (var property in ((JObject)p.Value).Properties())
							schema.Properties.Add(property.Name, Read((JObject)property.Value));
						break;
					case "items":
						schema._itemsArray = p.Value is JArray;
						foreach (var item in p.Value is JArray items ? items : new JArray(p.Value))
							schema.Items.Add(Read((JObject)item));
						break;
					case "anyOf":
						foreach (var item in p.Value)
							schema.AnyOf.Add(Read((JObject)item));
						break;
					default:
						schema._other.Add(p.Name, p.Value.DeepClone());
						break;
				}
			return schema;
		}

		private static JSchemaType TypeOf(JToken name)
		{
			if (!TypeNames.TryGetValue((string)name, out var type))
				throw new JsonException("Неизвестный тип JSON-схемы «" + name + "»");
			return type;
		}

		private JObject ToJObject()
		{
			var json = (JObject)_other.DeepClone();
			if (Type != null)
			{
				var names = TypeNames.Where(t => (Type.Value & t.Value) != 0).Select(t => t.Key).ToArray();
				json["type"] = names.Length == 1 ? new JValue(names[0]) : new JArray(names);
			}
			if (Format != null)
				json["format"] = Format;
			if (Default != null)
				json["default"] = Default.DeepClone();
			if (AnyOf.Count > 0)
				json["anyOf"] = new JArray(AnyOf.Select(s => s.ToJObject()));
			if (Properties.Count > 0)
				json["properties"] = new JObject(Properties.Select(p => new JProperty(p.Key, p.Value.ToJObject())));
			if (Items.Count > 0)
				json["items"] = _itemsArray || Items.Count > 1 ? new JArray(Items.Select(s => s.ToJObject())) : Items[0].ToJObject();
			return json;
		}
	}
}
