using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Britevex.Core;
using Britevex.Post.Connection;
using Britevex.Post.Filters.Xml;
using Britevex.Server.Database;

namespace Britevex.Post.Filters.Json
{
    /// <summary>
    /// Декодер JSON пакета обмена {"PACKAGE": {"name", "POSTOBJECT": [{"TYPE": {"TABLE": [{поля}]}}]}}
    /// в виртуальный пакет
    /// </summary>
    public class JsonDecoder
    {
        private readonly IFilterLog _logHelper;
        private readonly IPostJsonSchemaFactory _schemaFactory;
        // The tables and columns the package filled, registered as fill data.
        private readonly FillDataRegister _filled = new FillDataRegister();

        /// <summary>
        /// Only for reading a package (Load, GetPostObjectsInfo): no database, no schemas.
        /// </summary>
        protected JsonDecoder()
        {
        }

        public JsonDecoder(IOracleDatabase dbConnection, IFilterLog logHelper, string schemasDirectory, XmlPriceCalcer priceCalcer)
            : this(dbConnection, logHelper, new PostJsonSchemaFactory(schemasDirectory), priceCalcer)
        {
        }

        /// <summary>
        /// Prices are imported as the package gives them, so the calcer is not used here.
        /// </summary>
        public JsonDecoder(IOracleDatabase dbConnection, IFilterLog logHelper, IPostJsonSchemaFactory schemaFactory, XmlPriceCalcer priceCalcer)
        {
            DbConnection = dbConnection;
            _logHelper = logHelper;
            _schemaFactory = schemaFactory;
        }

        public JObject FullPackage { get; private set; }

        /// <summary>
        /// PACKAGE.POSTOBJECT; null when the package has none.
        /// </summary>
        protected JArray PostObjects { get; private set; }

        protected IOracleDatabase DbConnection { get; }

        public void Load(string packagePath)
        {
            using (var reader = new StreamReader(packagePath, Encoding.UTF8))
            using (var jsonReader = new JsonTextReader(reader))
            {
                // Values are kept as written: dates are parsed by the schema's format, numbers exactly.
                jsonReader.DateParseHandling = DateParseHandling.None;
                jsonReader.FloatParseHandling = FloatParseHandling.Decimal;
                FullPackage = JObject.Load(jsonReader);
            }
            ParsePostObjects();
        }

        protected virtual void ParsePostObjects()
        {
            var package = FullPackage["PACKAGE"] as JObject;
            PostObjects = package == null ? null : package["POSTOBJECT"] as JArray;
        }

        public void CreateVirtualPackage(string outputVirtualPackage, string comment)
        {
            if (PostObjects == null)
                throw new InvalidOperationException("Не загружен JSON пакет с почтовыми объектами");
            _filled.Clear();
            using (var factory = new PostObjectSchemeFactory(DbConnection))
            using (var list = new FilterPostObjectList(_logHelper, _filled, factory.DbaseVersion.ToString()))
            {
                foreach (JObject joPostObject in PostObjects)
                {
                    foreach (var property in joPostObject.Properties())
                    {
                        // An incoming document may carry no ID yet (UI): the derived decoder assigns one.
                        var id = new ZentemexObject(property.Name, GetObjectId(property.Value as JObject));
                        try
                        {
                            var schema = _schemaFactory.GetSchemaByName(PostJsonSchema.SchemaNameById(id));
                            var postObject = GetPostObject(joPostObject, id, factory, schema);
                            list.Add(new FilterPostObjectInfo(postObject.Id, schema.Name, PostAction.Synchronize), postObject);
                        }
                        catch (Exception ex)
                        {
                            _logHelper.LogError(ex, id);
                        }
                    }
                }
                list.Save(outputVirtualPackage, comment);
            }
        }

        /// <summary>
        /// The tables object of the post object in the schema: TABLE -> array schema whose Items[0] is the row.
        /// A reference into postSchema, so changes made through it are seen by GetPostObject.
        /// </summary>
        protected JSchema GetTablesSchema(PostJsonSchema postSchema, ZentemexObject postObjectId)
        {
            return postSchema.TablesSchema(postObjectId);
        }

        /// <summary>
        /// One row per row object of each table the schema declares; per field the value from the data,
        /// else the schema's default. Data properties the schema does not declare and schema fields
        /// without a column are skipped.
        /// </summary>
        protected virtual PostObject GetPostObject(JObject joPostObject, ZentemexObject postObjectId, PostObjectSchemeFactory factory,
            PostJsonSchema postSchema)
        {
            string name = PostJsonSchema.SchemaNameById(postObjectId);
            var joTables = joPostObject[name] as JObject;
            if (joTables == null)
                throw new BaseException("Нет тега {0} почтового объекта", name);
            var tablesSchema = GetTablesSchema(postSchema, postObjectId);
            var postObject = new PostObject(factory, postObjectId);
            foreach (var table in tablesSchema.Properties)
            {
                var dt = postObject.Content.Tables[table.Key];
                var jaRows = joTables[table.Key] as JArray;
                if (dt == null || jaRows == null)
                    continue;
                var columns = _filled.Columns(postSchema.Name, table.Key);
                foreach (JObject joRow in jaRows)
                {
                    var row = dt.NewRow();
                    foreach (var field in table.Value.Items[0].Properties)
                    {
                        var column = dt.Columns[field.Key];
                        var value = joRow[field.Key] ?? field.Value.Default;
                        if (column == null || value == null)
                            continue;
                        row[column] = JsonSafeConvert.FromSchemaType(value, field.Value, column.DataType, table.Key + "." + field.Key);
                        columns.Add(column.ColumnName);
                    }
                    dt.Rows.Add(row);
                }
            }
            postObject.Content.AcceptChanges();
            return postObject;
        }

        /// <summary>
        /// One record per object of PACKAGE.POSTOBJECT, or per PACKAGE.REPLY of a confirmation.
        /// </summary>
        public static ReadOnlyCollection<PostObjectRecord> GetPostObjectsInfo(string packagePath)
        {
            var decoder = new JsonDecoder();
            decoder.Load(packagePath);
            var result = new List<PostObjectRecord>();
            if (decoder.PostObjects != null)
            {
                foreach (JObject joPostObject in decoder.PostObjects)
                    foreach (var property in joPostObject.Properties())
                        result.Add(new PostObjectRecord(property.Name, GetObjectId(property.Value as JObject)));
            }
            var jaReply = decoder.FullPackage["PACKAGE"]?["REPLY"] as JArray;
            if (jaReply != null)
            {
                foreach (JObject joReply in jaReply)
                {
                    // ID is type + id, e.g. UD123
                    string id = (string)joReply["ID"] ?? "";
                    string type = id.Length < 2 ? "" : id.Substring(0, 2);
                    result.Add(new PostObjectRecord(type, id.Substring(type.Length), 0, null, (string)joReply["description"]));
                }
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// ID of the first row of the first table, or "" when there is none.
        /// </summary>
        private static string GetObjectId(JObject joTables)
        {
            var jaRows = joTables == null ? null : joTables.PropertyValues().FirstOrDefault() as JArray;
            var joRow = jaRows != null && jaRows.Count > 0 ? jaRows[0] as JObject : null;
            return (joRow == null ? null : (string)joRow["ID"]) ?? "";
        }
    }
}
