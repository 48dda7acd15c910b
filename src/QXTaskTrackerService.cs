/*
 * Keeps an in-memory, thread-safe registry keyed by task id, in two independent maps: status
 * records and processed/total counters. Entries are created by CreateTask and CreatePendingCount,
 * changed by UpdateTask and UpdateProcessCount, and removed one at a time or by age in Cleanup.
 * Status records are changed in place, while counters are replaced with new items on each update.
 * Nothing is persisted, so all entries vanish when the process ends.
 */
using QXLib.Extensions;
using System.Collections.Concurrent;

namespace CYTEVIO
{

    public class QXTaskTrackerService
    {
        private readonly ConcurrentDictionary<string, TaskTrackerInfo> _tasks = new ();
        private readonly ConcurrentDictionary<string, TaskPendingCountItem> _taskPendingCount = new ();
        /// <summary>
        /// Each read copies the current values into a new list, but the items are the stored
        /// objects, so a task record later changed by UpdateTask shows the change.
        /// </summary>
        public List<TaskTrackerInfo> Tasks => [.. this._tasks.Values];
        public List<TaskPendingCountItem> TaskPendingInfos => [.. this._taskPendingCount.Values];
        public TaskTrackerInfo CreateTask(string taskId, string taskName = "", TaskTrackerStatus initialStatus = TaskTrackerStatus.Pending)
        {
            var task = new TaskTrackerInfo
            {
                TaskId = taskId,
                TaskName = taskName,
                Status = initialStatus,
                CreatedTime = DateTime.UtcNow,
                UpdatedTime = DateTime.UtcNow
            };
            // An existing record with the same id is replaced outright, and its old status and
            // times are lost.
            this._tasks.AddOrUpdate(taskId, task, (key, existing) => task);
            return task;
        }

        public TaskPendingCountItem CreatePendingCount(string taskId, int totalProcessCount)
        {
            TaskPendingCountItem defPendingCount = new TaskPendingCountItem
            {
                TaskId = taskId,
                TotalProcessCount = totalProcessCount,
                ProcessedCount = 0
            };
            // If the id already exists, the stored item is kept and returned, and its total is not
            // reset to totalProcessCount.
            return this._taskPendingCount.GetOrAdd(taskId, defPendingCount);
        }

        public TaskPendingCountItem UpdateProcessCount(string taskId, int processedCount)
        {
            // With no entry yet, the delta becomes both total and processed (e.g. 5 gives 5/5, -3
            // gives 0/0), so such an item starts with nothing pending.
            return this._taskPendingCount.AddOrUpdate(taskId, (_) => new TaskPendingCountItem
            {
                TaskId = taskId,
                TotalProcessCount = Math.Max(processedCount, 0),
                ProcessedCount = Math.Max(processedCount, 0)
            },
            (_, existingInfo) =>
            {
                int newCount = existingInfo.ProcessedCount + processedCount;
                // A new item, not the stored one changed in place, so that an update racing
                // another fails its swap and runs again on the newer count.
                // Clamped to [0, TotalProcessCount]; e.g. total 10, processed 8, delta +5 gives
                // 10, delta -20 gives 0.
                return new TaskPendingCountItem
                {
                    TaskId = existingInfo.TaskId,
                    TotalProcessCount = existingInfo.TotalProcessCount,
                    ProcessedCount = newCount > existingInfo.TotalProcessCount ? existingInfo.TotalProcessCount : newCount < 0 ? 0 : newCount,
                    LastUpdateTime = DateTime.UtcNow
                };
            });
        }

        public TaskPendingCountItem? GetPendingCount(string taskId)
        {
            // Returns the item stored at this moment; because UpdateProcessCount swaps in new
            // items, the returned object does not reflect later updates.
            return this._taskPendingCount.TryGetValue(taskId, out TaskPendingCountItem? pendingCount) ? pendingCount : null;
        }

        public bool RemovePendingCount(string taskId)
        {
            return this._taskPendingCount.TryRemove(taskId, out _);
        }

        public void UpdateTask(string taskId, TaskTrackerStatus status, string? message = null)
        {
            // Unknown ids are ignored. The three fields are set one by one without a lock, and a
            // null message clears any earlier one.
            if (this._tasks.TryGetValue(taskId, out TaskTrackerInfo? task))
            {
                task.Status = status;
                task.Message = message;
                task.UpdatedTime = DateTime.UtcNow;
            }
        }

        public TaskTrackerInfo? GetTask(string taskId)
        {
            return this._tasks.TryGetValue(taskId, out TaskTrackerInfo? task) ? task : null;
        }

        public bool TryGetTask(string taskId, out TaskTrackerInfo? taskInfo)
        {
            return this._tasks.TryGetValue(taskId, out taskInfo);
        }

        public bool RemoveTask(string taskId)
        {
            return this._tasks.TryRemove(taskId, out _);
        }

        public void Cleanup(int olderThanMinutes = 1440) // Default 24 hours
        {
            // Tasks age by CreatedTime, so a long-running task is dropped once old even if
            // recently updated. Counters age by LastUpdateTime. A zero or negative argument
            // removes every entry created before the call.
            var cutoff = DateTime.UtcNow.AddMinutes(-olderThanMinutes);
            foreach (var kvp in this._tasks)
            {
                var task = kvp.Value;
                if (task.CreatedTime < cutoff)
                {
                    this._tasks.TryRemove(kvp.Key, out _);
                }
            }
            var cutoffPendingCount = DateTime.UtcNow.AddMinutes(-olderThanMinutes);
            // ConcurrentDictionary allows removal while it is being enumerated, so no snapshot is
            // needed.
            foreach (var kvp in this._taskPendingCount)
            {
                var pendingItem = kvp.Value;
                if (pendingItem.LastUpdateTime < cutoffPendingCount)
                {
                    this._taskPendingCount.TryRemove(kvp.Key, out _);
                }
            }
        }
    }
}
