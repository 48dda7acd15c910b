/*
 * Holds reference data read from the database in memory: system configuration values, document
 * numbering formats, document forms, user permissions, users, and master code tables keyed by a
 * lowercased data ID. Inital clears the master tables, runs the loaders in a fixed order and then
 * calls the subclass's PrepareData. Master tables are loaded on demand by LoadMasterTable, which
 * finds each table name in the data ID registry filled by InitialSystemDataID. The Get and
 * GetXxxFrom helpers then search those cached lists by code or numeric id. Each loader catches and
 * logs its own exceptions, so a failed load leaves data in place instead of throwing.
 */
using QXLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Rendering;
using QXLib.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace CYTEVIO
{
    /// <summary>
    /// One row of the document form table; LoadDocumentForm stores ID lowercased and TryGetDocForm
    /// looks forms up by that ID.
    /// </summary>
    public record DocFormItem
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string DataID { get; set; }
        public string FileName { get; set; }
        public bool IsDefault { get; set; } = false;
    }

    /// <summary>
    /// Maps a data ID to the database table that holds its rows; GetTableName reads TableName from
    /// here, and an empty TableName makes LoadMasterTable load nothing.
    /// </summary>
    public record DataIDItem
    {
        public DataIDItem() { }

        public required string ID { get; set; }
        public string TableName { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsPermission { get; set; } = false;
        public string PermissionGroup { get; set; } = "";
        public DataIDType DataType { get; set; } = DataIDType.None;
    }

    public abstract class QXRuntimeData
    {
        /// <summary>
        /// Called last by Inital, after every loader has run, so an implementation sees the caches
        /// as they are after loading, including empty ones where a loader failed.
        /// </summary>
        public abstract void PrepareData();
        public bool IsPrepare { get; set; }

        /// <summary>
        /// The data ID registry, filled only by InitialSystemDataID and searched by GetTableName.
        /// </summary>
        private QXImmutableList<DataIDItem> DataIDLists = new QXImmutableList<DataIDItem>();

        public void InitialSystemDataID(List<DataIDItem> dataIDList)
        {
            // A null argument leaves the registry as it was, while an empty list clears it.
            if(dataIDList == null) return;
            // Clearing first makes each call a full replacement rather than a merge.
            DataIDLists.Clear();
            foreach(var item in dataIDList)
                DataIDLists.Add(item);
        }

        public List<DataIDItem> SystemDataIDList
        {
            get
            {
                // Builds a new List on every get, so adding to or removing from the result does
                // not change the registry, though the items are the same objects.
                return DataIDLists.Values.ToList();
            }
        }

        /// <summary>
        /// Keyed by lowercased login name and filled by LoadUsers; being a SortedList, it
        /// enumerates in key order.
        /// </summary>
        public SortedList<string, QXUsersLogin> UserList { get; set; } = [];

        /// <summary>
        /// An empty userid reloads every user's permissions, and a non-empty one reloads only that
        /// user's rows; Inital passes "" for a full load.
        /// </summary>
        public void LoadUserPermission(string userid = "")
        {
            try
            {
                string UserPermissionTable = QXLib.QXConfig.GetConfigValue("sys-UserPermission");
                // A missing key throws here, before any list is touched, so the catch logs it and
                // the current permissions stay as they were.
                ArgumentNullException.ThrowIfNull(UserPermissionTable, "sys-UserPermission is not found in appconfig");
                List<(string, object)> paramlist = [];
                string whereclause = "";
                if (!string.IsNullOrEmpty(userid))
                {
                    QXLog.AddLog($"Loading user permission for userid={userid}").Wait();
                    // Old entries for this user are removed before the query runs so that
                    // reloading does not duplicate them. If the query then fails, the user is left
                    // with no entries.
                    UserPermissionList.RemoveAll(x => x.UserID == userid);
                    whereclause = " where userid=@userid";
                    paramlist.Add(("userid", userid));
                }
                else
                {
                    UserPermissionList.Clear();
                }
                using (var sqldb = new QXDB())
                {
                    // whereclause is empty for a full load, giving a plain select over all users
                    // ordered by userid.
                    var dr = sqldb.GetDataReader($"select userid,dataid,dataname,category,permission from {UserPermissionTable} {whereclause} order by userid", paramlist);
                    if (dr != null)
                    {
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                int category = QXLib.QXDBRow.GetFieldValueInt(ref dr, "category");
                                // The stored integer is turned into a permission object by
                                // QXBitwisePermission.FromInt, while category is cast straight to
                                // QXPermissionFlagType.
                                var permission = QXBitwisePermission.FromInt(QXLib.QXDBRow.GetFieldValueInt(ref dr, "permission"));
                                var item = new QXUserPermissionItem()
                                {
                                    UserID = QXLib.QXDBRow.GetFieldValueString(ref dr, "userid"),
                                    PermissionID = QXLib.QXDBRow.GetFieldValueString(ref dr, "dataid"),
                                    Name = QXLib.QXDBRow.GetFieldValueString(ref dr, "dataname"),
                                    PermissionType = (QXPermissionFlagType)category,
                                    Permission = permission
                                };
                                UserPermissionList.Add(item);
                            }
                        }
                        dr.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, so the caller cannot tell a failed load from a user with
                // no permission rows.
                QXLib.QXLog.AddErrLog($"RuntimeMasterTable::LoadUserPermission()-->{e.Message}");
            }
        }

        public void Inital()
        {
            // Master tables are not reloaded here; after Inital every Get returns null until
            // LoadMasterTable is called again for that data ID.
            MasterLists.Clear();
            // LoadSystemConfig runs first, ahead of the loaders that read their table names from
            // QXConfig.
            LoadSystemConfig();
            LoadDocRunning();
            LoadDocumentForm();
            LoadUserPermission("");
            LoadUsers();
            PrepareData();
        }

        /// <summary>
        /// Document numbering formats, with DataID stored lowercased.
        /// </summary>
        public List<DocRunningItem> DocRunningList { get; set; } = new List<DocRunningItem>();

        public void LoadDocRunning()
        {
            // The list is cleared outside the try, so a failure leaves it empty or holding only
            // the rows read before the error.
            DocRunningList.Clear();
            try
            {
                string DocRunningFormatTable = QXLib.QXConfig.GetConfigValue("sys-DocRunningFormat") ;
                ArgumentNullException.ThrowIfNull(DocRunningFormatTable, "sys-DocRunningFormat is not found in appconfig");
                // A null value has already thrown, so the default "docrunningformat" only applies
                // when the configured value is an empty string.
                if (string.IsNullOrEmpty(DocRunningFormatTable)) DocRunningFormatTable = "docrunningformat";
                using var sqldb = new QXDB();
                var dr = sqldb.GetDataReader($"select dataid,docgroup,docformat,orgunit from {DocRunningFormatTable} order by dataid");
                if (dr != null)
                {
                    if(dr.HasRows)
                    {
                        while(dr.Read())
                        {
                            DocRunningList.Add(new DocRunningItem
                            {
                                DataID = QXLib.QXDBRow.GetFieldValueString(ref dr, "dataid").ToLower(),
                                DocGroup = QXLib.QXDBRow.GetFieldValueString(ref dr, "docgroup"),
                                DocFormat = QXLib.QXDBRow.GetFieldValueString(ref dr, "docformat"),
                                OrgUnit = QXLib.QXDBRow.GetFieldValueString(ref dr, "orgunit")
                            });
                        }
                    }
                    dr.Close();
                }
            }
            catch (Exception e)
            {
                QXLib.QXLog.AddErrLog($"QXRuntimeData::LoadDocRunning()-->{e.Message}");
            }
        }

        /// <summary>
        /// Matches case-insensitively by lowercasing both sides, e.g. "Customer" finds a registry
        /// entry with ID "CUSTOMER". Returns null for a null or empty dataID or an unknown one.
        /// </summary>
        public string? GetTableName(string dataID)
        {
            if(string.IsNullOrEmpty(dataID)) return null;
            string aDataID = dataID.ToLower();
            var item = DataIDLists.Values.FirstOrDefault(x => x.ID.ToLower() == aDataID);
            string? atablename = item?.TableName;
            return atablename;
        }

        public int LoadMasterTable(string dataID)
        {
            List<IMasterTableItem>? aList = null;
            int count = 0;
            // A null dataID throws here, before the try block, rather than being logged.
            string aDataID = dataID.ToLower();
            var tablename = GetTableName(aDataID);
            // Unknown data IDs and entries with an empty TableName return 0 without touching
            // MasterLists.
            if (string.IsNullOrEmpty(tablename)) return 0;

            using (QXDB sqldb = new QXDB())
            {
                try
                {
                    // Only rows with id > 0 that are not cancelled are loaded, in id order, so
                    // when two rows share a code the code lookups below find the one with the
                    // lower id.
                    var sqlreader = sqldb.GetDataReader($"select * from {tablename} where id > 0 and iscancel=0 order by id");
                    // The list is created before the reader is checked, so a null reader still
                    // stores an empty list with a count of 0.
                    aList = new List<IMasterTableItem>();
                    if (sqlreader != null)
                    {
                        if (sqlreader.HasRows)
                        {
                            while (sqlreader.Read())
                            {
                                var arec = new MasterTableItem()
                                {
                                    ID = QXDBRow.GetFieldValueInt(ref sqlreader, "id"),
                                    DataID = aDataID,
                                    Code = QXDBRow.GetFieldValueString(ref sqlreader, "code"),
                                    Name = QXDBRow.GetFieldValueString(ref sqlreader, "name")
                                };
                                aList.Add(arec);
                                count++;
                            }
                        }
                        sqlreader.Close();
                    }
                    // Replaces the whole cached list at once; callers still holding the previous
                    // list from Get keep seeing the old rows.
                    MasterLists.AddOrUpdate(aDataID, aList, (key, oldValue) => aList);
                }
                catch (Exception ex)
                {
                    QXLog.AddErrLog($"QXRuntimeData::LoadMasterTable()-->{ex.Message}");
                    // The exception skips AddOrUpdate, so any list cached earlier for this data ID
                    // stays, and 0 is returned.
                    count = 0;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the cached list itself, not a copy, or null when the data ID has never been
        /// loaded.
        /// </summary>
        public List<IMasterTableItem>? Get(string dataID)
        {
            if (MasterLists.TryGetValue(dataID.ToLower(), out List<IMasterTableItem>? value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// The code comparison is exact and case-sensitive, and "" is returned when the table is
        /// not loaded or the code is absent. E.g. code "A01" with name "Red" gives "Red", while
        /// "a01" gives "".
        /// </summary>
        public string GetNameFromCode(string dataID, string code)
        {
            string aname = "";
            string adatatype = dataID.ToLower();
            if (MasterLists.TryGetValue(adatatype, out List<IMasterTableItem>? value) && value != null)
            {
                if(value.Count > 0)
                {
                    var found = value.Where(xx => xx.Code == code).ToList().FirstOrDefault();
                    if(found != null)
                    {
                        aname = found.Name;
                    }
                }
            }
            return aname;
        }

        /// <summary>
        /// Same search as GetNameFromCode but by numeric id, and it throws ArgumentNullException
        /// for a null dataID instead of failing on ToLower.
        /// </summary>
        public string GetNameFromID(string dataID, int id)
        {
            ArgumentNullException.ThrowIfNull(dataID, nameof(dataID));
            string aname = "";
            string adatatype = dataID.ToLower();
            if (MasterLists.TryGetValue(adatatype, out List<IMasterTableItem>? value) && value != null)
            {
                if (value.Count > 0)
                {
                    var found = value.Where(xx => xx.ID == id).ToList().FirstOrDefault();
                    if (found != null)
                    {
                        aname = found.Name;
                    }
                }
            }
            return aname;
        }

        /// <summary>
        /// Returns -1 when nothing matches; loaded rows all have id &gt; 0, so -1 never equals a
        /// real id.
        /// </summary>
        public int GetIDFromCode(string dataID, string code)
        {
            int result = -1;
            string adatatype = dataID.ToLower();
            if (MasterLists.TryGetValue(adatatype, out List<IMasterTableItem>? value) && value != null)
            {
                if (value.Count > 0)
                {
                    var found = value.Where(xx => xx.Code == code).ToList().FirstOrDefault();
                    if (found != null)
                    {
                        result = found.ID;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Three outcomes: an empty code returns true with id null, meaning there is nothing to
        /// store; a found code returns true with its id; an unknown code or unloaded table returns
        /// false with id null. E.g. "" gives true/null, "A01" gives true/7 if A01 has id 7, and
        /// "ZZZ" gives false/null.
        /// </summary>
        public bool TryGetIDForSave(string dataID, string code, out int? id)
        {
            if (string.IsNullOrEmpty(code))
            {
                id = null;
                return true;
            }
            id = null;
            string adatatype = dataID.ToLower();
            if (MasterLists.TryGetValue(adatatype, out List<IMasterTableItem>? value) && value != null)
            {
                if (value.Count > 0)
                {
                    var found = value.Where(xx => xx.Code == code).ToList().FirstOrDefault();
                    if (found != null)
                    {
                        id = found.ID;
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Returns true only when the id is found in the loaded table; otherwise code and name stay
        /// empty.
        /// </summary>
        public bool GetCodeNameFromID(string dataID, int id, out string code, out string name)
        {
            bool result = false;
            code = "";
            name = "";
            string adatatype = dataID.ToLower();
            if (MasterLists.TryGetValue(adatatype, out List<IMasterTableItem>? value) && value != null)
            {
                if (value.Count > 0)
                {
                    var found = value.Where(xx => xx.ID == id).ToList().FirstOrDefault();
                    if (found != null)
                    {
                        code = found.Code;
                        name = found.Name;
                        result = true;
                    }
                }
            }
            return result;
        }

        public string GetCodeFromID(string dataID, int? id)
        {
            // Ids that are null or not above 0 can never match a loaded row, so they return ""
            // without a lookup.
            if(string.IsNullOrEmpty(dataID) || id == null || id <= 0) return "";
            string result = "";
            string adatatype = dataID.ToLower();            
            if (MasterLists.TryGetValue(adatatype, out List<IMasterTableItem>? value) && value != null)
            {                
                if (value.Count > 0)
                {
                    // Comparing the int ID with the nullable id is true only when id has a value
                    // equal to it.
                    var found = value.Where(xx => xx.ID == id).ToList().FirstOrDefault();
                    if (found != null)
                    {
                        result = found.Code;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Fills UserList with active users keyed by lowercased login name. When two rows lowercase
        /// to the same key, e.g. "Admin" and "admin", only the first one read is kept.
        /// </summary>
        public void LoadUsers()
        {
            int count = 0;
            using (QXDB sqldb = new QXDB())
            {
                // The list is cleared before the try, so a failed query leaves UserList empty.
                UserList.Clear();
                try
                {
                    string Tablename = QXLib.QXConfig.GetConfigValue("sys-Users");
                    ArgumentNullException.ThrowIfNull(Tablename, "sys-Users is not found in appconfig");
                    // A null table name has already thrown, so "users" is used only when the
                    // configured value is empty.
                    if (string.IsNullOrEmpty(Tablename)) Tablename = "users";
                    var sqlreader = sqldb.GetDataReader($"select * from {Tablename} where iscancel = 0 order by loginname");
                    if (sqlreader != null)
                    {
                        if (sqlreader.HasRows)
                        {
                            while (sqlreader.Read())
                            {
                                var aloginname = QXDBRow.GetFieldValueString(ref sqlreader, "loginname");
                                aloginname = aloginname.ToLower();
                                var aisapprove = QXDBRow.GetFieldValueInt(ref sqlreader, "isapprove");
                                var acalendartype = QXDBRow.GetFieldValueString(ref sqlreader, "calendartype");
                                var adateformat = QXDBRow.GetFieldValueInt(ref sqlreader, "dateformat");
                                // An empty calendar type falls back to QXDate.DefCalendar.
                                if (string.IsNullOrEmpty(acalendartype)) acalendartype = QXDate.DefCalendar;
                                // Maps the stored number to a format string: 1 gives "mdy", 2
                                // gives "ymd", and any other value, 0 included, gives "dmy".
                                string adatefmt = "dmy";
                                if (adateformat == 1) adatefmt = "mdy";
                                if (adateformat == 2) adatefmt = "ymd";

                                if (!(UserList.ContainsKey(aloginname)))
                                {
                                    UserList.Add(aloginname, new QXUsersLogin
                                    {
                                        RefID = QXDBRow.GetFieldValueInt(ref sqlreader, "id"),
                                        ID = QXDBRow.GetFieldValueString(ref sqlreader, "userid"),
                                        UserName = aloginname,
                                        FullName = QXDBRow.GetFieldValueString(ref sqlreader, "name"),
                                        CalendarType = acalendartype,
                                        DateFormat = adatefmt,
                                        IsApprove = aisapprove
                                    });
                                    count++;
                                };
                            }
                        }
                        sqlreader.Close();
                    }
                }
                catch (Exception ex)
                {
                    QXLib.QXLog.AddErrLog($"QXRuntimeData::LoadUsers()-->{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Copies rows of type 'config' and 'convert-unit' into QXConfig through UpdateConfigValue.
        /// Nothing is removed, so keys missing from the table are not deleted by this method.
        /// </summary>
        private void LoadSystemConfig()
        {
            using (QXDB sqldb = new QXDB())
            {
                try
                {
                    string Tablename = QXLib.QXConfig.GetConfigValue("sys-SystemConfig");
                    ArgumentNullException.ThrowIfNull(Tablename, "sys-SystemConfig is not found in appconfig");
                    var sqlreader = sqldb.GetDataReader($"select * from {Tablename} where configtype in('config','convert-unit') order by configkey");
                    if (sqlreader != null)
                    {
                        if (sqlreader.HasRows)
                        {
                            while (sqlreader.Read())
                            {
                                var keyname = QXDBRow.GetFieldValueString(ref sqlreader, "configkey");
                                // Rows with an empty configkey are skipped.
                                if (!string.IsNullOrEmpty(keyname))
                                {
                                    var val = QXDBRow.GetFieldValueString(ref sqlreader, "configvalue");
                                    var vartype = QXDBRow.GetFieldValueString(ref sqlreader, "configtype");
                                    QXConfig.UpdateConfigValue(keyname, val);
                                }
                            }
                        }
                        sqlreader.Close();
                    }
                }
                catch (Exception ex)
                {
                    QXLib.QXLog.AddErrLog($"QXRuntimeData::LoadSystemConfig()-->{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Builds dropdown items from a cached master table: a "-" entry with an empty value comes
        /// first, then one entry per row sorted by code. E.g. code "A01", name "Red" gives Value
        /// "A01" and Text "A01 : Red". An unloaded table gives an empty list with no "-" entry.
        /// </summary>
        public List<SelectListItem> FillSelectItem(string dataID)
        {
            var items = new List<SelectListItem>();
            try
            {
                var list = Get(dataID);
                if (list != null)
                {
                    items.Add(new SelectListItem { Value = "", Text = "-" });
                    var masterlist = list.OrderBy(x => x.Code).ToList();
                    // The foreach casts each element to MasterTableItem; an element of another
                    // type throws, and the catch then returns null.
                    foreach (MasterTableItem item in masterlist)
                    {
                        items.Add(new SelectListItem { Value = item.Code, Text = item.Code + " : " + item.Name });
                    }
                }
            }
            catch (Exception ex)
            {
                QXLib.QXLog.AddErrLog($"FillSelectItem()-->{ex.Message}");
                return null;
            }
            return items;
        }

        /// <summary>
        /// Same output as FillSelectItem, but each item is cast to T before use; a failed cast is
        /// caught and makes the method return null.
        /// </summary>
        public List<SelectListItem> FillSelectItemEx<T>(string dataID)
        {
            var items = new List<SelectListItem>();
            try
            {
                var list = Get(dataID);
                if (list != null)
                {
                    items.Add(new SelectListItem { Value = "", Text = "-" });
                    var masterlist = list.OrderBy(x => x.Code).ToList();
                    foreach (var item in masterlist)
                    {
                        T xitem = (T)(object)item;
                        var presetitem = xitem as IMasterTableItem;
                        // The as test keeps only items that are IMasterTableItem and not null;
                        // other items are left out without an error.
                        if(presetitem != null)
                        {
                            items.Add(new SelectListItem { Value = presetitem.Code, Text = presetitem.Code + " : " + presetitem.Name });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                QXLib.QXLog.AddErrLog($"FillSelectItemEx()-->{ex.Message}");
                return null;
            }
            return items;
        }


        /// <summary>
        /// Document forms, with ID stored lowercased.
        /// </summary>
        public QXImmutableList<DocFormItem> DocFormList { get; set; } = new QXImmutableList<DocFormItem>();

        public void LoadDocumentForm()
        {
            try
            {
                string DocumentFormTableName = QXLib.QXConfig.GetConfigValue("sys-DocumentForm");
                // Unlike the other loaders, a missing or empty setting does not throw here; it
                // falls back to "docform".
                if (string.IsNullOrEmpty(DocumentFormTableName))
                    DocumentFormTableName = "docform";
                // The list is cleared only after the table name is known, but before the query, so
                // a failed query leaves it empty or partly filled.
                DocFormList.Clear();
                using (var sqldb = new QXDB())
                {
                    var dr = sqldb.GetDataReader($"select id,dataid,name,filename,isdefault from {DocumentFormTableName} where iscancel=0 order by id");
                    if(dr != null)
                    {
                        if(dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                DocFormList.Add(new DocFormItem
                                {
                                    ID = QXDBRow.GetFieldValueString(ref dr, "id").ToLower(),
                                    Name = QXDBRow.GetFieldValueString(ref dr, "name"),
                                    DataID = QXDBRow.GetFieldValueString(ref dr, "dataid"),
                                    FileName = QXDBRow.GetFieldValueString(ref dr, "filename"),
                                    IsDefault = QXDBRow.GetFieldValueInt(ref dr, "isdefault") ==1
                                });
                            }
                        }
                        dr.Close();
                    }
                }
            }
            catch (Exception e)
            {
                QXLib.QXLog.AddErrLog($"RuntimeMasterTable::LoadDocumentForm()-->{e.Message}");
            }
        }

        /// <summary>
        /// Returns false with form null for an empty id; otherwise it returns the first form whose
        /// ID matches ignoring case.
        /// </summary>
        public bool TryGetDocForm(string id, out DocFormItem? form)
        {
            form = null;
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            string aID = id.ToLower();
            form = DocFormList.Values.FirstOrDefault(x => string.Equals(x.ID, aID, StringComparison.OrdinalIgnoreCase));
            return form != null;
        }

        /// <summary>
        /// Master table rows keyed by lowercased data ID; entries are added or replaced by
        /// LoadMasterTable and cleared by Inital.
        /// </summary>
        public ConcurrentDictionary<string, List<IMasterTableItem>> MasterLists { get; } = new ConcurrentDictionary<string, List<IMasterTableItem>>();
        /// <summary>
        /// Permission rows for all users, replaced by LoadUserPermission in full or per user.
        /// </summary>
        public QXImmutableList<QXUserPermissionItem> UserPermissionList { get; set; } = new QXImmutableList<QXUserPermissionItem>();

    }
}
