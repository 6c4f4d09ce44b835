using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using Britevex.Core;
using Britevex.Server.Database;

namespace Britevex.Post.Filters.Xml
{
    /// <summary>
    /// Base of the XML exchange packages: the tags, the UserConverter that sm:Function expressions
    /// call, and the conversion of values by their XSD types (always culture-invariant).
    /// </summary>
    public class XmlFilterDocument : XmlDocument
    {
        public const string TagPackage = "PACKAGE";
        public const string TagPostObject = "POSTOBJECT";
        public const string TagReply = "REPLY";
        public const string TagApperak = "APPERAK";

        private readonly int _dbaseId;
        private readonly IFilterLog _logHelper;
        private readonly IXmlWarningLogger _warningLogger;
        private readonly IPostXmlSchemaFactory _schemaFactory;
        private readonly Dictionary<string, FunctionCall> _functions = new Dictionary<string, FunctionCall>();
        private UserConverter _converter;

        protected XmlFilterDocument()
        {
        }

        protected XmlFilterDocument(int dbaseId, IFilterLog logHelper, IXmlWarningLogger warningLogger, IPostXmlSchemaFactory schemaFactory)
        {
            _dbaseId = dbaseId;
            _logHelper = logHelper;
            _warningLogger = warningLogger;
            _schemaFactory = schemaFactory;
        }

        protected IFilterLog LogHelper
        {
            get { return _logHelper; }
        }

        protected IXmlWarningLogger WarningLogger
        {
            get { return _warningLogger; }
        }

        protected IPostXmlSchemaFactory SchemaFactory
        {
            get { return _schemaFactory; }
        }

        /// <summary>
        /// The connection the sm:Function expressions query through.
        /// </summary>
        protected virtual OracleTransConn Connection
        {
            get { return null; }
        }

        protected UserConverter Converter
        {
            get
            {
                if (_converter == null)
                    _converter = new UserConverter(Connection, _dbaseId);
                return _converter;
            }
        }

        /// <summary>
        /// The expression of a field for one direction: smimport:Function or smexport:Function, else
        /// sm:Function; empty when the field has none.
        /// </summary>
        protected static string GetFunction(XmlSchemaElement field, bool import)
        {
            string function = PostXmlSchema.GetAttribute(field, import ? PostXmlSchema.FunctionImportAttribute : PostXmlSchema.FunctionExportAttribute);
            return function.Length != 0 ? function : PostXmlSchema.GetAttribute(field, PostXmlSchema.FunctionAttribute);
        }

        /// <summary>
        /// Evaluates an expression on a row; each expression is parsed once per document.
        /// </summary>
        protected object Evaluate(string expression, DataRow row, object[] source)
        {
            FunctionCall call;
            if (!_functions.TryGetValue(expression, out call))
            {
                call = FunctionCall.Parse(expression);
                _functions.Add(expression, call);
            }
            return call.Invoke(Converter, row, source);
        }

        /// <summary>
        /// Converts a value to a column or parameter type; null, DBNull and blank text give null.
        /// Text is read in XML form (numbers with a dot, dates as yyyy-MM-dd[Thh:mm:ss]); several
        /// values (a function returning a list) become one comma-separated string.
        /// </summary>
        public static object ConvertValue(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
                return null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(string))
            {
                if (value is DateTime)
                    return XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Unspecified);
                IEnumerable<string> values = value as IEnumerable<string>;
                return values != null ? string.Join(",", values) : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            string text = value as string;
            if (text != null)
            {
                text = text.Trim();
                if (text.Length == 0)
                    return null;
                if (type == typeof(DateTime))
                    return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Unspecified);
                if (type == typeof(bool))
                    return XmlConvert.ToBoolean(text);
                value = text;
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the text of a field element by the field's XSD type; empty text gives DBNull.
        /// </summary>
        protected object ParseValue(string text, XmlSchemaElement field)
        {
            if (text.Length == 0)
                return DBNull.Value;
            try
            {
                return ((XmlSchemaSimpleType)field.ElementSchemaType).Datatype.ParseValue(text, NameTable, null);
            }
            catch (Exception ex)
            {
                throw new BaseException(ex, "Недопустимое значение «{0}» поля {1}", text, field.Name);
            }
        }

        /// <summary>
        /// Writes a value in the XML form of the field's XSD type: xs:date as yyyy-MM-dd, xs:dateTime
        /// without a zone, numbers with a dot, booleans as true/false.
        /// </summary>
        protected static string FormatValue(object value, XmlSchemaElement field)
        {
            XmlSchemaDatatype datatype = ((XmlSchemaSimpleType)field.ElementSchemaType).Datatype;
            value = ConvertValue(value, datatype.ValueType);
            if (value is DateTime)
                return datatype.TypeCode == XmlTypeCode.Date ? XmlHelper.ToDateNoTime((DateTime)value) : XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Unspecified);
            if (value is bool)
                return XmlConvert.ToString((bool)value);
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value);
        }
    }
}
