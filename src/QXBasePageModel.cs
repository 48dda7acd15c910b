/*
 * Base Razor page model that ties a page to one data ID and records user actions on that data
 * through UserLogbook. Each log method reads the signed-in user's name and NameIdentifier claim,
 * clips the data code to 50 characters, and sends a LogData entry tagged with a work type. The
 * static field lists and GetColumnWithPrefix help pages build select lists for the standard audit
 * columns.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.VisualBasic;
using System;
using System.Security.Claims;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using static System.Collections.Specialized.BitVector32;

namespace CYTEVIO
{
    /// <summary>
    /// Abstraction class for general use (create standard page such as Setup page) 
    /// </summary>

    public class QXBasePageModel : PageModel
    {

        /// <summary>
        /// Set by the constructor and copied into every log entry as the data the action applies
        /// to.
        /// </summary>
        public virtual string DataID { set; get; }
        public static string BasicStandardFields = "id,lasteditor,lasteditdate,iscancel,isprotect,creator,createdate";

        /// <summary>
        /// Superset of BasicStandardFields for document tables. Both are plain comma lists meant
        /// for GetColumnWithPrefix.
        /// </summary>
        public static string DocBasicStandardFields = "id,docno,docdate,docguid,lasteditor,lasteditdate,iscancel,isprotect,creator,createdate,orgunitid,orgunitcode";

        public virtual int RowID { set; get; }

        /// <summary>
        /// Qualifies each column with a table alias by prefixing the first entry and every entry
        /// after a comma, so ("id,docno", "d") gives "d.id,d.docno". An empty or null prefix
        /// returns the list unchanged.
        /// </summary>
        public static string GetColumnWithPrefix(string columnString, string prefix = "")
        {
            if (string.IsNullOrEmpty(prefix))
            {
                return columnString;
            }
            else
            {
                return prefix + "." + columnString.Replace(",", $",{prefix}.");
            }
        }


        public QXBasePageModel(string dataID) : base()
        {
            this.DataID = dataID;
        }


        public async Task AddCreateLog(string dataCode, string? remark = null)
        {
            // Throws ArgumentNullException when the request has no identity. The name is then
            // taken as non-null without a further check, and the user id is null if the claim is
            // absent.
            ArgumentNullException.ThrowIfNull(User.Identity, "User.Identity");

           string userName = User.Identity!.Name!;
           string? userID  = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // A 60-character code is logged as its first 50 characters. DataKey is -1 because no
            // key is passed in for a created record.
            await UserLogbook.AddLogAsync(new LogData()
            {
                DataID = this.DataID,
                DataCode = dataCode.Length <= 50 ? dataCode : dataCode.Substring(0, 50),
                DataKey = -1,
                WorkType = "create",
                Remark = remark,
                UserID = userID,
                UserName = userName,
            }).ConfigureAwait(false);
        }


        /// <summary>
        /// Same as AddCreateLog, but records the key of the changed record under work type
        /// "update".
        /// </summary>
        public async Task AddUpdateLog(string dataCode, long dataKey, string? remark = null)
        {
            ArgumentNullException.ThrowIfNull(User.Identity, "User.Identity");
            string userName = User.Identity!.Name!;
            string? userID = User.FindFirstValue(ClaimTypes.NameIdentifier);
            await UserLogbook.AddLogAsync(new LogData()
            {
                DataID = this.DataID,
                DataCode = dataCode.Length <= 50 ? dataCode : dataCode.Substring(0, 50),
                DataKey = dataKey,
                Remark = remark,
                WorkType = "update",
                UserID = userID,
                UserName = userName,
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Records the deleted record's key under work type "delete".
        /// </summary>
        public async Task AddDeleteLog(string dataCode, long dataKey, string? remark = null)
        {
            ArgumentNullException.ThrowIfNull(User.Identity, "User.Identity");
            string userName = User.Identity!.Name!;
            string? userID = User.FindFirstValue(ClaimTypes.NameIdentifier);
            await UserLogbook.AddLogAsync(new LogData()
            {
                DataID = this.DataID,
                DataCode = dataCode.Length <= 50 ? dataCode : dataCode.Substring(0, 50),
                DataKey = dataKey,
                Remark = remark,
                WorkType = "delete",
                UserID = userID,
                UserName = userName,
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Records the cancelled record's key under work type "cancel".
        /// </summary>
        public async Task AddCancelLog(string dataCode, long dataKey, string? remark = null)
        {
            ArgumentNullException.ThrowIfNull(User.Identity, "User.Identity");
            string userName = User.Identity!.Name!;
            string? userID = User.FindFirstValue(ClaimTypes.NameIdentifier);
            await UserLogbook.AddLogAsync(new LogData()
            {
                DataID = this.DataID,
                DataCode = dataCode.Length <= 50 ? dataCode : dataCode.Substring(0, 50),
                DataKey = dataKey,
                WorkType = "cancel",
                Remark = remark,
                UserID = userID,
                UserName = userName,
            }).ConfigureAwait(false);
        }


        public async Task AddLog(string dataCode, long dataKey, string workType, string? remark = null)
        {
            // The general form accepts any work type string. The fixed-type methods read
            // dataCode.Length and so need a non-null code, but this one returns without logging
            // when the code is null or empty.
            if (string.IsNullOrEmpty(dataCode)) { return; }
            ArgumentNullException.ThrowIfNull(User.Identity, "User.Identity");
            string userName = User.Identity!.Name!;
            string? userID = User.FindFirstValue(ClaimTypes.NameIdentifier);
            await UserLogbook.AddLogAsync(new LogData()
            {
                DataID = this.DataID,
                DataCode = dataCode.Length <= 50 ? dataCode : dataCode.Substring(0, 50),
                DataKey = dataKey,
                WorkType = workType,
                Remark = remark,
                UserID = userID,
                UserName = userName,
            }).ConfigureAwait(false);
        }

    }
}
