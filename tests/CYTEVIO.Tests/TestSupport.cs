using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;

// The program keeps its services in static settings, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CYTEVIO.Tests;

/// <summary>
/// The real database that db/setup.sh makes, reached the way src/appsettings.json reaches it.
/// </summary>
public static class Db
{
    public const string ConnectionString = "Host=127.0.0.1;Port=5432;Database=cytevio;Username=cytevio;Password=cytevio";

    /// <summary>
    /// Empties the program's own tables; the Identity users and roles stay.
    /// </summary>
    public static void Reset()
    {
        Exec("truncate systemconfig, docrunningformat, docform, userpermission, users, orgunit, orgunitconfig, orgunituser, userlogbook, docseq restart identity");
    }

    public static void Exec(string sql, params object[] values)
    {
        using var cmd = Command(sql, values);
        cmd.ExecuteNonQuery();
    }

    public static object? Scalar(string sql, params object[] values)
    {
        using var cmd = Command(sql, values);
        return cmd.ExecuteScalar();
    }

    private static readonly NpgsqlDataSource Source = NpgsqlDataSource.Create(ConnectionString);

    private static NpgsqlCommand Command(string sql, object[] values)
    {
        var cmd = Source.CreateCommand(sql);
        for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("p" + i, values[i]);
        return cmd;
    }
}

/// <summary>
/// The started program, with an Admin user and a plain User seeded through its SeedUsers setting.
/// </summary>
public class App : WebApplicationFactory<Program>
{
    public const string AdminPassword = "Admin#2026";
    public const string ClerkPassword = "Clerk#2026";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("SeedUsers:0:UserName", "admin");
        builder.UseSetting("SeedUsers:0:Password", AdminPassword);
        builder.UseSetting("SeedUsers:0:Role", QXUserRole.Admin);
        builder.UseSetting("SeedUsers:1:UserName", "clerk");
        builder.UseSetting("SeedUsers:1:Password", ClerkPassword);
        builder.UseSetting("SeedUsers:1:Role", QXUserRole.User);
    }

    /// <summary>
    /// A client that keeps cookies, signed in through POST /api/auth.
    /// </summary>
    public async Task<HttpClient> SignInAsync(string login, string password)
    {
        var client = CreateClient();
        var reply = await PostAsync(client, "/api/auth", new JsonObject { ["login"] = login, ["password"] = password });
        Assert.Equal("ok", (string?)reply["status"]);
        return client;
    }

    public static async Task<JsonObject> PostAsync(HttpClient client, string url, JsonObject body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        return (JsonObject)JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    public static async Task<JsonObject> GetAsync(HttpClient client, string url)
    {
        return (JsonObject)JsonNode.Parse(await client.GetStringAsync(url))!;
    }
}
