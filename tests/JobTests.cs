/*
 * Drives the whole window through App for importing, filtering and reporting stored logs. Sample
 * spreads seven requests over today and 3, 10 and 40 days ago, with varied paths, statuses,
 * referrers and agents. The expected counts follow from which of them each period or traffic
 * filter keeps. SettingsJobTests covers the excluded IP list, language and theme, and the title
 * bar, clock and scroll bars. Each test starts from a fresh data folder.
 */
using System.Reflection;
using MivoRa;

namespace LogAnalyzer.Tests;

public class JobTests
{
    const string Googlebot = "Mozilla/5.0 (compatible; Googlebot/2.1; +http://www.google.com/bot.html)";

    /// <summary>
    /// The lines are three requests from one address today (a page, a stylesheet and another page),
    /// a download and a bot request three days ago, a 404 ten days ago and a 304 forty days ago.
    /// </summary>
    static readonly string[] Sample =
    [
        Log.Line("203.0.113.5", 0, "/"),
        Log.Line("203.0.113.5", 0, "/style.css", referrer: "https://example.com/", second: 1),
        Log.Line("203.0.113.5", 0, "/about.html", referrer: "https://example.com/", second: 2),
        Log.Line("8.8.4.4", 3, "/files/setup.exe", referrer: "https://www.google.com/"),
        Log.Line("66.249.66.1", 3, "/robots.txt", agent: Googlebot),
        Log.Line("45.33.32.156", 10, "/wp-login.php", 404),
        Log.Line("1.1.1.1", 40, "/blog/", 304),
    ];

    [Fact]
    public void Pasted_logs_are_stored_once_and_an_empty_box_adds_nothing()
    {
        // This is not a using declaration because the window is disposed by hand below, before a
        // second one opens on the same folder.
        var app = new App();
        app.AddPasted(Sample);
        // The count is six, not seven, because the period at start leaves out the request from
        // forty days ago, while the stored count covers all seven.
        Assert.Equal(6, app.Requests);
        Assert.StartsWith("Zapisane: 7 wpisów", app.Info);
        var db = Path.Combine(app.Folder, "requests.jsonl");
        Assert.Equal(7, File.ReadAllLines(db).Length);
        app.AddPasted(Sample);
        app.AddPasted();
        Assert.Equal(7, File.ReadAllLines(db).Length);
        Assert.StartsWith("Zapisane: 7 wpisów", app.Info);
        app.Dispose();
        using var again = new App(app.Data);
        Assert.StartsWith("Zapisane: 7 wpisów", again.Info);
    }

    [Fact]
    public void Log_files_chosen_in_the_dialog_are_added()
    {
        using var app = new App();
        var first = Path.Combine(app.Data, "access.log");
        var second = Path.Combine(app.Data, "other.txt");
        File.WriteAllLines(first, Sample.Take(4));
        File.WriteAllLines(second, Sample.Skip(3));
        // The fourth sample line is in both files, so seven stored entries show that the overlap
        // is stored once.
        app.Answer(() => app.Click("↥  Otwórz plik .log/.txt"), "Open", $"\"{first}\" \"{second}\"");
        Assert.StartsWith("Zapisane: 7 wpisów", app.Info);
    }

    [Fact]
    public void Clear_input_empties_the_box_and_clear_logs_asks_first()
    {
        using var app = new App();
        app.AddPasted(Sample);
        app.Click("Wyczyść pole");
        Assert.Equal("", app.PasteBox.Text);
        // A non-null text means a confirmation appeared, and Cancel keeps the logs.
        Assert.NotNull(app.Answer(() => app.Click("Wyczyść logi"), "Cancel"));
        Assert.StartsWith("Zapisane: 7 wpisów", app.Info);
        app.Answer(() => app.Click("Wyczyść logi"), "OK");
        Assert.StartsWith("Zapisane: 0 wpisów", app.Info);
        Assert.Equal("0", app.Tiles[1]);
        Assert.False(File.Exists(Path.Combine(app.Folder, "requests.jsonl")));
    }

