/*
 * Decides, per table and per column, whether registration is needed for a given XML schema name
 * and schema key.
 */
namespace Britevex.Post.Filters
{
    using Britevex.Core;

    public interface IRegisterFillData
    {
        bool NeedRegisterTable(
            string tableName,
            string xmlSchemaName,
            ZentemexObject schemaKey);

        bool NeedRegisterColumn(
            string tableName,
            string columnName,
            string xmlSchemaName,
            ZentemexObject schemaKey);
    }
}
