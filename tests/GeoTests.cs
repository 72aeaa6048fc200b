/*
 * Runs the IP locations page end to end against a local server started from stubs/geo. Each test
 * starts that server through StandIn, then builds an App, pastes log lines, opens the page and
 * waits on the progress text in the status label. Lookups reads the server's request log to count
 * what was really asked. Cache writes a cache file, and the tests that use it dispose the first
 * App and open a second one on the same folder so that the new window loads the file.
 */
using System.Diagnostics;
using System.Reflection;
using MivoRa;

namespace LogAnalyzer.Tests;

// The IP locations page against the stand-in of stubs/geo (ipwho.is and geo-updates.example on this machine).
public class GeoTests
{
    /// <summary>
    /// The scripts sit four directories above the test assembly's folder, under stubs/geo.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(GeoTests).Assembly.CodeBase).LocalPath)!, "../../../../stubs/geo"));

    // 8.8.8.8 and 8.8.8.9 share a place; 9.9.9.9 is an address the stand-in has no place for.
    static readonly string[] Lines = new[] { "8.8.8.8", "8.8.8.9", "1.1.1.1", "81.2.69.160", "9.9.9.9" }.Select(ip => Log.Line(ip, 0, "/")).ToArray();

    static void StandIn(params string[] options)
    {
        // Options such as --no-updates or --limit reach the start script unquoted, and the test
        // fails unless the script exits with 0.
        using var start = Process.Start(new ProcessStartInfo("bash", $"\"{Stubs}/start\" {string.Join(" ", options)}") { UseShellExecute = false })!;
        start.WaitForExit();
        Assert.Equal(0, start.ExitCode);
    }

    /// <summary>
    /// Each line for the lookup service is one request it received, so the count shows how many
    /// addresses were asked online.
    /// </summary>
    static string[] Lookups() => File.ReadAllLines(Path.Combine(Stubs, "run", "server.log")).Where(l => l.StartsWith("ipwho.is ")).ToArray();

    static Label Status(App app) => app.Find<Button>(b => b.Text == "Sprawdź ponownie lokalizacje IP").Parent.Controls.OfType<Label>().Single();

    static string[] Groups(App app) => app.Find<WheelRoutedListBox>().Items.Cast<string>().ToArray();

    static void Cache(App app, params (string Ip, string Country, string City, double Latitude, double Longitude)[] places)
    {
        Directory.CreateDirectory(app.Folder);
        File.WriteAllText(Path.Combine(app.Folder, "geolocation-cache.json"), System.Text.Json.JsonSerializer.Serialize(
            places.ToDictionary(p => p.Ip, p => new GeoLocation { Country = p.Country, City = p.City, Latitude = p.Latitude, Longitude = p.Longitude })));
    }

    [Fact]
    public void Opening_the_page_looks_up_the_ips_and_groups_them_by_place()
    {
        StandIn("--no-updates");
        using var app = new App();
        app.AddPasted(Lines);
        var progress = new List<string>();
        app.Click("Lokalizacja IP");
        var status = Status(app);
        status.TextChanged += (_, _) => progress.Add(status.Text);
        App.WaitFor(() => status.Text.StartsWith("Postęp: 100,0%"));
        // Two of five addresses done is 40%, and the decimal separator follows the current
        // culture.
        Assert.Contains("Postęp: 40.0%".Replace('.', System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0]), progress);
        Assert.Equal(["Nieznane  •  1", "United States / California / Mountain View  •  2", "Australia / Queensland / Brisbane  •  1", "United Kingdom / England / London  •  1"], Groups(app));
        app.Find<WheelRoutedListBox>().SelectedIndex = 1;
        var detail = app.Find<WheelRoutedTextBox>().Text;
        // The detail masks the last octet, so the full address never shows.
        Assert.Contains("8.8.8.xxx  •  1", detail);
        Assert.DoesNotContain("8.8.8.8", detail);
        var pins = (System.Collections.ICollection)typeof(WorldMapPanel).GetField("pins", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(app.Find<WorldMapPanel>());
        // The map's private pin list is read by reflection and holds four entries for this data.
        Assert.Equal(4, pins.Count);
    }

    [Fact]
    public void A_stopped_lookup_leaves_the_rest_pending_for_the_button()
    {
        StandIn("--no-updates");
        using var app = new App();
        app.AddPasted(Lines);
        app.Click("Lokalizacja IP");
        var status = Status(app);
        // Waiting for 20% means one of the five addresses is done before the stop.
        App.WaitFor(() => status.Text.StartsWith("Postęp: 20"));
        app.Click("Zatrzymaj sprawdzanie");
        App.WaitFor(() => status.Text == "Sprawdzanie zatrzymane — pozostałe IP oczekują.");
        App.Pump(1500);
        // After a pause for any request already in flight, one or two lookups reached the server,
        // not five.
        Assert.InRange(Lookups().Length, 1, 2);
        app.Click("Sprawdź lokalizacje IP");
        App.WaitFor(() => status.Text.StartsWith("Postęp: 100,0%"));
        // The button resumes the pending addresses, and five distinct log lines show that each
        // address was asked.
        Assert.Equal(5, Lookups().Distinct().Count());
        Assert.Equal("Nieznane  •  1", Groups(app)[0]);
    }

