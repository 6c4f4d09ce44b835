using System.Data;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Britevex.Server.Database;

namespace Britevex.Post.Filters.Json
{
    /// <summary>
    /// Кодировщик почтовых объектов в JSON пакет {"PACKAGE": {"name", "POSTOBJECT": [{"TYPE": {"TABLE": [{поля}]}}]}}
    /// по JSON схеме объекта
    /// </summary>
    public class JsonEncoder
    {
        /// <summary>
        /// Returned by EncodeField to leave the property out of the row.
        /// </summary>
        protected static readonly object ExcludedFieldValue = new object();

        private readonly IPostJsonSchemaFactory _schemaFactory;
        private readonly JObject _joPackage;
        private readonly JArray _jaPostObjects = new JArray();

        public JsonEncoder(OracleTransConn connection, IPostJsonSchemaFactory schemaFactory, string packageName)
        {
            Connection = connection;
            _schemaFactory = schemaFactory;
            _joPackage = new JObject(new JProperty("PACKAGE", new JObject(
                new JProperty("name", packageName),
                new JProperty("POSTOBJECT", _jaPostObjects))));
        }

        protected OracleTransConn Connection { get; }

        /// <summary>
        /// True until the first object has been encoded.
        /// </summary>
        protected bool IsEmpty
        {
            get { return _jaPostObjects.Count == 0; }
        }

        /// <summary>
        /// Appends {"TYPE": {"TABLE": [rows]}}: tables and fields in schema order, every field of the
        /// row schema passed through EncodeField. Tables the object does not hold are left out.
        /// </summary>
        public virtual void DoEncode(FilterPostObjectInfo postObjectInfo, PostObject postObject)
        {
            var postSchema = _schemaFactory.GetSchemaByName(postObjectInfo.SchemaName);
            string name = PostJsonSchema.SchemaNameById(postObject.Id);
            JSchema tablesSchema = postSchema.TablesSchema(postObject.Id);
            var joTables = new JObject();
            foreach (var tableSchema in tablesSchema.Properties)
            {
                var table = postObject.Content.Tables[tableSchema.Key];
                if (table == null)
                    continue;
                var jaRows = new JArray();
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                        continue;
                    var joRow = new JObject();
                    foreach (var field in tableSchema.Value.Items[0].Properties)
                    {
                        var value = EncodeField(tableSchema.Key, field.Key, field.Value, table, row);
                        if (value != ExcludedFieldValue)
                            joRow.Add(field.Key, JsonSafeConvert.ToSchemaType(value, field.Value, tableSchema.Key + "." + field.Key));
                    }
                    jaRows.Add(joRow);
                }
                joTables.Add(tableSchema.Key, jaRows);
            }
            _jaPostObjects.Add(new JObject(new JProperty(name, joTables)));
        }

        /// <summary>
        /// The value of the field: the row's column of that name, or null when the table has none.
        /// </summary>
        protected virtual object EncodeField(string tableName, string columnName, JSchema columnSchema, DataTable table, DataRow row)
        {
            return table.Columns.Contains(columnName) ? row[columnName] : null;
        }

        /// <summary>
        /// Writes the package as UTF-8 JSON.
        /// </summary>
        protected void Save(string fileName)
        {
            using (var writer = new StreamWriter(fileName, false, Encoding.UTF8))
            using (var jsonWriter = new JsonTextWriter(writer))
            {
                jsonWriter.Formatting = Formatting.Indented;
                _joPackage.WriteTo(jsonWriter);
            }
        }
    }
}
