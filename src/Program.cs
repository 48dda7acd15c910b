/*
 * Starts the web app. It points the QX database settings at PostgreSQL and copies the AppConfig
 * section into QXConfig. It registers Identity, a sign-in-by-default authorization policy,
 * controllers and two background queues, then hands the built services to the static QXAppsetting
 * and QXCache. Before serving, it creates missing roles and seed users, loads the runtime data and
 * org units, and logs their counts, so these static holders are filled before app.Run takes the
 * first request.
 */
using CYTEVIO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

// The Identity DbContext options registered below read this value, so it is set before them.
QXVar.SQLConnectionString = builder.Configuration.GetConnectionString("Default");
QXVar.DefaultDBServer = QXDBServer.PostgreSQL;
// Each child key of AppConfig is copied into QXConfig under the same key name.
foreach (var item in builder.Configuration.GetSection("AppConfig").GetChildren())
{
    QXConfig.UpdateConfigValue(item.Key, item.Value);
}

builder.Services.AddDbContext<IdentityDbContext>(options => options.UseNpgsql(QXVar.SQLConnectionString));
builder.Services.AddIdentity<IdentityUser, IdentityRole>().AddEntityFrameworkStores<IdentityDbContext>();
// Endpoints without their own authorization attribute need a signed-in user; the search test
// expects a client that is not signed in to be refused.
builder.Services.AddAuthorization(options =>
    options.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build());
builder.Services.AddSingleton<IAuthorizationHandler, AspNetUserAuthorizationCrudHandler>();
builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddSingleton<QXMemCacheService>();
builder.Services.AddSingleton<QXTaskTrackerService>();
builder.Services.AddSingleton<IBackgroundTaskQueue>(_ => new BackgroundTaskQueue(100));
builder.Services.AddSingleton<IBackgroundTaskQueueLow>(_ => new BackgroundTaskQueueLow(100));
builder.Services.AddHostedService<BackgroundHostedService>();
builder.Services.AddHostedService<BackgroundHostedServiceLow>();

var app = builder.Build();

QXAppsetting.SetConfig(app.Configuration);
QXAppsetting.SetAuthService(app.Services.GetRequiredService<IAuthorizationService>());
// These are singletons, so QXAppsetting holds the same queue instances that the container gives
// every other consumer, such as the hosted services above.
QXAppsetting.SetBgQueue(app.Services.GetRequiredService<IBackgroundTaskQueue>());
QXAppsetting.SetBgQueueLow(app.Services.GetRequiredService<IBackgroundTaskQueueLow>());
// One long-lived scope holds the UserManager that QXAppsetting shares.
var scope = app.Services.CreateScope();
QXAppsetting.SetUserManager(scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>());
QXCache.Set(app.Services.GetRequiredService<QXMemCacheService>());

var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
// Only missing roles are created, so a restart leaves existing roles as they are.
foreach (var role in QXUserRole.Roles)
{
    if (!await roleManager.RoleExistsAsync(role)) await roleManager.CreateAsync(new IdentityRole(role));
}
foreach (var seed in app.Configuration.GetSection("SeedUsers").GetChildren())
{
    string? userName = seed["UserName"];
    // An entry with no UserName, or whose user already exists, is skipped; a missing Password is
    // sent as an empty string.
    if (string.IsNullOrEmpty(userName) || await QXAppsetting.UserManager.FindByNameAsync(userName) != null) continue;
    var user = new IdentityUser(userName);
    var created = await QXAppsetting.UserManager.CreateAsync(user, seed["Password"] ?? "");
    // A failed creation is logged with all Identity error descriptions, and that entry gets no
    // role.
    if (!created.Succeeded)
    {
        QXLog.AddErrLog($"Seed user {userName}: " + string.Join(" ", created.Errors.Select(e => e.Description)));
        continue;
    }
    if (!string.IsNullOrEmpty(seed["Role"])) await QXAppsetting.UserManager.AddToRoleAsync(user, seed["Role"]!);
}

var runtimeData = new AppRuntimeData();
// Loaded before app.Run, so requests are served only after runtime data and org units are in
// QXAppsetting.
runtimeData.Inital();
QXAppsetting.SetRuntimeData(runtimeData);
await QXLog.AddLogAsync($"Runtime data loaded: {runtimeData.SystemDataIDList.Count} data ids, {runtimeData.UserList.Count} users, {runtimeData.DocRunningList.Count} running formats, {runtimeData.DocFormList.Values.Count} doc forms");
var orgUnit = new QXOrgUnit();
await orgUnit.Initial();
QXAppsetting.SetOrgUnit(orgUnit);
await QXLog.AddLogAsync($"Org units loaded: {orgUnit.OrgList.Count} units, {orgUnit.Permissions.Count} user rights");

// Authentication comes first so the user is known when the authorization policies are checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program { }
