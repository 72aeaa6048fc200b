/*
 * Checks how single log lines are parsed and classified: which lines are kept and what fields they
 * show, how agents and runs of 404s are sorted into bot groups, and what counts as a page or a
 * download.
 */
namespace LogAnalyzer.Tests;

public class RuleTests
{
    [Fact]
    public void Log_lines_keep_their_own_date_and_dash_fields_and_skip_what_does_not_match()
    {
        using var app = new App();
        var day = DateTime.Today.AddDays(-1);
        var stamp = day.ToString("dd/MMM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // Of these five lines only the first two parse; the others lack the referrer and agent
        // fields, are not log lines at all, or have an unquoted request.
        app.AddPasted(
            $"2001:4860:4860::8888 - - [{stamp}:00:30:00 +0200] \"GET /docs/manual.pdf?v=2 HTTP/2.0\" - - \"-\" \"curl/8.5.0\"",
            $"203.0.113.9 - - [{stamp}:23:59:00 -0500] \"-\" 400 0 \"-\" \"-\"",
            $"203.0.113.9 - - [{stamp}:10:00:00 +0000] \"GET / HTTP/1.1\" 200 10",
            "not a log line",
            $"203.0.113.9 - - [{stamp}:10:00:00 +0000] GET / HTTP/1.1 200 10 \"-\" \"-\"");
        app.Choose("Cały okres");
        var log = app.Page("Dziennik");
        Assert.Equal(2, log.Count);
        // Both lines keep the stamp's own date, although 00:30 at +0200 falls on the day before in
        // UTC and 23:59 at -0500 on the day after.
        Assert.All(log, row => Assert.Equal(day.ToString("yyyy-MM-dd"), row[0]));
        // IPv6 is cut to three groups and an ellipsis, and a dash status shows as 0.
        Assert.Contains(["2001:4860:4860:…", "GET", "/docs/manual.pdf?v=2", "0"], log.Select(r => r.Skip(1).Take(4).ToArray()));
        Assert.Contains(["203.0.113.xxx", "-", "", "400"], log.Select(r => r.Skip(1).Take(4).ToArray()));
    }

    [Fact]
    public void Bots_are_classified_and_an_ip_probing_many_missing_paths_is_a_scanner()
    {
        using var app = new App();
        var lines = new List<string>
        {
            Log.Line("66.249.66.1", 0, "/", agent: "Mozilla/5.0 (compatible; Googlebot/2.1)"),
            Log.Line("54.36.148.1", 0, "/", agent: "Mozilla/5.0 (compatible; AhrefsBot/7.0)"),
            Log.Line("1.2.3.4", 0, "/", agent: "python-requests/2.31"),
            Log.Line("5.6.7.8", 0, "/", agent: "FooCrawler/1.0"),
            Log.Line("9.9.9.9", 0, "/.env", 404),
            Log.Line("10.0.0.1", 0, "/", second: 59),
        };
        lines.AddRange(Enumerable.Range(0, 16).Select(i => Log.Line("10.0.0.1", 0, "/probe" + i % 12 + ".txt", 404, second: i)));
        lines.AddRange(Enumerable.Range(0, 15).Select(i => Log.Line("10.0.0.2", 0, "/missing" + i + ".png", 404, second: i)));
        app.AddPasted(lines.ToArray());
        var bots = app.Page("Boty i skanery").ToDictionary(r => r[0], r => r[1]);
        Assert.Equal("18", bots["Skanery"]);
        Assert.Equal("15", bots["Ludzie"]);
        Assert.Equal("1", bots["Wyszukiwarki"]);
        Assert.Equal("1", bots["Narzędzia SEO"]);
        Assert.Equal("1", bots["Skrypty i klienci HTTP"]);
        Assert.Equal("1", bots["Inne boty"]);
        App.DoubleClick(app.Grid, App.Rows(app.Grid).FindIndex(r => r[0] == "Inne boty"));
        Assert.Contains(App.Rows(app.Grid), r => r[0] == "    ↳ FooCrawler");
    }

    [Fact]
    public void Pages_are_successful_html_requests_and_downloads_are_answered_files()
    {
        using var app = new App();
        app.AddPasted(
            Log.Line("203.0.113.1", 0, "/"),
            Log.Line("203.0.113.1", 0, "/shop.php?id=3", second: 1),
            Log.Line("203.0.113.1", 0, "/old.htm", 304, second: 2),
            Log.Line("203.0.113.1", 0, "/gone", 404, second: 3),
            Log.Line("203.0.113.1", 0, "/app.js", second: 4),
            Log.Line("203.0.113.1", 0, "/get/tool.zip?mirror=1", second: 5),
            Log.Line("203.0.113.1", 0, "/get/tool.zip", 206, second: 6),
            Log.Line("203.0.113.1", 0, "/get/missing.zip", 404, second: 7),
            Log.Line("203.0.113.1", 0, "/get/notes.txt", second: 8));
        // The tiles show three pages and two downloads: both tool.zip answers, 200 and 206, count
        // as downloads, while the missing zip and the text file do not.
        Assert.Equal("3", app.Tiles[2]);
        Assert.Equal("2", app.Tiles[4]);
        // The query string is dropped, so both tool.zip requests share one row.
        Assert.Equal(["tool.zip", "ZIP", "2", "2"], app.Page("Pobrania").Single());
    }
}
