/*
 * Lets a signed-in user choose which org unit their session works under, and exposes the shared
 * org unit list and session table. PostSelected looks the requested code up in
 * QXAppsetting.OrgUnit. When the request carries the identity cookie, it records the choice in the
 * shared UserSessionsManager under the login name and that cookie's value. Admins may pick any
 * unit and granted users a granted unit; otherwise the entry is removed and the client is told to
 * switch to the user's default. An accepted choice is also written to a SelectedOrgUnit cookie.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json.Nodes;

using QXLib.Extensions;

namespace CYTEVIO.Controller
{
    [Route("api/[controller]")]
    [ApiController]
    [AllowAnonymous]
    public class OrgUnitController(IHttpContextAccessor accessor, UserManager<IdentityUser> userManager)
        : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        public IHttpContextAccessor Accessor { get; private set; } = accessor;

        /// <summary>
        /// This cookie's value becomes ApplicationID in every session entry written or deleted
        /// below.
        /// </summary>
        private const string IdentityCookieKey = ".AspNetCore.Identity.Application";
        private const string SelectedOrgUnitKey = "SelectedOrgUnit";
        private readonly UserManager<IdentityUser> UserManager = userManager;

        [HttpGet]
        public JsonResult Get()
        {
            // Returns the shared static org unit list and session manager as they are, serialized
            // by JsonResult.
            return new JsonResult(new
            {
                OrgList = QXAppsetting.OrgUnit.OrgList,
                UserSessions = QXAppsetting.OrgUnit.UserSessionsManager
            });
        }
        
        [HttpPost("selected")]
        public async Task<JsonResult> PostSelected([Microsoft.AspNetCore.Mvc.FromBody] JsonObject parameter)
        {
            var reqOrgUnit = QXJsonNode.ToString(parameter["orgunit"]);
            if (string.IsNullOrEmpty(reqOrgUnit)) return MakeJsonResult.FailNoData();

            var loggedInUser = User.Identity.Name;
            // The comparison ignores case, so "ALL", "All" and "all" all select every unit, stored
            // as code "All" with ID -1.
            var isAll = string.Compare(reqOrgUnit, "all", true) == 0;
            var orgUnitItem = QXAppsetting.OrgUnit.Get(reqOrgUnit);

            // An "all" request still needs OrgUnit.Get to return an item for that text, or it
            // fails here like an unknown code; a caller with no identity name also fails here.
            if (string.IsNullOrEmpty(loggedInUser) || orgUnitItem == null) return MakeJsonResult.FailNoData();

            // Without the identity cookie nothing is stored and no cookie is written, yet the
            // method still falls through to the OK result.
            if (Request.Cookies.TryGetValue(IdentityCookieKey, out var cookieApplicationID))
            {
                // Admins skip the grant check and may choose any unit or "all".
                if (await QXUserProfiles.IsAdminRoleAsync(loggedInUser))
                {
                    QXAppsetting.OrgUnit.UserSessionsManager.Set(new QXOrgUnitUserItem()
                    {
                        LoginName = loggedInUser,
                        ApplicationID = cookieApplicationID,
                        AsOfDateTime = DateTime.Now,
                        OrgUnitCode = isAll ? "All" : orgUnitItem.Code,
                        OrgUnitID = isAll ? -1 : orgUnitItem.ID,
                        OrgUnitName = isAll ? "All" : orgUnitItem.Name
                    });
                }
                else if (isAll)
                {
                    QXAppsetting.OrgUnit.UserSessionsManager.Set(new QXOrgUnitUserItem()
                    {
                        LoginName = loggedInUser,
                        ApplicationID = cookieApplicationID,
                        AsOfDateTime = DateTime.Now,
                        OrgUnitCode = "All",
                        OrgUnitID = -1,
                        OrgUnitName = "All",
                    });
                }
                else if (QXAppsetting.OrgUnit.IsGranted(loggedInUser, reqOrgUnit))
                {
                    QXAppsetting.OrgUnit.UserSessionsManager.Set(new QXOrgUnitUserItem()
                    {
                        LoginName = loggedInUser,
                        ApplicationID = cookieApplicationID,
                        AsOfDateTime = DateTime.Now,
                        OrgUnitCode = orgUnitItem.Code,
                        OrgUnitID = orgUnitItem.ID,
                        OrgUnitName = orgUnitItem.Name,
                    });

                    await QXLib.QXLog.AddLogAsync($"Set orgunit {orgUnitItem.Code} for user {loggedInUser}");
                }
                else
                {
                    // Removes the caller's stored selection; only LoginName and ApplicationID
                    // carry values, the code and name are empty and the ID is -1.
                    QXAppsetting.OrgUnit.UserSessionsManager.Del(new QXOrgUnitUserItem()
                    {
                        LoginName = loggedInUser,
                        ApplicationID = cookieApplicationID,
                        AsOfDateTime = DateTime.Now,
                        OrgUnitCode = "",
                        OrgUnitID = -1,
                        OrgUnitName = ""
                    });

                    var defaultOrgUnit = "";
                    // If no default is found, orgunitcode is sent as an empty string.
                    if (QXAppsetting.OrgUnit.TryGetDefault(loggedInUser, out var item)) defaultOrgUnit = item?.OrgUnitCode;

                    // Clears the client-side selection as well as the server entry.
                    Response.Cookies.Delete(SelectedOrgUnitKey);

                    // This refusal is sent as an OK result, not a failure, so the client has to
                    // read action "overwrite" and switch to orgunitcode.
                    return MakeJsonResult.OKJsonObject(new JsonObject
                    {
                        ["message"] = "You are not allow to access this orgunit",
                        ["action"] = "overwrite",
                        ["orgunitcode"] = defaultOrgUnit
                    });
                }

                // The cookie lasts five days from server local time; HttpOnly false lets page
                // script read it, and SameSite None needs Secure true for browsers to accept it.
                var cookieOptions = new CookieOptions()
                {
                    Expires = DateTime.Now.AddDays(5),
                    HttpOnly = false,
                    SameSite = SameSiteMode.None,
                    Secure = true,
                    Path = "/",
                    IsEssential = true
                };

                if (!string.IsNullOrEmpty(reqOrgUnit))
                {
                    Response.Cookies.Append(SelectedOrgUnitKey, reqOrgUnit, cookieOptions);
                }
            }

            // Echoes the requested text as given, e.g. "ALL" rather than "All".
            return MakeJsonResult.OK(reqOrgUnit);
        }
    }
}
