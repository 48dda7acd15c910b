/*
 * Resets the database, seeds one org unit and one company setting, starts the program, and checks
 * that GET /api/auth answers ok and that the static settings hold both seeded rows.
 */
namespace CYTEVIO.Tests;

public class StartTests
{
    [Fact]
    public async Task StartLoadsTheProgramAndAnswersPing()
    {
        Db.Reset();
        Db.Exec("insert into orgunit (code, name) values ('HQ', 'Head office')");
        Db.Exec("insert into systemconfig (configkey, configvalue, configtype) values ('company', 'Cytevio Ltd', 'config')");
        using var app = new App();
        var client = app.CreateClient();

        Assert.Equal("{\"status\":\"ok\",\"info\":\"\"}", await client.GetStringAsync("/api/auth"));
        Assert.Equal("Cytevio Ltd", QXConfig.GetConfigValue("company"));
        // Assert.Single fails unless exactly one org unit was loaded.
        Assert.Equal("HQ", Assert.Single(QXAppsetting.OrgUnit.OrgList).Code);
        Assert.True(QXAppsetting.RuntimeData.IsPrepare);
    }
}
