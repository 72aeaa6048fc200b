/*
 * Builds the on-screen report from the stored log entries. RefreshReport narrows `all` into
 * `visible` using the period preset, the selected date range and the traffic filter. That list
 * then feeds the metric tiles, the daily chart, the grids, and the location list with its map. Geo
 * data is merged from a JSON file into geoCache, and IPs are grouped by country, region and city.
 * The list selection drives the detail text and the highlighted map pin. Excluded IPs are kept
 * normalized in excludedIps, as exact addresses or IPv4 /24 wildcards, and the traffic filter
 * reads them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace MivoRa;

sealed partial class MainForm
{
    void RefreshReport()
    {
        ReclassifyTraffic();
        DateTime today = DateTime.Today;
        // Preset 0 is today only, 1 is the last 7 days including today, and 2 is the last 30. Any
        // other index gets MinValue, and index 3 skips the preset check entirely in the filter
        // below.
        DateTime minDate = period.SelectedIndex switch { 0 => today, 1 => today.AddDays(-6), 2 => today.AddDays(-29), _ => DateTime.MinValue };
        // Days are compared as fixed-width yyyy-MM-dd strings, so ordinal string order matches
        // date order.
        string minDay = minDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), maxDay = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // This is the newest stored day, or today when nothing is stored. ParseExact throws if any
        // entry's Day is in another format.
        DateTime latestDay = all.Count > 0 ? all.Max(e => DateTime.ParseExact(e.Day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) : today;
        var selectedRange = SelectedDateRange(latestDay);
        string selectedMinDay = selectedRange.Min.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), selectedMaxDay = selectedRange.Max.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // An entry must fall inside both the preset window and the selected range, so the two
        // intersect. A 7-day preset combined with an older selected range yields an empty report.
        visible = all.Where(e => (period.SelectedIndex == 3 || string.CompareOrdinal(e.Day, minDay) >= 0 && string.CompareOrdinal(e.Day, maxDay) <= 0) && string.CompareOrdinal(e.Day, selectedMinDay) >= 0 && string.CompareOrdinal(e.Day, selectedMaxDay) <= 0 && PassesTrafficFilter(e)).ToList();
        // Each estimated download is one distinct combination of IP, agent, path and Time / 1800.
        // Repeated fetches by the same client that land in the same bucket count once.
        int pages = visible.Count(Page), files = visible.Count(Download), estDownloads = visible.Where(Download).Select(e => $"{e.Ip}|{e.Agent}|{e.Path}|{e.Time / 1800}").Distinct().Count();
        string[] titles = [T("Żądania", "Requests"), T("Odsłony HTML", "HTML views"), "IP", T("Szacunkowe pobrania plików", "Estimated file downloads"), T("Boty", "Bots")];
        // The order must match titles. The loop below writes them to tiles 1 onward, while tile 0
        // shows the traffic filter state.
        int[] values = [visible.Count, pages, visible.Select(e => e.Ip).Distinct().Count(), estDownloads, visible.Count(e => e.Bot)];
        trafficTitle.Text = T("RUCH", "TRAFFIC");
        trafficState.Text = traffic.SelectedIndex switch { 1 => T("Bez wykluczonych IP", "Excluded IPs removed"), 2 => T("Bez botów / skanerów", "No bots / scanners"), 3 => T("Tylko boty / skanery", "Bots / scanners only"), 4 => T("Bez botów i wykluczonych IP", "No bots or excluded IPs"), 5 => T("Tylko boty bez wykluczonych IP", "Bots only, excluded IPs removed"), _ => T("Cały ruch", "All traffic") };
        metricTiles[0].TitleText = trafficTitle.Text;
        metricTiles[0].ValueText = trafficState.Text;
        metricTiles[0].AccentValue = true;
        metricTiles[0].Invalidate();
        // statValues.Length must not exceed the five titles, and metricTiles needs one more
        // element than it, or the indexing throws.
        for (int i = 0; i < statValues.Length; i++)
        {
            metricTiles[i + 1].TitleText = titles[i];
            metricTiles[i + 1].ValueText = values[i].ToString("N0");
            metricTiles[i + 1].Invalidate();
        }
        info.Text = $"{T("Zapisane", "Stored")}: {all.Count:N0} {T("wpisów", "entries")}  •  {all.Select(e => e.Day).Distinct().Count()} {T("dni", "days")}  •  {T("Dane lokalne", "Local data")}: {db}";

        // These are per-day totals in ascending day order. The chart keeps only total and pages,
        // while the days grid gets the full tuples.
        var daysData = visible.GroupBy(e => e.Day).OrderBy(g => g.Key).Select(g => (day: g.Key, total: g.Count(), pages: g.Count(Page), files: g.Count(Download))).ToList();
        chartDays = daysData.Select(x => (x.day, x.total, x.pages)).ToList();
        UpdateChartPeriod();
        RefreshDaysGrid(daysData);

        // Downloads are grouped by DownloadFile ignoring case. The columns are the key, its
        // extension without the dot in upper case, the raw request count, and the same estimate
        // used for the tile.
        var downloadRows = visible.Where(Download).GroupBy(DownloadFile, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Select(g => new[] { g.Key, Path.GetExtension(g.Key).TrimStart('.').ToUpperInvariant(), g.Count().ToString(), g.Select(e => $"{e.Ip}|{e.Agent}|{e.Path}|{e.Time / 1800}").Distinct().Count().ToString() });
        SetGrid("Downloads", [T("Plik", "File"), T("Typ", "Type"), T("Żądania", "Requests"), T("Pobrania (szac.)", "Downloads (est.)")], downloadRows);
        SetGrid("Pages", [T("Ścieżka", "Path"), T("Żądania", "Requests")], visible.GroupBy(e => e.Path).OrderByDescending(g => g.Count()).Select(g => new[] { g.Key, g.Count().ToString() }));
        // Source returns the English markers "No referrer" and "Internal", which are translated
        // here. Every other source is shown as returned.
        SetGrid("Sources", [T("Źródło", "Referrer"), T("Żądania", "Requests")], visible.Where(Page).GroupBy(e => Source(e.Ref) switch { "No referrer" => T("Brak źródła", "No referrer"), "Internal" => T("Wewnętrzne", "Internal"), var source => source }).OrderByDescending(g => g.Count()).Select(g => new[] { g.Key, g.Count().ToString() }));
        SetGrid("HTTP codes", [T("Kod", "Code"), T("Żądania", "Requests")], visible.GroupBy(e => e.Status).OrderByDescending(g => g.Count()).Select(g => new[] { g.Key.ToString(), g.Count().ToString() }));
        RefreshBotGrid();
        RefreshGeoGrid();
        // Only the newest 1000 visible entries are listed. The Type column checks scanner first,
        // then bot, then download.
        SetGrid("Log", [T("Dzień", "Day"), T("IP (maskowane)", "IP (masked)"), T("Metoda", "Method"), T("Ścieżka", "Path"), T("Kod", "Code"), T("Typ", "Type")], visible.OrderByDescending(e => e.Time).Take(1000).Select(e => new[] { e.Day, Mask(e.Ip), e.Method, e.Path, e.Status.ToString(), e.Scan ? T("Skaner", "Scan") : e.Bot ? "Bot" : Download(e) ? T("Pobranie", "Download") : "—" }));
    }

    /// <summary>
    /// Loaded entries overwrite any existing keys in geoCache. A missing file leaves the cache as
    /// it is, and read or parse errors are ignored.
    /// </summary>
    void LoadGeoCache()
    {
        try
        {
            if (!File.Exists(geoDb)) return;
            var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, GeoLocation>>(File.ReadAllText(geoDb));
            if (loaded != null)
                foreach (var geo in loaded)
                    geoCache[geo.Key] = geo.Value;
        }
        catch { }
    }

    /// <summary>
    /// Returns localized "Unknown" when the IP has no cache entry or no country. Otherwise it joins
    /// the non-blank parts: country "A", a blank region and city "C" give "A / C".
    /// </summary>
    string GeoGroupName(string ip)
    {
        if (!geoCache.TryGetValue(ip, out GeoLocation? location) || string.IsNullOrWhiteSpace(location.Country))
            return T("Nieznane", "Unknown");
        return string.Join(" / ", new[] { location.Country, location.Region, location.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// The indices match the labels set for trafficState in RefreshReport. Scanners count as bots
    /// in every case.
    /// </summary>
    bool PassesTrafficFilter(Entry e) => traffic.SelectedIndex switch
    {
        1 => !IsExcludedIp(e.Ip),
        2 => !e.Bot && !e.Scan,
        3 => e.Bot || e.Scan,
        4 => !e.Bot && !e.Scan && !IsExcludedIp(e.Ip),
        5 => (e.Bot || e.Scan) && !IsExcludedIp(e.Ip),
        _ => true
    };

    void RefreshGeoGrid()
    {
        // The selected group name is captured before geoGroups is rebuilt, so the same location
        // can be reselected afterwards.
        string? oldName = locationList.SelectedIndex >= 0 && locationList.SelectedIndex < geoGroups.Count ? geoGroups[locationList.SelectedIndex].Name : null;
        var rows = visible.GroupBy(e => e.Ip).Select(g => (ip: g.Key, requests: g.Count(), bots: g.Count(e => e.Bot || e.Scan))).ToList();
        geoGroups.Clear();
        var grouped = rows.GroupBy(x => GeoGroupName(x.ip)).Select(g => (name: g.Key, requests: g.Sum(x => x.requests), bots: g.Sum(x => x.bots), ips: g.Select(x => x.ip).ToList())).ToList();
        string unknown = T("Nieznane", "Unknown");
        // The Unknown group always comes first regardless of size. The rest follow by requests,
        // descending, then by name.
        geoGroups.AddRange(grouped.Where(g => g.name == unknown));
        geoGroups.AddRange(grouped.Where(g => g.name != unknown).OrderByDescending(g => g.requests).ThenBy(g => g.name));

        locationList.BeginUpdate();
        locationList.Items.Clear();
        foreach (var g in geoGroups)
            locationList.Items.Add($"{g.Name}  •  {g.Requests:N0}");
        locationList.EndUpdate();
        // Scroll sync runs immediately and is also queued for after the handle exists.
        QueueUiAfterHandle(SyncLocationScrolls);
        SyncLocationScrolls();
        int previous = oldName == null ? -1 : geoGroups.FindIndex(g => g.Name == oldName);
        if (previous >= 0) locationList.SelectedIndex = previous;
        else if (geoGroups.Count > 0) locationList.SelectedIndex = 0;

        // Only IPs with both latitude and longitude cached become map pins, each weighted by its
        // request count.
        worldMap.SetLocations(rows.Where(x => geoCache.TryGetValue(x.ip, out GeoLocation? geo) && geo.Latitude.HasValue && geo.Longitude.HasValue)
            .Select(x => new MapPin(x.ip, geoCache[x.ip].Latitude!.Value, geoCache[x.ip].Longitude!.Value, x.requests)).ToList());
        UpdateGeoStatus();
        ShowGeoDetails();
    }

    /// <summary>
    /// Owner-draw handler for the location list: it paints the background, an optional selection
    /// strip, the text and the focus rectangle.
    /// </summary>
    void DrawLocationItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= locationList.Items.Count) return;

        bool selected = (e.State & DrawItemState.Selected) != 0;
        using var bg = new SolidBrush(ThemePalette.Surface);
        e.Graphics.FillRectangle(bg, e.Bounds);

        // The selection strip is inset one pixel top and bottom, so it is drawn only when that
        // leaves a positive height.
        if (selected && e.Bounds.Height > 2)
        {
            using var selectedFill = new SolidBrush(ThemePalette.Strong);
            e.Graphics.FillRectangle(selectedFill, e.Bounds.X, e.Bounds.Y + 1, e.Bounds.Width, e.Bounds.Height - 2);
        }

        // The text is inset three pixels on each side. Math.Max keeps the width from going
        // negative on very narrow rows.
        var textRect = new Rectangle(e.Bounds.X + 3, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 6), e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, locationList.Items[e.Index]?.ToString() ?? "", locationList.Font, textRect, Color.White,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        if ((e.State & DrawItemState.Focus) != 0)
            e.DrawFocusRectangle();
    }
    void ShowGeoDetails()
    {
        int idx = locationList.SelectedIndex;
        // With no valid selection, a prompt is shown and the map highlight is cleared.
        if (idx < 0 || idx >= geoGroups.Count)
        {
            locationDetail.Text = T("Wybierz lokalizację z listy lub punkt na mapie.", "Select a location or a map point.");
            worldMap.SelectedIp = null;
            worldMap.Invalidate();
            return;
        }

        var group = geoGroups[idx];
        // Per-IP counts are recomputed from visible for this group's IPs and sorted by requests,
        // descending.
        var ips = visible.Where(e => group.Ips.Contains(e.Ip)).GroupBy(e => e.Ip)
            .Select(g => (ip: g.Key, requests: g.Count(), bots: g.Count(e => e.Bot || e.Scan))).OrderByDescending(x => x.requests).ToList();

        var sb = new StringBuilder();
        sb.AppendLine(group.Name);
        sb.AppendLine($"{T("Żądania", "Requests")}: {group.Requests:N0}");
        sb.AppendLine($"{T("Adresy IP", "IP addresses")}: {ips.Count:N0}");
        sb.AppendLine($"{T("Boty/skanery", "Bots/scanners")}: {group.Bots:N0}");
        sb.AppendLine();
        // Only the top 100 IPs are listed, followed by a line counting the rest. For example, 130
        // IPs give "+30 ...".
        foreach (var row in ips.Take(100))
            sb.AppendLine($"{Mask(row.ip)}  •  {row.requests:N0}  •  {T("Boty", "Bots")}: {row.bots:N0}");
        if (ips.Count > 100) sb.AppendLine($"+{ips.Count - 100:N0} ...");
        locationDetail.Text = sb.ToString();
        QueueUiAfterHandle(SyncLocationScrolls);
        SyncLocationScrolls();
        // An IP is highlighted on the map only when the group holds exactly one address.
        worldMap.SelectedIp = ips.Count == 1 ? ips[0].ip : null;
        worldMap.Invalidate();
    }
    /// <summary>
    /// Selects the list group an IP belongs to and highlights that IP. If no group has that name,
    /// nothing changes.
    /// </summary>
    void SelectGeoIp(string ip)
    {
        string group = GeoGroupName(ip);
        int idx = geoGroups.FindIndex(g => g.Name == group);
        if (idx >= 0)
        {
            locationList.SelectedIndex = idx;
            worldMap.SelectedIp = ip;
            worldMap.Invalidate();
        }
    }
    /// <summary>
    /// Example: " 203.0.113.XXX " becomes "203.0.113.*". Lower-casing makes IPv6 letters compare
    /// consistently.
    /// </summary>
    static string NormalizeExcludedIp(string ip) => ip.Trim().Replace("XXX", "*", StringComparison.OrdinalIgnoreCase).ToLowerInvariant();

    static bool ValidExcludedIp(string ip)
    {
        ip = NormalizeExcludedIp(ip);
        if (IPAddress.TryParse(ip, out _)) return true;
        // Wildcard notation can target a full /24 block when the operator
        // does not know, or does not want to expose, the exact address.
        // Example: 203.0.113.* disables the local report for every IPv4
        // address from that block.
        string[] parts = ip.Split('.');
        // A wildcard is accepted only in the last of exactly four dot-separated parts. The first
        // three must each parse as a byte (0–255).
        if (parts.Length != 4 || parts[^1] != "*") return false;
        for (int i = 0; i < 3; i++) if (!byte.TryParse(parts[i], out _)) return false;
        return true;
    }
    bool IsExcludedIp(string ip)
    {
        // An exact match wins first. Otherwise, for IPv4 only, the address's /24 wildcard is
        // checked.
        if (excludedIps.Contains(ip)) return true;
        if (!IPAddress.TryParse(ip, out IPAddress? address) || address.AddressFamily != AddressFamily.InterNetwork) return false;
        string[] octets = address.ToString().Split('.');
        return excludedIps.Contains($"{octets[0]}.{octets[1]}.{octets[2]}.*");
    }
    void LoadExcludedIps()
    {
        try
        {
            if (File.Exists(excludedDb))
            {
                // Invalid entries are dropped silently. Valid ones are stored in normalized form
                // so lookups match.
                var loaded = System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(excludedDb)) ?? [];
                foreach (string item in loaded.Where(ValidExcludedIp))
                    excludedIps.Add(NormalizeExcludedIp(item));
            }
        }
        catch { }
        // The list is refreshed even when loading failed, leaving whatever excludedIps already
        // held.
        RefreshExcludedList();
    }
    void RefreshExcludedList()
    {
        excludedList.Items.Clear();
        // Entries are shown sorted by the default string comparer.
        foreach (string ip in excludedIps.OrderBy(x => x)) excludedList.Items.Add(ip); }
}
