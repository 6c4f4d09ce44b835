/*
 * Builds an XML exchange package in memory. The constructor writes the declaration and a PACKAGE
 * root carrying the name and version attributes. Each EncodePostObject call then adds one
 * POSTOBJECT holding an element for the object type, one element per live row of each schema
 * table, and one element per non-empty field value. Export functions run through the inherited
 * Converter, whose PostObject is set to the object being written before any field is evaluated.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Britevex.Core;

namespace Britevex.Post.Filters.Xml
{
    /// <summary>
    /// Writes post objects into an XML package, PACKAGE/POSTOBJECT/&lt;type&gt;/&lt;table&gt;/&lt;field&gt;,
    /// by their post schemas: tables and fields in schema order, a field's value from its export
    /// function or else from its column (sm:ColumnName, by default the field's name).
    /// </summary>
    public class XmlFilterDocumentEncoder : XmlFilterDocument
    {
        /// <summary>
        /// The PACKAGE root. Every POSTOBJECT goes under it, and IsEmpty looks under it for one.
        /// </summary>
        private readonly XmlElement _package;

        public XmlFilterDocumentEncoder(int dbaseId, IFilterLog logHelper, IXmlWarningLogger warningLogger, IPostXmlSchemaFactory schemaFactory, string rootName)
            : base(dbaseId, logHelper, warningLogger, schemaFactory)
        {
            // The declaration is appended before the root, because XmlDocument accepts a
            // declaration only as its first node.
            AppendChild(CreateXmlDeclaration("1.0", "UTF-8", null));
            _package = CreateElement(TagPackage);
            _package.SetAttribute("name", rootName);
            _package.SetAttribute("SMVersion", CheckZentemexVersion.FormatVersion(new ZentemexVersion()));
            AppendChild(_package);
        }

        public bool IsEmpty
        {
            get { return _package.FindNode(TagPostObject) == null; }
        }

        /// <summary>
        /// Appends one POSTOBJECT, or throws and appends nothing. A Delete carries no content of its
        /// own (FilterPostObjectList), so its rows are taken from dropContent.
        /// </summary>
        public void EncodePostObject(FilterPostObjectInfo postObjectInfo, PostObject postObject, DataSet dropContent)
        {
            PostXmlSchema schema = SchemaFactory.GetSchemaByName(postObjectInfo.SchemaName);
            // Only schemas whose direction is neither Import nor Invalid may write data.
            if (schema.Direction == PostSchemaDirection.Import || schema.Direction == PostSchemaDirection.Invalid)
                throw new BaseException("Схема {0} не предназначена для выгрузки данных", schema.Name);
            string type = postObject.Id.ObjectType;
            if (schema.FindPostObject(type) == null)
                throw new BaseException("В схеме {0} не описан объект {1}", schema.Name, type);
            DataSet content = postObjectInfo.Action == PostAction.Delete ? dropContent : postObject.Content;
            // This must be set before the first Evaluate so export functions see this object. It
            // stays set after the call until the next object replaces it.
            Converter.PostObject = postObject;
            XmlElement objectNode = CreateElement(type);
            foreach (XmlSchemaElement tableElement in schema.Tables(type))
            {
                DataTable table = content.Tables[tableElement.Name];
                // A schema table that is missing from the content is skipped without error, for
                // example a detail table absent from dropContent.
                if (table == null)
                    continue;
                List<XmlSchemaElement> fields = schema.Fields(type, table.TableName).ToList();
                foreach (DataRow row in table.Rows)
                {
                    // The values of a deleted row cannot be read, so such rows write nothing.
                    if (row.RowState == DataRowState.Deleted)
                        continue;
                    XmlElement rowNode = CreateElement(table.TableName);
                    // This snapshot of the row's values is handed to each function along with the
                    // row itself.
                    object[] source = row.ItemArray;
                    foreach (XmlSchemaElement field in fields)
                    {
                        string function = GetFunction(field, false);
                        string column = PostXmlSchema.GetAttribute(field, PostXmlSchema.ColumnNameAttribute);
                        if (column.Length == 0)
                            column = field.Name;
                        // A function takes precedence over the column. A column the table lacks
                        // gives null, so AppendField omits that field.
                        object value = function.Length != 0 ? Evaluate(function, row, source) : table.Columns.Contains(column) ? row[column] : null;
                        // A function giving a list (SpecTobaccoWI) writes one element per value.
                        IEnumerable<string> values = value as IEnumerable<string>;
                        if (values != null && !(value is string))
                        {
                            foreach (string item in values)
                                AppendField(rowNode, field, item);
                        }
                        else
                            AppendField(rowNode, field, value);
                    }
                    objectNode.AppendChild(rowNode);
                }
            }
            XmlElement postObjectNode = CreateElement(TagPostObject);
            postObjectNode.AppendChild(objectNode);
            _package.AppendChild(postObjectNode);
        }

        /// <summary>
        /// Empty values are left out.
        /// </summary>
        private void AppendField(XmlElement rowNode, XmlSchemaElement field, object value)
        {
            // FormatValue converts by the XSD type. Blank text for a numeric field converts to
            // null and formats as an empty string, so that field is left out too.
            string text = value == null || value == System.DBNull.Value ? string.Empty : FormatValue(value, field);
            if (text.Length == 0)
                return;
            XmlElement fieldNode = CreateElement(field.Name);
            fieldNode.InnerText = text;
            rowNode.AppendChild(fieldNode);
        }
    }
}
