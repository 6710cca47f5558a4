// Drives the started host (stubs/start) over HTTP, with cookies, as the browser does.
using System.Net;
using System.Text.Json;
using Npgsql;
using Xunit;

public class MigrationTests
{
    /// <summary>
    /// Its default handler keeps cookies, so the session the app builds on connect carries over to
    /// later posts; xUnit makes a new instance for each test, so each test starts without one.
    /// </summary>
    readonly HttpClient browser = new() { BaseAddress = new Uri("http://127.0.0.1:8080/") };

    /// <summary>
    /// Runs SQL on a new connection; values bind in order to $1, $2 and so on, and each row comes
    /// back as its columns joined by '|', with a NULL giving an empty string, so (Alpha, 2, NULL)
    /// reads Alpha|2|.
    /// </summary>
    static List<string> Query(string database, string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection("Host=localhost;Username=migration;Password=migration;Database=" + database);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read()) rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        return rows;
    }

    // a new source database: projects Alpha, Beta and Gamma with issues (one a parent), history, test plans and cases
    static string Source(int version)
    {
        // The GUID in N format adds 32 hex digits, so each call makes a database of its own.
        var name = $"source{version}_{Guid.NewGuid():N}";
        Query("postgres", $"CREATE DATABASE {name}");
        // Version 2 keeps its tables in a gemini schema with proj-prefixed project columns, while
        // version 4 uses gemini_ tables with project columns; the test plan and case tables are
        // gemini_ tables in both.
        var (table, project) = version == 2 ? ("gemini.", "proj") : ("gemini_", "project");
        Query(name, (version == 2 ? "CREATE SCHEMA gemini;" : "") + $@"
            CREATE TABLE {table}projects ({project}id NUMERIC(10,0), {project}code VARCHAR(20), {project}name VARCHAR(100));
            CREATE TABLE {table}issues (issueid NUMERIC(10,0), {project}id NUMERIC(10,0), parentissueid NUMERIC(10,0), summary VARCHAR(1000));
            CREATE TABLE {table}issuehistory (historyid NUMERIC(10,0), issueid NUMERIC(10,0), history VARCHAR(4000));
            CREATE TABLE gemini_testplans (planid NUMERIC(10,0), projectid NUMERIC(10,0), planname VARCHAR(100));
            CREATE TABLE gemini_testcases (caseid NUMERIC(10,0), planid NUMERIC(10,0), issueid NUMERIC(10,0));
            INSERT INTO {table}projects VALUES (1, 'A', 'Alpha'), (2, 'B', 'Beta'), (3, 'C', 'Gamma');
            INSERT INTO {table}issues VALUES (10, 1, NULL, 'Parent'), (11, 1, 10, 'Child''s'), (12, 2, NULL, 'Beta issue'), (13, 3, NULL, 'Gamma issue');
            INSERT INTO {table}issuehistory VALUES (20, 11, 'edited'), (21, 12, 'beta edit');
            INSERT INTO gemini_testplans VALUES (30, 3, 'Plan'), (31, 2, 'Beta plan');
            INSERT INTO gemini_testcases VALUES (40, 30, 13), (41, 31, 12);");
        return name;
    }

    /// <summary>
    /// A body that is not JSON, such as an error page, makes Parse throw and fails the test.
    /// </summary>
    async Task<JsonElement> Post(string url, string form) => JsonDocument.Parse(await (await browser.PostAsync(url,
        new StringContent(form, null, "application/x-www-form-urlencoded"))).Content.ReadAsStringAsync()).RootElement;

    Task<JsonElement> Connect(string database, int version) =>
        Post("connect", $"serverName=127.0.0.1&databaseName={database}&username=migration&password=migration&version={version}");

    async Task<JsonElement> Migrate()
    {
        JsonElement answer = default;
        // Steps run in order and stop at the first answer whose success is false, which is
        // returned; otherwise the migrate answer is returned. The form picks template 2 and
        // projects 1 and 3, Alpha and Gamma, leaving Beta behind.
        foreach (var step in new[] { "backup", "importbackup", "migrate" })
            if (!(answer = await Post(step, "Template=2&Projects=1&Projects=3")).GetProperty("success").GetBoolean()) break;
        return answer;
    }

    [Fact]
    public async Task StartPageShowsTheAppAndItsSettings()
    {
        var page = await browser.GetStringAsync("");
        Assert.Contains("<h1>Data Migration</h1><p>Migrate Gemini Projects</p>", page);
        Assert.Contains("<option value=\"2\">Gemini 2</option>\n<option value=\"4\">Gemini 4</option>", page);
    }

    [Theory, InlineData(2), InlineData(4)]
    public async Task ConnectListsTheSourceProjectsAndTheHostTemplates(int version)
    {
        // The wizard's HTML must offer every template in the host database and each of the three
        // source projects.
        var wizard = (await Connect(Source(version), version)).GetProperty("data").GetProperty("result").GetString();
        foreach (var name in Query("host", "SELECT templatename FROM gemini_projecttemplates").Append("Alpha").Append("Beta").Append("Gamma"))
            Assert.Contains($">{name}</option>", wizard);
    }

    [Fact]
    public async Task ConnectToAMissingDatabaseAnswersItsErrorAndStoresNothing()
    {
        Assert.Contains("database \"missing\" does not exist", (await Connect("missing", 4)).GetProperty("message").GetString());
        // After the failed connect, the backup step answers 500, so nothing usable was kept from
        // it.
        Assert.Equal(HttpStatusCode.InternalServerError, (await browser.PostAsync("backup", new StringContent(""))).StatusCode);
    }

    [Theory, InlineData(2), InlineData(4)]
    public async Task MigrateCopiesTheChosenProjectsUnderNewIdsWithTheirKeysMapped(int version)
    {
        // The host's highest project and issue ids, 0 when a table is empty, so the rows the
        // migration adds are those with larger ids.
        var last = Query("host", "SELECT COALESCE(MAX(projectid), 0), (SELECT COALESCE(MAX(issueid), 0) FROM gemini_issues) FROM gemini_projects")[0].Split('|').Select(int.Parse).ToArray();
        await Connect(Source(version), version);
        Assert.Contains("<li>Alpha</li>\n        <li>Gamma</li>", (await Migrate()).GetProperty("data").GetProperty("result").GetString());
        // Columns are project, template, summary, parent summary, history and plan, so
        // Alpha|2|Parent||| is Alpha's parent issue with none of the last three. The parent join
        // counts only new issues, so Child's must point at the copied Parent. Beta's issue,
        // history and plan must not appear, and a plan is expected only from a version 4 source.
        Assert.Equal(["Alpha|2|Parent|||", "Alpha|2|Child's|Parent|edited|", "Gamma|2|Gamma issue|||" + (version == 4 ? "Plan" : "")], Query("host", @"
            SELECT p.projectname, p.templateid, i.summary, parent.summary, h.history, t.planname FROM gemini_projects p
            JOIN gemini_issues i ON i.projectid = p.projectid LEFT JOIN gemini_issues parent ON parent.issueid = i.parentissueid AND parent.issueid > $2
            LEFT JOIN gemini_issuehistory h ON h.issueid = i.issueid LEFT JOIN gemini_testcases c ON c.issueid = i.issueid
            LEFT JOIN gemini_testplans t ON t.planid = c.planid AND t.projectid = p.projectid
            WHERE p.projectid > $1 AND i.issueid > $2 ORDER BY i.issueid", last[0], last[1]));
    }

    [Fact]
    public async Task AFailingStepAnswersItsErrorAndLeavesTheHostAsItWas()
    {
        // The counts are taken before and after the run, so any rows the failed run leaves behind
        // make the test fail.
        var tables = "SELECT (SELECT COUNT(*) FROM gemini_projects), (SELECT COUNT(*) FROM gemini_issues)";
        var before = Query("host", tables);
        var source = Source(4);
        Query(source, "UPDATE gemini_issues SET summary = repeat('x', 300) WHERE issueid = 13"); // longer than the host's 255
        await Connect(source, 4);
        Assert.Equal("Export failed. Check Gemini System logs", (await Migrate()).GetProperty("message").GetString());
        Assert.Equal(before, Query("host", tables));
    }
}
