/*
 * Defines the role names Admin, System and User as constants, with Roles listing them in the order
 * User, Admin, System.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.VisualBasic;
using static CYTEVIO.QXUserRole;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace CYTEVIO
{
    public static class QXUserRole
    {
        public const string Admin = "Admin";
        public const string System = "System";
        public const string User = "User";
        public static string[] Roles = { User, Admin, System };

    }


}
