/*
 * Exposes an anonymous GET endpoint that looks up a tracked task by session ID through the tracker
 * service. It returns the task's message, status name and ID as JSON.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json.Nodes;

using QXLib;

namespace CYTEVIO.Controller
{
    [Route("api/[controller]")]
    [ApiController]
    [AllowAnonymous]
    public class TaskTrackerController : Microsoft.AspNetCore.Mvc.ControllerBase
    {

        [HttpGet("status/{sessionid}")]
        public async Task<JsonResult> GetStatusAsync(string sessionid,
            QXTaskTrackerService _TaskTrackerService)
        {
            try
            {
                // A null or empty ID fails here, before the tracker service is queried.
                if (string.IsNullOrEmpty(sessionid))
                    return MakeJsonResult.FailNoData("Session ID is required.");

                if(_TaskTrackerService.TryGetTask(sessionid, out var trackerInfo) == true)
                {
                    // Status is a flags enum, so ToString joins combined values as names, e.g.
                    // value 10 gives "Working, Error".
                    return MakeJsonResult.OKJsonObject(new JsonObject()
                    {
                        ["message"] = trackerInfo.Message,
                        ["status"] = trackerInfo.Status.ToString(),
                        ["sessionid"] = trackerInfo.TaskId
                    });
                }

                return MakeJsonResult.FailNoData("No task found for the given session ID.");
            }
            catch (Exception ex)
            {
                // Any exception is logged, and its message is returned in a failure result instead
                // of being rethrown.
                await QXLog.AddErrLogAsync("TaskTrackerController::GetStatusAsync()-->" + ex.Message);
                return MakeJsonResult.Fail(ex.Message);
            }
        }

    }
}
