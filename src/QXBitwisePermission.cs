/*
 * Combines, tests and clears permission flags as bit sets, each method returning a new
 * QXPermissionFlag value. Make and RemovePermissions fold an array with OR or AND-NOT, AllowAll
 * ORs nine named flags, and FromInt turns a stored integer back into a flag value.
 */
namespace CYTEVIO;

public class QXBitwisePermission
{
    public static bool HasPermission(QXPermissionFlag userPermissions, QXPermissionFlag permissionToCheck)
    {
        // True only when every bit of permissionToCheck is set: holding Read|Update, a check for
        // Read|Delete fails because Delete is missing.
        return (userPermissions & permissionToCheck) == permissionToCheck;
    }

    public static QXPermissionFlag AddPermission(QXPermissionFlag userPermissions, QXPermissionFlag permissionToAdd)
    {
        return userPermissions | permissionToAdd;
    }

    public static QXPermissionFlag Make(QXPermissionFlag[] permissionToAdd)
    {
        // An empty array yields None.
        return permissionToAdd.Aggregate(QXPermissionFlag.None, (current, permission) => current | permission);
    }

    public static QXPermissionFlag AllowAll()
    {
        return QXPermissionFlag.Read
       | QXPermissionFlag.Create
       | QXPermissionFlag.Update
       | QXPermissionFlag.Delete
       | QXPermissionFlag.Cancel
       | QXPermissionFlag.Print
       | QXPermissionFlag.Export
       | QXPermissionFlag.Import
       | QXPermissionFlag.Enable;
    }

    public static QXPermissionFlag RemovePermission(QXPermissionFlag userPermissions, QXPermissionFlag permissionToRemove)
    {
        return userPermissions & ~permissionToRemove;
    }

    public static QXPermissionFlag RemovePermissions(QXPermissionFlag userPermissions, QXPermissionFlag[] permissionToRemove)
    {
        return permissionToRemove.Aggregate(userPermissions, (current, permission) => current & ~permission);
    }

    public static QXPermissionFlag FromInt(int permissionValue)
    {
        // The cast keeps every bit of the integer, including bits no named flag covers.
        return (QXPermissionFlag) permissionValue;
    }
}
