/*
 * Logs an exception, optionally tied to the post object it concerns.
 */
namespace Britevex.Post.Filters
{
    using System;
    using Britevex.Core;

    public interface IFilterLog
    {
        void LogError(Exception exception);
        void LogError(Exception exception, ZentemexObject postObjectId);
    }
}
