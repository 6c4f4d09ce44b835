/*
 * Lists the kinds an argument can take; Invalid is the zero default.
 */
namespace Britevex.Post.Filters
{
    public enum ArgumentType
    {
        Invalid,
        Null,
        Literal,
        Number,
        Field,
        SourceRow,
        ComplexField
    }
}
