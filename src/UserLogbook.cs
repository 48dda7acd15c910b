/*
 * Writes one audit row per LogData into a table named by the "sys-LogBook" config value. The
 * connection comes from PrepareLogBook or, when that was not called, the application's default
 * connection string. Each call opens its own QXDB and transaction.
 */
using System;
using System.Threading.Tasks;
using QXLib;

namespace CYTEVIO
{
    public record LogData
    {
        public string? DataID { get; init; }
        public string? WorkType { get; init; }
        public long? DataKey { get; init; } = null;
        public string? DataCode { get; init; } = null;
        public string? UserID { get; init; }
        public string? UserName { get; init; }
        public string? Remark { get; init; } = null;
    }

    public class UserLogbook
    {
        public static string LogTable { get; set; } = "UserLogbook";
        public static string? LogDB { get; set; }
        public static string? WorkingDB { get; set; }
        public static void PrepareLogBook(string dbConnectionString, string dbDefConnectionString)
        {
            LogDB = dbConnectionString;
            WorkingDB = dbDefConnectionString;
            // Stored without a fallback here, but AddLogAsync rereads the config on every call and
            // uses "UserLogbook" when it is null.
            LogTable = QXConfig.GetConfigValue("sys-LogBook");
        }
        public static async Task AddLogAsync(LogData logData)
        {
            if (logData == null)
            {
                return ;
            }
            // The log database that PrepareLogBook set, else the application's own.
            string? logDbConnectionString = LogDB ?? QXVar.SQLConnectionString;
            // Throws before the try block, so this error reaches the caller instead of being
            // swallowed below.
            ArgumentNullException.ThrowIfNull(logDbConnectionString, $"UserLogbook::{nameof(AddLogAsync)}()-->" + "{QXVar.SQLConnectionString} is null");
            LogTable = QXConfig.GetConfigValue("sys-LogBook")??"UserLogbook";
            using var logQxdb = new QXDB(logDbConnectionString, QXVar.DefaultDBServer);
            try
            {
                if (!string.IsNullOrEmpty(logData.WorkType) && logData.WorkType.Length > 50)
                {
                    // The with expression makes a copy, so the caller's record is not changed; a
                    // 300-character Remark is stored as its first 255 characters.
                    logData = logData with { WorkType = logData.WorkType[..50] };
                }
                if (!string.IsNullOrEmpty(logData.Remark) && logData.Remark.Length > 255)
                {
                    logData = logData with { Remark = logData.Remark[..255] };
                }
                var mksql = logQxdb.GetMakeSQL(LogTable);
                logQxdb.BeginTransaction();
                mksql.Add("DataID", logData.DataID);
                mksql.Add("WorkType", logData.WorkType);
                // DataKey is typed as Int64 explicitly, since its value may be null.
                mksql.Add("DataKey", logData.DataKey, QXLib.QXDBType.Int64);
                mksql.Add("DataCode", logData.DataCode);
                mksql.Add("UserId", logData.UserID);
                mksql.Add("UserName", logData.UserName);
                mksql.Add("Remark", logData.Remark);
                await mksql.ExecInsertAsync();
                logQxdb.Commit();
            }
            catch (Exception)
            {
                // Any insert or commit error is rolled back and swallowed, so the caller cannot
                // tell that the row was not written.
                logQxdb.Rollback();
            }
        }
    }
}
