/*
 * Provides an abstract base for paged searches. StartTaskAsync copies the search id and paging
 * values from a JSON request into SearchResult and builds a LIMIT/OFFSET fragment. It then hands
 * off to the subclass's ExecuteTaskAsync, which can read SearchParameter and LimitOffsetSQL.
 * GetTotalCountAsync runs a count query for the same search. The remaining types carry task status
 * text, per-task status records and processed/total counters for QXTaskTrackerService.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using QXLib;
using QXLib.Extensions;

namespace CYTEVIO
{
    public abstract class QXSearchWorker
	{
		public void SetLastError(string error)
		{
			this.LastError = error;
		}

		/// <summary>
		/// SearchParameter is stored before the searchid check, so it is set even when null is
		/// returned; pagesize defaults to DefPageSize (10) and pageindex to 0.
		/// </summary>
		public async Task<QXSearchWorkerResult?> StartTaskAsync(JsonObject searchParam)
		{
			ArgumentNullException.ThrowIfNull(searchParam);
			this.SearchParameter = searchParam;
            string? dataID = QXJsonNode.ToString(searchParam["searchid"]);
			if(string.IsNullOrEmpty(dataID))
				return null;
			this.DisablePaging = searchParam["disablepaging"].ToBool() ?? false;
            this.SearchResult.SearchID = dataID;
            this.SearchResult.DataID = dataID;
			this.SearchResult.PageSize = searchParam["pagesize"].ToInt() ?? DefPageSize;
			this.SearchResult.PageIndex = searchParam["pageindex"].ToInt() ?? 0;
			// Must follow the DisablePaging, PageIndex and PageSize assignments, because
			// MakeLimitOffsetSQL reads them.
			this.LimitOffsetSQL = this.MakeLimitOffsetSQL();
			// A null from the subclass becomes an empty array, so Values is never null after a
			// successful start.
			this.SearchResult.Values = await this.ExecuteTaskAsync() ?? new JsonArray();
			return this.SearchResult;
		}
		public abstract Task<JsonArray?> ExecuteTaskAsync();

		/// <summary>
		/// QXDBServer.None falls back to DBServerType. The result is an empty string when paging is
		/// disabled or both server types are None, so callers can append it unconditionally.
		/// </summary>
		public string MakeLimitOffsetSQL(QXDBServer dbServerType = QXDBServer.None)
		{
			if (dbServerType == QXDBServer.None)
			{
				dbServerType = this.DBServerType;
			}
			return (this.DisablePaging || dbServerType == QXDBServer.None) ? "" : QXSQLHelper.MakeLimitOffsetSQL(this.SearchResult.PageIndex, this.SearchResult.PageSize, dbServerType);
		}
		/// <summary>
		/// Reads only the first column of the first row: no rows or a NULL value gives 0. A QXDB
		/// created here is disposed, but a caller-supplied one is left open for reuse.
		/// </summary>
		public async Task<int> GetTotalCountAsync(string sql, List<(string, object?)>? sqlParameters = null, QXDB? qxdbParameter = null)
		{
			int totalCount = 0;
			QXDB qxdb = qxdbParameter ?? new QXDB();
			try
			{
				await using var dbr = await qxdb.GetDataReaderAsync(sql, sqlParameters);
				if (dbr != null)
				{
					if (dbr.HasRows && await dbr.ReadAsync() && !dbr.IsDBNull(0))
					{
						totalCount = dbr.GetInt32(0);
					}
					dbr.Close();
				}
			}
			finally
			{
				if (qxdbParameter == null)
				{
					qxdb.Dispose();
				}
			}
			return totalCount;
		}

		public const int DefSearchLimit = 100;
		public const int DefPageSize = 10;

		public QXSearchWorkerResult SearchResult { get; set; } = new QXSearchWorkerResult();
		public string LimitOffsetSQL = "";
		public JsonObject? SearchParameter { get; set; }
		public string LastError { get; private set; } = "";
		private bool DisablePaging { get; set; }
		public QXDBServer DBServerType { get; set; }
	}
	public class TaskTrackerStatusText
	{
		/// <summary>
		/// Any value not listed, including an undefined cast, maps to "None".
		/// </summary>
		public static string Get(TaskTrackerStatus status)
		{
			return status switch
			{
				TaskTrackerStatus.None => "None",
				TaskTrackerStatus.Pending => "Pending",
				TaskTrackerStatus.Working => "Working",
				TaskTrackerStatus.Finished => "Finished",
				TaskTrackerStatus.Error => "Error",
				_ => "None",
			};
		}
	}
	public class TaskTrackerInfo
	{
		public string TaskId { get; set; } = string.Empty;
		public string TaskName { get; set; } = string.Empty;
		public TaskTrackerStatus Status { get; set; }
		public string StatusText { get { return TaskTrackerStatusText.Get(this.Status); } }
		public string? Message { get; set; }
		public DateTime CreatedTime { get; set; } = DateTime.UtcNow;
		public DateTime UpdatedTime { get; set; } = DateTime.UtcNow;
	}
	public class TaskPendingCountItem
	{
		public string TaskId { get; set; } = string.Empty;
		public DateTime LastUpdateTime { get; set; } = DateTime.UtcNow;
		public int TotalProcessCount { get; set; }
		public int ProcessedCount { get; set; }
		/// <summary>
		/// Computed on every read, e.g. total 10 and processed 3 gives 7; it goes negative if
		/// processed exceeds total.
		/// </summary>
		public int PendingCount { get { return this.TotalProcessCount - this.ProcessedCount; } }
	}
}
