using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Britevex.Core;
using Britevex.Post.Connection;
using Britevex.Server.Database;

namespace Britevex.Post.Filters.Xml
{
    /// <summary>
    /// Reads an XML package (PACKAGE/POSTOBJECT/&lt;type&gt;/&lt;table&gt;/&lt;field&gt;) into post objects
    /// by the post schemas. The constructor only loads the XML, so receipts (REPLY) and notices
    /// (APPERAK) load as well and the caller can look at the DOM, and change it, first.
    /// </summary>
    public class XmlFilterDocumentDecoder : XmlFilterDocument, IPostFilterDecoder
    {
        private readonly bool _fieldAbsence;
        // The tables and columns filled by the package, registered as fill data.
        private readonly FillDataRegister _fillData = new FillDataRegister();
        private IOracleDatabase _database;
        // The rows of the object being built, handed to GetPostObject.
        private DataSet _source;
        private string _masterTable;
        private int _masterRow;

        public XmlFilterDocumentDecoder(string fullPath)
        {
            Load(fullPath);
        }

        /// <summary>
        /// fieldAbsence (the location parameter "FieldAbsence"): when true, a column counts as filled
        /// only if the package carries its field (or the schema computes it by a function, default or
        /// fixed value) and a table only if the package has rows of it, so the import leaves the other
        /// columns alone; when false every table and field of the schema counts as filled.
        /// </summary>
        public XmlFilterDocumentDecoder(int dbaseId, string xmlContent, XmlFilterBase filter, IFilterLog logHelper, IXmlWarningLogger warningLogger, IPostXmlSchemaFactory schemaFactory, bool fieldAbsence)
            : base(dbaseId, logHelper, warningLogger, schemaFactory)
        {
            _fieldAbsence = fieldAbsence;
            LoadXml(xmlContent);
        }

        protected override OracleTransConn Connection
        {
            get { return _database.Connection; }
        }

        public void CreateVirtualPackage(IOracleDatabase database, string outputVirtualPackage, string comment)
        {
            using (FilterPostObjectList list = ExportPostObjectList(database))
            {
                list.Save(outputVirtualPackage, comment);
            }
        }

