/*
 * Names data IDs used by the system as string constants and keeps a registry of DataIDItem
 * entries. Each entry gives a table name, display name and permission group for an ID, and
 * TryGetDataID looks an ID up in that registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYTEVIO
{
    public static class QXSystemDataID
    {
        public const string LengthMeasure            = "LengthMeasure";
        public const string VolumeMeasure            = "VolumeMeasure";
        public const string WeightMeasure            = "WeightMeasure";
        public const string SystemConfiguration      = "SystemConfiguration";
        public const string User                     = "User";
        public const string LoginPermission          = "LoginPermission";
        public const string LoginManage              = "LoginManage";
        public const string DocForm                  = "DocForm";

        public const string OrgUnit                  = "OrgUnit";
        public const string OrgUnitUser              = "OrgUnitUser";
        /// <summary>
        /// Matching ignores case under the current culture and takes the first hit, so "orgunit"
        /// finds the OrgUnit entry. The initial list holds entries only for OrgUnit and
        /// OrgUnitUser, so the other constants are not found unless entries are added.
        /// </summary>
        public static bool  TryGetDataID(string dataID, out DataIDItem? dataIDItem)
        {
            dataIDItem = Lists.Where(x => x.ID.Equals(dataID, StringComparison.CurrentCultureIgnoreCase)).ToList().FirstOrDefault();
            return dataIDItem != null;
        }

        /// <summary>
        /// A public static mutable list shared by all callers.
        /// </summary>
        public static List<DataIDItem> Lists = new List<DataIDItem>()
        {
            new DataIDItem()
            {
                ID = OrgUnit,
                TableName = "OrgUnit",
                Name = "หน่วยงาน",
                DataType = DataIDType.None,
                IsPermission = true,
                PermissionGroup = "SystemConfig"
            },
            new DataIDItem()
            {
                ID = OrgUnitUser,
                TableName = "OrgUnitUser",
                Name = "สมาชิกหน่วยงาน",
                DataType = DataIDType.None,
                IsPermission = true,
                PermissionGroup = "SystemConfig"
            }
        };
    }
}
