namespace Britevex.Post.Filters
{
    using System;
    using System.Collections.Generic;
    using Britevex.Core;

    /// <summary>
    /// The tables and columns a decoder filled, per schema name, answered as the fill data of the
    /// virtual package; names are compared ignoring case.
    /// </summary>
    internal class FillDataRegister : IRegisterFillData
    {
        private readonly Dictionary<string, Dictionary<string, HashSet<string>>> _schemas =
            new Dictionary<string, Dictionary<string, HashSet<string>>>(StringComparer.OrdinalIgnoreCase);

        public void Clear()
        {
            _schemas.Clear();
        }

        /// <summary>
        /// Registers the table and returns its filled columns, to which the caller adds.
        /// </summary>
        public HashSet<string> Columns(string schemaName, string tableName)
        {
            Dictionary<string, HashSet<string>> tables;
            if (!_schemas.TryGetValue(schemaName, out tables))
                _schemas.Add(schemaName, tables = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase));
            HashSet<string> columns;
            if (!tables.TryGetValue(tableName, out columns))
                tables.Add(tableName, columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            return columns;
        }

        public bool NeedRegisterTable(string tableName, string xmlSchemaName, ZentemexObject schemaKey)
        {
            Dictionary<string, HashSet<string>> tables;
            return _schemas.TryGetValue(xmlSchemaName, out tables) && tables.ContainsKey(tableName);
        }

        public bool NeedRegisterColumn(string tableName, string columnName, string xmlSchemaName, ZentemexObject schemaKey)
        {
            Dictionary<string, HashSet<string>> tables;
            HashSet<string> columns;
            return _schemas.TryGetValue(xmlSchemaName, out tables) && tables.TryGetValue(tableName, out columns) && columns.Contains(columnName);
        }
    }
}
