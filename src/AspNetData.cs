/*
 * Defines the models, authorization and background work plumbing for an ASP.NET Core app. Login
 * and permission classes carry data annotations for forms and validation.
 * AspNetUserAuthorizationCrudHandler grants an operation from Operations on an
 * AspNetUserAuthorization resource when the user is System or Admin, or when the user's
 * QXUserPermissionItem for that resource, looked up in the shared QXAppsetting.RuntimeData, has
 * the matching flag. Two independent bounded channel queues take work delegates from producers,
 * and each is drained by its own hosted service, which awaits one item at a time until shutdown.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QXLib;

namespace CYTEVIO;

/// <summary>
/// Login form model; Key and Required mark ID as the identity, and FullName starts as an empty
/// string so it is never null on a new instance.
/// </summary>
public class AspNetLogin
{

    [Required]
    [Key]
    [Display(Name = "ID")]
    public string ID { get; set; }
    [EmailAddress]
    [Display(Name = "Email")]
    public string Email { get; set; }

    [Required]
    [Display(Name = "Login name")]
    public string UserName { get; set; }

    [Required]
    [Display(Name = "Full name")]
    public string FullName { get; set; } = "";
    [Display(Name = "Phone number")]
    public string PhoneNumber { get; set; }
    [Display(Name = "Role")]
    public string Role { get; set; }

    [Display(Name = "Lock")]
    public int Locked { get; set; }

    [Display(Name = "Lock status")]
    public string LockStatusText { get; set; }

}


/// <summary>
/// Serves as the resource in resource-based checks; the handler matches DataID against
/// QXUserPermissionItem.PermissionID.
/// </summary>
public class AspNetUserAuthorization : IAuthorizationRequirement
{
    [Required]
    [Key]
    [Display(Name = "DataID")]
    public string DataID { get; set; }

    [Required]
    [Display(Name = "Resource name")]
    public string Name { get; set; }

    [Display(Name = "Group")]
    public string Group { get; set; }

}

/// <summary>
/// Permission row whose operations are separate int flags rather than one bitwise value.
/// </summary>
[Obsolete("Use QXUserPermissionItem instead")]
public class AspNetUserPermission
{
    [Required]
    [Key]
    [Display(Name = "ID")]
    public string ID { get; set; }

    public string DataID { get; set; }
    public string DataName { get; set; }
    public string UserID { get; set; }

    public int Catagory { get; set; }

    public int IsCreate { get; set; }
    public int IsRead { get; set; }
    public int IsUpdate { get; set; }
    public int IsDelete { get; set; }
    public int IsCancel { get; set; }
    public int IsExport { get; set; }

    /// <summary>
    /// Returns true only when every flag is zero or negative; with IsRead = 1 and the rest 0 it
    /// returns false.
    /// </summary>
    public bool IsEmpty()
    {
        if (IsCreate <= 0 && IsRead <= 0 && IsUpdate <= 0 && IsDelete <= 0 && IsCancel <= 0 && IsExport <= 0)
        {
            return true;
        }
        return false;
    }

}

/// <summary>
/// Adds Type and Group to the permission row without changing IsEmpty.
/// </summary>
public class AspNetUserPermissionEx : AspNetUserPermission
{
    public string Type { get; set; }

    public string Group { get; set; }

}




//New Version 
public class QXUserPermissionItem
{
    
    /// <summary>
    /// Nullable and defaults to -1, so a new item holds a value until one is assigned.
    /// </summary>
    public int? ID { get; set; } = -1;

    public string PermissionID { get; set; }
    public string Name { get; set; }
    public string UserID { get; set; }
    public string Group { get; set; }

    /// <summary>
    /// Bit flags tested one operation at a time through QXBitwisePermission.HasPermission.
    /// </summary>
    public QXPermissionFlag Permission { get; set; }

    public QXPermissionFlagType PermissionType { get; set; }
}


/// <summary>
/// Handles an OperationAuthorizationRequirement paired with an AspNetUserAuthorization resource, so
/// the check depends on which resource is passed.
/// </summary>
public class AspNetUserAuthorizationCrudHandler : AuthorizationHandler<OperationAuthorizationRequirement, AspNetUserAuthorization>
{

    public AspNetUserAuthorizationCrudHandler()
    {

    }

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
       OperationAuthorizationRequirement requirement,
       AspNetUserAuthorization resource)
    {

        string userId;

        // System and Admin roles succeed at once, before RuntimeData is read, so they pass even
        // when no permission list is loaded.
        if (context.User.IsInRole(QXUserRole.System) || context.User.IsInRole(QXUserRole.Admin))
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        bool isAuthorized = false;
        try
        {
            // A missing RuntimeData throws here, and the catch below logs it and rethrows.
            ArgumentNullException.ThrowIfNull(QXAppsetting.RuntimeData);

#pragma warning disable 8602

            // Null when the principal has no NameIdentifier claim; the lookup then matches only
            // entries whose UserID is null.
            userId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);

            //先抓角色的基本功能權限

            QXUserPermissionItem? per = QXAppsetting.RuntimeData.UserPermissionList.Values.FirstOrDefault(x => x.UserID == userId && x.PermissionID == resource.DataID);

            // With no entry for this user and resource, isAuthorized stays false and Succeed is
            // never called, so this handler grants nothing and does not mark the requirement as
            // failed.
            if (per != null)
            {
                // Requirements are matched by Name, not by instance, so any requirement named like
                // one in Operations is checked; a name outside this list leaves access denied.
                if (requirement.Name == Operations.Create.Name)
                {
                    isAuthorized = QXBitwisePermission.HasPermission(per.Permission, QXPermissionFlag.Create);
                }
                if (requirement.Name == Operations.Read.Name)
                {
                    isAuthorized = QXBitwisePermission.HasPermission(per.Permission, QXPermissionFlag.Read);
                }
                if (requirement.Name == Operations.Update.Name)
                {
                    isAuthorized = QXBitwisePermission.HasPermission(per.Permission, QXPermissionFlag.Update);
                }
                if (requirement.Name == Operations.Delete.Name)
                {
                    isAuthorized = QXBitwisePermission.HasPermission(per.Permission, QXPermissionFlag.Delete);
                }
                if (requirement.Name == Operations.Cancel.Name)
                {
                    isAuthorized = QXBitwisePermission.HasPermission(per.Permission, QXPermissionFlag.Cancel);
                }
                if (requirement.Name == Operations.Export.Name)
                {
                    isAuthorized = QXBitwisePermission.HasPermission(per.Permission, QXPermissionFlag.Export);
                }
                if (requirement.Name == Operations.Import.Name)
                {
                    isAuthorized = QXBitwisePermission.HasPermission(per.Permission, QXPermissionFlag.Import);
                }
                if (requirement.Name == Operations.Print.Name)
                {
                    isAuthorized = QXBitwisePermission.HasPermission(per.Permission, QXPermissionFlag.Print);
                }
                if (requirement.Name == Operations.Enable.Name)
                {
                    isAuthorized = QXBitwisePermission.HasPermission(per.Permission, QXPermissionFlag.Enable);
                }
            }

        }
        catch (Exception ex)
        {
            // Logs the message, then throws a new Exception that carries only the message text.
            QXLog.AddErrLog(string.Concat("HandleRequirementAsync()-->", ex.Message));
            throw new Exception(ex.Message);
        }




        // Succeed is called only after the flag test passes.
        if (isAuthorized)
        {
            context.Succeed(requirement);
        }
        return Task.CompletedTask;


    }
}


/// <summary>
/// Named requirements passed to the authorization service; each Name must equal a branch in the
/// handler above.
/// </summary>
public static class Operations
{

    public static OperationAuthorizationRequirement Create =
        new OperationAuthorizationRequirement { Name = "Create" };
    public static OperationAuthorizationRequirement Read =
        new OperationAuthorizationRequirement { Name = "Read" };
    public static OperationAuthorizationRequirement Update =
        new OperationAuthorizationRequirement { Name = "Update" };
    public static OperationAuthorizationRequirement Delete =
        new OperationAuthorizationRequirement { Name = "Delete" };

    public static OperationAuthorizationRequirement Cancel =
       new OperationAuthorizationRequirement { Name = "Cancel" };

    public static OperationAuthorizationRequirement Export =
      new OperationAuthorizationRequirement { Name = "Export" };
    public static OperationAuthorizationRequirement Import =
      new OperationAuthorizationRequirement { Name = "Import" };
    public static OperationAuthorizationRequirement Print =
     new OperationAuthorizationRequirement { Name = "Print" };
    public static OperationAuthorizationRequirement Enable =
   new OperationAuthorizationRequirement { Name = "Enable" };
}

/// <summary>
/// Carries a task's identity with optional JSON parameter and data objects.
/// </summary>
public class TaskItem
{
    public string TaskID { get; set; } = "";
    public string TaskName { get; set; } = "";


    public JsonObject? Parameter { get; set; }

    public JsonObject? Data { get; set; }
}




/// <summary>
/// FIFO queue of work delegates on a bounded channel shared by producers and
/// BackgroundHostedService.
/// </summary>
public class BackgroundTaskQueue : IBackgroundTaskQueue
{
    private readonly System.Threading.Channels.Channel<Func<CancellationToken, ValueTask>> _queue;

    public BackgroundTaskQueue(int capacity)
    {
        // Capacity should be set based on the expected application load and  
        // number of concurrent threads accessing the queue.            
        // BoundedChannelFullMode.Wait will cause calls to WriteAsync() to return a task,  
        // which completes only when space became available. This leads to backpressure,  
        // in case too many publishers/calls start accumulating.  
        var options = new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait
        };
        // BoundedChannelOptions rejects a capacity below one, so capacity must be positive.
        _queue = System.Threading.Channels.Channel.CreateBounded<Func<CancellationToken, ValueTask>>(options);
    }
    /// <summary>  
    /// 將任務推入佇列  
    /// </summary>  
    /// <param name="workItem"></param>  
    /// <returns></returns>  
    /// <exception cref="ArgumentNullException"></exception>  
    public async ValueTask QueueBackgroundWorkItemAsync(
        Func<CancellationToken, ValueTask> workItem)
    {
        if (workItem == null)
        {
            throw new ArgumentNullException(nameof(workItem));
        }

        // No cancellation token is passed, so a producer waits for as long as the queue stays
        // full.
        await _queue.Writer.WriteAsync(workItem);
    }
    /// <summary>  
    /// 將任務取出佇列  
    /// </summary>  
    /// <param name="cancellationToken"></param>  
    /// <returns></returns>  
    public async ValueTask<Func<CancellationToken, ValueTask>> DequeueAsync(
        CancellationToken cancellationToken)
    {
        // Waits until an item arrives; cancelling the token ends the wait with an
        // OperationCanceledException.
        var workItem = await _queue.Reader.ReadAsync(cancellationToken);

        return workItem;
    }
}


/// <summary>
/// Consumer for IBackgroundTaskQueue; items run one after another, never concurrently.
/// </summary>
public class BackgroundHostedService : BackgroundService
{
    private readonly ILogger<BackgroundHostedService> _logger;
    public readonly IConfiguration Configuration;
    public IBackgroundTaskQueue TQue { get; set; }

    public BackgroundHostedService(
        ILogger<BackgroundHostedService> logger,
        IBackgroundTaskQueue tq,
        IConfiguration configuration
        )
    {
        _logger = logger;
        TQue = tq;
        Configuration = configuration;
    }

    public override async Task StopAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Queued Hosted Service [BackgroundHostedService] is stopping.");

        // The base class cancels the stopping token and waits for ExecuteAsync to end.
        await base.StopAsync(stoppingToken);
    }


    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await QXLog.AddLogAsync($"BackgroundHostedService Start");
        // The flag is checked only between items; a stop during the wait in DequeueAsync throws
        // out of this method instead, so the stop log line at the end is not written on that path.
        while (!stoppingToken.IsCancellationRequested)
        {
            var workItem =
                await TQue.DequeueAsync(stoppingToken);

#pragma warning disable 8602

            try
            {
                // The next item is not dequeued until this one finishes, so a slow item delays
                // everything behind it.
                await workItem(stoppingToken);
            }
            catch (Exception ex)
            {
                // A failing item is logged and skipped, and the loop goes on with the next one.
                _logger.LogError("ExecuteAsync --> "+ex.Message);
                await QXLog.AddLogAsync($"BackgroundHostedService::ExecuteAsync()->"+ex.Message);
            }



        }

        await QXLog.AddLogAsync($"BackgroundHostedService Stoped");

    }

}



/// <summary>
/// Same bounded queue as BackgroundTaskQueue, behind its own interface so that it can be registered
/// and drained apart from it.
/// </summary>
public class BackgroundTaskQueueLow : IBackgroundTaskQueueLow
{
    private readonly System.Threading.Channels.Channel<Func<CancellationToken, ValueTask>> _queue;

    public BackgroundTaskQueueLow(int capacity)
    {
        // Capacity should be set based on the expected application load and  
        // number of concurrent threads accessing the queue.            
        // BoundedChannelFullMode.Wait will cause calls to WriteAsync() to return a task,  
        // which completes only when space became available. This leads to backpressure,  
        // in case too many publishers/calls start accumulating.  
        var options = new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait
        };
        _queue = System.Threading.Channels.Channel.CreateBounded<Func<CancellationToken, ValueTask>>(options);
    }
    /// <summary>  
    /// 將任務推入佇列  
    /// </summary>  
    /// <param name="workItem"></param>  
    /// <returns></returns>  
    /// <exception cref="ArgumentNullException"></exception>  
    public async ValueTask QueueBackgroundWorkItemAsync(
        Func<CancellationToken, ValueTask> workItem)
    {
        if (workItem == null)
        {
            throw new ArgumentNullException(nameof(workItem));
        }

        await _queue.Writer.WriteAsync(workItem);
    }
    /// <summary>  
    /// 將任務取出佇列  
    /// </summary>  
    /// <param name="cancellationToken"></param>  
    /// <returns></returns>  
    public async ValueTask<Func<CancellationToken, ValueTask>> DequeueAsync(
        CancellationToken cancellationToken)
    {
        var workItem = await _queue.Reader.ReadAsync(cancellationToken);

        return workItem;
    }
}

/// <summary>
/// Drains IBackgroundTaskQueueLow with the same one-at-a-time loop and error handling as
/// BackgroundHostedService.
/// </summary>
public class BackgroundHostedServiceLow : BackgroundService
{
    private readonly ILogger<BackgroundHostedServiceLow> _logger;
    public readonly IConfiguration Configuration;
    public IBackgroundTaskQueueLow TQue { get; set; }

    public BackgroundHostedServiceLow(
        ILogger<BackgroundHostedServiceLow> logger,
        IBackgroundTaskQueueLow tq,
        IConfiguration configuration
        )
    {
        _logger = logger;
        TQue = tq;
        Configuration = configuration;
    }

    public override async Task StopAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Queued Hosted Service [BackgroundHostedServiceLow] is stopping.");

        await base.StopAsync(stoppingToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await QXLog.AddLogAsync($"BackgroundHostedServiceLow Start");
        while (!stoppingToken.IsCancellationRequested)
        {
            var workItem =
                await TQue.DequeueAsync(stoppingToken);

#pragma warning disable 8602

            try
            {
                // Exceptions here are logged and swallowed, as in the other service.
                await workItem(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError("ExecuteAsync --> "+ex.Message);
                await QXLog.AddLogAsync($"BackgroundHostedServiceLow::ExecuteAsync()->"+ex.Message);
            }

        }

        await QXLog.AddLogAsync($"BackgroundHostedServiceLow Stoped");
    }


}
