/*
 * Routes WinForms events from the scroll bars, location list, world map, IP exclusion controls,
 * navigation buttons, pickers and timers into the form's other methods, and reads typed fields out
 * of JSON objects. Custom scroll-bar values drive the location detail text box through Win32
 * messages, and a timer keeps every custom scroll bar in step with its grid or text box. A geo
 * retry timer restarts lookups after rate limiting once the retry time has passed. Report
 * refreshes from option and date changes are skipped while switchingLanguage is set.
 */
using System.Text;
using System.Text.Json;

namespace MivoRa;

internal sealed partial class MainForm : Form
{
        private void SyncLocationDetailFromScrollBar(object? sender, EventArgs e)
        {
            // Reading Handle on a control without one would force handle creation, so syncing
            // waits until the text box has a real window.
            if (!locationDetail.IsHandleCreated)
            {
                return;
            }

            int firstVisible = SendMessage(locationDetail.Handle, EM_GETFIRSTVISIBLELINE, 0, 0);
            SendMessage(locationDetail.Handle, EM_LINESCROLL, 0, detailScroll.Value - firstVisible);
        }

        private void ScrollLocationPanel(int delta)
        {
            locationScroll.ScrollByWheel(delta);
        }

        private void ScrollLocationDetail(int delta)
        {
            detailScroll.ScrollByWheel(delta);
        }

        private void LocationList_MouseWheel(object? sender, MouseEventArgs e)
        {
            locationScroll.ScrollByWheel(e.Delta);
        }

        private void LocationTextBox_MouseWheel(object? sender, MouseEventArgs e)
        {
            detailScroll.ScrollByWheel(e.Delta);
        }

        private void LocationScroll_MouseWheel(object? sender, MouseEventArgs e)
        {
            locationScroll.ScrollByWheel(e.Delta);
        }

        private void DetailScroll_MouseWheel(object? sender, MouseEventArgs e)
        {
            detailScroll.ScrollByWheel(e.Delta);
        }

        private void DetailScroll_ValueChanged(object? sender, EventArgs e)
        {
            // Unlike the location scroll handler, this one queues the sync through
            // QueueUiAfterHandle instead of running it at once.
            QueueUiAfterHandle(SyncLocationScrolls);
        }

        private void LocationScroll_ValueChanged(object? sender, EventArgs e)
        {
            SyncLocationScrolls();
        }

        private void LocationDetail_LayoutDimensionsChanged(object? sender, EventArgs e)
        {
            SyncLocationScrolls();
        }

        private void LocationList_SelectedIndexChanged(object? sender, EventArgs e)
        {
            ShowGeoDetails();
        }

        private void WorldMap_PointSelected(string ip)
        {
            SelectGeoIp(ip);
        }

        private void ExcludeIpButton_Click(object? sender, EventArgs e)
        {
            AddExcludedIp();
        }

        private void RemoveExcludedIpButton_Click(object? sender, EventArgs e)
        {
            RemoveExcludedIp();
        }

        private void ExcludeIpText_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                AddExcludedIp();
                // Suppressing the key press keeps the Enter key from reaching the text box after
                // the IP has been added.
                e.SuppressKeyPress = true;
            }
        }

        private void SetNavigation()
        {
            // Button i stands for tab i, so the two collections must stay in the same order.
            for (int i = 0; i < navButtons.Count; i++)
            {
                bool active = tabs.SelectedIndex == i;
                navButtons[i].BackColor = active ? ThemePalette.Strong : ThemePalette.Surface;
                navButtons[i].ForeColor = active ? Color.White : Color.FromArgb(164, 183, 207);
                var oldFont = navButtons[i].Font;
                // When the weight already matches, the font is left alone, so repeated calls
                // create no new Font objects.
                if (oldFont.Bold == active)
                    continue;
                navButtons[i].Font = new Font("Segoe UI", 10F, active ? FontStyle.Bold : FontStyle.Regular);
                // The replaced font is released once the button holds its new one.
                oldFont.Dispose();
            }
        }

        private void TabChanged(object? sender, EventArgs e)
        {
            SetNavigation();
            if (tabs.SelectedIndex == 8)
            {
                RequestGeoLookup();
            }
        }

        private void Language_Changed(object? sender, EventArgs e)
        {
            // Index 0 sets the flag; any other index clears it.
            polish = language.SelectedIndex == 0;
            ApplyLanguage();
            SaveUiSettings();
        }

        private void Theme_Changed(object? sender, EventArgs e)
        {
            ApplyTheme();
            SaveUiSettings();
        }

        private void OptionChanged(object? sender, EventArgs e)
        {
            if (!switchingLanguage)
            {
                RefreshReport();
            }
        }

        private void DateChanged(object? sender, EventArgs e)
        {
            if (!switchingLanguage)
            {
                RefreshReport();
            }
        }

        private void ScrollTimer_Tick(object? sender, EventArgs e)
        {
            SyncPasteScroll();
            // Zip pairs grids.Values with gridScrolls by position and stops at the shorter
            // sequence.
            foreach ((DataGridView grid, ModernScrollBar scroller) in grids.Values.Zip(gridScrolls))
            {
                SyncGridScroll(grid, scroller);
            }
            SyncLocationScrolls();
        }

        private void MainForm_Shown(object? sender, EventArgs e)
        {
            SyncPasteScroll();
            SyncLocationScrolls();
            // The update task is started without awaiting, so the Shown handler returns at once.
            _ = UpdateOfflineGeoAsync();
        }

        private void GeoRetryTimer_Tick(object? sender, EventArgs e)
        {
            // Only acts while a rate limit is in force and no lookup is running.
            if (IsDisposed || Disposing || geoBusy || !geoRateLimited)
            {
                return;
            }

            if (DateTime.UtcNow < geoRetryAfterUtc)
            {
                return;
            }

            // When every public IP is already cached, the limit is cleared and the timer stopped
            // without any new lookup.
            bool needsMissingLookup = PublicGeoIps().Any(ip => !geoCache.ContainsKey(ip));
            if (!needsMissingLookup)
            {
                geoRateLimited = false;
                geoRetryTimer.Stop();
                UpdateGeoStatus();
                return;
            }

            // The flag and timer are reset before the request, so a new rate limit can set them
            // again.
            geoRateLimited = false;
            geoRetryTimer.Stop();
            RequestGeoLookup();
        }

        private void MainForm_FormClosed(object? sender, FormClosedEventArgs e)
        {
            geoRetryTimer.Dispose();
        }

        private static string JsonText(string name, JsonElement root)
        {
            // A missing property, a non-string value or JSON null all give an empty string, so
            // callers never get null.
            if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            {
                return "";
            }
            return value.GetString() ?? "";
        }

        private static double? JsonDouble(string name, JsonElement root)
        {
            // Null is returned when the property is missing, is not a number, or TryGetDouble
            // cannot read it as a double.
            return root.TryGetProperty(name, out JsonElement value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetDouble(out double result) ? result : null;
        }

}

/// <summary>
/// One map point: an IP, its coordinates and a request count, compared by value as a record.
/// </summary>
internal record MapPin(string Ip, double Latitude, double Longitude, int Requests);
