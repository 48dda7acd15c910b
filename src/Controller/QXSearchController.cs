/*
 * Runs a paged search over a master table for a JSON request and returns the page as JSON. The
 * searchid field is mapped to a table name through QXAppsetting.RuntimeData. A
 * QXMasterTableSearchWorker is built for that table, given the whole request, and its result
 * fields are copied into the response. A missing table or a null result is logged and returned as
 * a failure.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using System.Text.Json.Nodes;

using QXLib;

namespace CYTEVIO.Controller
{
    [Route("api/[controller]")]
    [ApiController]
    public class QXSearchController() : Microsoft.AspNetCore.Mvc.ControllerBase
    {

        [HttpPost]
        public async Task<JsonResult> SearchDataAsync([FromBody] JsonObject parameter)
        {
            if (parameter == null)
                return MakeJsonResult.FailNoData("No search parameters provided.");

            string? searchID = QXLib.Extensions.QXJsonNode.ToString(parameter["searchid"]);
            // A missing searchid is looked up as an empty string; a null or empty table name
            // leaves no worker.
            string? tableName = QXAppsetting.RuntimeData.GetTableName(searchID ?? "");
            QXSearchWorker? searchWorker = string.IsNullOrEmpty(tableName) ? null : new QXMasterTableSearchWorker(tableName);

            if (searchWorker == null)
            {
                await QXLog.AddErrLogAsync("SearchDataAsync: No search worker found for the provided parameters.");
                return MakeJsonResult.FailNoData("No search worker found for the provided parameters.");
            }

            var result = await searchWorker.StartTaskAsync(parameter);
            if (result == null)
            {
                // LastError is read only after StartTaskAsync returned null.
                await QXLog.AddErrLogAsync("SearchDataAsync: Search worker failed with error: " + searchWorker.LastError);
                return MakeJsonResult.FailNoData(searchWorker.LastError ?? "Search worker failed to execute.");
            }

            var responseJson = new JsonObject
            {
                ["status"] = "ok",
                ["searchid"] = result.SearchID,
                ["dataid"] = result.DataID,
                ["totalcount"] = result?.TotalCount ?? 0,
                ["pagecount"] = result?.PageCount ?? 0,
                ["pagesize"] = result?.PageSize ?? QXSearchWorker.DefPageSize,
                ["pageindex"] = result?.PageIndex ?? 0,
                ["values"] = result?.Values
            };

            return new Microsoft.AspNetCore.Mvc.JsonResult(responseJson)
            {
                StatusCode = 200
            };
        }

    }
}
