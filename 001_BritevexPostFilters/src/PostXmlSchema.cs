using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Britevex.Core;
using Britevex.Objects;

namespace Britevex.Post.Filters
{
    /// <summary>
    /// Конкретная версия описания схемы файла пакета
    /// </summary>
    public class PostXmlSchema
    {
        /// <summary>
        /// Prefixes looked up among the schema's declared namespaces to decide its Direction.
        /// </summary>
        private const string _NamespaceSMExport = "smexport";
        private const string _NamespaceSMImport = "smimport";

        /// <summary>
        /// Расширение файла схемы пакета (XSD схема)
        /// </summary>
        public const string SchemaExt = ".XSD";
        /// <summary>
        /// Имя аттибута, связывающего колонку таблицы SM_POSTFIELD с полем записи пакета обмена (для фильтра с базы)
        /// </summary>
        public const string ColumnNameAttribute = "sm:ColumnName";
        /// <summary>
        /// Имя аттибута, связывающего колонку таблицы SM_POSTFIELD с полем записи пакета обмена (для фильтра в базу)
        /// </summary>
        public const string FieldNameAttribute = "sm:FieldName";
        /// <summary>
        /// Имя атрибута, который задает вид функции фильтра с базы
        /// </summary>
        public const string FunctionAttribute = "sm:Function";
        /// <summary>
        /// Имя атрибута, который задает порядковый номер блока выгружаемого условия
        /// </summary>
        public const string MappingAttribute = "sm:Mapping";
        /// <summary>
        /// Имя атрибута, который задает вид функции фильтра с базы
        /// </summary>
        public const string FunctionExportAttribute = "smexport:Function";
        /// <summary>
        /// Имя атрибута, который задает вид функции фильтра в базу
        /// </summary>
        public const string FunctionImportAttribute = "smimport:Function";
        /// <summary>
        /// Имя атрибута, который задает вид (порядок) сборки дочерних таблиц фильтра с базы
        /// </summary>
        public const string ListAttribute = "sm:List";
        /// <summary>
        /// Имя атрибута, который задает вид (порядок) сборки дочерних таблиц фильтра в базу
        /// </summary>
        public const string ListExportAttribute = "smexport:List";
        /// <summary>
        /// Имя атрибута, который задает мастер-объект для элемента почтового объекта
        /// </summary>
        public const string PostIdAttribute = "sm:PostId";
        /// <summary>
        /// Имя атрибута, который задает действие над почтовым объектом
        /// </summary>
        public const string PostActionAttribute = "sm:Action";
        /// <summary>
        /// Имя атрибута, который задает условие для проверки каскадной выгрузки объекта
        /// </summary>
        public const string ExistsAttribute = "sm:Exists";
        /// <summary>
        /// Имя атрибута, который задает значение целочисленного параметра для функции фильтра
        /// </summary>
        public const string ParamInt = "sm:ParamInt";
        /// <summary>
        /// Имя атрибута, который задает значение строкового параметра для функции фильтра
        /// </summary>
        public const string ParamStr = "sm:ParamStr";

        /// <summary>
        /// Разделитель составных имен в мастер-детейл связи
        /// </summary>
        private const char _fieldTableSeparator = '.';
        /// <summary>
        /// Разделитель частей составного ключа в мастер-детейл связи
        /// </summary>
        private const char _complexFieldseparator = '+';

        /// <summary>
        /// Контейнер, описывающий схему
        /// </summary>
        class XmlSchemaContainer
        {
            /// <summary>
            /// Element of this level: post object, table or field, depending on nesting depth.
            /// </summary>
            public readonly XmlSchemaElement Element;
            public readonly List<XmlSchemaContainer> SubElements = new List<XmlSchemaContainer>();

            public XmlSchemaContainer(XmlSchemaElement element)
            {
                Element = element;
            }
        }
        /// <summary>
        /// Built lazily on first use and then kept; later changes to Schema are not picked up.
        /// </summary>
        private List<XmlSchemaContainer> _postObjects;

        /// <summary>
        /// Делегат обработки элементов схемы
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="element"></param>
        /// <param name="userData"></param>
        public delegate void EnumerateElement<T>(XmlSchemaElement element, T userData);
        /// <summary>
        /// Имя схемы
        /// </summary>
        public readonly string Name;
        /// <summary>
        /// Схема содержимого пакета
        /// </summary>
        public readonly XmlSchema Schema;

