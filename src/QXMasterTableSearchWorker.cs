using System.Text.Json.Nodes;

namespace CYTEVIO
{
    /// <summary>
    /// Searches the master table that the runtime data registers for the search id (the caller
    /// looks it up): a page of the rows that are not cancelled, ordered by code.
    /// </summary>
    public class QXMasterTableSearchWorker : QXSearchWorker
    {
        private readonly string TableName;

        public QXMasterTableSearchWorker(string tableName)
        {
            TableName = tableName;
            DBServerType = QXVar.DefaultDBServer;
        }

        public override async Task<JsonArray?> ExecuteTaskAsync()
        {
            try
            {
                using var qxdb = new QXDB();
                SearchResult.TotalCount = await GetTotalCountAsync($"select count(*)::int from {TableName} where iscancel=0", null, qxdb);
                var rows = new JsonArray();
                var dr = await qxdb.GetDataReaderAsync($"select id,code,name from {TableName} where iscancel=0 order by code {LimitOffsetSQL}");
                while (await dr.ReadAsync())
                {
                    rows.Add(new JsonObject
                    {
                        ["id"] = QXDBRow.GetFieldValueInt(ref dr, "id"),
                        ["code"] = QXDBRow.GetFieldValueString(ref dr, "code"),
                        ["name"] = QXDBRow.GetFieldValueString(ref dr, "name")
                    });
                }
                dr.Close();
                return rows;
            }
            catch (Exception ex)
            {
                SetLastError(ex.Message);
                return null;
            }
        }
    }
}
