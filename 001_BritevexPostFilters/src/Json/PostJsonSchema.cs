using Newtonsoft.Json.Schema;
using Britevex.Core;

namespace Britevex.Post.Filters.Json
{
    /// <summary>
    /// JSON схема пакета обмена: PACKAGE.POSTOBJECT[] с объектами, их таблицами и полями
    /// </summary>
    public class PostJsonSchema
    {
        /// <summary>
        /// Расширение файла схемы пакета (JSON схема)
        /// </summary>
        public const string SchemaExt = ".JSON";

        public PostJsonSchema(string name, JSchema schema)
        {
            Name = name;
            Schema = schema;
        }

        public string Name { get; }

        public JSchema Schema { get; }

        /// <summary>
        /// Schema of one POSTOBJECT item; its properties are the object types (UI, UD, ...).
        /// </summary>
        public virtual JSchema PostObjectSchema
        {
            get
            {
                JSchema pack;
                if (!Schema.Properties.TryGetValue("PACKAGE", out pack))
                    ThrowValidateError("не найден тэг почтового пакета Супермага");
                JSchema postObjects;
                if (!pack.Properties.TryGetValue("POSTOBJECT", out postObjects) || postObjects.Items.Count == 0)
                    ThrowValidateError("не найден тэг [POSTOBJECT] почтового пакета Супермага");
                return postObjects.Items[0];
            }
        }

        /// <summary>
        /// The tables of a post object: TABLE -> array schema whose Items[0] is the row.
        /// </summary>
        public JSchema TablesSchema(ZentemexObject postObjectId)
        {
            string name = SchemaNameById(postObjectId);
            JSchema result;
            if (!PostObjectSchema.Properties.TryGetValue(name, out result))
                throw new BaseException("В JSON схеме {0} не описан объект {1}", Name, name);
            return result;
        }

        /// <summary>
        /// Deep copy: callers add and remove properties on the clone without touching the cached schema.
        /// </summary>
        public virtual PostJsonSchema Clone()
        {
            return new PostJsonSchema(Name, JSchema.Parse(Schema.ToString()));
        }

        protected void ThrowValidateError(string message)
        {
            throw new BaseException("Неверная JSON схема {0}: {1}", Name, message);
        }

        public static string SchemaNameById(ZentemexObject id)
        {
            return PostXmlSchema.SchemaNameById(id);
        }
    }
}
