namespace Britevex.Post.Filters.Xml
{
    /// <summary>
    /// Receives remarks about a package that do not stop its processing.
    /// </summary>
    public interface IXmlWarningLogger
    {
        void LogWarning(string message);
    }
}
