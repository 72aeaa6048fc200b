/*
 * Turns pasted or opened access-log text into stored entries and feeds the report views. Import
 * parses each line with Combined, dedupes it by a SHA-256 of the trimmed line against hashes, and
 * appends new entries as JSON lines to db and to all before refreshing the report. LoadHistory
 * refills all and hashes from that file. Classifiers sort entries into pages, downloads, referrer
 * sources, bot categories and identities. The remaining code builds buttons, sizes the action bar,
 * fills grids including the expandable month table, and keeps the slim scroll bars in step with
 * their panes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MivoRa;

sealed partial class MainForm
{
    /// <summary>
    /// BotCategory checks these three patterns in this order, so an agent matching several of them
    /// lands in the first.
    /// </summary>
    static readonly Regex SearchEngineRx = new("googlebot|bingbot|bingpreview|yandex|baiduspider|duckduckbot|slurp|applebot|petalbot|sogou|seznam|qwant", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex SeoToolRx = new("ahrefs|semrush|mj12bot|dotbot|blexbot|serpstat|dataforseo|screaming frog|rogerbot", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex ScriptRx = new("python|curl|wget|scrapy|aiohttp|go-http-client|headless|java/|okhttp|libwww|httpclient|node-fetch|axios", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Takes the whole token around the keyword. A slash ends the token, so a trailing version
    /// number is dropped.
    /// </summary>
    static readonly Regex BotNameRx = new(@"[\w.-]*(?:bot|crawler|spider|slurp|facebookexternalhit)[\w.-]*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Order matters: Edge and Opera agents also carry Chrome/ and Safari/, and Chrome agents carry
    /// Safari/, so the more specific tokens come first.
    /// </summary>
    static readonly (string Token, string Name)[] Browsers = [("Edg/", "Edge"), ("OPR/", "Opera"), ("Firefox/", "Firefox"), ("Chrome/", "Chrome"), ("Safari/", "Safari")];
    /// <summary>
    /// Holds the last day list given to RefreshDaysGrid, so ToggleMonth can rebuild the table
    /// without recomputing it.
    /// </summary>
    List<(string day, int total, int pages, int files)> dayRows = [];
    string? siteHost;
    /// <summary>
    /// The count of all when siteHost was last computed. The starting value of -1 forces the first
    /// computation even with no entries.
    /// </summary>
    int siteHostCount = -1;

    Button Btn(string text, EventHandler click)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new(0, 34),
            Padding = new(10, 0, 10, 0),
            Margin = new(0, 2, 8, 2),
            FlatStyle = FlatStyle.Flat,
            BackColor = ThemePalette.Button,
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            Font = new("Segoe UI", 10, FontStyle.Bold)
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += click;
        return button;
    }

    void LayoutActionBar()
    {
        if (themeLabel is null) return;
        foreach (var label in new[] { periodLabel, trafficLabel, languageLabel, themeLabel })
            label.Width = TextRenderer.MeasureText(label.Text, label.Font).Width + 8;
        var combos = new[] { period, traffic, language, theme };
        // Each combo fits its widest item plus 30. An empty combo counts as 40 wide, giving 70.
        foreach (var combo in combos)
            combo.Width = combo.Items.Cast<object>().Select(item => TextRenderer.MeasureText(item.ToString(), combo.Font).Width).DefaultIfEmpty(40).Max() + 30;
        // Within the bar: the widest combo gives up room first; its list still opens at full width.
        int overflow = actions.Controls.Cast<Control>().Sum(c => c.Width + c.Margin.Horizontal) + actions.Padding.Horizontal - actions.ClientSize.Width;
        // Example: 50 pixels over with the widest combo at 200 cuts it to 150. No combo goes below
        // 90, and once the widest is at 90 the loop stops with the overflow left over.
        while (overflow > 0)
        {
            var widest = combos.OrderByDescending(c => c.Width).First();
            int cut = Math.Min(overflow, widest.Width - 90);
            if (cut <= 0) break;
            widest.Width -= cut;
            overflow -= cut;
        }
    }

    /// <summary>
    /// A line is skipped if it fails the pattern or the timestamp format, or if its hash is already
    /// known. Nothing is written or refreshed unless at least one line is new.
    /// </summary>
    void Import(string text)
    {
        var added = new List<Entry>();
        using var sha = SHA256.Create();
        foreach (var raw in text.Split('\n'))
        {
            // Trimming drops the carriage return of CRLF files, so the same line hashes alike
            // whatever line endings the file used.
            var line = raw.Trim();
            var match = Combined.Match(line);
            if (!match.Success) continue;
            if (!DateTimeOffset.TryParseExact(match.Groups[2].Value, "dd/MMM/yyyy:HH:mm:ss zzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)) continue;
            // The hash is the entry's identity, so identical lines, even from different files or
            // imports, are stored once.
            var hash = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(line)));
            if (!hashes.Add(hash)) continue;
            // The request text splits on spaces into method and path. A request with no path
            // stores an empty path.
            var request = match.Groups[3].Value.Split(' ');
            // Day uses the logged time's own offset, so a request counts on the server's calendar
            // day.
            added.Add(new Entry
            {
                Hash = hash,
                Ip = match.Groups[1].Value,
                Day = when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Time = when.ToUnixTimeSeconds(),
                Method = request[0],
                Path = request.Length > 1 ? request[1] : "",
                Status = match.Groups[4].Value == "-" ? 0 : int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture),
                Bytes = match.Groups[5].Value == "-" ? 0 : long.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture),
                Ref = match.Groups[6].Value,
                Agent = match.Groups[7].Value
            });
        }
        if (added.Count == 0) return;
        Directory.CreateDirectory(folder);
        // Each new entry becomes one JSON object on its own line.
        File.AppendAllLines(db, added.Select(e => JsonSerializer.Serialize(e)));
        all.AddRange(added);
        RefreshReport();
    }

    void LoadHistory()
    {
        if (!File.Exists(db)) return;
        foreach (var line in File.ReadLines(db))
        {
            try
            {
                var entry = JsonSerializer.Deserialize<Entry>(line);
                // Lines that fail to parse are skipped one by one. Duplicate lines in the file are
                // kept once, by hash.
                if (entry is not null && hashes.Add(entry.Hash)) all.Add(entry);
            }
            catch (JsonException) { }
        }
    }

    void OpenFiles()
    {
        using var dialog = new OpenFileDialog { Filter = T("Logi (*.log;*.txt)|*.log;*.txt", "Logs (*.log;*.txt)|*.log;*.txt"), Multiselect = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // One import of all the chosen files, so the report is built once.
        Import(string.Join("\n", dialog.FileNames.Select(File.ReadAllText)));
    }

    void ConfirmClearAllLogs()
    {
        // Cancel is the default button, so pressing Enter does not delete anything.
        if (MessageBox.Show(this, T("Usunąć wszystkie zapisane logi? Tej operacji nie można cofnąć.", "Delete all stored logs? This cannot be undone."), T("Wyczyść logi", "Clear logs"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            return;
        all.Clear();
        // The hashes are cleared too, so the same logs can be imported again.
        hashes.Clear();
        if (File.Exists(db)) File.Delete(db);
        RefreshReport();
    }

    static string Extension(Entry e)
    {
        // Example: /files/a.tar.gz?x=1 gives a.tar.gz and then .gz. A name without a dot gives an
        // empty extension.
        var file = DownloadFile(e);
        int dot = file.LastIndexOf('.');
        return dot < 0 ? "" : file.Substring(dot).ToLowerInvariant();
    }

    /// <summary>
    /// A directory path such as /docs/ has an empty file name and no extension, so it counts as a
    /// page.
    /// </summary>
    static bool Page(Entry e) => (e.Status is >= 200 and < 300 || e.Status == 304) && Extension(e) is "" or ".html" or ".htm" or ".php";

    /// <summary>
    /// 206 is included so that partial-content range requests also count as downloads.
    /// </summary>
    static bool Download(Entry e) => (e.Status == 200 || e.Status == 206) && DownloadExtensions.Contains(Extension(e));

    static string DownloadFile(Entry e)
    {
        // The query and fragment are cut first, so a dot inside them never becomes an extension.
        var path = e.Path.Split('?', '#')[0];
        return path.Substring(path.LastIndexOf('/') + 1);
    }

    string Source(string referrer)
    {
        if (string.IsNullOrWhiteSpace(referrer) || referrer == "-") return "No referrer";
        // The log names no host: the site's own host is taken to be the host that refers most
        // of the stored requests, as the site's pages refer their own styles, scripts, images and links.
        if (siteHostCount != all.Count)
        {
            // Referrers that are not absolute URIs are ignored here. A tie goes to the host seen
            // first in all.
            siteHost = all.Select(e => Host(e.Ref)).Where(h => h != null).GroupBy(h => h).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
            siteHostCount = all.Count;
        }
        // A referrer without a parsable host is reported exactly as written.
        var host = Host(referrer) ?? referrer;
        return host == siteHost ? "Internal" : host;
    }

    static string? Host(string referrer) => Uri.TryCreate(referrer, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : null;

    string BotCategory(Entry e)
    {
        // Scan is checked before Bot, so a scanner with a bot agent stays a scanner.
        if (e.Scan) return T("Skanery", "Scanners");
        if (!e.Bot) return T("Ludzie", "People");
        if (SearchEngineRx.IsMatch(e.Agent)) return T("Wyszukiwarki", "Search engines");
        if (SeoToolRx.IsMatch(e.Agent)) return T("Narzędzia SEO", "SEO tools");
        if (ScriptRx.IsMatch(e.Agent)) return T("Skrypty i klienci HTTP", "Scripts and HTTP clients");
        return T("Inne boty", "Other bots");
    }

    string BotIdentity(Entry e)
    {
        if (string.IsNullOrWhiteSpace(e.Agent) || e.Agent == "-") return T("Brak user agenta", "No user agent");
        var name = BotNameRx.Match(e.Agent);
        // Example: an agent containing Foo-Bot/2.1 yields Foo-Bot.
        if (name.Success) return name.Value;
        foreach (var browser in Browsers)
            if (e.Agent.Contains(browser.Token)) return browser.Name;
        // Otherwise the result is the first token before a slash, space or semicolon, so
        // SomeClient/1.0 gives SomeClient.
        return e.Agent.Split('/', ' ', ';')[0];
    }

    void SetGrid(string table, string[] headers, IEnumerable<string[]> rows)
    {
        // Columns are rebuilt on each call and sorting is off, so rows keep the order they are
        // given in.
        var grid = grids[table];
        grid.Rows.Clear();
        grid.Columns.Clear();
        foreach (var header in headers)
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (var row in rows)
            grid.Rows.Add(row);
    }

    void RefreshDaysGrid(List<(string day, int total, int pages, int files)> days)
    {
        dayRows = days;
        var grid = grids["Days"];
        int top = grid.FirstDisplayedScrollingRowIndex;
        // Month rows group days by their yyyy-MM prefix and sum each count. Example: two days with
        // 5 and 7 requests give a month row of 12.
        SetGrid("Days", [T("Miesiąc (dwuklik: dni)", "Month (double-click: days)"), T("Żądania", "Requests"), T("Odsłony HTML", "HTML views"), T("Pobrania", "Downloads")],
            days.GroupBy(d => d.day.Substring(0, 7)).Select(m => new[] { m.Key, m.Sum(d => d.total).ToString(), m.Sum(d => d.pages).ToString(), m.Sum(d => d.files).ToString() }));
        // The loop walks from the bottom, so inserting day rows under a month never shifts the
        // rows still to visit.
        for (int i = grid.RowCount - 1; i >= 0; i--)
        {
            string month = Convert.ToString(grid.Rows[i].Cells[0].Value) ?? "";
            if (!expandedMonths.Contains(month)) continue;
            int insert = i + 1;
            foreach (var d in days.Where(d => d.day.StartsWith(month, StringComparison.Ordinal)))
            {
                grid.Rows.Insert(insert, "    ↳ " + d.day, d.total.ToString(), d.pages.ToString(), d.files.ToString());
                // The Tag marks a day row with its month, so toggling that row collapses the
                // month.
                grid.Rows[insert].Tag = month;
                grid.Rows[insert].DefaultCellStyle.ForeColor = Color.FromArgb(166, 194, 225);
                grid.Rows[insert++].DefaultCellStyle.BackColor = ThemePalette.Surface;
            }
        }
        // A top of 0 needs no restore, and an index beyond the shorter table is left alone.
        if (top > 0 && top < grid.RowCount) grid.FirstDisplayedScrollingRowIndex = top;
    }

    void ToggleMonth(int rowIndex)
    {
        var row = grids["Days"].Rows[rowIndex];
        // Month rows have no Tag, so they use their own cell text.
        string month = row.Tag as string ?? Convert.ToString(row.Cells[0].Value) ?? "";
        // Remove fails when the month is collapsed, so the toggle adds it instead.
        if (!expandedMonths.Remove(month)) expandedMonths.Add(month);
        RefreshDaysGrid(dayRows);
    }

    /// <summary>
    /// BeginInvoke needs a window handle. Before one exists, the action waits for HandleCreated,
    /// and the handler removes itself so the action runs once. A disposed form runs nothing.
    /// </summary>
    void QueueUiAfterHandle(Action action)
    {
        if (IsDisposed) return;
        if (IsHandleCreated)
        {
            BeginInvoke(action);
            return;
        }
        EventHandler? handler = null;
        handler = (_, _) =>
        {
            HandleCreated -= handler;
            BeginInvoke(action);
        };
        HandleCreated += handler;
    }

    // Sets a slim bar to a view of `total` lines, `shown` at once, the first at `first`; hidden when all fit.
    static void SyncScroll(ModernScrollBar scroller, int total, int shown, int first)
    {
        // Example: 100 lines with 20 shown gives Maximum 80 and a visible bar, while 10 lines with
        // 20 shown gives Maximum 0 and a hidden bar.
        shown = Math.Max(1, shown);
        scroller.LargeChange = shown;
        scroller.Maximum = Math.Max(0, total - shown);
        scroller.Visible = total > shown;
        scroller.Value = first;
    }

    static int FirstVisibleLine(TextBox box) => box.TextLength == 0 ? 0 : box.GetLineFromCharIndex(box.GetCharIndexFromPosition(new Point(1, 1)));

    void SyncPasteScroll()
    {
        // Line queries need the window handle, so nothing is synced before it exists.
        if (!paste.IsHandleCreated) return;
        // The total is the line of the last character plus one. The shown count is the number of
        // whole font-height lines that fit.
        SyncScroll(pasteScroll, paste.GetLineFromCharIndex(paste.TextLength) + 1, paste.ClientSize.Height / paste.Font.Height, FirstVisibleLine(paste));
    }

    void SyncGridScroll(DataGridView grid, ModernScrollBar scroller)
    {
        if (!grid.Visible) return;
        // DisplayedRowCount(false) counts only fully shown rows. The first displayed index is -1
        // when there are no rows, hence the clamp.
        SyncScroll(scroller, grid.RowCount, grid.DisplayedRowCount(false), Math.Max(0, grid.FirstDisplayedScrollingRowIndex));
    }

    void SyncLocationScrolls()
    {
        // List lines are items of ItemHeight. The detail box is synced only once its handle
        // exists.
        SyncScroll(locationScroll, locationList.Items.Count, locationList.ClientSize.Height / locationList.ItemHeight, locationList.TopIndex);
        if (locationDetail.IsHandleCreated)
            SyncScroll(detailScroll, locationDetail.GetLineFromCharIndex(locationDetail.TextLength) + 1, locationDetail.ClientSize.Height / locationDetail.Font.Height, FirstVisibleLine(locationDetail));
    }
}
