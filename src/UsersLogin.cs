/*
 * Login profile classes that extend AspNetLogin with person, image and date display settings, plus
 * a small struct describing a document running-number key. UsersLogin is marked obsolete in favour
 * of QXUsersLogin, which declares the same members with the same defaults.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using System;
using System.Security.Claims;
using System.Web;

namespace CYTEVIO
{
    [Obsolete("Use QXUsersLogin instead")]
    public class UsersLogin : AspNetLogin
    {
        /// <summary>
        ///     Compatibility with older code - RefID
        /// </summary>
        public int      RefID           { get; set; } = -1;

        public string   ImgFileName     { get; set; }
        public string   DateFormat      { get; set; } = "dmy";
        public string   DateSeparate    { get; set; } = "/";   
        public string   CalendarType    { get; set; }   

        public int      PersonID        { get; set; } = -1;


        public int      IsCancel        { get; set; }
        public int      IsApprove       { get; set;}

        public string   PersonCode      { get; set; }
    }


    public class QXUsersLogin : AspNetLogin
    {
        /// <summary>
        ///     Compatibility with older code - RefID
        /// </summary>
        public int RefID { get; set; } = -1;

        public string ImgFileName { get; set; }
        /// <summary>
        /// Dates default to day-month-year order with a slash separator, and RefID and PersonID
        /// start at -1 rather than 0.
        /// </summary>
        public string DateFormat { get; set; } = "dmy";
        public string DateSeparate { get; set; } = "/";
        public string CalendarType { get; set; }

        public int PersonID { get; set; } = -1;


        public int IsCancel { get; set; }
        public int IsApprove { get; set; }

        public string PersonCode { get; set; }
    }

    /// <summary>
    /// All four fields become empty strings only when the constructor runs, as with new
    /// DocRunningItem(). default(DocRunningItem), array elements and unassigned fields leave them
    /// null.
    /// </summary>
    public struct DocRunningItem
    {
        private string _DataID, _DocGroup, _DocFormat, _OrgUnit;

        public DocRunningItem()
        {
            _DataID = "";
            _DocGroup = "";
            _DocFormat = "";
            _OrgUnit = "";
        }

        /// <summary>
        /// The getters are readonly, so reading them through a readonly reference to the struct
        /// needs no defensive copy.
        /// </summary>
        public string DataID { readonly get { return this._DataID; } set { _DataID = value; } }
        public string DocGroup { readonly get { return this._DocGroup; } set { _DocGroup = value; } }
        public string DocFormat { readonly get { return this._DocFormat; } set { _DocFormat = value; } }
        public string OrgUnit { readonly get { return this._OrgUnit; } set { _OrgUnit = value; } }
    }
}