    [Fact]
    public void Recheck_after_its_confirmation_replaces_the_cached_places()
    {
        StandIn("--no-updates");
        using var app = new App();
        Cache(app, ("8.8.8.8", "Atlantis", "Poseidonia", 10, -30), ("1.1.1.1", "Atlantis", "Poseidonia", 10, -30));
        app.Dispose();
        using var again = new App(app.Data);
        again.AddPasted(Lines.Take(3).ToArray());
        again.Click("Lokalizacja IP");
        var status = Status(again);
        App.WaitFor(() => status.Text.StartsWith("Postęp: 100,0%"));
        Assert.Contains("Atlantis / Poseidonia  •  2", Groups(again));
        // The recheck opens a confirmation first: a non-null text proves it appeared, and OK lets
        // the recheck go on.
        Assert.NotNull(again.Answer(() => again.Click("Sprawdź ponownie lokalizacje IP"), "OK"));
        App.WaitFor(() => !Groups(again).Any(g => g.StartsWith("Atlantis")) && status.Text.StartsWith("Postęp: 100,0%"));
        Assert.Equal(["United States / California / Mountain View  •  2", "Australia / Queensland / Brisbane  •  1"], Groups(again));
    }

    [Fact]
    public void A_used_up_request_limit_is_reported_with_the_pending_count()
    {
        // The server answers only two lookups, so three of the five addresses stay pending.
        StandIn("--no-updates", "--limit", "2");
        using var app = new App();
        app.AddPasted(Lines);
        app.Click("Lokalizacja IP");
        var status = Status(app);
        App.WaitFor(() => status.Text.StartsWith("Limit ipwho.is"));
        Assert.Equal("Limit ipwho.is — oczekujące IP: 3.", status.Text);
    }

    [Fact]
    public void A_start_without_a_database_installs_it_and_then_looks_up_offline()
    {
        StandIn();
        var progress = new List<string>();
        // beforeShow subscribes to the download label before Show, so progress raised during
        // start-up is not missed.
        using var app = new App(beforeShow: form =>
        {
            var text = App.Tree(form).OfType<ProgressBar>().Single().Parent.Controls.OfType<Label>().Single();
            text.TextChanged += (_, _) => progress.Add(text.Text);
        });
        App.WaitFor(() => File.Exists(Path.Combine(app.Folder, "geo-offline-version.txt")));
        Assert.Contains("Aktualizacja bazy lokalizacji IP - 100%", progress);
        Assert.True(File.Exists(Path.Combine(app.Folder, "dbip-city-lite.mmdb")));
        app.AddPasted(Lines);
        app.Click("Lokalizacja IP");
        App.WaitFor(() => Status(app).Text.StartsWith("Postęp: 100,0%"));
        Assert.Equal(["ipwho.is /9.9.9.9"], Lookups());
        Assert.Contains("Australia / Queensland / Brisbane  •  1", Groups(app));
    }

    [Fact]
    public void Clicking_a_pin_selects_its_place_the_detail_counts_the_period_and_the_wheel_scrolls_the_places()
    {
        using var app = new App();
        // Forty cached places at 0,0 plus Brisbane and London make the place list long enough to
        // scroll once their addresses are pasted.
        Cache(app, Enumerable.Range(1, 40).Select(i => ("10.0.0." + i, "Country " + i, "", 0.0, 0.0))
            .Append(("1.1.1.1", "Australia", "Brisbane", -27.47, 153.03)).Append(("81.2.69.160", "United Kingdom", "London", 51.51, -0.09)).ToArray());
        app.Dispose();
        using var again = new App(app.Data);
        again.AddPasted(Lines.Skip(2).Take(2).Append(Log.Line("1.1.1.1", 3, "/")).ToArray());
        again.Choose("Dzisiaj");
        again.Click("Lokalizacja IP");
        var map = again.Find<WorldMapPanel>();
        var list = again.Find<WheelRoutedListBox>();
        list.SelectedIndex = 0;
        // The click point assumes the map centres 0,0 and spreads longitude over 96% of its width
        // and latitude over 90% of its height, with north upward, which lands on Brisbane.
        App.Raise(map, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, (int)(map.Width / 2 + 153.03 / 360 * map.Width * 0.96), (int)(map.Height / 2 + 27.47 / 180 * map.Height * 0.9), 0));
        Assert.Equal("Australia / Brisbane  •  1", list.SelectedItem);
        Assert.Equal("1.1.1.1", map.SelectedIp);
        Assert.Contains("1.1.1.xxx  •  1  •", again.Find<WheelRoutedTextBox>().Text);

        again.AddPasted(Enumerable.Range(1, 40).Select(i => Log.Line("10.0.0." + i, 0, "/")).ToArray());
        var scroll = list.Parent.Controls.OfType<ModernScrollBar>().Single();
        var top = scroll.Value;
        // A touchpad sends less than a notch (120) at a time.
        for (int i = 0; i < 3; i++)
            App.Raise(scroll, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 5, 5, -40));
        // Three -40 deltas make one notch, so the list moves down by the system's lines per notch.
        Assert.Equal(top + SystemInformation.MouseWheelScrollLines, list.TopIndex);
    }
}
