/*
 * Declares the public face of an asynchronous request: a flags state in which Completed matches
 * both Succeeded and Failed, an error, and an optional typed result.
 */
using System;

namespace DrariRel.ZennoNia
{
    [Flags]
    public enum AsyncRequestState
    {
        Waiting   = 1 << 0,
        Started   = 1 << 1,
        Succeeded = 1 << 2,
        Failed    = 1 << 3,
        Completed = Succeeded | Failed
    }

    public interface IAsyncRequest
    {
        AsyncRequestState State { get; }
        // why the request failed; null unless it did
        Exception Error { get; }
    }

    public interface IAsyncRequest<R> : IAsyncRequest
    {
        R Result { get; }
    }
}
