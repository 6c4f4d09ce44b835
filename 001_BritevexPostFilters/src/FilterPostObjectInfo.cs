using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server;

namespace Britevex.Post.Filters
{
    /// <summary>
    /// Данные для фильтров, запрашивающих конкретные почтовые объекты
    /// </summary>
    public class FilterPostObjectInfo
    {
        private SupermagObject _id;
        private string _schemaName;
        private readonly PostAction _action;
        private Dictionary<string, StringCollection> _addFillData;
        private readonly string _paramStr;
        private readonly int _paramInt;

        /// <summary>
        /// Инициализирует экземпляр класса
        /// </summary>
        /// <param name="id">Идентификатор почтового объекта</param>
        /// <param name="schemaName">Имя схемы формата почтового объекта</param>
        /// <param name="action">Действие, которое требуется выполнить с объектом</param>
        public FilterPostObjectInfo(SupermagObject id, string schemaName, PostAction action)
        {
            _id = id;
            _schemaName = schemaName;
            _action = action;
            _addFillData = null;
        }

        /// <summary>
        /// Used when the filter takes extra parameters; the other constructor leaves ParamStr null,
        /// shown as empty by the property, and ParamInt 0.
        /// </summary>
        public FilterPostObjectInfo(SupermagObject id, string schemaName, PostAction action, string paramStr, int paramInt)
            : this(id, schemaName, action)
        {
            _paramStr = paramStr;
            _paramInt = paramInt;
        }
        
        /// <summary>
        /// Создает объект на основе первого
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="source"></param>
        public FilterPostObjectInfo(string objectId, FilterPostObjectInfo source)
        {
            if (String.IsNullOrEmpty(objectId))
            {
                throw new ArgumentNullException("objectId");
            }
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            // Keeps the object type of source and replaces only the object id.
            _id = new SupermagObject(source.Id.ObjectType, objectId);
            _schemaName = source.SchemaName;
            _action = source.Action;
            _paramStr = source.ParamStr;
            _paramInt = source.ParamInt;
            if (source._addFillData != null)
            {
                // The dictionary is copied, but the StringCollection values are shared with
                // source.
                _addFillData = new Dictionary<string, StringCollection>(source._addFillData);
            }
        }

        /// <summary>
        /// Устанавливает данные для дополнительного заполнения выгружаемого объекта в пакет
        /// </summary>
        /// <param name="value"></param>
        public void SetFillData(Dictionary<string, StringCollection> value)
        {
            // The dictionary is stored by reference, and null turns off every fill-data check.
            AddFillData = value;
        }

        /// <summary>
        /// Проверяет на необходимость записывать колонку таблицы
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public bool AllowRegisterFillData(string tableName, string columnName)
        {
            if (AddFillData == null)
            {
                return false;
            }
            StringCollection columns = null;
            // Table and column names are matched exactly as stored in the dictionary and
            // collection.
            return AddFillData.TryGetValue(tableName, out columns) && columns.Contains(columnName);
        }

        /// <summary>
        /// Проверяет на необходимость записывать строки таблицы
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public bool AllowRegisterFillData(string tableName)
        {
            if (AddFillData == null)
            {
                return false;
            }
            // Any entry for the table allows its rows, even when its column list is empty.
            return AddFillData.ContainsKey(tableName);
        }

        #region Properties

        /// <summary>
        /// Возвращает идентификатор почтового объекта
        /// </summary>
        public SupermagObject Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Возвращает имя схемы формата почтового объекта
        /// </summary>
        public string SchemaName
        {
            get { return _schemaName; }
        }

        /// <summary>
        /// Возвращает действие, которое требуется выполнить с объектом
        /// </summary>
        public PostAction Action
        {
            get
            {
                return _action;
            }
        }

        /// <summary>
        /// Возвращает строковый параметр для фильтра выгрузки
        /// </summary>
        public string ParamStr
        {
            get
            {
                return Safe.AvoidNull(_paramStr);
            }
        }

        /// <summary>
        /// Возвращает целочисленный параметр для фильтра выгрузки
        /// </summary>
        public int ParamInt
        {
            get
            {
                return _paramInt;
            }
        }

        /// <summary>
        /// Возвращает или задает данные для дополнительного заполнения выгружаемого объекта в пакет
        /// </summary>
        private Dictionary<string, StringCollection> AddFillData
        {
            get { return _addFillData; }
            set { _addFillData = value; }
        }
        #endregion
    }
}
