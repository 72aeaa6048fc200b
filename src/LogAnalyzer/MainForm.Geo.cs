/*
 * Resolves approximate locations for the public client IPs found in the loaded log entries. It
 * also keeps the persisted list of excluded IPs, holds the log-parsing and bot/scan regexes, and
 * wires up the form's UI event handlers. LookupGeoAsync walks the uncached public IPs. Each one is
 * tried first against a local MaxMind-format database and, if that fails, against an online lookup
 * service, with a throttle between requests and a back-off when the service is rate-limited.
 * Results go into geoCache, which is written to JSON. The flags geoBusy, geoLookupQueued,
 * geoRateLimited and geoPendingRecheck coordinate overlapping requests, and UpdateOfflineGeoAsync
 * refreshes the local database and then queues a new lookup.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using MaxMind.Db;
using MaxMind.GeoIP2;
using System.Text;
using System.Net.Http;

namespace MivoRa
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Writes the exclusion set as a sorted JSON array, so the file's order does not depend on
        /// the set's internal order. On failure the error is shown in a dialog and the in-memory
        /// set is left as it is.
        /// </summary>
        void SaveExcludedIps()
        {
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(excludedDb, JsonSerializer.Serialize(excludedIps.OrderBy(x => x).ToArray()));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        void AddExcludedIp()
        {
            // Input is validated and then normalized before it is stored, so the saved entry may
            // differ from what was typed. The set is saved before the list and report are
            // refreshed, so the report's exclusions match what is on disk.
            var value = excludeInput.Text.Trim();
            if (!ValidExcludedIp(value))
            {
                MessageBox.Show(T("Wpisz IPv4, IPv6 lub maskę, np. 195.85.209.xxx.", "Enter IPv4, IPv6 or a mask, e.g. 195.85.209.xxx."));
                return;
            }
            excludedIps.Add(NormalizeExcludedIp(value));
            excludeInput.Clear();
            SaveExcludedIps();
            RefreshExcludedList();
            RefreshReport();
        }

        void RemoveExcludedIp()
        {
            // Does nothing when no entry is selected. The selected text is removed exactly as it
            // is stored.
            if (!(excludedList.SelectedItem is string value))
                return;
            excludedIps.Remove(value);
            SaveExcludedIps();
            RefreshExcludedList();
            RefreshReport();
        }

        /// <summary>
        /// Takes each IP from the loaded entries once, compared case-insensitively so differently
        /// cased IPv6 forms count as one. It drops text that does not parse as an address, as well
        /// as loopback and private or reserved addresses.
        /// </summary>
        string[] PublicGeoIps() =>
            all.Select(e => e.Ip)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(ip => IPAddress.TryParse(ip, out var address) && !IPAddress.IsLoopback(address) && !IsPrivate(address))
                .ToArray();

        void UpdateGeoStatus()
        {
            if (geoBusy)
                return;
            var publicIps = PublicGeoIps();
            // The larger of the two counts is shown. During a recheck every IP is already cached,
            // so only geoPendingRecheck reflects the remaining work. For example, a recheck of 50
            // IPs stopped after 20 still shows 30 pending.
            int pending = Math.Max(geoPendingRecheck, publicIps.Count(ip => !geoCache.ContainsKey(ip)));
            if (pending == 0)
                geoInfo.Text = T("Postęp: 100,0% • Lokalizacja przybliżona", "Progress: 100.0% • Approximate location");
            else if (geoRateLimited)
                geoInfo.Text = T($"Limit ipwho.is — oczekujące IP: {pending}.", $"ipwho.is rate limit — pending IPs: {pending}.");
            else
                geoInfo.Text = T($"Oczekujące IP: {pending}.", $"Pending IPs: {pending}.");
        }

        void RequestGeoLookup()
        {
            // While a run is active, the request is only remembered. LookupGeoAsync's finally
            // block starts it again once the run ends normally.
            if (geoBusy)
            {
                geoLookupQueued = true;
                return;
            }
            // BeginInvoke posts the start to the UI message loop, so the lookup begins after the
            // current handler returns. The busy flag is checked again inside because a run may
            // have started in the meantime. Nothing is posted before the window handle exists.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(async () =>
                {
                    if (IsDisposed)
                        return;
                    if (geoBusy)
                        geoLookupQueued = true;
                    else
                        await LookupGeoAsync();
                }));
        }

        async Task RecheckGeoAsync()
        {
            if (geoBusy)
                return;
            // Asks for confirmation with Cancel as the default button. Confirming clears any
            // earlier rate-limit back-off, so the loop's pre-request check does not stop the
            // recheck at once.
            if (MessageBox.Show(this, T("Ponownie sprawdzić wszystkie adresy IP? Może to potrwać długo i wykorzystać limit ipwho.is. Dotychczasowe lokalizacje będą zastępowane nowymi wynikami; logi pozostaną bez zmian.", "Recheck all IP addresses? This may take a long time and use the ipwho.is quota. Existing locations will be replaced as new results arrive; logs will remain unchanged."), T("Ponowne sprawdzanie lokalizacji", "Recheck IP locations"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;
            geoRateLimited = false;
            geoRetryAfterUtc = DateTime.MinValue;
            await LookupGeoAsync(forceAll: true);
        }

        /// <summary>
        /// With forceAll every public IP is looked up again and overwrites its cache entry;
        /// otherwise only uncached IPs are. If nothing is pending, the grid is just refreshed.
        /// Every exit from the loop, including rate limits, cancellation and network errors, passes
        /// through the finally block, which resets the busy state and the buttons.
        /// </summary>
        async Task LookupGeoAsync(bool forceAll = false)
        {
            if (geoBusy)
                return;
            var publicIps = PublicGeoIps();
            var pending = forceAll
                ? publicIps
                : publicIps.Where(ip => !geoCache.ContainsKey(ip)).ToArray();
            if (pending.Length == 0)
            {
                RefreshGeoGrid();
                return;
            }
            geoBusy = true;
            // Only a recheck tracks its own remaining count; a normal run relies on counting
            // uncached IPs instead.
            geoPendingRecheck = forceAll ? pending.Length : 0;
            geoRetryButton.Enabled = false;
            geoCancellation = new CancellationTokenSource();
            var ct = geoCancellation.Token;
            int done = 0;
            bool rateLimited = false, cancelled = false;
            geoButton.Text = T("Zatrzymaj sprawdzanie", "Stop lookup");
            geoPulse.Start();
            try
            {
                foreach (var ip in pending)
                {
                    ct.ThrowIfCancellationRequested();
                    geoAttempted.Add(ip);
                    // Local hits are not throttled or rate-limited, so they keep resolving even
                    // while the online service is blocked.
                    if (TryOfflineGeo(ip, out var offline))
                    {
                        geoCache[ip] = offline;
                        done++;
                        if (forceAll)
                            geoPendingRecheck = pending.Length - done;
                        // Every tenth completed IP the cache is saved and the grid refreshed, so a
                        // long run shows partial results and an interruption loses little.
                        if (done % 10 == 0)
                        {
                            SaveGeoCache();
                            RefreshGeoGrid();
                        }
                        continue;
                    }
                    // Uses the state left by an earlier run: if that run hit the limit less than
                    // 15 minutes ago, this run stops before making an online request.
                    if (geoRateLimited && DateTime.UtcNow < geoRetryAfterUtc)
                    {
                        rateLimited = true;
                        return;
                    }
                    try
                    {
                        using var response = await geoHttp.GetAsync("https://ipwho.is/" + Uri.EscapeDataString(ip), ct);
                        // Status 429, or a failure message mentioning limit, rate or quota, ends
                        // the run as rate-limited. The IP stays uncached so it is retried later.
                        if (response.StatusCode == (System.Net.HttpStatusCode)429)
                        {
                            rateLimited = true;
                            return;
                        }
                        response.EnsureSuccessStatusCode();
                        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                        var root = doc.RootElement;
                        // Missing or wrongly typed properties become an empty string or null
                        // instead of throwing, so partial answers still produce an entry.
                        string Json(string name) =>
                            root.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() ?? "" : "";
                        double? JsonDouble(string name) =>
                            root.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number ? property.GetDouble() : null;
                        if (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True)
                        {
                            geoCache[ip] = new GeoLocation
                            {
                                Country = Json("country"),
                                Region = Json("region"),
                                City = Json("city"),
                                Latitude = JsonDouble("latitude"),
                                Longitude = JsonDouble("longitude")
                            };
                        }
                        else
                        {
                            var msg = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
                            if (msg.Contains("limit", StringComparison.OrdinalIgnoreCase) ||
                                msg.Contains("rate", StringComparison.OrdinalIgnoreCase) ||
                                msg.Contains("quota", StringComparison.OrdinalIgnoreCase))
                            {
                                rateLimited = true;
                                return;
                            }
                            // Any other unsuccessful answer caches an empty location. The IP then
                            // counts as resolved and is not retried until a recheck, or until a
                            // database update purges entries with no country.
                            geoCache[ip] = new GeoLocation();
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }
                    catch (HttpRequestException)
                    {
                        return;
                    }
                    catch (JsonException)
                    {
                        return;
                    }
                    done++;
                    if (forceAll)
                        geoPendingRecheck = pending.Length - done;
                    // Progress counts completed IPs against the whole batch. For example, 7 of 40
                    // gives 17.5%.
                    geoInfo.Text = $"{T("Postęp", "Progress")}: {done * 100.0 / pending.Length:F1}%";
                    if (done % 10 == 0)
                    {
                        SaveGeoCache();
                        RefreshGeoGrid();
                    }
                    // A 1.2-second pause between online requests; it is cancellable, so Stop takes
                    // effect during the wait.
                    await Task.Delay(1200, ct);
                }
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            finally
            {
                // A run that ends without a rate limit clears the flag, and a rate-limited run
                // starts a 15-minute back-off.
                geoRateLimited = rateLimited;
                // An interrupted recheck leaves its remaining count in place, so the status still
                // reports those IPs as pending.
                if (!rateLimited && !cancelled && done == pending.Length)
                    geoPendingRecheck = 0;
                if (rateLimited) geoRetryAfterUtc = DateTime.UtcNow.AddMinutes(15);
                SaveGeoCache();
                geoPulse.Stop();
                geoBusy = false;
                geoCancellation?.Dispose();
                geoCancellation = null;
                geoButton.BackColor = ThemePalette.Button;
                geoButton.Text = T("Sprawdź lokalizacje IP", "Look up IP locations");
                geoRetryButton.Enabled = true;
                RefreshGeoGrid();
                if (cancelled)
                    geoInfo.Text = T("Sprawdzanie zatrzymane — pozostałe IP oczekują.", "Lookup stopped — remaining IPs are pending.");
                // The flag is read and cleared before the lookup is requested again. The queued
                // lookup is dropped if the run was rate-limited or cancelled.
                var queued = geoLookupQueued;
                geoLookupQueued = false;
                if (queued && !rateLimited && !cancelled)
                    RequestGeoLookup();
            }
        }


        /// <summary>
        /// Prefers the downloaded database and falls back to the copy next to the executable. The
        /// reader is opened for each call. An empty country name or any exception during opening or
        /// querying returns false, so the caller falls back to the online service.
        /// </summary>
        bool TryOfflineGeo(string ip, out GeoLocation location)
        {
            location = new GeoLocation();
            try
            {
                var db = File.Exists(geoOfflinePath) ? geoOfflinePath : Path.Combine(AppContext.BaseDirectory, "dbip-city-lite.mmdb");
                if (!File.Exists(db)) return false;
                using var reader = new DatabaseReader(db, FileAccessMode.MemoryMapped);
                var result = reader.City(ip);
                string country = result.Country.Name ?? "";
                if (string.IsNullOrWhiteSpace(country)) return false;
                location = new GeoLocation {
                    Country = country,
                    Region = result.MostSpecificSubdivision.Name ?? "",
                    City = result.City.Name ?? "",
                    Latitude = result.Location.Latitude,
                    Longitude = result.Location.Longitude
                };
                return true;
            }
            catch { return false; }
        }

        async Task UpdateOfflineGeoAsync()
        {
            try
            {
                // Skips the check when a database exists and the check-timestamp file was written
                // less than a day ago. Without any database it checks on every call.
                if ((File.Exists(geoOfflinePath) || File.Exists(Path.Combine(AppContext.BaseDirectory, "dbip-city-lite.mmdb"))) &&
                    File.Exists(geoUpdateCheckPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(geoUpdateCheckPath) < TimeSpan.FromDays(1))
                    return;
                Directory.CreateDirectory(folder);
                using var manifestResponse = await geoUpdateHttp.GetAsync(GeoUpdateManifest);
                manifestResponse.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await manifestResponse.Content.ReadAsStringAsync());
                JsonElement manifest = doc.RootElement;
                string version = manifest.GetProperty("version").GetString() ?? "";
                string sha256 = manifest.GetProperty("sha256").GetString() ?? "";
                string url = manifest.GetProperty("url").GetString() ?? "";
                // Rejects the manifest unless it has a version, a 64-character hash (the hex
                // length of SHA-256) and an absolute HTTPS URL on the expected host.
                if (version.Length == 0 || sha256.Length != 64 || !Uri.TryCreate(url, UriKind.Absolute, out var sourceUri) ||
                    sourceUri.Scheme != Uri.UriSchemeHttps || sourceUri.Host != "geo-updates.example")
                    return;
                var versionFile = Path.Combine(folder, "geo-offline-version.txt");
                var bundledVersionFile = Path.Combine(AppContext.BaseDirectory, "geo-offline-version.txt");
                // No download is needed if the downloaded database exists and its recorded version
                // matches, or if there is no downloaded database and the bundled one matches. In
                // both cases only the check time is recorded.
                if ((File.Exists(versionFile) && File.ReadAllText(versionFile).Trim() == version && File.Exists(geoOfflinePath)) ||
                    (!File.Exists(geoOfflinePath) && File.Exists(bundledVersionFile) && File.ReadAllText(bundledVersionFile).Trim() == version &&
                     File.Exists(Path.Combine(AppContext.BaseDirectory, "dbip-city-lite.mmdb"))))
                {
                    File.WriteAllText(geoUpdateCheckPath, DateTime.UtcNow.ToString("O"));
                    return;
                }
                geoUpdatePanel.Visible = true;
                geoUpdateText.Text = T("Aktualizacja bazy lokalizacji IP - 0%", "Updating IP location database - 0%");
                string tmp = geoOfflinePath + ".download";
                string unpacked = geoOfflinePath + ".new";
                try
                {
                    using var response = await geoUpdateHttp.GetAsync(sourceUri, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    // The header read avoids buffering the whole body. Progress is
                    // received×100/total, clamped to 0–100; for example, 3 MB of 12 MB gives 25.
                    // Without a Content-Length it stays at 0.
                    long? total = response.Content.Headers.ContentLength;
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(tmp))
                    {
                        var buffer = new byte[128 * 1024];
                        long received = 0;
                        int count;
                        while ((count = await input.ReadAsync(buffer)) > 0)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, count));
                            received += count;
                            int progress = total > 0 ? (int)Math.Clamp(received * 100 / total.Value, 0, 100) : 0;
                            geoUpdateBar.Value = progress;
                            geoUpdateText.Text = T($"Aktualizacja bazy lokalizacji IP - {progress}%", $"Updating IP location database - {progress}%");
                        }
                    }
                    // Weryfikacja integralności SHA-256 pliku pobranego z serwera (z manifestu)
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    using (var stream = File.OpenRead(tmp))
                    {
                        // The hash is checked on the compressed download, before it is unpacked. A
                        // mismatch throws, which skips the install and deletes the temp files.
                        var actual = Convert.ToHexString(sha.ComputeHash(stream));
                        if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("SHA-256 mismatch");
                    }
                    using (var output = File.OpenRead(tmp))
                    using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionMode.Decompress))
                    using (var unpackedStream = File.Create(unpacked))
                        await gzip.CopyToAsync(unpackedStream);
                    // Opens the unpacked file and reads its metadata, so an unreadable database
                    // throws here before it can replace the working one.
                    using (var reader = new DatabaseReader(unpacked, FileAccessMode.MemoryMapped))
                        _ = reader.Metadata.DatabaseType;
                    File.Move(unpacked, geoOfflinePath, true);
                    File.WriteAllText(versionFile, version);
                    File.WriteAllText(geoUpdateCheckPath, DateTime.UtcNow.ToString("O"));
                    // Entries with no country are dropped after a new database is installed, so
                    // the following lookup tries them again.
                    foreach (var incomplete in geoCache.Where(x => string.IsNullOrWhiteSpace(x.Value.Country)).Select(x => x.Key).ToArray())
                        geoCache.Remove(incomplete);
                    SaveGeoCache();
                    RequestGeoLookup();
                }
                finally
                {
                    geoUpdatePanel.Visible = false;
                    // Temp files are removed on success and on failure. Errors from deleting them
                    // are ignored.
                    try { File.Delete(tmp); File.Delete(unpacked); } catch { }
                }
            }
            catch
            {
                if (!IsDisposed)
                    geoUpdatePanel.Visible = false;
            }
        }

        /// <summary>
        /// Save errors go to the status label rather than a dialog, so repeated saves during a
        /// lookup loop do not block it.
        /// </summary>
        void SaveGeoCache()
        {
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(geoDb, JsonSerializer.Serialize(geoCache));
            }
            catch (Exception ex)
            {
                geoInfo.Text = T("Błąd zapisu: ", "Save error: ") + ex.Message;
            }
        }
        static bool IsPrivate(IPAddress address)
        {
            // For IPv6, the check covers link-local, site-local, multicast, the any and none
            // addresses, and fc00::/7, which is matched by the first byte masked with 0xFE
            // equalling 0xFC.
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast ||
                    address.Equals(IPAddress.IPv6None) || address.Equals(IPAddress.IPv6Any) ||
                    ((address.GetAddressBytes()[0] & 0xFE) == 0xFC);
            var octets = address.GetAddressBytes();
            // For IPv4, the check covers 10/8, 127/8, 0/8, 224 and above, 172.16/12, 192.168/16,
            // 169.254/16, 100.64/10 and the three documentation /24 ranges.
            return octets[0] == 10 || octets[0] == 127 || octets[0] == 0 || octets[0] >= 224 ||
                (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31) ||
                (octets[0] == 192 && octets[1] == 168) || (octets[0] == 169 && octets[1] == 254) ||
                (octets[0] == 100 && octets[1] >= 64 && octets[1] <= 127) ||
                (octets[0] == 192 && octets[1] == 0 && octets[2] == 2) ||
                (octets[0] == 198 && octets[1] == 51 && octets[2] == 100) ||
                (octets[0] == 203 && octets[1] == 0 && octets[2] == 113);
        }

        static string Mask(string ip) { var i = ip.LastIndexOf('.'); return i > 0 ? ip[..i] + ".xxx" : (ip.Contains(':') ? string.Join(':', ip.Split(':').Take(3)) + ":…" : ip); }
        /// <summary>
        /// Matches the combined access-log line format. The groups are client IP, bracketed
        /// timestamp with offset, request line, status or "-", byte count or "-", referrer and user
        /// agent.
        /// </summary>
        static readonly Regex Combined = new Regex("^(\\S+)\\s+\\S+\\s+\\S+\\s+\\[(\\d{2}/[A-Za-z]{3}/\\d{4}:\\d{2}:\\d{2}:\\d{2} [+-]\\d{4})\\]\\s+\"([^\"\\r\\n]*)\"\\s+(\\d{3}|-)\\s+(\\d+|-)\\s+\"([^\"]*)\"\\s+\"([^\"]*)\"", RegexOptions.Compiled);
        /// <summary>
        /// Case-insensitive substring match, so a user agent such as "Googlebot" matches on "bot".
        /// </summary>
        static readonly Regex BotRx = new Regex("bot|crawler|spider|slurp|python|curl|wget|scrapy|aiohttp|headless|facebookexternalhit|semrush|ahrefs|bingpreview|go-http-client", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Most path tokens must start a segment and end it or be followed by a separator. For
        /// example, "/.env" and "/.env.local" match, but "/.envelope" does not.
        /// </summary>
        static readonly Regex ScanRx = new Regex(@"(?:^|/)\.env(?:[./~_-]|$)|(?:^|/)\.git(?:/|$)|wp-login|xmlrpc\.php|wp-includes|wp-admin|phpinfo|/admin/|/vendor/phpunit|\.bak$|(?:^|/)(?:cache|shell|cmd|eval|upload|filemanager|wso|alfa|r57|c99)\.php(?:$|/)|(?:^|/)(?:config\.php|\.htaccess|\.htpasswd|composer\.json|actuator|server-status)(?:$|/)|(?:^|/)\.svn(?:/|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Shared clients: downloads may take up to 15 minutes, while each IP lookup times out
        /// after 12 seconds.
        /// </summary>
        static readonly HttpClient geoUpdateHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        static readonly HttpClient geoHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        /// <summary>
        /// Compared case-insensitively, so ".ZIP" and ".zip" are treated the same.
        /// </summary>
        static readonly HashSet<string> DownloadExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".msi", ".msix", ".apk", ".deb", ".rpm", ".bat", ".cmd", ".ps1", ".sh", ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".iso", ".img", ".pdf", ".docx", ".xlsx", ".epub" };

        void MaximizeButtonClick(object? sender, EventArgs e)
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        void TitleBarMouseMove(object? sender, MouseEventArgs e)
        {
            if (dragging && e.Button == MouseButtons.Left)
            {
                // Dragging a maximized window first restores it and moves the grab point to the
                // middle of the title bar, so the restored window stays under the cursor.
                if (WindowState == FormWindowState.Maximized)
                {
                    WindowState = FormWindowState.Normal;
                    dragPoint = new Point(Width / 2, 25);
                }
                Location = new Point(Location.X + e.X - dragPoint.X, Location.Y + e.Y - dragPoint.Y);
            }
        }

        void TitleBarDoubleClick(object? sender, EventArgs e)
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        void FilterChanged(object? sender, EventArgs e)
        {
            // Skipped while switchingLanguage is set, so filter changes made during that time
            // trigger no report refresh.
            if (!switchingLanguage)
                RefreshReport();
        }

        void ChartRangeChanged(object? sender, EventArgs e)
        {
            // Date visibility is updated before the report is rebuilt, and the chosen range is
            // then saved with the UI settings.
            if (!switchingLanguage)
            {
                UpdateChartDateVisibility();
                RefreshReport();
                SaveUiSettings();
            }
        }

        void FooterClockTick(object? sender, EventArgs e)
        {
            // Formats with the invariant culture and an explicit pattern: day-first when polish is
            // set, year-first otherwise.
            footerClock.Text = DateTime.Now.ToString(polish ? "dd.MM.yyyy  HH:mm:ss" : "yyyy-MM-dd  HH:mm:ss", CultureInfo.InvariantCulture);
        }

        void PasteHintClick(object? sender, EventArgs e)
        {
            paste.Focus();
        }

        void PasteTextChanged(object? sender, EventArgs e)
        {
            pasteHint.Visible = paste.TextLength == 0;
        }

        void PasteKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsText())
            {
                string text = Clipboard.GetText();
                // Works out the length after the paste, counting the selection the paste will
                // replace. The sum is done in long so it cannot overflow. When the limit would be
                // passed, the key press is suppressed and the paste does not happen.
                if ((long)paste.TextLength - paste.SelectionLength + text.Length > paste.MaxLength)
                {
                    e.SuppressKeyPress = true;
                    MessageBox.Show(T("Wklejane logi przekraczają limit pola (10 mln znaków). Wczytaj je z pliku .log lub .txt.", "Pasted logs exceed the input limit (10 million characters). Import them from a .log or .txt file."));
                }
            }
        }

        void PasteScrollValueChanged(object? sender, EventArgs e)
        {
            if (!paste.IsHandleCreated)
                return;
            // EM_LINESCROLL scrolls by a relative number of lines, so it is given the difference
            // between the scrollbar value and the current first visible line.
            int firstLine = SendMessage(paste.Handle, EM_GETFIRSTVISIBLELINE, 0, 0);
            SendMessage(paste.Handle, EM_LINESCROLL, 0, pasteScroll.Value - firstLine);
        }

        void PasteLayoutChanged(object? sender, EventArgs e)
        {
            SyncPasteScroll();
        }

        void PasteMouseWheel(object? sender, MouseEventArgs e)
        {
            // The sync is queued rather than run at once, so it reads the position after the wheel
            // scroll has been applied.
            QueueUiAfterHandle(SyncPasteScroll);
        }

        void PasteViewChanged(object? sender, EventArgs e)
        {
            SyncPasteScroll();
        }

        void ActionBarResize(object? sender, EventArgs e)
        {
            LayoutActionBar();
        }

        void ImportButtonClick(object? sender, EventArgs e)
        {
            Import(paste.Text);
        }

        void OpenFilesButtonClick(object? sender, EventArgs e)
        {
            OpenFiles();
        }

        void ClearPasteButtonClick(object? sender, EventArgs e)
        {
            paste.Clear();
        }

        void ClearAllLogsButtonClick(object? sender, EventArgs e)
        {
            ConfirmClearAllLogs();
        }

        void MonthGridCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0)
                ToggleMonth(e.RowIndex);
        }

        void BotGridCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0)
                ToggleBotDetails(e.RowIndex);
        }

        async void GeoButtonClick(object? sender, EventArgs e)
        {
            // The same button starts a lookup and, while one is running, cancels it.
            if (geoBusy)
            {
                geoCancellation?.Cancel();
                return;
            }
            await LookupGeoAsync();
        }

        void GeoPulseTick(object? sender, EventArgs e)
        {
            // Alternates the button colour on each tick; LookupGeoAsync restores the normal colour
            // when it stops the timer.
            pulseOn = !pulseOn;
            geoButton.BackColor = pulseOn ? ThemePalette.Accent : ThemePalette.Strong;
        }

        async void GeoRetryButtonClick(object? sender, EventArgs e)
        {
            await RecheckGeoAsync();
        }

        void LocationScrollValueChanged(object? sender, EventArgs e)
        {
            if (locationList.Items.Count > 0)
            {
                // Clamped to the last item, so a scrollbar value past the end never sets an
                // invalid top index.
                locationList.TopIndex = Math.Min(locationScroll.Value, locationList.Items.Count - 1);
                locationList.Invalidate();
            }
        }
    }
}
