/*
 * Drives the web API end to end through an in-process App and its HTTP client, then checks both
 * the JSON answers and the rows the calls leave in userlogbook. Tests that read stored rows call
 * Db.Reset before building App, so their counts start from the reset state; the task tracker test
 * reads only service memory and skips it. Sign-in goes through /api/auth, and the clients that
 * App.SignInAsync returns carry the identity cookie into the logout and org unit calls. LogRows is
 * the shared probe for the logbook.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;

namespace CYTEVIO.Tests;

public class ApiTests
{
    private static long LogRows(string workType, string userName) =>
        (long)Db.Scalar("select count(*) from userlogbook where worktype = @p0 and username = @p1", workType, userName)!;

    [Fact]
    public async Task SignInWritesTheLogbookAndFailuresAnswerTheSame()
    {
        Db.Reset();
        using var app = new App();
        var client = app.CreateClient();

        // A wrong password and an empty login must come back as byte-identical JSON, so a caller
        // cannot tell which check refused them.
        var wrong = await App.PostAsync(client, "/api/auth", new JsonObject { ["login"] = "admin", ["password"] = "nope" });
        var empty = await App.PostAsync(client, "/api/auth", new JsonObject { ["login"] = "", ["password"] = App.AdminPassword });
        Assert.Equal("{\"status\":\"fail\",\"info\":\"?\"}", wrong.ToJsonString());
        Assert.Equal(wrong.ToJsonString(), empty.ToJsonString());
        // Refused attempts write no login row, so the count of one checked later comes only from
        // the successful sign-in.
        Assert.Equal(0, LogRows("login", "admin"));

        // Posts through the raw client rather than App.PostAsync because the response headers are
        // needed for the cookie check.
        var response = await client.PostAsJsonAsync("/api/auth", new JsonObject { ["login"] = "admin", ["password"] = App.AdminPassword });
        Assert.Equal("ok", (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["status"]);
        // This is the default cookie name of the ASP.NET Core Identity application scheme, so its
        // presence shows the sign-in really issued a session.
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Identity.Application="));
        Assert.Equal(1, LogRows("login", "admin"));

        // Five wrong passwords lock the account, so the right one fails too until the lockout ends.
        for (int i = 0; i < 5; i++) await App.PostAsync(client, "/api/auth", new JsonObject { ["login"] = "clerk", ["password"] = "nope" });
        var locked = await App.PostAsync(client, "/api/auth", new JsonObject { ["login"] = "clerk", ["password"] = App.ClerkPassword });
        // The lockout is cleared before the assertion so clerk stays usable for other tests on the
        // same database even when the check below fails.
        Db.Exec("update \"AspNetUsers\" set \"LockoutEnd\" = null, \"AccessFailedCount\" = 0 where \"UserName\" = 'clerk'");
        Assert.Equal(wrong.ToJsonString(), locked.ToJsonString());
    }

    [Fact]
    public async Task SignOutWritesTheLogbookAndClearsTheCookie()
    {
        Db.Reset();
        using var app = new App();
        var client = await app.SignInAsync("admin", App.AdminPassword);

        // A POST with no body is refused. The logbook count of one checked at the end shows that
        // this refusal wrote no logout row.
        var noBody = await client.PostAsync("/api/auth/logout", null);
        Assert.Equal("fail", (string?)JsonNode.Parse(await noBody.Content.ReadAsStringAsync())!["status"]);

        var response = await client.PostAsJsonAsync("/api/auth/logout", new JsonObject());
        Assert.Equal("ok", (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["status"]);
        // An empty value right after the cookie name is how the server deletes the identity
        // cookie.
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Identity.Application=;"));
        Assert.Equal(1, LogRows("logout", "admin"));
    }

    [Fact]
    public async Task OrgUnitsListWithTheirConfigurationAndSelectionFollowsTheRights()
    {
        Db.Reset();
        // Ids follow insert order, so BR1 gets id 2 and takes the vat config below. OLD is
        // cancelled and must not appear in the list.
        Db.Exec("insert into orgunit (code, name, iscancel) values ('BR2', 'Branch 2', 0), ('BR1', 'Branch 1', 0), ('OLD', 'Closed', 1), ('HQ', 'Head office', 0)");
        Db.Exec("insert into orgunitconfig (orgunitid, configs) values (2, '{\"vat\":7}')");
        Db.Exec("insert into users (userid, loginname, name) values ('u-clerk', 'clerk', 'Clerk')");
        // clerk is allowed BR1 (the default) and holds a row for BR2 that does not allow it.
        Db.Exec("insert into orgunituser (orgunitid, userid, isallow, isdefault) values (2, 'u-clerk', 1, 1), (1, 'u-clerk', 0, 0)");
        using var app = new App();

        var admin = await app.SignInAsync("admin", App.AdminPassword);
        var list = await App.GetAsync(admin, "/api/orgunit");
        var units = list["orgList"]!.AsArray();
        // The list is ordered by code rather than by insert order, and it leaves the cancelled
        // unit out.
        Assert.Equal(["BR1", "BR2", "HQ"], units.Select(u => (string?)u!["code"]));
        Assert.Equal(7, (int)units[0]!["configurations"]!["vat"]!);
        // A unit with no orgunitconfig row still has a configurations member, as an empty object.
        Assert.Equal("{}", units[2]!["configurations"]!.ToJsonString());

        var selected = await admin.PostAsJsonAsync("/api/orgunit/selected", new JsonObject { ["orgunit"] = "HQ" });
        // The answer echoes the chosen code, and the SelectedOrgUnit cookie stores it for later
        // requests.
        Assert.Equal("{\"status\":\"ok\",\"info\":\"HQ\"}", await selected.Content.ReadAsStringAsync());
        Assert.Contains(selected.Headers.GetValues("Set-Cookie"), c => c.StartsWith("SelectedOrgUnit=HQ"));
        var sessions = (await App.GetAsync(admin, "/api/orgunit"))["userSessions"]!["sessionList"]!["values"]!.AsArray();
        Assert.Equal("HQ", (string?)Assert.Single(sessions)!["orgUnitCode"]);
        // Exactly one session entry records the selection, and it has no applicationID member at
        // all.
        Assert.False(sessions[0]!.AsObject().ContainsKey("applicationID"));

        await App.PostAsync(admin, "/api/orgunit/selected", new JsonObject { ["orgunit"] = "all" });
        sessions = (await App.GetAsync(admin, "/api/orgunit"))["userSessions"]!["sessionList"]!["values"]!.AsArray();
        // The lowercase selection "all" is stored with the code "All".
        Assert.Equal("All", (string?)Assert.Single(sessions)!["orgUnitCode"]);

        // A second client on the same App signs in as clerk, so clerk's org unit rows apply and
        // the admin's do not.
        var clerk = await app.SignInAsync("clerk", App.ClerkPassword);
        var granted = await App.PostAsync(clerk, "/api/orgunit/selected", new JsonObject { ["orgunit"] = "BR1" });
        Assert.Equal("{\"status\":\"ok\",\"info\":\"BR1\"}", granted.ToJsonString());
        var refused = await App.PostAsync(clerk, "/api/orgunit/selected", new JsonObject { ["orgunit"] = "BR2" });
        // Refusing a unit does not just fail: resultObj tells the caller to overwrite its
        // selection with BR1, the unit clerk is allowed and has as default.
        Assert.Equal("overwrite", (string?)refused["resultObj"]!["action"]);
        Assert.Equal("BR1", (string?)refused["resultObj"]!["orgunitcode"]);
    }

    [Fact]
    public async Task TaskStatusAnswersForARegisteredTask()
    {
        using var app = new App();
        // The endpoint finds this task, so the instance taken from the container is the same one
        // the API reads.
        var tracker = app.Services.GetRequiredService<QXTaskTrackerService>();
        tracker.CreateTask("job-1", "export");
        tracker.UpdateTask("job-1", TaskTrackerStatus.Working, "half way");
        var client = app.CreateClient();

        var found = await App.GetAsync(client, "/api/tasktracker/status/job-1");
        // The status enum is written by name, and sessionid echoes the task id from the route.
        Assert.Equal("{\"status\":\"ok\",\"resultObj\":{\"message\":\"half way\",\"status\":\"Working\",\"sessionid\":\"job-1\"}}", found.ToJsonString());
        var missing = await App.GetAsync(client, "/api/tasktracker/status/job-2");
        Assert.Equal("No task found for the given session ID.", (string?)missing["info"]);
    }
}
