/*
 * Exercises the data services directly rather than over HTTP: document numbering, document
 * sequence ids, the runtime caches of settings and master tables, permission checks, the user
 * logbook, document processing, the background queues, the task tracker and the cache. Most tests
 * build App and call CreateClient without using the client before they reach the static
 * QXAppsetting members, and they rely on that order; tests that touch stored rows call Db.Reset
 * first. RegisterInvoice gives numbering and DocSeq a document table to work on. PrincipalAsync
 * turns a seeded identity user into the ClaimsPrincipal that the authorization and page code read.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.DependencyInjection;

namespace CYTEVIO.Tests;

public class DataServiceTests
{
    /// <summary>
    /// Registers an invoice table as a document data id, beside the program's own ids.
    /// </summary>
    private static void RegisterInvoice()
    {
        // "if not exists" lets the table survive from earlier runs. The truncate with restart
        // identity then empties it and restarts ids at 1, so docno scans and sequence ids begin
        // fresh.
        Db.Exec("create table if not exists invoice (id serial primary key, docno varchar(50), iscancel int not null default 0)");
        Db.Exec("truncate invoice restart identity");
        // The built-in list is copied and Invoice is appended, so the program's own data ids stay
        // registered when InitialSystemDataID takes the whole list.
        var ids = new List<DataIDItem>(QXSystemDataID.Lists) { new() { ID = "Invoice", TableName = "invoice", DataType = DataIDType.Document } };
        QXAppsetting.RuntimeData.InitialSystemDataID(ids);
    }

    private static async Task<ClaimsPrincipal> PrincipalAsync(App app, string userName)
    {
        // A new scope is needed because SignInManager is resolved from a scope. The named user
        // must exist, or null would reach CreateUserPrincipalAsync.
        var scope = app.Services.CreateScope();
        var signIn = scope.ServiceProvider.GetRequiredService<SignInManager<IdentityUser>>();
        return await signIn.CreateUserPrincipalAsync((await signIn.UserManager.FindByNameAsync(userName))!);
    }

    [Fact]
    public void RunningDocNumberFollowsTheFormatAndTheHighestNumber()
    {
        Db.Reset();
        // IV and DD share a format and apply to every org unit, while BR applies only to BR1.
        // Tracing @YYMM#### for group IV on 2026-12-14: @ becomes IV, YYMM becomes 2612, and ####
        // becomes a four-digit running number, which gives IV26120001.
        Db.Exec("insert into docrunningformat (dataid, docgroup, docformat, orgunit) values ('Invoice', 'IV', '@YYMM####', ''), ('Invoice', 'BR', '@-YYMMDD-###', 'BR1'), ('Invoice', 'DD', '@YYMM####', '')");
        using var app = new App();
        app.CreateClient();
        RegisterInvoice();
        var generator = new DocGenerator();

        Assert.Equal("IV26120001", generator.RunningDocNumber("Invoice", "IV", "2026-12-14", ""));
        Db.Exec("insert into invoice (docno) values ('IV26120007'), ('IV26110042')");
        // The highest stored number with the prefix IV2612 is 0007, so the next one is 0008.
        // IV26110042 carries a different month prefix and does not count.
        Assert.Equal("IV26120008", generator.RunningDocNumber("Invoice", "IV", "2026-12-14", ""));
        // When a last number is passed in, it is what gets incremented (0020 gives 0021), ahead of
        // the higher numbers in the table.
        Assert.Equal("IV26120021", generator.RunningDocNumber("Invoice", "IV", "2026-12-14", "IV26120020"));
        // A group with no format yields an empty string rather than an exception.
        Assert.Equal("", generator.RunningDocNumber("Invoice", "XX", "2026-12-14", ""));
        // DD has the same format as IV but no stored numbers, so it starts at 0001 even though IV
        // numbers exist.
        Assert.Equal("DD26120001", generator.RunningDocNumber("Invoice", "DD", "2026-12-14", ""));

        generator.DataID = "Invoice";
        // PrepareRunningDocNo loads the formats for org unit BR1 under the DataID set above and
        // returns how many it found: one, the BR row.
        Assert.Equal(1, generator.PrepareRunningDocNo("BR1"));
        // With the data id prepared, an empty data id falls back to it. @-YYMMDD-### traces to
        // BR-261214-001.
        Assert.Equal("BR-261214-001", generator.RunningDocNumber("", "BR", "2026-12-14", ""));
        // Naming the same data id keeps the org unit's formats.
        Assert.Equal("BR-261214-001", generator.RunningDocNumber("Invoice", "BR", "2026-12-14", ""));
        // After the preparation only BR is held. That is why the unparsable case below uses a new
        // generator: this one has no IV format.
        Assert.Equal(["BR"], generator.RunningDocGroup.Keys);

        // A stored number that does not parse gives no number, not a restart at one.
        Db.Exec("insert into invoice (docno) values ('IV2612X001')");
        Assert.Equal("", new DocGenerator().RunningDocNumber("Invoice", "IV", "2026-12-14", ""));
    }

    [Fact]
    public async Task DocSeqGivesOneIdADocumentNumber()
    {
        Db.Reset();
        using var app = new App();
        app.CreateClient();
        RegisterInvoice();

        // Each new document number gets a positive id of its own.
        int first = await DocSeq.CreateDoc("IV26120001", "Invoice");
        int second = await DocSeq.CreateDoc("IV26120002", "Invoice");
        Assert.True(first > 0);
        Assert.NotEqual(first, second);
        // Asking again for a known number returns its existing id rather than a new one.
        Assert.Equal(first, await DocSeq.CreateDoc("IV26120001", "Invoice"));
        // An empty document number gives -1. An unregistered data id throws, and ThrowsAsync
        // demands exactly Exception, not a subclass.
        Assert.Equal(-1, await DocSeq.CreateDoc("", "Invoice"));
        await Assert.ThrowsAsync<Exception>(() => DocSeq.CreateDoc("IV26120001", "Unregistered"));
    }

    [Fact]
    public async Task RuntimeDataLoadsSettingsFormsMasterTablesPermissionsAndProfiles()
    {
        Db.Reset();
        // Only the config and convert-unit types reach QXConfig; the ui row is not loaded, as the
        // null lookup below shows.
        Db.Exec("insert into systemconfig (configkey, configvalue, configtype) values ('tax', '7', 'config'), ('kg', '1000', 'convert-unit'), ('theme', 'dark', 'ui')");
        Db.Exec("insert into docrunningformat (dataid, docgroup, docformat) values ('Invoice', 'IV', '@YYMM####')");
        // Forms are looked up by their id as a string. The cancelled form, id 2, is not found.
        Db.Exec("insert into docform (dataid, name, filename, isdefault, iscancel) values ('Invoice', 'Invoice A4', 'invoice.json', 1, 0), ('Invoice', 'Old', 'old.json', 0, 1)");
        Db.Exec("insert into orgunit (code, name) values ('HQ', 'Head office'), ('BR1', 'Branch 1')");
        // The login name is stored as Clerk, yet the profile is found under CLERK, and the stored
        // dateformat 2 comes back as "ymd".
        Db.Exec("insert into users (userid, loginname, name, calendartype, dateformat) values ('u-clerk', 'Clerk', 'Clerk One', 'th', 2)");
        // The u-other row lets the reload below show that loading one user's permissions leaves
        // other users' entries alone.
        Db.Exec("insert into userpermission (userid, dataid, permission) values ('u-clerk', 'OrgUnit', 1), ('u-other', 'OrgUnit', 1)");
        using var app = new App();
        app.CreateClient();
        var data = QXAppsetting.RuntimeData;

        Assert.Equal("7", QXConfig.GetConfigValue("tax"));
        Assert.Equal("1000", QXConfig.GetConfigValue("kg"));
        Assert.Null(QXConfig.GetConfigValue("theme"));
        Assert.Equal("@YYMM####", Assert.Single(data.DocRunningList).DocFormat);
        Assert.True(data.TryGetDocForm("1", out var form));
        Assert.Equal("invoice.json", form!.FileName);
        Assert.False(data.TryGetDocForm("2", out _));

        // A master table is absent until LoadMasterTable runs, and the load returns the number of
        // rows it read.
        Assert.Null(data.Get(QXSystemDataID.OrgUnit));
        Assert.Equal(2, data.LoadMasterTable(QXSystemDataID.OrgUnit));
        Assert.Equal("Head office", data.GetNameFromCode("OrgUnit", "HQ"));
        Assert.Equal("Branch 1", data.GetNameFromID("OrgUnit", 2));
        Assert.Equal(2, data.GetIDFromCode("OrgUnit", "BR1"));
        Assert.Equal(-1, data.GetIDFromCode("OrgUnit", "XX"));
        // An empty code succeeds with a null id, meaning no reference is stored. An unknown code
        // fails instead.
        Assert.True(data.TryGetIDForSave("OrgUnit", "", out var none) && none == null);
        Assert.True(data.TryGetIDForSave("OrgUnit", "HQ", out var hq) && hq == 1);
        Assert.False(data.TryGetIDForSave("OrgUnit", "XX", out _));
        Assert.True(data.GetCodeNameFromID("OrgUnit", 1, out var code, out var name) && code == "HQ" && name == "Head office");
        // A failed lookup still sets the out code, to an empty string, so the earlier "HQ" is
        // overwritten.
        Assert.False(data.GetCodeNameFromID("OrgUnit", 99, out code, out _));
        Assert.Equal("", code);
        Assert.Equal("BR1", data.GetCodeFromID("OrgUnit", 2));
        // The select list starts with an empty entry and then lists the codes sorted, not in
        // insert order.
        Assert.Equal(["", "BR1", "HQ"], data.FillSelectItem("OrgUnit").Select(i => i.Value));
        // Index 2 is HQ because of the leading empty entry, and the extended text joins the code
        // and name with " : ".
        Assert.Equal("HQ : Head office", data.FillSelectItemEx<MasterTableItem>("OrgUnit")[2].Text);

        Db.Exec("delete from userpermission where userid = 'u-clerk'");
        Db.Exec("insert into userpermission (userid, dataid, permission) values ('u-clerk', 'Invoice', 3)");
        data.LoadUserPermission("u-clerk");
        // After the old row is deleted, the reload for u-clerk holds only the Invoice entry, and
        // the stored 3 reads back as Read | Create.
        Assert.Equal(QXPermissionFlag.Read | QXPermissionFlag.Create, Assert.Single(data.UserPermissionList.Values, p => p.UserID == "u-clerk").Permission);
        Assert.Single(data.UserPermissionList.Values, p => p.UserID == "u-other");

        var clerk = QXUserProfiles.Get("CLERK")!;
        Assert.Equal("Clerk One", clerk.FullName);
        Assert.Equal("ymd", clerk.DateFormat);
        // admin has the admin role; clerk and an unknown user do not, and an unknown user gives
        // false rather than an error.
        Assert.True(await QXUserProfiles.IsAdminRoleAsync("admin"));
        Assert.False(await QXUserProfiles.IsAdminRoleAsync("clerk"));
        Assert.False(await QXUserProfiles.IsAdminRoleAsync("nobody"));
        Assert.Equal([QXUserRole.User], await QXUserProfiles.GetUserRolesAsync("clerk"));
    }

    [Fact]
    public async Task PermissionCheckFollowsTheUsersFlags()
    {
        Db.Reset();
        using var app = new App();
        app.CreateClient();
        var clerk = await PrincipalAsync(app, "clerk");
        var admin = await PrincipalAsync(app, "admin");
        // Permission rows are keyed by the identity user id taken from the NameIdentifier claim,
        // not by the login name.
        string clerkId = clerk.FindFirstValue(ClaimTypes.NameIdentifier)!;
        Db.Exec("insert into userpermission (userid, dataid, permission) values (@p0, 'Invoice', @p1)", clerkId, (int)(QXPermissionFlag.Read | QXPermissionFlag.Print));
        // The rows are loaded into runtime data explicitly, so the authorization handler sees the
        // flags inserted just above.
        QXAppsetting.RuntimeData.LoadUserPermission(clerkId);
        var invoice = new AspNetUserAuthorization { DataID = "Invoice" };

        Assert.True((await QXAppsetting.AuthorizationService.AuthorizeAsync(clerk, invoice, Operations.Read)).Succeeded);
        Assert.True((await QXAppsetting.AuthorizationService.AuthorizeAsync(clerk, invoice, Operations.Print)).Succeeded);
        Assert.False((await QXAppsetting.AuthorizationService.AuthorizeAsync(clerk, invoice, Operations.Update)).Succeeded);
        // A data id with no permission row is refused even for Read.
        Assert.False((await QXAppsetting.AuthorizationService.AuthorizeAsync(clerk, new AspNetUserAuthorization { DataID = "Other" }, Operations.Read)).Succeeded);
        // admin passes Delete on Invoice with no permission row of its own.
        Assert.True((await QXAppsetting.AuthorizationService.AuthorizeAsync(admin, invoice, Operations.Delete)).Succeeded);
    }

    /// <summary>
    /// Binds the page base to the Invoice data id, which every log entry the page writes carries.
    /// </summary>
    private class InvoicePage() : QXBasePageModel("Invoice");

    [Fact]
    public async Task LogbookWritesAPagesEntriesForTheSignedInUser()
    {
        Db.Reset();
        using var app = new App();
        app.CreateClient();
        // The page reads the signed-in user from its HttpContext, so the entries get clerk's name
        // and user id.
        var page = new InvoicePage { PageContext = new PageContext { HttpContext = new DefaultHttpContext { User = await PrincipalAsync(app, "clerk") } } };

        // Oversized values are cut: the 60-character code to 50 and the 300-character remark to
        // 255. With no key given, datakey is stored as -1, as checked on row 1.
        await page.AddCreateLog(new string('C', 60), new string('r', 300));
        await page.AddUpdateLog("IV1", 7);
        await page.AddDeleteLog("IV1", 7);
        await page.AddCancelLog("IV1", 7);
        await page.AddLog("IV1", 7, "print");
        // A call with an empty data code writes nothing: six page calls leave only five Invoice
        // rows.
        await page.AddLog("", 7, "print");
        // A direct AddLogAsync cuts the 70-character work type to 50 but keeps the 60-character
        // data code whole, unlike the page path.
        await UserLogbook.AddLogAsync(new LogData { DataID = "auth", WorkType = new string('w', 70), DataCode = new string('d', 60), UserName = "clerk" });

        Assert.Equal(5L, Db.Scalar("select count(*) from userlogbook where dataid = 'Invoice' and username = 'clerk' and userid is not null"));
        Assert.Equal("create,update,delete,cancel,print", Db.Scalar("select string_agg(worktype, ',' order by id) from userlogbook where dataid = 'Invoice'"));
        // PostgreSQL's length() returns int while datakey is bigint, so the expected boxed values
        // are 50, 255 and -1L.
        Assert.Equal(new object[] { 50, 255, -1L }, new[] { Db.Scalar("select length(datacode) from userlogbook where id = 1"), Db.Scalar("select length(remark) from userlogbook where id = 1"), Db.Scalar("select datakey from userlogbook where id = 1") });
        Assert.Equal(new object[] { 50, 60 }, new[] { Db.Scalar("select length(worktype) from userlogbook where dataid = 'auth'"), Db.Scalar("select length(datacode) from userlogbook where dataid = 'auth'") });

        // A log database that PrepareLogBook names takes the entries: here a schema of its own.
        Db.Exec("create schema if not exists logdb; create table if not exists logdb.userlogbook (like public.userlogbook including all); truncate logdb.userlogbook");
        // The first connection string takes the log entries; the second is the main database.
        // Clearing LogDB in finally sends later tests' entries back to the main database.
        UserLogbook.PrepareLogBook(Db.ConnectionString + ";Search Path=logdb", Db.ConnectionString);
        try { await UserLogbook.AddLogAsync(new LogData { DataID = "auth", WorkType = "login", UserName = "apart" }); }
        finally { UserLogbook.LogDB = null; }
        Assert.Equal(new object[] { 1L, 0L }, new[] { Db.Scalar("select count(*) from logdb.userlogbook"), Db.Scalar("select count(*) from public.userlogbook where username = 'apart'") });
    }

    private class InvoiceWorker : QXDocProcessWorker
    {
        /// <summary>
        /// Counts UpdateDocCounterAsync calls. Result is what ExecuteTaskAsync returns, and a value
        /// of zero or less also records an error.
        /// </summary>
        public int Counted;
        public int Result = 1;
        public override Task<int> UpdateDocCounterAsync() => Task.FromResult(++Counted);
        public override Task<int> ExecuteTaskAsync()
        {
            if (Result <= 0) SetLastError("stock too low for " + ProcessParam!.DocNo);
            return Task.FromResult(Result);
        }
    }

    private class InvoiceProcess : QXDocProcess
    {
        public InvoiceWorker Worker = new() { DataID = "Invoice" };
        /// <summary>
        /// Registers the single worker for Invoice; the dispatch below matches it against each
        /// request's DataID.
        /// </summary>
        public override void PrepareProcessWorkers() => AddWorker(Worker);
    }

    [Fact]
    public async Task DocProcessDispatchesToTheWorkerOfTheDataId()
    {
        var process = new InvoiceProcess();
        process.PrepareProcessWorkers();

        // DataID is matched without regard to case: both INVOICE and invoice reach the Invoice
        // worker.
        Assert.Equal(1, await process.StartProcessAsync(new DocProcessParameter { DataID = "INVOICE", DocNo = "IV1" }));
        Assert.Equal(1, process.Worker.Counted);
        // After DisableUpdateDocCounter the counter stays at 1, and the worker's negative result
        // comes back together with its error text through process.LastError.
        process.Worker.DisableUpdateDocCounter();
        process.Worker.Result = -1;
        Assert.Equal(-1, await process.StartProcessAsync(new DocProcessParameter { DataID = "invoice", DocNo = "IV2" }));
        Assert.Equal(1, process.Worker.Counted);
        Assert.Equal("stock too low for IV2", process.LastError);
        // An unknown data id returns -1 and names the data id in LastError.
        Assert.Equal(-1, await process.StartProcessAsync(new DocProcessParameter { DataID = "Receipt" }));
        Assert.Equal("No worker found for DataID: Receipt", process.LastError);
    }

    [Fact]
    public async Task BackgroundQueuesRunTheirItemsPastOneThatThrows()
    {
        using var app = new App();
        app.CreateClient();
        var high = new TaskCompletionSource<string>();
        var low = new TaskCompletionSource<string>();

        // Each queue first gets an item that throws, then one that completes a
        // TaskCompletionSource. The later item can finish only if the queue keeps running after
        // the failure.
        await QXAppsetting.BgQueue.QueueBackgroundWorkItemAsync(_ => throw new InvalidOperationException("broken item"));
        await QXAppsetting.BgQueue.QueueBackgroundWorkItemAsync(_ => { high.SetResult("high"); return ValueTask.CompletedTask; });
        await QXAppsetting.BgQueueLow.QueueBackgroundWorkItemAsync(_ => throw new InvalidOperationException("broken item"));
        await QXAppsetting.BgQueueLow.QueueBackgroundWorkItemAsync(_ => { low.SetResult("low"); return ValueTask.CompletedTask; });

        // WaitAsync fails the test after ten seconds instead of hanging when a queue stalls.
        Assert.Equal("high", await high.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("low", await low.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void TaskTrackerKeepsTasksAndClampedProgress()
    {
        var tracker = new QXTaskTrackerService();
        tracker.CreateTask("t1", "import");
        tracker.UpdateTask("t1", TaskTrackerStatus.Finished, "done");
        Assert.True(tracker.TryGetTask("t1", out var task));
        // The status is exposed as its enum name in StatusText.
        Assert.Equal(("Finished", "done"), (task!.StatusText, task.Message));

        tracker.CreatePendingCount("t1", 10);
        // A second CreatePendingCount for the same id keeps the existing total of 10 rather than
        // taking 99.
        Assert.Equal(10, tracker.CreatePendingCount("t1", 99).TotalProcessCount);
        // UpdateProcessCount adds a delta and clamps to the range 0 to the total: 8 leaves 2
        // pending, +5 would make 13 and stops at 10, and -20 stops at 0.
        Assert.Equal(2, tracker.UpdateProcessCount("t1", 8).PendingCount);
        Assert.Equal(10, tracker.UpdateProcessCount("t1", 5).ProcessedCount);
        Assert.Equal(0, tracker.UpdateProcessCount("t1", -20).ProcessedCount);
        // An id with no entry gets one created on the fly, with a total of 3.
        Assert.Equal(3, tracker.UpdateProcessCount("t2", 3).TotalProcessCount);

        tracker.CreateTask("old").CreatedTime = DateTime.UtcNow.AddHours(-2);
        tracker.GetPendingCount("t2")!.LastUpdateTime = DateTime.UtcNow.AddHours(-2);
        // Entries back-dated two hours are dropped and the fresh t1 entries stay. Removing returns
        // true when an entry existed.
        tracker.Cleanup(60);
        Assert.Equal(["t1"], tracker.Tasks.Select(t => t.TaskId));
        Assert.Equal(["t1"], tracker.TaskPendingInfos.Select(t => t.TaskId));
        Assert.True(tracker.RemoveTask("t1") && tracker.RemovePendingCount("t1"));
        Assert.Null(tracker.GetTask("t1"));

        // Progress reported from many threads at once loses no step.
        tracker.CreatePendingCount("many", 20000);
        Parallel.For(0, 20000, _ => tracker.UpdateProcessCount("many", 1));
        // The total equals the number of steps, so the clamp never hides a lost update.
        Assert.Equal(20000, tracker.GetPendingCount("many")!.ProcessedCount);
    }

    [Fact]
    public async Task CacheCountsAtomicallyAndFillsOnce()
    {
        using var app = new App();
        app.CreateClient();

        // A hundred concurrent increments must total exactly 100. Decrease and Reset return the
        // new value, and GetCounter gives the supplied default for a key it does not know.
        await Task.WhenAll(Enumerable.Range(0, 100).Select(_ => Task.Run(() => QXCache.Increase("hits"))));
        Assert.Equal(100, QXCache.GetCounter("hits"));
        Assert.Equal(95, QXCache.Decrease("hits", 5));
        Assert.Equal(0, QXCache.Reset("hits"));
        Assert.Equal(-1, QXCache.GetCounter("missing", -1));

        int calls = 0;
        Func<Task<string>> load = () => Task.FromResult("value " + ++calls);
        Assert.Equal("value 1", await QXCache.Get().GetAndSetAsync("rates", load));
        // The second call is served from the cache, so the loader runs once.
        Assert.Equal("value 1", await QXCache.Get().GetAndSetAsync("rates", load));
        Assert.Equal(1, calls);
        int runs = 0;
        Func<Task<int>> answer = () => Task.FromResult(42 + runs++);
        Assert.Equal(42, await QXCache.Get().GetAndSetAsync("n", answer));
        // The same holds for a value type: the loader would now return 43, but the cached 42 comes
        // back.
        Assert.Equal(42, await QXCache.Get().GetAndSetAsync("n", answer));
        Assert.Equal(1, runs);
    }
}
