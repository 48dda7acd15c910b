/*
 * Runs the app against a reset database and pages the OrgUnit search through /api/qxsearch as the
 * seeded admin. It checks paging numbers, the unpaged result, an unknown search id, and that a
 * client that is not signed in is refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;

namespace CYTEVIO.Tests;

public class SearchTests
{
    [Fact]
    public async Task SearchReturnsAPageOfTheRegisteredTable()
    {
        Db.Reset();
        Db.Exec("insert into orgunit (code, name) values ('U5', 'Five'), ('U3', 'Three'), ('U1', 'One'), ('U4', 'Four'), ('U2', 'Two')");
        // The cancelled row is left out, so totalcount is 5, not 6.
        Db.Exec("insert into orgunit (code, name, iscancel) values ('U0', 'Cancelled', 1)");
        using var app = new App();
        var client = await app.SignInAsync("admin", App.AdminPassword);

        // pageindex starts at 0: the codes ordered U1 to U5, in pages of 2, put U3 and U4 on page
        // 1, and pagecount is 5 / 2 rounded up, which is 3.
        var page = await App.PostAsync(client, "/api/qxsearch", new JsonObject { ["searchid"] = "OrgUnit", ["pagesize"] = 2, ["pageindex"] = 1 });
        Assert.Equal("ok", (string?)page["status"]);
        Assert.Equal(5, (int)page["totalcount"]!);
        Assert.Equal(3, (int)page["pagecount"]!);
        Assert.Equal(2, (int)page["pagesize"]!);
        Assert.Equal(1, (int)page["pageindex"]!);
        Assert.Equal(["U3", "U4"], page["values"]!.AsArray().Select(v => (string?)v!["code"]));

        // disablepaging returns all 5 rows despite pagesize 2.
        var all = await App.PostAsync(client, "/api/qxsearch", new JsonObject { ["searchid"] = "OrgUnit", ["pagesize"] = 2, ["disablepaging"] = true });
        Assert.Equal(5, all["values"]!.AsArray().Count);

        var unknown = await App.PostAsync(client, "/api/qxsearch", new JsonObject { ["searchid"] = "Nothing" });
        Assert.Equal("No search worker found for the provided parameters.", (string?)unknown["info"]);

        // Redirects are not followed, so a sign-in redirect shows up as a non-OK status, like a
        // 401 would.
        var signedOut = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var refused = await signedOut.PostAsJsonAsync("/api/qxsearch", new JsonObject { ["searchid"] = "OrgUnit" });
        Assert.NotEqual(HttpStatusCode.OK, refused.StatusCode);
    }
}
