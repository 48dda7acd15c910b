/*
 * Each factory wraps a fixed status string and one payload field in an anonymous object, and
 * JsonResult serializes that object as the response body. Methods taking a JsonObject or JsonArray
 * fill resultObj, and methods taking text fill info. The fixed-message methods supply their own
 * info text.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json.Nodes;

namespace CYTEVIO
{
    /// <summary>
    /// Make the result to client follow the standard result
    /// { "status" : "ok|fail|notfound" ,
    ///   "resultObj" : {JsonObject/JsonArray}
    /// }
    /// </summary>
    public static class MakeJsonResult
    {
        /// <summary>
        /// Every reply has a status of "ok", "fail" or "notfound" and then either resultObj or
        /// info, so clients can branch on status first.
        /// </summary>
        public static JsonResult OKJsonArray(JsonArray? dataArray = null)
        {
            // A null array still gives the anonymous object a resultObj member, set to null.
            return new JsonResult(new
            {
                status = "ok",
                resultObj = dataArray
            });
        }

        public static JsonResult OKJsonObject(JsonObject? jObject = null)
        {
            return new JsonResult(new
            {
                status = "ok",
                resultObj = jObject
            });
            
        }

        public static JsonResult OK(string info = "")
        {
            return new JsonResult(new
            {
                status = "ok",
                info = info
            });
        }

        /// <summary>
        /// Uses the "notfound" status, unlike FailDocNotFound, which reports a missing document
        /// under "fail".
        /// </summary>
        public static JsonResult NotFound()
        {
            return new JsonResult(new
            {
                status = "notfound",
                info = "Not found"
            });
        }

        /// <summary>
        /// Lets a failure carry structured detail in resultObj instead of an info string.
        /// </summary>
        public static JsonResult FailJsonObject(JsonObject? jObject = null)
        {
            return new JsonResult(new
            {
                status = "fail",
                resultObj = jObject
            });
        }

        public static JsonResult Fail(string info = "")
        {
            return new JsonResult(new
            {
                status = "fail",
                info = info
            });
        }

        /// <summary>
        /// Only a null info becomes "No data"; an empty string is sent as it is.
        /// </summary>
        public static JsonResult FailNoData(string? info = null)
        {
            return new JsonResult(new
            {
                status = "fail",
                info = info??"No data"
            });
        }

        public static JsonResult FailDocNotFound()
        {
            return new JsonResult(new
            {
                status = "fail",
                info = "Document not found"
            });
        }

        public static JsonResult FailNoOrgUnit()
        {
            return new JsonResult(new
            {
                status = "fail",
                info = "No orgunit"
            });
        }

        /// <summary>
        /// The reason is placed inside a fixed sentence: "stock limit" gives "Can't save due to
        /// stock limit".
        /// </summary>
        public static JsonResult CannotSave(string reasonText)
        {
            return new JsonResult(new
            {
                status = "fail",
                info = $"Can't save due to {reasonText}"
            });
        }


    }
}
