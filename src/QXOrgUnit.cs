/*
 * Keeps organisational units, their JSON configuration, per-user unit permissions and the current
 * user sessions in memory. LoadConfig reads active units and their optional config row into
 * OrgList and ConfigurationList. LoadPermission then joins unit-user rows with the users table and
 * uses OrgList to fill each permission's unit code and name, so Initial runs the two in that
 * order. Lookups answer from these lists without touching the database, and unit lookups return a
 * new item with ID -1 instead of null. QXOrgUnitSessionManager keeps sessions keyed by
 * ApplicationID.
 */
using QXLib;
using QXLib.Extensions;
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CYTEVIO
{ 
    /// <summary>
    /// ID stays -1 for the "not found" items returned by QXOrgUnit.Get.
    /// </summary>
    public class QXOrgUnitItem
    {
        public string? Code { get; set; }
        public string? Name { get; set; }
        public int ID { get; set; } = -1;
        public JsonObject? Configurations { get; set; }
    }

    public class QXOrgUnitUserItem
    {
        // The session's Identity cookie: a key for lookups, never sent out with the session list.
        [System.Text.Json.Serialization.JsonIgnore]
        public string ApplicationID { get; set; } = "";
        public string? LoginName {  get; set; }
        public int OrgUnitID { get; set; } = -1;
        public DateTime? AsOfDateTime { get; set; }

        public string? OrgUnitCode { get; set; } // this is property for display only
        public string? OrgUnitName { get; set; } // this is property for display only

        /// <summary>
        /// Makes a shallow copy; every member is a string, int or nullable DateTime, so changing
        /// the copy leaves the original as it was.
        /// </summary>
        public QXOrgUnitUserItem Clone()
        {
            return ((QXOrgUnitUserItem)MemberwiseClone());
        }
    }

    public class QXOrgUnitPermissionItem
    {
        public string LoginName { get; set; } = "";
        public int OrgUnitID { get; set; } = -1;
        /// <summary>
        /// The lookups treat only 1 as set for IsAllow and IsDefault, and -1 is the default before
        /// a value is assigned.
        /// </summary>
        public int IsAllow { get; set; } = -1;
        public int IsDefault { get; set; } = -1;

        public string? OrgUnitCode { get; set; } // this is property for display only
        public string? OrgUnitName { get; set; } // this is property for display only

        public QXOrgUnitPermissionItem Clone()
        {
            return ((QXOrgUnitPermissionItem)this.MemberwiseClone());
        }

    }

    /// <summary>
    /// Sessions are matched by ApplicationID alone, so each operation acts on the first item with
    /// that ID.
    /// </summary>
    public class QXOrgUnitSessionManager
    {
        public QXImmutableList<QXOrgUnitUserItem> SessionList { get; private set; } = new QXImmutableList<QXOrgUnitUserItem>();

        /// <summary>
        /// Returns a new list, so callers can change it without changing SessionList.
        /// </summary>
        public List<QXOrgUnitUserItem> GetList()
        {
            return SessionList.Values.ToList();
        }

        public void Clear()
        {
            SessionList.Clear();
        }

        public bool TryGet(string applicationId, out QXOrgUnitUserItem? value)
        {
            value = null;
            if (string.IsNullOrEmpty(applicationId))
            {
                return false;
            }

            value = SessionList.Values.FirstOrDefault(a => a.ApplicationID == applicationId);
            return (value != null);
        }

        /// <summary>
        /// Matching is by ApplicationID, not by reference, so passing a Clone of a stored session
        /// removes that session.
        /// </summary>
        public void Del(QXOrgUnitUserItem value)
        {
            var foundItem = SessionList.Values.FirstOrDefault(a => a.ApplicationID == value.ApplicationID);
            if (foundItem != null)
            {
                SessionList.Remove(foundItem);
            }
        }

        /// <summary>
        /// Inserts or replaces by ApplicationID: an existing entry is swapped for value through
        /// Replace, and otherwise value is added.
        /// </summary>
        public void Set(QXOrgUnitUserItem value)
        {
            var foundItem = SessionList.Values.FirstOrDefault(a => a.ApplicationID == value.ApplicationID);
            if (foundItem != null)
            {
                SessionList.Replace(foundItem, value);
            }
            else
            {
                SessionList.Add(value);
            }
        }
      };

    public class QXOrgUnit
    {
        /// <summary>
        /// These table names are put straight into the SQL text, and LoadPermission can replace
        /// OrgUnitUserTable from configuration.
        /// </summary>
        private string OrgUnitTable { get; set; } = "orgunit";
        private string OrgUnitConfigTable { get; set; } = "orgunitconfig";
        private string OrgUnitUserTable { get; set; } = "orgunituser";

        // key is Orgunit
        SortedList<int, JsonObject> ConfigurationList = new SortedList<int, JsonObject>();
        /// <summary>
        /// LoadConfig fills OrgList and ConfigurationList together. ConfigurationList may hold null
        /// for a unit whose config is missing or unreadable, while the matching OrgList item gets
        /// an empty JsonObject.
        /// </summary>
        public List<QXOrgUnitItem> OrgList = new List<QXOrgUnitItem>();
        private QXOrgUnitSessionManager SessionMgr = new QXOrgUnitSessionManager();
        public QXOrgUnitSessionManager UserSessionsManager { get { return SessionMgr; } }
        private List<QXOrgUnitPermissionItem> PermissionList = new List<QXOrgUnitPermissionItem>();


        public SortedList<int, JsonObject> GetConfigurationList()
        {
            return ConfigurationList;
        }

        public List<QXOrgUnitPermissionItem> Permissions { get { return PermissionList; } }

        /// <summary>
        /// Clears only the loaded configuration, permission and unit lists; sessions are kept.
        /// </summary>
        public void ClearList()
        {
            ConfigurationList?.Clear();
            PermissionList?.Clear();
            OrgList?.Clear();
        }

        /// <summary>
        /// LoadPermission needs OrgList already filled to resolve unit codes, so the order of these
        /// two calls matters.
        /// </summary>
        public async Task Initial()
        {
            await LoadConfig();
            LoadPermission();
        }

        /// <summary>
        /// Returns null both for an unknown unit ID and for a unit whose config was empty or failed
        /// to parse.
        /// </summary>
        public JsonObject? GetJsonConfig(int key)
        {
            JsonObject? retobj = null;
            if (ConfigurationList.TryGetValue(key, out var val))
            {
                retobj = val;
            }

            return retobj;
        }

        /// <summary>
        /// Each miss returns a fresh item with ID -1, so callers check ID rather than null.
        /// </summary>
        public QXOrgUnitItem Get(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return (new QXOrgUnitItem() { ID = -1 });
            }
            var item = OrgList.FirstOrDefault(a => a.Code == code);
            return item ?? (new QXOrgUnitItem() { ID = -1 });
        }

        public QXOrgUnitItem Get(int id)
        {
            // IDs of zero or below are never looked up and give the -1 item.
            if (id <= 0)
            {
                return (new QXOrgUnitItem() { ID = -1 });
            }
            var item = OrgList.FirstOrDefault(a => a.ID == id);
            return item ?? (new QXOrgUnitItem() { ID = -1 });
        }

        public bool TryGetDefault(string loginName, out QXOrgUnitPermissionItem? value)
        {
            value = null;
            if (string.IsNullOrEmpty(loginName))
            {
                return false;
            }

            // Rows are loaded ordered by login, unit ID and isdefault descending, so when several
            // allowed defaults exist the one with the lowest unit ID is returned.
            value = PermissionList.FirstOrDefault(x => x.LoginName == loginName && x.IsAllow == 1 && x.IsDefault == 1);
            return (value != null);
        }

        /// <summary>
        /// The out value is null for an empty login but an empty list when nothing is allowed, and
        /// both cases return false.
        /// </summary>
        public bool TryGetAllowList(string loginName, out List<QXOrgUnitPermissionItem>? value)
        {
            value = null;
            if (string.IsNullOrEmpty(loginName))
            {
                return false;
            }

            value = PermissionList.Where(x => x.LoginName == loginName && x.IsAllow == 1).ToList();
            return (value.Count > 0);
        }

        /// <summary>
        /// Matches on OrgUnitCode, which LoadPermission fills only when OrgList had units; with an
        /// empty OrgList every code is null and this returns false.
        /// </summary>
        public bool IsGranted(string loginName, string orgUnitCode)
        {
            if (string.IsNullOrEmpty(loginName) || string.IsNullOrEmpty(orgUnitCode))
                return false;

            // Only an allowed row grants the unit, as in TryGetAllowList.
            var foundItem = PermissionList.FirstOrDefault(a => a.LoginName == loginName && a.OrgUnitCode == orgUnitCode && a.IsAllow == 1);
            if (foundItem != null)
                return true;

            return false;
        }
        public async Task LoadConfig()
        {
            // Clearing first makes a reload replace the lists rather than add to them.
            ConfigurationList?.Clear();
            OrgList?.Clear();
            ArgumentNullException.ThrowIfNull(ConfigurationList, "ConfigurationList");
            ArgumentNullException.ThrowIfNull(OrgList, "OrgList");
            ArgumentNullException.ThrowIfNull(OrgUnitTable, "OrgUnitTable");
            using (QXDB DB = new QXDB())
            {
                // The left join keeps units that have no config row, and only active units are
                // read, ordered by code.
                DbDataReader? DR = DB.GetDataReader(
                    $@"select m.id,m.code,m.name,c.configs from {OrgUnitTable} m  left join {OrgUnitConfigTable}
                c on m.id = c.OrgUnitID where m.iscancel = 0 order by m.code", null);


                if (DR != null)
                {
                    if (DR.HasRows)
                    {
                        while (DR.Read())
                        {
                            int id = QXDBRow.GetFieldValueInt(ref DR, "id");
                            string? strConfigs = QXDBRow.GetFieldValueString(ref DR, "configs");
                            JsonObject? config = null;
                            // A configs value that is not JSON, or is JSON but not an object (so
                            // the cast throws), is logged and leaves config null.
                            try
                            {
                                if (!string.IsNullOrEmpty(strConfigs))
                                {
                                    config = (JsonObject?)JsonNode.Parse(strConfigs);
                                }
                            }
                            catch (Exception ex)
                            {
                                await QXLib.QXLog.AddLog(ex.Message);
                            }

                            // SortedList.Add throws ArgumentException on a repeated id, so each
                            // unit may have at most one config row.
                            ConfigurationList.Add(id, config!);
                            OrgList?.Add(new QXOrgUnitItem()
                            {
                                ID = id,
                                Code = QXDBRow.GetFieldValueString(ref DR, "code"),
                                Name = QXDBRow.GetFieldValueString(ref DR, "name"),
                                Configurations = config ?? (new JsonObject())
                            });

                            config = null;
                        }
                    }

                    DR.Close();
                }

                DR = null;
            }
        }

        public void LoadPermission()
        {
            PermissionList.Clear();

            ArgumentNullException.ThrowIfNull(OrgUnitUserTable, "OrgUnitUserTable");

            // sys-Users must be configured, or ThrowIfNull below stops the load.
            // sys-OrgUnitUserTable, when set, replaces the table name for this load and later
            // ones.
            string? userTable = QXConfig.GetConfigValue("sys-Users");
            string? orgUnitUserTable = QXConfig.GetConfigValue("sys-OrgUnitUserTable");
            if (!string.IsNullOrEmpty(orgUnitUserTable))
            {
                OrgUnitUserTable = orgUnitUserTable;
            }

            ArgumentNullException.ThrowIfNull(userTable, "userTable");

            using (QXDB DB = new QXDB())
            {
                DbDataReader? DR = DB.GetDataReader(
                  $@"select s.orgunitid,u.userid,s.isallow,u.loginname,s.isdefault
            from {OrgUnitUserTable} s
            inner join {userTable} u on (s.userid=u.userid) where s.iscancel = 0 and u.iscancel = 0
             order by u.loginname,s.orgunitid,s.isdefault desc",null);

                if (DR != null)
                {
                    if (DR.HasRows)
                    {
                        while (DR.Read())
                        {
                            QXOrgUnitItem? orgUnit = null;
                            // When units are loaded, rows for units not in OrgList are skipped;
                            // when OrgList is empty, every row is kept with a null code and name.
                            if ((OrgList != null) && (OrgList.Count > 0))
                            {
                                int orgUnitID = QXDBRow.GetFieldValueInt(ref DR, "orgunitid");
                                orgUnit = OrgList.Where(a => a.ID == orgUnitID).FirstOrDefault();
                                if (orgUnit == null)
                                {
                                    continue;
                                }
                            }

                            PermissionList.Add(new QXOrgUnitPermissionItem()
                            {
                                OrgUnitID = QXDBRow.GetFieldValueInt(ref DR, "orgunitid"),
                                OrgUnitCode = orgUnit?.Code,
                                OrgUnitName = orgUnit?.Name,
                                IsAllow = QXDBRow.GetFieldValueInt(ref DR, "isallow"),
                                IsDefault = QXDBRow.GetFieldValueInt(ref DR, "isdefault"),
                                LoginName = QXDBRow.GetFieldValueString(ref DR, "loginname")
                            });

                        }
                    }

                    DR.Close();
                }
            }
        }
    };
}
