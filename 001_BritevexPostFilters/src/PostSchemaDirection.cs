/*
 * Schema directions, with Invalid as the zero default.
 */
namespace Britevex.Post.Filters
{
    public enum PostSchemaDirection
    {
        Invalid,
        Symmetric,
        Import,
        Export
    }
}
