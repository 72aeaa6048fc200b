/*
 * Rebuilds what the form shows from its current state. Visible entries are grouped into bot
 * categories, and each category can expand into a per-identity breakdown. Every control is
 * repainted from ThemePalette, all UI text switches between Polish and English, chart days are
 * filtered to the chosen date range, and log entries are re-marked as bots or scanners.
 * botBreakdown and expandedBotCategory carry state between RefreshBotGrid and ToggleBotDetails.
 * ApplyLanguage finishes by laying out the action bar again and calling RefreshReport.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;

namespace MivoRa;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Categories are sorted by request count, highest first. Each category's breakdown is sorted
    /// by count and then by identity, so identity A with 5 requests and B with 3 give
    /// [(A,5),(B,3)].
    /// </summary>
    private void RefreshBotGrid()
    {
        // SetGrid replaces every row, so no detail rows survive. Without this reset, the next
        // double-click would see a stale expandedBotCategory and only collapse instead of
        // expanding.
        expandedBotCategory = null; botBreakdown.Clear();
        var categories = visible.GroupBy(BotCategory).OrderByDescending(g => g.Count()).ToList();
        foreach (var category in categories)
            botBreakdown[category.Key] = category.GroupBy(BotIdentity).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => (g.Key, g.Count())).ToList();
        SetGrid("Bots & scanners", [T("Typ (dwuklik: szczegóły)", "Type (double-click: details)"), T("Żądania", "Requests")],
            categories.Select(g => new[] { g.Key, g.Count().ToString() }));
    }

    /// <summary>
    /// Double-clicking a category row expands it, double-clicking it again collapses it, and
    /// expanding one category collapses the one that was open.
    /// </summary>
    private void ToggleBotDetails(int rowIndex)
    {
        var grid = grids["Bots & scanners"];
        // Rows whose Tag is a string are detail rows inserted below, so double-clicking them does
        // nothing.
        if (rowIndex < 0 || rowIndex >= grid.RowCount || grid.Rows[rowIndex].Tag is string) return;
        string category = Convert.ToString(grid.Rows[rowIndex].Cells[0].Value) ?? "";
        if (!botBreakdown.ContainsKey(category)) return;
        // Detail rows are removed from the bottom up, so removing a row never shifts the rows the
        // loop has yet to visit.
        if (expandedBotCategory != null)
            for (int i = grid.RowCount - 1; i >= 0; i--)
                if (grid.Rows[i].Tag is string) grid.Rows.RemoveAt(i);
        // The category that was already open has now been collapsed, so the toggle ends here.
        if (expandedBotCategory == category) { expandedBotCategory = null; return; }
        expandedBotCategory = category;
        // The parent index is looked up again because removing detail rows shifts it. If category
        // X at row 0 had three detail rows, a click on row 5 becomes row 2.
        int parent = grid.Rows.Cast<DataGridViewRow>().ToList().FindIndex(r => Convert.ToString(r.Cells[0].Value) == category);
        if (parent < 0) return;
        int insert = parent + 1;
        foreach (var sub in botBreakdown[category])
        {
            // insert moves down one row each pass, so detail rows keep breakdown order directly
            // under the parent.
            grid.Rows.Insert(insert, "    ↳ " + sub.Name, sub.Count.ToString());
            var childRow = grid.Rows[insert]; childRow.Tag = category;
            childRow.DefaultCellStyle.ForeColor = Color.FromArgb(166, 194, 225);
            childRow.DefaultCellStyle.BackColor = ThemePalette.Surface;
            insert++;
        }
    }
    private void ApplyTheme()
    {
        // A negative SelectedIndex, meaning no selection, falls back to palette 0.
        ThemePalette.Set(Math.Max(0, theme.SelectedIndex));
        Color p=ThemePalette.Background;
        BackColor=p; root.BackColor=p; root.Invalidate(true); actions.BackColor=Color.Transparent; stats.BackColor=Color.Transparent;
        foreach(var tile in metricTiles)tile?.Invalidate(); sectionTitle.ForeColor=ThemePalette.Accent; nav.BackColor=Color.Transparent; titleBar.BackColor=p; footer.BackColor=p; footerClock.ForeColor=chartPeriodLabel.ForeColor=trafficState.ForeColor=trafficTitle.ForeColor=ThemePalette.Accent;
        foreach(var title in statTitles)title.ForeColor=Color.FromArgb(166,188,216);
        foreach(Control c in titleBar.Controls) if(c is Label){c.BackColor=p;c.ForeColor=ThemePalette.Accent;}
        foreach(var winButton in windowButtons){winButton.BackColor=ThemePalette.Background;winButton.ForeColor=ThemePalette.Accent;winButton.FlatAppearance.MouseOverBackColor=ThemePalette.Hover;winButton.Invalidate();}
        clearLogsButton.BackColor=ThemePalette.ChartRequests;clearLogsButton.ForeColor=Color.White;clearLogsButton.Invalidate();
        foreach(Control c in titleBar.Controls) if(c is BrandHeader){c.BackColor=p;c.Invalidate();}
        supportProjectLink.LinkColor=supportProjectLink.ActiveLinkColor=supportProjectLink.VisitedLinkColor=ThemePalette.Accent;
        // Each channel is 84% Surface plus 16% Accent, truncated by integer division. For example,
        // surface R 20 and accent R 220 give (1680+3520)/100 = 52.
        pasteFrame.BackColor = paste.BackColor = ThemePalette.Surface; pasteHint.ForeColor=Color.FromArgb((ThemePalette.Surface.R*84+ThemePalette.Accent.R*16)/100,(ThemePalette.Surface.G*84+ThemePalette.Accent.G*16)/100,(ThemePalette.Surface.B*84+ThemePalette.Accent.B*16)/100);
        tabs.BackColor = ThemePalette.Surface;
        contentFrame.BackColor=ThemePalette.Accent;
        foreach (Panel page in tabs.TabPages) { page.BackColor=ThemePalette.Surface; foreach(Control inner in page.Controls) if(inner is Panel) inner.BackColor=ThemePalette.Surface; }
        foreach (Button button in actionButtons) button.BackColor = ThemePalette.Button;
        geoButton.BackColor=geoBusy?ThemePalette.Strong:ThemePalette.Button; geoRetryButton.BackColor=ThemePalette.Button; addExclude.BackColor=removeExclude.BackColor=ThemePalette.Button;
        addExclude.ForeColor=removeExclude.ForeColor=Color.White;addExclude.FlatStyle=removeExclude.FlatStyle=FlatStyle.Flat;addExclude.FlatAppearance.BorderSize=removeExclude.FlatAppearance.BorderSize=0;
        excludePage.BackColor=geoSidebar.BackColor=ThemePalette.Surface;excludeInput.BackColor=ThemePalette.Field;excludeInput.ForeColor=Color.White;excludedList.BackColor=locationList.BackColor=ThemePalette.Surface;excludedList.ForeColor=locationList.ForeColor=Color.White;locationDetail.BackColor=ThemePalette.Header;locationDetail.ForeColor=Color.White;worldMap.BackColor=ThemePalette.Surface;worldMap.Invalidate();locationList.Invalidate();
        foreach (Button button in navButtons) button.BackColor = ThemePalette.Surface;
        if (tabs.TabPages.Count > 0) tabs.SelectedIndex = tabs.SelectedIndex;
        period.ApplyTheme(); traffic.ApplyTheme(); language.ApplyTheme(); theme.ApplyTheme(); chartPeriod.ApplyTheme(); chartDate.ApplyTheme();
        // Header selection text keeps the normal header colour, so a selected header does not
        // change its text colour.
        foreach (DataGridView grid in grids.Values) { grid.BackgroundColor=ThemePalette.Surface; grid.DefaultCellStyle.BackColor=ThemePalette.Surface; grid.AlternatingRowsDefaultCellStyle.BackColor=ThemePalette.Alternate; grid.DefaultCellStyle.SelectionBackColor=ThemePalette.Strong; grid.ColumnHeadersDefaultCellStyle.BackColor=ThemePalette.Header; grid.ColumnHeadersDefaultCellStyle.SelectionBackColor=ThemePalette.Header; grid.ColumnHeadersDefaultCellStyle.SelectionForeColor=grid.ColumnHeadersDefaultCellStyle.ForeColor; grid.DefaultCellStyle.SelectionForeColor=Color.White; grid.Invalidate(); }
        chart.BackColor = ThemePalette.Surface; chart.Invalidate();
        pasteScroll.Invalidate(); foreach(var scroll in gridScrolls)scroll.Invalidate(); locationScroll.Invalidate(); detailScroll.Invalidate(); Invalidate(true);
    }
    private void ApplyLanguage()
    {
        // The map and chart read the Polish flag when they paint, so both are set before they are
        // redrawn.
        worldMap.Polish = polish;
        supportProjectLink.Text = T("Wspomóż projekt", "Support the project");
        pasteHint.Text = T("Tu wklej logi TXT (Ctrl+V)", "Paste TXT logs here (Ctrl+V)");
        worldMap.Invalidate();
        actionButtons[0].Text = T("＋  Dodaj wklejone logi", "＋  Add pasted logs");
        actionButtons[1].Text = T("↥  Otwórz plik .log/.txt", "↥  Open .log/.txt file");
        actionButtons[2].Text = T("Wyczyść pole", "Clear input");
        clearLogsButton.Text = T("Wyczyść logi", "Clear logs");
        periodLabel.Text=T("Okres", "Period");
        trafficLabel.Text=T("Ruch", "Traffic");
        languageLabel.Text=T("Język", "Language");
        themeLabel.Text=T("Motyw", "Theme");
        chartPeriodLabel.Text=T("Zakres dat:", "Date range:");
        chartDate.Polish=polish;
        // Item order must stay the same in both languages, because index 5 is read elsewhere as
        // the single-day option.
        chartPeriod.ReplaceItems(polish?new[]{"Cały okres","Pół roku","Ostatnie 3 miesiące","Ostatni miesiąc","Ostatni tydzień","Dzień"}:new[]{"All time","Six months","Last 3 months","Last month","Last week","Day"});
        UpdateChartDateVisibility();
        sectionTitle.Text=T("SZCZEGÓŁOWE INFORMACJE O RUCHU NA STRONIE", "DETAILED WEBSITE TRAFFIC INFORMATION");
        theme.ReplaceItems(polish?new[]{"Domyślny","Fioletowy","Zielony","Szary","Kameleon","RGB"}:new[]{"Default","Purple","Green","Grey","Chameleon","RGB"});
        geoButton.Text = geoBusy ? T("Zatrzymaj sprawdzanie", "Stop lookup") : T("Sprawdź lokalizacje IP", "Look up IP locations");
        geoRetryButton.Text = T("Sprawdź ponownie lokalizacje IP", "Recheck all IP locations");
        addExclude.Text=T("Dodaj IP", "Add IP"); removeExclude.Text=T("Usuń zaznaczony", "Remove selected");
        RefreshGeoGrid();
        // switchingLanguage is true only while the period and traffic lists are being replaced.
        int selectedPeriod=period.SelectedIndex, selectedTraffic=traffic.SelectedIndex; switchingLanguage=true;
        period.ReplaceItems(polish?new[]{"Dzisiaj","Ostatnie 7 dni","Ostatnie 30 dni","Łącznie"}:new[]{"Today","Last 7 days","Last 30 days","All time"});
        traffic.ReplaceItems(polish?new[]{"Cały ruch","Cały ruch (bez wykluczonych IP)","Bez botów / skanerów","Tylko boty / skanery","Bez botów / skanerów / wykluczonych IP","Tylko boty / skanery (bez wykluczonych IP)"}:new[]{"All traffic","All traffic (excluded IPs removed)","Exclude bots / scanners","Bots / scanners only","Exclude bots / scanners and excluded IPs","Bots / scanners only (excluded IPs removed)"});
        switchingLanguage=false;
        // There are ten labels, so navButtons must not hold more than ten buttons or the loop
        // below goes out of range.
        string[] labels=polish?new[]{"Wykres","Dni","Pobrania","Podstrony","Źródła","Kody HTTP","Boty i skanery","Dziennik","Lokalizacja IP","Wykluczone IP"}:new[]{"Chart","Days","Downloads","Subpages","Sources","HTTP codes","Bots & scanners","Log","IP locations","Excluded IPs"};
        for(int i=0;i<navButtons.Count;i++)navButtons[i].Text=labels[i];
        chart.Polish=polish;
        LayoutActionBar();
        // The report is rebuilt so that grid headers and cells pick up the new language.
        RefreshReport();
    }

    private void UpdateChartDateVisibility()
    {
        // Index 5 is the single-day option, and only that option shows the date picker. The box
        // widens to make room for it.
        bool exactDay = chartPeriod.SelectedIndex == 5;
        chartDate.Visible = exactDay;
        chartPeriodBox.Width = exactDay ? 515 : 370;
    }

    /// <summary>
    /// Month options start the day after the same day N months before latest. With latest on the
    /// 15th, the last-month range starts on the 16th of the previous month. The week option spans
    /// latest minus 6 days, which is seven days inclusive. The upper bound is always open except
    /// for a single day.
    /// </summary>
    private (DateTime Min, DateTime Max) SelectedDateRange(DateTime latest)
    {
        if (chartPeriod.SelectedIndex == 5)
        {
            // A single day ignores latest and uses only the picker's date for both ends.
            var day = chartDate.Value.Date;
            return (day, day);
        }
        return chartPeriod.SelectedIndex switch
        {
            1 => (latest.AddMonths(-6).AddDays(1), DateTime.MaxValue),
            2 => (latest.AddMonths(-3).AddDays(1), DateTime.MaxValue),
            3 => (latest.AddMonths(-1).AddDays(1), DateTime.MaxValue),
            4 => (latest.AddDays(-6), DateTime.MaxValue),
            _ => (DateTime.MinValue, DateTime.MaxValue)
        };
    }

    private void UpdateChartPeriod()
    {
        if (chartDays.Count == 0) { chart.SetDays([]); return; }
        // The last item is taken as the newest day, so chartDays must be sorted ascending.
        var latest = DateTime.ParseExact(chartDays[^1].Day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var range = SelectedDateRange(latest);
        string minDay = range.Min.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string maxDay = range.Max.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Zero-padded yyyy-MM-dd strings sort in date order, so ordinal comparison filters
        // correctly. MaxValue formats to year 9999 and never cuts anything off.
        chart.SetDays(chartDays.Where(x => string.CompareOrdinal(x.Day, minDay) >= 0 && string.CompareOrdinal(x.Day, maxDay) <= 0).ToList());
    }
    private void ReclassifyTraffic()
    {
        // Any entry that matches the scan pattern also counts as a bot, whatever its user agent
        // says.
        foreach (var entry in all) { entry.Scan = ScanRx.IsMatch(entry.Path); entry.Bot = entry.Scan || BotRx.IsMatch(entry.Agent); }
        // Entries are also checked per IP per day for bursts of failed probes on paths that are
        // neither pages nor downloads.
        foreach (var bucket in all.GroupBy(e => (e.Ip, e.Day)))
        {
            var probes = bucket.Where(e => e.Status == 404 && !Page(e) && !Download(e)).ToList();
            // A bucket is flagged only if it has at least 12 distinct paths, ignoring case, and at
            // least 16 such 404s. Sixteen 404s over twelve paths qualify, but twenty over eleven
            // paths do not. When it is flagged, every entry from that IP on that day is marked.
            if (probes.Select(e => e.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 12 && probes.Count >= 16)
                foreach (var entry in bucket) { entry.Scan = true; entry.Bot = true; }
        }
    }
}
