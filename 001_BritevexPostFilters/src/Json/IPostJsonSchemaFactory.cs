namespace Britevex.Post.Filters.Json
{
    /// <summary>
    /// Looks up JSON post-package schemas by name.
    /// </summary>
    public interface IPostJsonSchemaFactory
    {
        PostJsonSchema GetSchemaByName(string schemaName);
    }
}
