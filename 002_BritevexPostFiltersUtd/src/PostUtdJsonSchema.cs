/*
 * A JSON schema that accepts two package shapes. When PACKAGE holds POSTOBJECT, the base class
 * supplies the object schema. When it holds REPLY, the whole schema serves as the object schema.
 */
using Newtonsoft.Json.Schema;
using Britevex.Core;
using Britevex.Post.Filters.Json;

namespace Britevex.Post.Filters.Utd
{
    // ReSharper disable once InconsistentNaming
    public class PostUtdJsonSchema: PostJsonSchema
    {
        public PostUtdJsonSchema(string name, JSchema schema)
            : base(name, schema) { }

        /// <summary>
        /// PACKAGE must exist. POSTOBJECT is looked up before REPLY, so a package that has both
        /// uses the base schema.
        /// </summary>
        public override JSchema PostObjectSchema
        {
            get
            {
                JSchema pack;
                if (!Schema.Properties.TryGetValue("PACKAGE", out pack))
                    ThrowValidateError("не найден тэг почтового пакета Супермага");
                JSchema sc;
                if (pack.Properties.TryGetValue("POSTOBJECT", out sc))
                    return base.PostObjectSchema;
                if (!pack.Properties.TryGetValue("REPLY", out sc))
                    ThrowValidateError(string.Format("не найдены тэги [{0}] или [{1}] почтового пакета Супермага", "POSTOBJECT", "REPLY"));
                return Schema;
            }
        }

        /// <summary>
        /// The copy is built by parsing the schema's text again, so changes to it do not reach this
        /// instance's JSchema.
        /// </summary>
        public override PostJsonSchema Clone()
        {
            JSchema sch = JSchema.Parse(Schema.ToString());
            return new PostUtdJsonSchema(Name, sch);
        }


    }
}
