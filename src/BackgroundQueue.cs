/*
 * Declares two interfaces with identical members that let callers enqueue asynchronous work items
 * and let a consumer dequeue them. Each work item is a delegate that receives a cancellation
 * token.
 */
using System.Threading.Channels;

using Microsoft.AspNetCore.Http;
using System.Threading;


namespace CYTEVIO
{
    public interface IBackgroundTaskQueue
    {
        ValueTask QueueBackgroundWorkItemAsync(Func<CancellationToken, ValueTask> workItem);
        ValueTask<Func<CancellationToken, ValueTask>> DequeueAsync(CancellationToken cancellationToken);
    }

    public interface IBackgroundTaskQueueLow
    {
        ValueTask QueueBackgroundWorkItemAsync(Func<CancellationToken, ValueTask> workItem);
        ValueTask<Func<CancellationToken, ValueTask>> DequeueAsync(CancellationToken cancellationToken);
    }
}