        /// <summary>
        /// Builds the post objects of every PACKAGE/POSTOBJECT child from the current DOM. An object
        /// that fails is logged and skipped.
        /// </summary>
        public FilterPostObjectList ExportPostObjectList(IOracleDatabase database)
        {
            _database = database;
            _fillData.Clear();
            using (PostObjectSchemeFactory factory = new PostObjectSchemeFactory(database))
            {
                FilterPostObjectList list = new FilterPostObjectList(LogHelper, _fillData, factory.DbaseVersion.ToString());
                foreach (XmlNode postObject in this.FindNode(TagPackage, true).FindNodes(TagPostObject))
                {
                    foreach (XmlNode dsNode in postObject.ChildNodes)
                    {
                        if (dsNode.NodeType == XmlNodeType.Element)
                            AddPostObjects(list, dsNode, factory);
                    }
                }
                return list;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// One record per POSTOBJECT child (type, the ID of its first table if any, the POSTOBJECT
        /// description) and one per REPLY (its ID split into type and id).
        /// </summary>
        public ReadOnlyCollection<PostObjectRecord> GetPostObjectsInfo()
        {
            List<PostObjectRecord> result = new List<PostObjectRecord>();
            XmlNode package = this.FindNode(TagPackage, true);
            foreach (XmlNode postObject in package.FindNodes(TagPostObject))
            {
                foreach (XmlNode dsNode in postObject.ChildNodes)
                {
                    if (dsNode.NodeType != XmlNodeType.Element)
                        continue;
                    XmlNode table = dsNode.ChildNodes.Cast<XmlNode>().FirstOrDefault(node => node.NodeType == XmlNodeType.Element);
                    string id = table == null ? string.Empty : XmlHelper.GetValue(table, "ID");
                    result.Add(new PostObjectRecord(dsNode.Name, id, 0, null, postObject.GetAttributeValue("description")));
                }
            }
            foreach (XmlNode reply in package.FindNodes(TagReply))
            {
                string id = XmlHelper.GetValue(reply, "ID");
                bool typed = id.Length > 2 && char.IsLetter(id[0]) && char.IsLetter(id[1]);
                result.Add(new PostObjectRecord(typed ? id.Substring(0, 2) : string.Empty, typed ? id.Substring(2) : id, 0, null, reply.GetAttributeValue("description")));
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Makes the object from the rows read for it: the master row of its id and every row of the
        /// other tables.
        /// </summary>
        protected virtual PostObject GetPostObject(XmlNode dsNode, SupermagObject postObjectId, PostObjectSchemeFactory factory, XmlSchemaGroupBase xsdObject)
        {
            PostObject postObject = new PostObject(factory, postObjectId);
            PostXmlSchema.FillPostObject(postObject, _source, _masterTable, _masterRow);
            return postObject;
        }

        private void AddPostObjects(FilterPostObjectList list, XmlNode dsNode, PostObjectSchemeFactory factory)
        {
            PostXmlSchema schema;
            XmlSchemaElement element;
            SupermagObject[] ids;
            try
            {
                schema = SchemaFactory.GetSchemaByName(PostXmlSchema.SchemaNameById(dsNode.Name));
                if (schema.Direction == PostSchemaDirection.Export || schema.Direction == PostSchemaDirection.Invalid)
                    throw new BaseException("Схема {0} не предназначена для загрузки данных", schema.Name);
                element = schema.FindPostObject(dsNode.Name);
                if (element == null)
                    throw new BaseException("В схеме {0} не описан объект {1}", schema.Name, dsNode.Name);
                _source = ReadTables(schema, dsNode);
                ids = PostXmlSchema.GetPostId(schema, element, _source, out _masterTable);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
                return;
            }
            XmlSchemaGroupBase xsdObject = ((XmlSchemaComplexType)element.ElementSchemaType).ContentTypeParticle as XmlSchemaGroupBase;
            string paramInt = PostXmlSchema.GetAttribute(element, PostXmlSchema.ParamInt);
            for (int i = 0; i < ids.Length; i++)
            {
                try
                {
                    FilterPostObjectInfo info = new FilterPostObjectInfo(ids[i], schema.Name, PostXmlSchema.GetPostAction(element),
                        PostXmlSchema.GetAttribute(element, PostXmlSchema.ParamStr), paramInt.Length == 0 ? 0 : XmlConvert.ToInt32(paramInt));
                    _masterRow = i;
                    list.Add(info, GetPostObject(dsNode, ids[i], factory, xsdObject));
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(ex, ids[i]);
                }
            }
        }

        /// <summary>
        /// Reads the object's tables: first every table's rows (one per table element, the field
        /// texts by their XSD types, XSD default/fixed values for absent fields), then the import
        /// functions table by table in schema order, so a function sees the package values of every
        /// table and the values computed before it (a detail table sees the master's). Finally the
        /// columns take their database names (sm:FieldName).
        /// </summary>
        private DataSet ReadTables(PostXmlSchema schema, XmlNode dsNode)
        {
            string type = dsNode.Name;
            DataSet result = schema.CreateTables(type);
            result.Locale = CultureInfo.InvariantCulture;
            Dictionary<DataTable, List<XmlSchemaElement>> fieldsOf = result.Tables.Cast<DataTable>().ToDictionary(table => table, table => schema.Fields(type, table.TableName).ToList());
            Dictionary<DataTable, HashSet<string>> present = result.Tables.Cast<DataTable>().ToDictionary(table => table, table => new HashSet<string>());
            foreach (DataTable table in result.Tables)
            {
                List<XmlSchemaElement> fields = fieldsOf[table];
                foreach (XmlNode rowNode in dsNode.FindNodes(table.TableName))
                {
                    DataRow row = table.Rows.Add();
                    foreach (XmlNode fieldNode in rowNode.ChildNodes)
                    {
                        if (fieldNode.NodeType != XmlNodeType.Element)
                            continue;
                        int column = table.Columns.IndexOf(fieldNode.Name);
                        if (column < 0)
                        {
                            WarningLogger.LogWarning(string.Format("Поле {0} таблицы {1} не описано в схеме {2}", fieldNode.Name, table.TableName, schema.Name));
                            continue;
                        }
                        row[column] = ParseValue(fieldNode.InnerText, fields[column]);
                        present[table].Add(fieldNode.Name);
                    }
                    for (int c = 0; c < fields.Count; c++)
                    {
                        string defaultValue = fields[c].DefaultValue ?? fields[c].FixedValue;
                        if (row.IsNull(c) && defaultValue != null)
                            row[c] = ParseValue(defaultValue, fields[c]);
                    }
                }
            }
            Converter.PostObject = null;
            foreach (DataTable table in result.Tables)
            {
                List<XmlSchemaElement> fields = fieldsOf[table];
                foreach (DataRow row in table.Rows)
                {
                    object[] source = row.ItemArray;
                    for (int c = 0; c < fields.Count; c++)
                    {
                        string function = GetFunction(fields[c], true);
                        if (function.Length != 0)
                            row[c] = ConvertValue(Evaluate(function, row, source), table.Columns[c].DataType) ?? DBNull.Value;
                    }
                }
            }
            foreach (DataTable table in result.Tables)
            {
                List<XmlSchemaElement> fields = fieldsOf[table];
                for (int c = 0; c < fields.Count; c++)
                {
                    string fieldName = PostXmlSchema.GetAttribute(fields[c], PostXmlSchema.FieldNameAttribute);
                    if (fieldName.Length != 0)
                        table.Columns[c].ColumnName = fieldName;
                }
                if (_fieldAbsence && table.Rows.Count == 0)
                    continue;
                HashSet<string> fillColumns = _fillData.Columns(schema.Name, table.TableName);
                for (int c = 0; c < fields.Count; c++)
                {
                    if (!_fieldAbsence || present[table].Contains(fields[c].Name) || GetFunction(fields[c], true).Length != 0 ||
                        fields[c].DefaultValue != null || fields[c].FixedValue != null)
                        fillColumns.Add(table.Columns[c].ColumnName);
                }
            }
            return result;
        }
    }
}