        /// <summary>
        /// Инициализирует экземпляр класса
        /// </summary>
        /// <param name="name">Имя схемы</param>
        /// <param name="schema">Схема</param>
        public PostXmlSchema(string name, XmlSchema schema)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new System.ArgumentNullException("name");
            }
            if (schema == null)
            {
                throw new System.ArgumentNullException("schema");
            }
            this.Name = name;
            this.Schema = schema;
        }

        /// <summary>
        /// Итератор полей (всех)
        /// </summary>
        public IEnumerable<XmlSchemaElement> AllFields
        {
            get
            {
                // Three levels are walked: post objects, their tables, then each table's fields.
                if (_postObjects == null)
                {
                    _postObjects = GetPostObjects();
                }
                // Being an iterator, nothing here runs, and no schema errors surface, until
                // enumeration starts.
                for (int i = 0; i < _postObjects.Count; i++)
                {
                    XmlSchemaContainer postObject = _postObjects[i];
                    for (int j = 0; j < postObject.SubElements.Count; j++)
                    {
                        XmlSchemaContainer table = postObject.SubElements[j];
                        for (int k = 0; k < table.SubElements.Count; k++)
                        {
                            yield return table.SubElements[k].Element;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Итератор почтовых элементов
        /// </summary>
        public IEnumerable<XmlSchemaElement> PostObjects
        {
            get
            {
                if (_postObjects == null)
                {
                    _postObjects = GetPostObjects();
                }
                for (int i = 0; i < _postObjects.Count; i++)
                {
                    yield return _postObjects[i].Element;
                }
            }
        }

        /// <summary>
        /// Итератор таблиц
        /// </summary>
        /// <param name="postObjectType"></param>
        /// <returns></returns>
        public IEnumerable<XmlSchemaElement> Tables(string postObjectType)
        {
            // Argument checks in FindPostObjectContainer also run only when enumeration starts, as
            // this is an iterator.
            XmlSchemaContainer postObject = FindPostObjectContainer(postObjectType);
            if (postObject != null)
            {
                for (int j = 0; j < postObject.SubElements.Count; j++)
                {
                    yield return postObject.SubElements[j].Element;
                }
            }
        }

        /// <summary>
        /// Итератор полей
        /// </summary>
        /// <param name="postObjectType"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public IEnumerable<XmlSchemaElement> Fields(string postObjectType, string tableName)
        {
            XmlSchemaContainer table = FindTableContainer(postObjectType, tableName);
            if (table != null)
            {
                for (int i = 0; i < table.SubElements.Count; i++)
                {
                    yield return table.SubElements[i].Element;
                }
            }
        }

        /// <summary>
        /// Возвращает описание почтового объекта
        /// </summary>
        /// <param name="postObjectType">Имя почтового объекта</param>
        /// <returns></returns>
        public XmlSchemaElement FindPostObject(string postObjectType)
        {
            var result = FindPostObjectContainer(postObjectType);
            if (null != result)
            {
                return result.Element;
            }
            return null;
        }

        /// <summary>
        /// Возвращает описание таблицы почтового объекта
        /// </summary>
        /// <param name="postObjectType">Имя почтового объекта</param>
        /// <param name="tableName">Глобальный идентификатор таблицы</param>
        /// <returns></returns>
        public XmlSchemaElement FindTable(string postObjectType, string tableName)
        {
            XmlSchemaContainer result = FindTableContainer(postObjectType, tableName);
            if (null != result)
            {
                return result.Element;
            }
            return null;
        }

        /// <summary>
        /// Возвращает описание поля таблицы почтового объекта
        /// </summary>
        /// <param name="postObjectType">Имя почтового объекта</param>
        /// <param name="tableName">Глобальный идентификатор таблицы</param>
        /// <param name="fieldName">Имя поля</param>
        /// <returns></returns>
        public XmlSchemaElement FindField(string postObjectType, string tableName, string fieldName)
        {
            XmlSchemaContainer table = FindTableContainer(postObjectType, tableName);
            if (table != null)
            {
                for (int i = 0; i < table.SubElements.Count; i++)
                {
                    XmlSchemaContainer field = table.SubElements[i];
                    // Returns the first field with a matching name; an unknown object or table
                    // gives null rather than an exception.
                    if (field.Element != null && field.Element.Name == fieldName)
                    {
                        return field.Element;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Создает структуру таблиц для заданного типа Post-объекта
        /// </summary>
        /// <param name="postObjectType"></param>
        /// <returns></returns>
        public DataSet CreateTables(string postObjectType)
        {
            XmlSchemaElement postObjectElement = FindPostObject(postObjectType);
            if (postObjectElement == null)
            {
                throw new BaseException(String.Format(CultureInfo.InvariantCulture, @"В схеме данных {0} не найдено описание объекта {1}", Name, postObjectType));
            }
            // The DataSet is named after the post object, and each direct child element becomes a
            // table.
            DataSet result = new DataSet(postObjectType);
            XmlSchemaComplexType complex = postObjectElement.ElementSchemaType as XmlSchemaComplexType;
            if (complex != null)
            {
                EnumerateComplexElement(complex, result, CreateTable);
            }
            else
            {
                throw new BaseException(String.Format(CultureInfo.InvariantCulture, @"В схеме данных {0} некорректно описан элемент объекта {1}", Name, postObjectElement.Name));
            }
            return result;
        }

        #region Static utils

        /// <summary>
        /// Возвращает значение неучитываемого атрибута XSD
        /// </summary>
        /// <param name="element">Элемент описания XSD</param>
        /// <param name="attributeName">Имя атрибута</param>
        /// <returns></returns>
        public static string GetAttribute(XmlSchemaElement element, string attributeName)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            // Attributes outside the XSD namespace, such as the sm: ones, appear here; missing
            // attributes give an empty string, never null.
            if (element.UnhandledAttributes == null)
            {
                return String.Empty;
            }
            for (int i = 0; i < element.UnhandledAttributes.Length; i++)
            {
                // Matched by the full prefixed name, so "sm:Function" and "smexport:Function"
                // count as different attributes.
                if (element.UnhandledAttributes[i].Name == attributeName)
                {
                    return element.UnhandledAttributes[i].Value;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Возвращает значение идентификатора объекта по имени файла схемы
        /// </summary>
        /// <param name="schemaName"></param>
        /// <returns></returns>
        public static SupermagObject IdByName(string schemaName)
        {
            if (String.IsNullOrEmpty(schemaName))
            {
                throw new ArgumentNullException("schemaName");
            }
            // The first two characters are the object type and the rest the object id. Example:
            // "RF123" gives type "RF", id "123"; a two-character name gives an empty id.
            if (schemaName.Length < 2)
            {
                throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, @"Некорректное имя XSD схемы «{0}»", schemaName), "schemaName");
            }
            return new SupermagObject(schemaName.Substring(0, 2), schemaName.Substring(2, schemaName.Length - 2));
        }

        /// <summary>
        /// Возвращает имя файла схемы по значению идентификатора ссылаемого объекта
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string NameById(SupermagObject id)
        {
            // Inverse of IdByName: type "RF" with id "123" gives "RF123".
            return id.ObjectType + id.ObjectId;
        }

        /// <summary>
        /// Возвращает идентификатор схемы, соответствующий идентификатору выгружаемого объекта
        /// </summary>
        /// <param name="id">Строковый или цифровой идентификатор выгружаемого объекта</param>
        /// <returns>Уникальный строковый идентификатор схемы</returns>
        public static string SchemaNameById(string id)
        {
            if (String.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }
            if (id.Length < 2)
            {
                throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, @"Некорректныйе идентификатор объекта «{0}»", id), "id");
            }
            // For "RF" and "IO" ids the whole id names the schema; for other ids only the
            // two-character type prefix does. Example: "RF123" stays "RF123", "AB77" gives "AB".
            if (id.StartsWith("RF") || id.StartsWith("IO"))
            {
                return id;
            }
            return id.Substring(0, 2);
        }

        /// <summary>
        /// Возвращает идентификатор схемы, соответствующий идентификатору выгружаемого объекта
        /// </summary>
        /// <param name="id">Строковый или цифровой идентификатор выгружаемого объекта</param>
        /// <returns>Уникальный строковый идентификатор схемы</returns>
        public static string SchemaNameById(SupermagObject id)
        {
            if (String.IsNullOrEmpty(id.ObjectType))
            {
                throw new ArgumentNullException("id");
            }
            // Follows the same rule as the string overload: only "RF" and "IO" objects keep their
            // id in the schema name.
            if (id.ObjectType == "RF" || id.ObjectType == "IO")
            {
                return NameById(id);
            }
            return id.ObjectType;
        }

        /// <summary>
        /// Возвращает имя файла схемы по значению идентификатора ссылаемого объекта
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string SchemaFileNameById(SupermagObject id)
        {
            return NameById(id) + SchemaExt;
        }

        /// <summary>
        /// Разбирает атрибут Action на части
        /// </summary>
        /// <param name="postObjectElement"></param>
        /// <returns></returns>
        public static PostAction GetPostAction(XmlSchemaElement postObjectElement)
        {
            string actionAttribute = GetAttribute(postObjectElement, PostActionAttribute);
            try
            {
                // A missing Action attribute defaults to Synchronize.
                if (String.IsNullOrEmpty(actionAttribute))
                {
                    return PostAction.Synchronize;
                }
                // Case-insensitive, so "delete" and "Delete" parse alike. Numeric text also
                // parses, even outside the defined values.
                return (PostAction)Enum.Parse(typeof(PostAction), actionAttribute, true);
            }
            catch (Exception ex)
            {
                throw new BaseException(String.Format(CultureInfo.InvariantCulture, @"Неверное значение атрибута {2} [{0}] в элементе «{1}» XSD схемы", actionAttribute, postObjectElement.Name, PostActionAttribute), ex);
            }
        }

        /// <summary>
        /// Заполняет описание почтового объекта данными из датасета
        /// </summary>
        /// <param name="destPostObject"></param>
        /// <param name="sourceObject"></param>
        /// <param name="masterTable"></param>
        /// <param name="masterTableRow"></param>
        public static void FillPostObject(PostObject destPostObject, DataSet sourceObject, string masterTable, int masterTableRow)
        {
            for (int i = 0; i < destPostObject.Content.Tables.Count; i++)
            {
                DataTable table = destPostObject.Content.Tables[i];
                // Tables missing from the source are left empty.
                DataTable sourceTable = sourceObject.Tables[table.TableName];
                if (sourceTable != null)
                {
                    // The master table gets only the selected row; all other tables copy every
                    // source row.
                    if (sourceTable.TableName == masterTable)
                    {
                        DataRow sourceRow = sourceTable.Rows[masterTableRow];
                        DataRow row = table.NewRow();
                        for (int c = 0; c < table.Columns.Count; c++)
                        {
                            // Columns are matched by name; destination columns missing in the
                            // source keep their defaults.
                            int sourceColumn = sourceTable.Columns.IndexOf(table.Columns[c].ColumnName);
                            if (sourceColumn >= 0)
                            {
                                row[c] = sourceRow[sourceColumn];
                            }
                        }
                        table.Rows.Add(row);
                    }
                    else
                    {
                        for (int j = 0; j < sourceTable.Rows.Count; j++)
                        {
                            DataRow sourceRow = sourceTable.Rows[j];
                            DataRow row = table.NewRow();
                            for (int c = 0; c < table.Columns.Count; c++)
                            {
                                int sourceColumn = sourceTable.Columns.IndexOf(table.Columns[c].ColumnName);
                                if (sourceColumn >= 0)
                                {
                                    row[c] = sourceRow[sourceColumn];
                                }
                            }
                            table.Rows.Add(row);
                        }
                    }
                }
            }
            // Rows end up Unchanged, so the filled content carries no pending changes.
            destPostObject.Content.AcceptChanges();
        }

        /// <summary>
        /// Обрабатывает атрибут мастер-объекта м детейлов
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="postObjectElement"></param>
        /// <param name="sourceObject"></param>
        /// <param name="masterTable"></param>
        /// <returns></returns>
        public static SupermagObject[] GetPostId(PostXmlSchema schema, XmlSchemaElement postObjectElement, DataSet sourceObject, out string masterTable)
        {
            string postIdAttribute = GetAttribute(postObjectElement, PostIdAttribute);
            if (String.IsNullOrEmpty(postIdAttribute))
            {
                throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Для элемента почтового объекта «{0}» в XSD схеме не задан атрибут {1}", postObjectElement.Name, PostIdAttribute));
            }
            try
            {
                // The attribute has the form "Table.Key" or "Table.Key1+Key2"; anything but
                // exactly one dot is rejected.
                string[] mainPostKeys = postIdAttribute.Split(_fieldTableSeparator);
                if (mainPostKeys.Length != 2)
                {
                    throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Для элемента почтового объекта «{0}» в XSD задан некорректный атрибут {1} [{2}]", postObjectElement.Name, PostIdAttribute, postIdAttribute));
                }
                masterTable = mainPostKeys[0].Trim();
                // A missing master table throws here and is reported through the catch below.
                DataRowCollection rows = sourceObject.Tables[masterTable].Rows;
                // One identifier per master-table row; an empty table gives an empty array.
                SupermagObject[] result = new SupermagObject[rows.Count];
                List<string> names = new List<string>(mainPostKeys[1].Split(_complexFieldseparator));
                for (int i = 0; i < rows.Count; i++)
                {
                    DataRow row = rows[i];
                    string objectId = row[names[0].Trim()].ToString();
                    for (int j = 1; j < names.Count; j++)
                    {
                        // Composite key parts are joined with tabs. Example: keys "A+B" with
                        // values 5 and 7 give "5\t7".
                        objectId += '\t' + row[names[j].Trim()].ToString();
                    }
                    // The object type is the post-object element name, not the schema name.
                    result[i] = new SupermagObject(postObjectElement.Name, objectId);
                }
                return result;
            }
            catch (Exception ex)
            {
                throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Ошибка получения идентификатора почтового объекта «{0}»", postObjectElement.Name), ex);
            }
        }

        /// <summary>
        /// Обрабатывает элементы complexType
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="complex"></param>
        /// <param name="userData"></param>
        /// <param name="enumerateElement"></param>
        public static void EnumerateComplexElement<T>(XmlSchemaComplexType complex, T userData, EnumerateElement<T> enumerateElement)
        {
            XmlSchemaGroupBase content = complex.ContentTypeParticle as XmlSchemaGroupBase;
            if (content != null)
            {
                for (int i = 0; i < content.Items.Count; i++)
                {
                    // Non-element particles, such as nested groups, become null, and the callback
                    // receives that null.
                    XmlSchemaElement element = content.Items[i] as XmlSchemaElement;
                    enumerateElement(element, userData);
                }
            }
        }

        #endregion

        /// <summary>
        /// Возвращает вид схемы (экспортная / импортная / симметричная)
        /// </summary>
        public PostSchemaDirection Direction
        {
            get
            {
                XmlQualifiedName[] names = Schema.Namespaces.ToArray();
                bool isExport = names.Any(ns => ns.Name == _NamespaceSMExport);
                bool isImport = names.Any(ns => ns.Name == _NamespaceSMImport);
                // An export prefix together with an import prefix is Invalid; neither prefix means
                // Symmetric.
                if (isExport)
                {
                    return isImport ? PostSchemaDirection.Invalid : PostSchemaDirection.Export;
                }
                return isImport ? PostSchemaDirection.Import : PostSchemaDirection.Symmetric;
            }
        }

        /// <summary>
        /// Создает дубликат таблицы в наборе данных
        /// </summary>
        /// <param name="element"></param>
        /// <param name="dataSet"></param>
        private void CreateTable(XmlSchemaElement element, DataSet dataSet)
        {
            XmlSchemaComplexType complex = element.ElementSchemaType as XmlSchemaComplexType;
            if (complex != null)
            {
                DataTable table = new DataTable(element.Name);
                EnumerateComplexElement(complex, table, CreateTableColumn);
                dataSet.Tables.Add(table);
            }
            else
            {
                throw new BaseException(String.Format(CultureInfo.InvariantCulture, @"В схеме данных {0} некорректно описан элемент таблицы {1}", Name, element.Name));
            }
        }

        /// <summary>
        /// Создает дубликат колонки таблицы
        /// </summary>
        /// <param name="element"></param>
        /// <param name="table"></param>
        private void CreateTableColumn(XmlSchemaElement element, DataTable table)
        {
            XmlSchemaSimpleType simple = element.ElementSchemaType as XmlSchemaSimpleType;
            if (simple != null)
            {
                // The column type is the CLR value type of the XSD simple type.
                DataColumn column = new DataColumn(element.Name, simple.Datatype.ValueType);
                table.Columns.Add(column);
            }
            else
            {
                throw new BaseException(String.Format(CultureInfo.InvariantCulture, @"В схеме данных {0} некорректно описана элемент колонки {1}", Name, element.Name));
            }
        }

        /// <summary>
        /// Производит поиск контейнера почтового объекта
        /// </summary>
        /// <param name="postObjectType">Имя почтового объекта</param>
        /// <returns></returns>
        private XmlSchemaContainer FindPostObjectContainer(string postObjectType)
        {
            if (String.IsNullOrEmpty(postObjectType))
            {
                throw new ArgumentNullException("postObjectType");
            }
            if (_postObjects == null)
            {
                _postObjects = GetPostObjects();
            }
            // Returns the first match by element name; null when absent.
            var result = _postObjects.Find(el => el.Element.Name == postObjectType);
            return result;
        }

        /// <summary>
        /// Производит поиск контейнера почтового объекта
        /// </summary>
        /// <param name="postObjectType">Имя почтового объекта</param>
        /// <param name="tableName">Глобальный идентификатор таблицы</param>
        /// <returns></returns>
        private XmlSchemaContainer FindTableContainer(string postObjectType, string tableName)
        {
            if (String.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException("tableName");
            }
            XmlSchemaContainer postObject = FindPostObjectContainer(postObjectType);
            if (postObject == null)
            {
                return null;
            }
            var result = postObject.SubElements.Find(el => el.Element.Name == tableName);
            return result;
        }

        /// <summary>
        /// Формирует список описаний объектов
        /// </summary>
        /// <returns></returns>
        private List<XmlSchemaContainer> GetPostObjects()
        {
            List<XmlSchemaContainer> postObjects = new List<XmlSchemaContainer>();
            // Only global elements are examined.
            foreach (object obj in Schema.Elements.Values)
            {
                XmlSchemaElement element = obj as XmlSchemaElement;
                if (element != null)
                {
                    EnumeratePostObjects(element, postObjects);
                }
            }
            return postObjects;
        }

        /// <summary>
        /// Формирует список почтовых объектов, рекурсивно обходя элементы XSD
        /// </summary>
        /// <param name="element">Очередной проверяемый элемент</param>
        /// <param name="postObjects"></param>
        private void EnumeratePostObjects(XmlSchemaElement element, IList<XmlSchemaContainer> postObjects)
        {
            XmlSchemaComplexType complex = element.ElementSchemaType as XmlSchemaComplexType;
            if (complex != null)
            {
                // An abstract element is treated as a grouping node, and its children are searched
                // for post objects.
                if (element.IsAbstract)
                {
                    EnumerateComplexElement(complex, postObjects, EnumeratePostObjects);
                }
                else
                {
                    XmlSchemaContainer container = new XmlSchemaContainer(element);
                    postObjects.Add(container);
                    // Each child of a post object must be a complex table and each table child a
                    // simple field; anything else throws while the list is built.
                    EnumerateComplexElement(complex, container, EnumerateTables);
                }
            }
            else
            {
                throw new BaseException(String.Format(CultureInfo.InvariantCulture, @"В схеме данных {0} некорректно описан элемент {1}", Name, element.Name));
            }
        }

        /// <summary>
        /// Регистрирует таблицу в описании схемы
        /// </summary>
        /// <param name="element"></param>
        /// <param name="postObject"></param>
        private void EnumerateTables(XmlSchemaElement element, XmlSchemaContainer postObject)
        {
            XmlSchemaComplexType complex = element.ElementSchemaType as XmlSchemaComplexType;
            if (complex != null)
            {
                XmlSchemaContainer container = new XmlSchemaContainer(element);
                postObject.SubElements.Add(container);
                EnumerateComplexElement(complex, container, EnumerateFields);
            }
            else
            {
                throw new BaseException(String.Format(CultureInfo.InvariantCulture, @"В схеме данных {0} некорректно описан элемент таблицы {1}", Name, element.Name));
            }
        }

        /// <summary>
        /// Регистрирует поле в описании схемы
        /// </summary>
        /// <param name="element"></param>
        /// <param name="table"></param>
        private void EnumerateFields(XmlSchemaElement element, XmlSchemaContainer table)
        {
            XmlSchemaSimpleType simple = element.ElementSchemaType as XmlSchemaSimpleType;
            if (simple != null)
            {
                table.SubElements.Add(new XmlSchemaContainer(element));
            }
            else
            {
                throw new BaseException(String.Format(CultureInfo.InvariantCulture, @"В схеме данных {0} некорректно описана элемент колонки {1}", Name, element.Name));
            }
        }
    }
}
