using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Britevex.Core;

namespace Britevex.Post.Filters.Json
{
    /// <summary>
    /// Converts values between CLR/DB types and the JSON types of a schema property, culture-invariant.
    /// </summary>
    public static class JsonSafeConvert
    {
        public const string DateFormat = "date";
        public const string DateTimeFormat = "date-time";

        /// <summary>
        /// CLR or DB value -> JSON value of the property's type. Dates are written as
        /// yyyy-MM-dd ("date") or yyyy-MM-ddTHH:mm:ss ("date-time" and any other DateTime); null/DBNull -> null.
        /// </summary>
        public static JToken ToSchemaType(object value, JSchema schema, string name)
        {
            if (Safe.IsNullValue(value))
                return JValue.CreateNull();
            string format;
            var type = GetSchemaType(schema, out format);
            try
            {
                switch (type)
                {
                    case JSchemaType.String:
                        if (format == DateFormat)
                            return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        if (format == DateTimeFormat || value is DateTime)
                            return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                        return Convert.ToString(value, CultureInfo.InvariantCulture);
                    case JSchemaType.Integer:
                        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    case JSchemaType.Number:
                        return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                }
                return JToken.FromObject(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                throw new BaseException(ex, "Некорректное значение [{0}] поля {1}", value, name);
            }
        }

        /// <summary>
        /// JSON value -> value of the property's type (string, long, decimal; DateTime for the date formats),
        /// then -> the column type. A JSON null gives DBNull.
        /// </summary>
        public static object FromSchemaType(JToken value, JSchema schema, Type columnType, string name)
        {
            var raw = ((JValue)value).Value;
            if (raw == null)
                return DBNull.Value;
            string format;
            var type = GetSchemaType(schema, out format);
            try
            {
                if (type == JSchemaType.String && (format == DateFormat || format == DateTimeFormat))
                    raw = Convert.ToDateTime(raw, CultureInfo.InvariantCulture);
                else if (type == JSchemaType.String)
                    raw = Convert.ToString(raw, CultureInfo.InvariantCulture);
                else if (type == JSchemaType.Integer)
                    raw = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                else if (type == JSchemaType.Number)
                    raw = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                return Convert.ChangeType(raw, columnType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                throw new BaseException(ex, "Некорректное значение [{0}] поля {1}", raw, name);
            }
        }

        /// <summary>
        /// The property's type without Null; a nullable property written as anyOf[type, null] takes the
        /// type (and format) of its non-null branch.
        /// </summary>
        private static JSchemaType? GetSchemaType(JSchema schema, out string format)
        {
            format = schema.Format;
            var type = schema.Type;
            if (type == null)
            {
                foreach (var item in schema.AnyOf)
                {
                    if (item.Type != null && item.Type != JSchemaType.Null)
                    {
                        type = item.Type;
                        format = format ?? item.Format;
                        break;
                    }
                }
            }
            return type & ~JSchemaType.Null;
        }
    }
}
