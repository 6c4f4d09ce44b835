/*
 * Looks up post XML schemas by name and reports which names are loaded.
 */
namespace Britevex.Post.Filters
{
    using System.Collections.Generic;

    public interface IPostXmlSchemaFactory
    {
        PostXmlSchema GetSchemaByName(string schemaName);
        ICollection<string> GetLoadedSchemaNames();
    }
}
