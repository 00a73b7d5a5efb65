/*
 * Base of the SDK's requests. A request starts Waiting; a RequestScheduler starts it on its first
 * tick and calls OnUpdate on each tick until it succeeds or fails, then drops it. Only the first
 * Success or Fail counts, and that call runs the continuations. WaitUntil gives a request that
 * polls a predicate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DrariRel.ZennoNia.Internal
{
    public class AsyncRequest : IAsyncRequest
    {
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Each ContinueWith adds to this delegate; on completion all of them run, in the order
        /// added.
        /// </summary>
        private Action<IAsyncRequest> continuation;

        public AsyncRequestState State { get; private set; } = AsyncRequestState.Waiting;
        public Exception Error { get; private set; }
        public bool IsCompleted => (State & AsyncRequestState.Completed) != 0;

        // seconds from the start until the request fails; 0 for none
        public float Timeout { get; set; }

        // succeeds once the predicate holds; fails with what the predicate throws
        public static AsyncRequest WaitUntil (Func<bool> predicate) {
            return new WaitUntilRequest(predicate);
        }

        /// <summary>
        /// An action added after completion is never invoked, since Complete runs only once.
        /// </summary>
        public AsyncRequest ContinueWith (Action<IAsyncRequest> action) {
            continuation += action;
            return this;
        }

        protected virtual void OnStarted () {
        }

        protected virtual void OnUpdate () {
            // The clock starts in Start, so time spent Waiting does not count: with Timeout 0.05,
            // the first tick at least 50 ms after starting fails the request.
            if (Timeout > 0 && clock.Elapsed.TotalSeconds >= Timeout) {
                Fail($"Request timed out after {Timeout} seconds.");
            }
        }

        protected void Success () {
            Complete(AsyncRequestState.Succeeded, null);
        }

        protected void Fail (string error) {
            Fail(new Exception(error));
        }

        protected void Fail (Exception error) {
            Complete(AsyncRequestState.Failed, error);
        }

        private void Complete (AsyncRequestState state, Exception error) {
            // Keeps the first outcome: a timeout after a success, or a second Fail, changes
            // nothing.
            if (IsCompleted) {
                return;
            }
            State = state;
            Error = error;
            continuation?.Invoke(this);
        }

        internal void Start () {
            State = AsyncRequestState.Started;
            clock.Start();
            OnStarted();
        }

        internal void Update () {
            OnUpdate();
        }

        private class WaitUntilRequest : AsyncRequest
        {
            private readonly Func<bool> predicate;

            public WaitUntilRequest (Func<bool> predicate) {
                this.predicate = predicate;
            }

            protected override void OnUpdate () {
                base.OnUpdate();

                try {
                    if (!IsCompleted && predicate()) {
                        Success();
                    }
                } catch (Exception error) {
                    Fail(error);
                }
            }
        }
    }

    public class RequestScheduler
    {
        private readonly List<AsyncRequest> requests = new List<AsyncRequest>();

        public void Schedule (IAsyncRequest request) {
            requests.Add((AsyncRequest)request);
        }

        // one tick: starts waiting requests, updates started ones, drops completed ones
        public void Update () {
            // Iterates over a copy, so a continuation can Schedule onto this list during the tick;
            // the new request starts on the next tick.
            foreach (var request in requests.ToArray()) {
                if (request.State == AsyncRequestState.Waiting) {
                    request.Start();
                }
                // Checked again after Start, since OnStarted may already have completed the
                // request.
                if (!request.IsCompleted) {
                    request.Update();
                }
            }
            requests.RemoveAll(request => request.IsCompleted);
        }
    }
}
