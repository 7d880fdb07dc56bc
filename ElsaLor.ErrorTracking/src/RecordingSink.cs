/*
 * Keeps each sent error on the queue the caller passed in, for tests to inspect; flushing and
 * disposing have nothing to do and complete at once.
 */
using System.Collections.Concurrent;

namespace ElsaLor.ErrorTracking
{
    internal sealed class RecordingSink : IErrorSink
    {
        readonly ConcurrentQueue<TrackedError> _sent;
        public RecordingSink(ConcurrentQueue<TrackedError> sent) => _sent = sent;

        public void Send(TrackedError error) => _sent.Enqueue(error);
        public Task FlushAsync() => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
