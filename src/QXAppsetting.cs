/*
 * Static registry of application-wide services and data. Each entry is filled by its Set method
 * and then read anywhere without dependency injection. Until a setter runs, the matching property
 * is null, so readers depend on the setters having been called first.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authorization;

namespace CYTEVIO
{
    public static class QXAppsetting
    {

        #region Setting 
        public static IConfiguration Configuration { get; private set; }
        public static void SetConfig(IConfiguration config)
        {
            Configuration = config;
        }



        #endregion


        #region AuthorizationService

        /// <summary>
        /// The setter is public, so the service can be assigned directly as well as through
        /// SetAuthService.
        /// </summary>
        public static IAuthorizationService AuthorizationService { get; set; }

        public static void SetAuthService(IAuthorizationService auth)
        {
            AuthorizationService = auth;
        }

        #endregion



        #region BackgroundTaskQueue

        public static IBackgroundTaskQueue BgQueue { get; private set; }

        public static void SetBgQueue(IBackgroundTaskQueue bgq)
        {
            BgQueue = bgq;
        }

        #endregion

        #region BackgroundTaskQueueLow

        public static IBackgroundTaskQueueLow BgQueueLow { get; private set; }

        public static void SetBgQueueLow(IBackgroundTaskQueueLow bgq)
        {
            BgQueueLow = bgq;
        }
        #endregion

        #region RuntimeData
        /// <summary>
        /// Must be set before DocSeq.CreateDoc runs, because that method calls GetTableName on it
        /// without a null check.
        /// </summary>
        public static QXRuntimeData RuntimeData { get; private set; }
        public static void SetRuntimeData(QXRuntimeData runtimeData)
        {
            RuntimeData = runtimeData;
        }


        /// <summary>
        /// One static value shared by every request and thread. Its setter is public, so it can
        /// change outside SetOrgUnit too.
        /// </summary>
        public static  QXOrgUnit OrgUnit { get; set; }

        public static void SetOrgUnit(QXOrgUnit orgUnit)
        {
            OrgUnit = orgUnit;

        }


        #endregion


        public static UserManager<Microsoft.AspNetCore.Identity.IdentityUser> UserManager { get; private set; }

        public static void SetUserManager(UserManager<Microsoft.AspNetCore.Identity.IdentityUser> userManager)
        {
            UserManager = userManager;
        }


    }
}