    [Fact]
    public void Period_traffic_and_date_range_filter_the_report()
    {
        using var app = new App();
        app.AddPasted(Sample);
        app.Choose("Cały okres");
        Assert.Equal(7, app.Requests);
        app.Choose("Dzisiaj");
        Assert.Equal(3, app.Requests);
        app.Choose("Ostatnie 7 dni");
        // Today's three requests plus the two from three days ago make five, counted from the log
        // page's rows.
        Assert.Equal(5, app.Page("Dziennik").Count);
        app.Choose("Ostatnie 30 dni");
        Assert.Equal(6, app.Requests);
        // Of the six requests in the last 30 days, the bot request and the 404 login probe drop
        // out, leaving four; the traffic filter stays set until Cały ruch resets it.
        app.Choose("Bez botów / skanerów");
        Assert.Equal(4, app.Requests);
        Assert.Equal("Bez botów / skanerów", app.Tiles[0]);
        app.Choose("Tylko boty / skanery");
        Assert.Equal(2, app.Requests);
        app.Choose("Cały ruch");
        app.Choose("Ostatni tydzień");
        Assert.Equal(5, app.Requests);
        app.Choose("Dzień");
        // Three days ago holds the download and the bot request.
        app.Find<ThemedDatePicker>().Value = DateTime.Today.AddDays(-3);
        App.Pump();
        Assert.Equal(2, app.Requests);
        Assert.All(app.Page("Dziennik"), row => Assert.Equal(DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd"), row[0]));
    }

    [Fact]
    public void Every_page_reports_the_stored_logs()
    {
        using var app = new App();
        app.AddPasted(Sample);
        app.Choose("Cały okres");
        app.Click("Wykres");
        var chart = app.Find<ChartPanel>();
        Assert.True(chart.Visible);
        // Over the whole period the data falls on four distinct days (0, 3, 10 and 40 days ago),
        // read from the chart's private list.
        Assert.Equal(4, ((System.Collections.ICollection)typeof(ChartPanel).GetField("days", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(chart)).Count);

        var months = app.Page("Dni");
        Assert.Equal(DateTime.Today.ToString("yyyy-MM"), months.Last()[0]);
        Assert.Equal(7, months.Sum(r => int.Parse(r[1])));
        App.DoubleClick(app.Grid, months.Count - 1);
        var expanded = App.Rows(app.Grid);
        // Double-clicking a month row inserts its day rows with an arrow prefix; today shows 3 and
        // 2, for three requests, two of which are pages.
        Assert.Contains(expanded, r => r[0] == "    ↳ " + DateTime.Today.ToString("yyyy-MM-dd") && r[1] == "3" && r[2] == "2");
        App.DoubleClick(app.Grid, months.Count - 1);
        // A second double-click folds the days back in.
        Assert.Equal(months.Count, app.Grid.RowCount);

        Assert.Equal(["setup.exe", "EXE", "1", "1"], app.Page("Pobrania").Single());
        Assert.Contains(["/about.html", "1"], app.Page("Podstrony"));
        Assert.Equal(new[] { "Brak źródła:2", "Wewnętrzne:1" }, app.Page("Źródła").Select(r => r[0] + ":" + r[1]));
        Assert.Equal(new[] { "200:5", "404:1", "304:1" }, app.Page("Kody HTTP").Select(r => r[0] + ":" + r[1]));

        var bots = app.Page("Boty i skanery");
        Assert.Equal(new[] { "Ludzie:5", "Wyszukiwarki:1", "Skanery:1" }, bots.Select(r => r[0] + ":" + r[1]));
        App.DoubleClick(app.Grid, 0);
        // Every sample line without its own agent uses the Firefox agent, so the five humans
        // expand into one browser row.
        Assert.Equal(["    ↳ Firefox", "5"], App.Rows(app.Grid)[1]);

        var log = app.Page("Dziennik");
        Assert.Equal(7, log.Count);
        // Rows come newest first, so the top row is today's /about.html, with the last octet
        // masked.
        Assert.Equal(["203.0.113.xxx", "GET", "/about.html", "200"], log[0].Skip(1).Take(4));
        Assert.DoesNotContain(log, r => r[1].Contains("203.0.113.5"));

        app.Click("Lokalizacja IP");
        Assert.True(app.Find<WorldMapPanel>().Visible);
    }
}

public class SettingsJobTests
{
    [Fact]
    public void Excluded_ips_are_checked_saved_removed_and_filter_the_traffic()
    {
        using var app = new App();
        app.AddPasted(Log.Line("203.0.113.5", 0, "/"), Log.Line("195.85.209.7", 0, "/a"), Log.Line("195.85.210.7", 0, "/b"), Log.Line("2001:db8::1", 0, "/c"));
        app.Click("Wykluczone IP");
        var input = app.Find<Button>(b => b.Text == "Dodaj IP").Parent.Controls.OfType<TextBox>().Single();
        // Uppercase IPv6 and an xxx mask are accepted, but the mask may only replace the last
        // octet, as the rejected 195.85.xxx.1 shows.
        foreach (var ip in new[] { "203.0.113.5", "2001:DB8::1", "195.85.209.xxx" })
        {
            input.Text = ip;
            app.Click("Dodaj IP");
        }
        input.Text = "195.85.xxx.1";
        Assert.Equal("Wpisz IPv4, IPv6 lub maskę, np. 195.85.209.xxx.", app.Answer(() => app.Click("Dodaj IP"), "OK"));
        var list = app.Find<ListBox>(l => l.Parent == input.Parent.Parent);
        // The list is stored sorted, with IPv6 in lower case and the xxx mask kept as *.
        Assert.Equal(["195.85.209.*", "2001:db8::1", "203.0.113.5"], list.Items.Cast<string>());
        app.Choose("Cały ruch (bez wykluczonych IP)");
        Assert.Equal(1, app.Requests);
        list.SelectedItem = "2001:db8::1";
        app.Click("Usuń zaznaczony");
        Assert.Equal(2, app.Requests);
        Assert.Equal("[\"195.85.209.*\",\"203.0.113.5\"]", File.ReadAllText(Path.Combine(app.Folder, "excluded-ips.json")));
    }

    [Fact]
    public void Language_and_theme_relabel_and_recolour_the_window_and_are_saved()
    {
        using var app = new App();
        app.AddPasted(Log.Line("203.0.113.5", 0, "/"));
        app.Choose("EN");
        foreach (var label in new[] { "＋  Add pasted logs", "Clear input", "Clear logs", "Chart", "Excluded IPs" })
            Assert.True(App.Tree(app.Form).OfType<Button>().Any(b => b.Text == label), label);
        Assert.Equal("Requests", App.Tree(app.Form).OfType<GradientTile>().ElementAt(1).TitleText);
        Assert.Equal("All traffic", app.Tiles[0]);
        app.Page("Subpages");
        Assert.Equal("Path", app.Grid.Columns[0].HeaderText);
        Assert.Equal(0, app.Combo("Default").SelectedIndex);
        app.Choose("Purple");
        // Purple is the second theme entry and is saved as ThemeIndex 1.
        Assert.Equal(Color.FromArgb(0x24, 0x1D, 0x39), app.Grid.BackgroundColor);
        Assert.Equal(ThemePalette.Field, app.Combo("Purple").BackColor);
        Assert.Equal(ThemePalette.Background, app.Form.BackColor);
        Assert.Contains("\"ThemeIndex\":1,\"Language\":\"en\"", File.ReadAllText(Path.Combine(app.Folder, "ui-settings.json")));
    }

    [Fact]
    public void Title_bar_buttons_clock_and_slim_scroll_bars_work()
    {
        using var app = new App();
        // Xvfb has no window manager to maximise or minimise; the title bar still drags the window.
        var brand = app.Find<BrandHeader>();
        var start = app.Form.Location;
        // A press, a move and a release on the header drag the window.
        App.Raise(brand, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 20, 0));
        App.Raise(brand, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 140, 50, 0));
        App.Raise(brand, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 140, 50, 0));
        Assert.NotEqual(start, app.Form.Location);
        // The clock shows day.month.year and the time, and it must tick within 1.2 seconds.
        var clock = app.Find<Label>(l => System.Text.RegularExpressions.Regex.IsMatch(l.Text, @"^\d\d\.\d\d\.\d{4}  \d\d:\d\d:\d\d$"));
        var time = clock.Text;
        App.Pump(1200);
        Assert.NotEqual(time, clock.Text);

        // Eighty lines overflow both the paste box and the log grid, so their slim scroll bars
        // show once layout settles.
        app.AddPasted(Enumerable.Range(0, 80).Select(i => Log.Line("203.0.113.5", 0, "/p" + i, second: i)).ToArray());
        App.Pump(400);
        var pasteScroll = app.PasteBox.Parent.Controls.OfType<ModernScrollBar>().Single();
        Assert.True(pasteScroll.Visible);
        app.Page("Dziennik");
        var grid = app.Grid;
        var scroller = grid.Parent.Controls.OfType<ModernScrollBar>().Single();
        App.Pump(400);
        Assert.True(scroller.Visible);
        scroller.Value = 10;
        // Setting the bar's Value scrolls the grid to that row.
        Assert.Equal(10, grid.FirstDisplayedScrollingRowIndex);
        app.Click("×");
        Assert.False(app.Form.Visible);
    }
}
