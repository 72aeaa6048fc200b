/*
 * Checks that language, theme and date range survive a restart, that a --lang=en argument switches
 * a separately started program to English, and that an unreadable settings file gives the Polish
 * defaults.
 */
using System.Diagnostics;
using MivoRa;

namespace LogAnalyzer.Tests;

public class StartTests
{
    [Fact]
    public void Program_started_with_lang_en_opens_in_english()
    {
        var data = Path.Combine(Path.GetTempPath(), "loganalyzer-tests", Guid.NewGuid().ToString("N"));
        // Runs the built program under mono in its own data folder, so it reads real command-line
        // arguments.
        var info = new ProcessStartInfo("mono", $"\"{new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath}\" --lang=en") { UseShellExecute = false };
        info.EnvironmentVariables["XDG_DATA_HOME"] = data;
        using var process = Process.Start(info)!;
        var settings = Path.Combine(data, "ixraTro", "LogAnalyzerNative", "ui-settings.json");
        // Waits up to a minute for the settings file, then 1.5 seconds more to check that the
        // program is still running; the finally block kills it.
        for (var i = 0; i < 600 && !File.Exists(settings); i++) Thread.Sleep(100);
        Thread.Sleep(1500);
        try
        {
            Assert.False(process.HasExited);
            Assert.Contains("\"Language\":\"en\"", File.ReadAllText(settings));
        }
        finally { process.Kill(); }
    }

    [Fact]
    public void Starts_in_polish_and_brings_back_language_theme_and_date_range()
    {
        string data;
        using (var app = new App())
        {
            data = app.Data;
            Assert.Equal("Wykres", app.Find<Button>(b => b.Text == "Wykres").Text);
            app.Choose("EN");
            app.Choose("Green");
            app.Choose("All time");
            // All time is the first entry of the date-range list, which Combo finds by its Last
            // week item.
            Assert.Equal(0, app.Combo("Last week").SelectedIndex);
        }
        using (var app = new App(data))
        {
            Assert.True(App.Tree(app.Form).OfType<Button>().Any(b => b.Text == "Chart"));
            Assert.Equal(1, app.Combo("EN").SelectedIndex);
            Assert.Equal(2, app.Combo("Green").SelectedIndex);
            Assert.Equal(0, app.Combo("Last week").SelectedIndex);
        }
    }

    [Fact]
    public void A_damaged_settings_file_starts_with_the_defaults()
    {
        var data = Path.Combine(Path.GetTempPath(), "loganalyzer-tests", Guid.NewGuid().ToString("N"));
        var folder = Path.Combine(data, "ixraTro", "LogAnalyzerNative");
        Directory.CreateDirectory(folder);
        // The JSON lacks its closing brace, so nothing from it is used, and the window starts in
        // Polish with the default theme and the last-month range at index 3.
        File.WriteAllText(Path.Combine(folder, "ui-settings.json"), "{\"ThemeIndex\": 4, \"Language\": \"en\"");
        using var app = new App(data);
        Assert.Equal(0, app.Combo("PL").SelectedIndex);
        Assert.Equal(0, app.Combo("Domyślny").SelectedIndex);
        Assert.Equal(3, app.Combo("Ostatni miesiąc").SelectedIndex);
    }
}
