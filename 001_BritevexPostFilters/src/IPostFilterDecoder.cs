/*
 * Disposable source that exports its post objects as a list through a database.
 */
namespace Britevex.Post.Filters
{
    using System;
    using Britevex.Server.Database;

    public interface IPostFilterDecoder : IDisposable
    {
        FilterPostObjectList ExportPostObjectList(IOracleDatabase dataBase);
    }
}
