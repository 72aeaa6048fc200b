/*
 * Draws a world map control that can be zoomed and panned: land polygons loaded once from an
 * embedded JSON resource, a latitude/longitude grid, place labels, request pins, a repeating radar
 * sweep and a text header. Every drawn coordinate goes through Project, which maps longitude and
 * latitude linearly onto the control using the shared zoom and pan fields. The wheel, drag and
 * double-click handlers only change those fields and call Invalidate. Callers supply pins through
 * SetLocations and highlight one through SelectedIp, and a click near a pin raises PointSelected
 * with its Ip. A WinForms timer repaints during the sweep phase plus one closing frame, and only
 * at the default view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;

namespace MivoRa;
sealed class WorldMapPanel : Control
{
    /// <summary>
    /// Shared by all instances and loaded once, when the type is initialised. Each entry is one
    /// polygon whose PointF X holds longitude and Y holds latitude, as Project(p.X, p.Y) in OnPaint
    /// shows. The list stays empty if the resource is missing.
    /// </summary>
    static readonly List<PointF[]> Land = LoadLand();
    /// <summary>
    /// Pixel offset added after scaling in Project. It changes only while zoom is above 1 and is
    /// cleared whenever zoom returns to 1, so a non-empty pan implies a zoomed view.
    /// </summary>
    PointF pan;
    bool dragging;
    /// <summary>
    /// Mouse position from the previous drag step; each MouseMove adds the delta from it to pan and
    /// then replaces it.
    /// </summary>
    Point last;
    /// <summary>
    /// One radar cycle lasts 14000 ms: the line crosses the map in the first 4000 ms and nothing is
    /// drawn for the next 10000 ms.
    /// </summary>
    const int RadarSweepMs = 4000, RadarPauseMs = 10000;
    static List<PointF[]> LoadLand()
    {
        var result = new List<PointF[]>();
        // Any exception, such as malformed JSON or a pair with fewer than two numbers, is
        // swallowed, and polygons added before the failure are kept.
        try
        {
            var assembly = typeof(WorldMapPanel).Assembly;
            // The name is matched by suffix, ignoring case, so the resource's namespace prefix
            // doesn't matter; the first match wins.
            var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("world-land.json", StringComparison.OrdinalIgnoreCase));
            if (resource is null) return result;
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream is null) return result;
            using var json = JsonDocument.Parse(stream);
            foreach (var polygon in json.RootElement.EnumerateArray())
            {
                var points = polygon.EnumerateArray()
                    .Select(pair =>
                    {
                        var v = pair.EnumerateArray().ToArray();
                        return new PointF(v[0].GetSingle(), v[1].GetSingle());
                    })
                    .ToArray();
                // Polygons with fewer than three points can't enclose an area and are dropped.
                if (points.Length >= 3) result.Add(points);
            }
        }
        catch { /* Geografia uproszczona nie wpływa na analizę logów. */ }
        return result;
    }

    public WorldMapPanel()
    {
        DoubleBuffered = true;
        // Does nothing unless the map is visible, unzoomed, unpanned and not being dragged. With a
        // 40 ms interval, ticks in phase 0–3999 repaint the moving line. The else branch catches
        // the first tick in phase 4000–4039, so one last repaint, in which DrawRadarSweep returns
        // early, erases the line.
        radarTimer.Tick += (_, _) =>
        {
            if (!Visible || !RadarAtDefaultView || Width <= 0 || Height <= 0) return;
            // For example, at 18500 ms elapsed the phase is 18500 % 14000 = 4500, which is past
            // the 4040 cutoff, so the tick does nothing.
            long phase = radarClock.ElapsedMilliseconds % (RadarSweepMs + RadarPauseMs);
            if (phase < RadarSweepMs) Invalidate();
            else if (phase < RadarSweepMs + radarTimer.Interval) Invalidate(); // finalna klatka przed pauzą.
        };
        radarClock.Start();
        radarTimer.Start();
        MouseWheel += (_, e) =>
        {
            // Each notch multiplies zoom by 1.25 when scrolling up or 0.8 when scrolling down,
            // clamped to 1..12. The tolerance test snaps a near-1 result, such as 1.25 × 0.8 after
            // rounding, to exactly 1 and clears pan, so the radar's default-view check can pass
            // again.
            var nextZoom = Math.Clamp(zoom * (e.Delta > 0 ? 1.25 : 0.8), 1, 12);
            if (nextZoom <= 1.00001) { zoom = 1; pan = PointF.Empty; }
            else zoom = nextZoom;
            Invalidate();
        };
        // Capture keeps mouse events coming to the control while the button is held outside it, so
        // MouseUp still ends the drag.
        MouseDown += (_, e) => { dragging = true; last = e.Location; Capture = true; };
        MouseUp += (_, e) => { dragging = false; Capture = false; };
        // Dragging is ignored at zoom 1, which keeps the unzoomed map centred. For example, last
        // (100,50) and a move to (110,45) add (10,-5) to pan.
        MouseMove += (_, e) => { if (!dragging || zoom <= 1) return; pan = new PointF(pan.X + e.X - last.X, pan.Y + e.Y - last.Y); last = e.Location; Invalidate(); };
        MouseDoubleClick += (_, _) => { zoom = 1; pan = PointF.Empty; Invalidate(); };
        Resize += (_, _) => Invalidate();
        MouseClick += (_, e) =>
        {
            // Projects every pin, keeps those whose squared distance from the click is below the
            // squared hit radius, and picks the nearest. The hit radius is half the drawn diameter
            // plus 7 px, but at least 14 px; a 20 px pin gives max(14, 17) = 17. With no hit,
            // FirstOrDefault yields a default tuple whose p is null, so nothing is raised.
            var pin = pins.Select(p => (p, point: Project(p.Longitude, p.Latitude)))
                .Where(p => Math.Pow(p.point.X - e.X, 2) + Math.Pow(p.point.Y - e.Y, 2) < Math.Pow(Math.Max(14, PinDiameter(p.p) / 2 + 7), 2))
                .OrderBy(p => Math.Pow(p.point.X - e.X, 2) + Math.Pow(p.point.Y - e.Y, 2)).FirstOrDefault();
            if (pin.p is not null) PointSelected?.Invoke(pin.p.Ip);
        };
    }

    /// <summary>
    /// The timer is a plain field, not a component in a container, so it is stopped and disposed
    /// here together with the control.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            radarTimer.Stop();
            radarTimer.Dispose();
            radarClock.Stop();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// SetLocations stores the caller's list reference, so later changes to that list appear on the
    /// next repaint.
    /// </summary>
    List<MapPin> pins = [];
    double zoom = 1;
    readonly System.Windows.Forms.Timer radarTimer = new() { Interval = 40 };
    readonly Stopwatch radarClock = new();
    /// <summary>
    /// The sweep is drawn, and the timer repaints, only while this holds.
    /// </summary>
    bool RadarAtDefaultView => Math.Abs(zoom - 1) < 0.00001 && pan.IsEmpty && !dragging;
    void DrawRadarSweep(Graphics g)
    {
        if (!RadarAtDefaultView || Width <= 0 || Height <= 0) return;
        long phase = radarClock.ElapsedMilliseconds % (RadarSweepMs + RadarPauseMs);
        if (phase >= RadarSweepMs) return;

        // progress runs from 0 to 1, and x runs from 52 px left of the control to 52 px past its
        // right edge, so the line enters and leaves off-screen. For example, Width 1000 and phase
        // 2000 give progress 0.5 and x = -52 + 1104 × 0.5 = 500.
        float progress = phase / (float)RadarSweepMs;
        float x = -52 + (Width + 104) * progress;
        // The trail is 9% of Width, kept between 52 and 95 px: 52 at Width 500, 90 at Width 1000.
        float sweepWidth = Math.Min(95, Math.Max(52, Width * 0.09f));
        var accent = ThemePalette.Accent;
        // The trail lies left of the line and fades from transparent at its far end to the
        // strongest accent beside the line.
        using (var gradient = new LinearGradientBrush(new RectangleF(x - sweepWidth, 0, sweepWidth + 1, Height), Color.Transparent, Color.FromArgb(75, accent), LinearGradientMode.Horizontal))
        {
            gradient.InterpolationColors = new ColorBlend
            {
                Colors = [Color.Transparent, Color.FromArgb(10, accent), Color.FromArgb(38, accent), Color.FromArgb(95, accent)],
                Positions = [0, 0.35f, 0.8f, 1]
            };
            g.FillRectangle(gradient, x - sweepWidth, 0, sweepWidth, Height);
        }

        // A wide, faint pen drawn under a thin, bright one gives the leading edge a glow.
        using var glow = new Pen(Color.FromArgb(75, accent), 6);
        using var bright = new Pen(Color.FromArgb(185, accent), 1.4f);
        g.DrawLine(glow, x, 0, x, Height);
        g.DrawLine(bright, x, 0, x, Height);
    }

    public void SetLocations(List<MapPin> values) { pins = values; Invalidate(); }
    /// <summary>
    /// When true, labels use their Pl texts and the header uses the first set of strings.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Polish { get; set; } = true;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? SelectedIp { get; set; }
    /// <summary>
    /// Raised with the clicked pin's Ip; the control doesn't change SelectedIp itself.
    /// </summary>
    public event Action<string>? PointSelected;
    /// <summary>
    /// The diameter grows with the square root of Requests. It is scaled by the control size
    /// relative to 1100×580 (factor limited to 0.85..2.4) and by sqrt(zoom), then clamped to 5..30
    /// px. For example, 400 requests at factor 1 and zoom 1 give 5 + 20 × 0.45 = 14 px.
    /// </summary>
    float PinDiameter(MapPin pin) => Math.Clamp((float)(5 + Math.Sqrt(pin.Requests) * 0.45) * Math.Clamp(Math.Min(Width / 1100f, Height / 580f), 0.85f, 2.4f) * (float)Math.Sqrt(zoom), 5, 30);
    /// <summary>
    /// At zoom 1, longitude ±180 spans 96% of Width and latitude ±90 spans 90% of Height, centred,
    /// with y flipped so north is up. For example, Width 1000 and lon 90 give 500 + 0.25 × 960 =
    /// 740.
    /// </summary>
    PointF Project(double lon, double lat) => new((float)(Width / 2 + lon / 360 * Width * 0.96 * zoom + pan.X), (float)(Height / 2 - lat / 180 * Height * 0.9 * zoom + pan.Y));
    void DrawPin(Graphics g, MapPin pin, bool selected)
    {
        var p = Project(pin.Longitude, pin.Latitude);
        float d = PinDiameter(pin);
        // Skips pins lying more than one diameter outside the control.
        if (p.X < -d || p.Y < -d || p.X > Width + d || p.Y > Height + d) return;
        using var brush = new SolidBrush(selected ? ThemePalette.ChartRequests : ThemePalette.Accent);
        g.FillEllipse(brush, p.X - d / 2, p.Y - d / 2, d, d);
        if (selected)
        {
            using var white = new Pen(Color.White, 2.8f);
            using var dot = new SolidBrush(Color.White);
            g.DrawEllipse(white, p.X - d / 2 - 3, p.Y - d / 2 - 3, d + 6, d + 6);
            g.FillEllipse(dot, p.X - 2.5f, p.Y - 2.5f, 5, 5);
        }
    }

    /// <summary>
    /// Even-odd ray cast in geographic coordinates: each edge that straddles lat and crosses to the
    /// right of lon flips inside. The straddle test also guarantees b.Y != a.Y, so the division
    /// never divides by zero.
    /// </summary>
    static bool ContainsGeoPoint(PointF[] polygon, double lon, double lat)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            var a = polygon[i]; var b = polygon[j];
            if ((a.Y > lat) != (b.Y > lat) && lon < (b.X - a.X) * (lat - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Below zoom 2.1 only continent names are drawn; from 2.1 up, only country names. Labels that
    /// would be clipped, would fall in the top 55 px, or would overlap an earlier label's padded
    /// box are skipped, so list order decides which clashing label wins.
    /// </summary>
    void DrawGeographicLabels(Graphics g)
    {
        (double Lon, double Lat, string Pl, string En)[] continents =
        [
            (-103, 45, "AMERYKA PÓŁNOCNA", "NORTH AMERICA"), (-61, -19, "AMERYKA POŁUDNIOWA", "SOUTH AMERICA"),
            (16, 6, "AFRYKA", "AFRICA"), (17, 53, "EUROPA", "EUROPE"), (91, 41, "AZJA", "ASIA"),
            (135, -25, "AUSTRALIA", "AUSTRALIA"), (45, -77, "ANTARKTYDA", "ANTARCTICA")
        ];
        (double Lon, double Lat, string Pl, string En)[] countries =
        [
            (-100, 39, "Stany Zjednoczone", "United States"), (-108, 59, "Kanada", "Canada"), (-102, 23, "Meksyk", "Mexico"),
            (-52, -12, "Brazylia", "Brazil"), (-65, -36, "Argentyna", "Argentina"), (-3, 55, "Wielka Brytania", "United Kingdom"),
            (2, 47, "Francja", "France"), (10, 51, "Niemcy", "Germany"), (19, 52, "Polska", "Poland"), (13, 42, "Włochy", "Italy"),
            (-4, 40, "Hiszpania", "Spain"), (37, 56, "Rosja", "Russia"), (31, 27, "Egipt", "Egypt"), (25, -29, "RPA", "South Africa"),
            (10, 9, "Nigeria", "Nigeria"), (78, 22, "Indie", "India"), (103, 35, "Chiny", "China"), (138, 37, "Japonia", "Japan"),
            (101, 16, "Tajlandia", "Thailand"), (117, -3, "Indonezja", "Indonesia"), (134, -25, "Australia", "Australia"),
            (172, -41, "Nowa Zelandia", "New Zealand"),
            (-71, -33, "Chile", "Chile"), (-75, -10, "Peru", "Peru"), (-74, 4, "Kolumbia", "Colombia"), (-66, 7, "Wenezuela", "Venezuela"),
            (-64, -17, "Boliwia", "Bolivia"), (-57, -33, "Urugwaj", "Uruguay"), (-58, -23, "Paragwaj", "Paraguay"), (-79, -2, "Ekwador", "Ecuador"),
            (-83, 10, "Kostaryka", "Costa Rica"), (-77, 19, "Kuba", "Cuba"), (-70, 19, "Dominikana", "Dominican Republic"), (-86, 15, "Honduras", "Honduras"), (-90, 15, "Gwatemala", "Guatemala"),
            (-98, 20, "Meksyk", "Mexico"), (-102, 38, "USA", "USA"), (-3, 54, "W. Brytania", "UK"), (-8, 53, "Irlandia", "Ireland"),
            (5, 52, "Holandia", "Netherlands"), (4, 50, "Belgia", "Belgium"), (8, 47, "Szwajcaria", "Switzerland"), (14, 48, "Austria", "Austria"),
            (15, 49, "Czechy", "Czechia"), (20, 48, "Słowacja", "Slovakia"), (19, 47, "Węgry", "Hungary"), (25, 46, "Rumunia", "Romania"),
            (25, 43, "Bułgaria", "Bulgaria"), (23, 39, "Grecja", "Greece"), (30, 49, "Ukraina", "Ukraine"), (28, 54, "Białoruś", "Belarus"),
            (25, 57, "Łotwa", "Latvia"), (25, 59, "Estonia", "Estonia"), (24, 55, "Litwa", "Lithuania"), (17, 62, "Szwecja", "Sweden"),
            (9, 62, "Norwegia", "Norway"), (25, 64, "Finlandia", "Finland"), (10, 56, "Dania", "Denmark"), (32, 39, "Turcja", "Turkey"),
            (45, 42, "Gruzja", "Georgia"), (44, 33, "Irak", "Iraq"), (53, 32, "Iran", "Iran"), (45, 24, "Arabia Saudyjska", "Saudi Arabia"),
            (35, 31, "Izrael", "Israel"), (36, 34, "Syria", "Syria"), (30, 15, "Sudan", "Sudan"), (39, 9, "Etiopia", "Ethiopia"),
            (37, -1, "Kenia", "Kenya"), (29, -3, "Uganda", "Uganda"), (30, -7, "Tanzania", "Tanzania"), (24, -3, "DR Konga", "DR Congo"),
            (23, -13, "Angola", "Angola"), (25, -22, "Botswana", "Botswana"), (31, -18, "Zimbabwe", "Zimbabwe"), (35, -18, "Mozambik", "Mozambique"),
            (47, -19, "Madagaskar", "Madagascar"), (7, 28, "Algieria", "Algeria"), (-7, 32, "Maroko", "Morocco"), (10, 34, "Tunezja", "Tunisia"),
            (18, 27, "Libia", "Libya"), (9, 17, "Niger", "Niger"), (-2, 17, "Mali", "Mali"), (-1, 8, "Ghana", "Ghana"),
            (-5, 8, "W. Kości Słoniowej", "Ivory Coast"), (8, 6, "Kamerun", "Cameroon"), (68, 30, "Pakistan", "Pakistan"), (67, 48, "Kazachstan", "Kazakhstan"),
            (65, 41, "Uzbekistan", "Uzbekistan"), (90, 24, "Bangladesz", "Bangladesh"), (96, 21, "Mjanma", "Myanmar"), (106, 16, "Wietnam", "Vietnam"),
            (105, 12, "Kambodża", "Cambodia"), (103, 4, "Malezja", "Malaysia"), (122, 13, "Filipiny", "Philippines"), (127, 37, "Korea Płd.", "South Korea"),
            (127, 40, "Korea Płn.", "North Korea"), (105, 47, "Mongolia", "Mongolia"), (84, 28, "Nepal", "Nepal"), (81, 7, "Sri Lanka", "Sri Lanka"),
            (115, -2, "Indonezja", "Indonesia"), (147, -6, "Papua-Nowa Gwinea", "Papua New Guinea")
        ];
        using var font = new Font("Segoe UI", Math.Clamp((float)(9 + zoom * 0.3), 9, 12), FontStyle.Bold);
        using var continentBrush = new SolidBrush(Color.FromArgb(92, 205, 220, 236));
        using var countryFont = new Font("Segoe UI", Math.Clamp((float)(8 + zoom * 0.25), 8, 11));
        using var countryBrush = new SolidBrush(Color.FromArgb(105, 206, 223, 239));
        bool continentLevel = zoom < 2.1;
        var labels = continentLevel ? continents : countries;
        var occupied = new List<RectangleF>();
        var usedPolygons = new HashSet<int>();
        var rounded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var label in labels)
        {
            // Only labels sharing a whole-degree point are dropped here; labels a degree apart
            // pass and rely on the overlap test instead.
            if (!rounded.Add($"{Math.Round(label.Lon)}:{Math.Round(label.Lat)}")) continue;
            var point = Project(label.Lon, label.Lat);
            string text = Polish ? label.Pl : label.En;
            var labelFont = continentLevel ? font : countryFont;
            var size = g.MeasureString(text, labelFont);
            var bounds = new RectangleF(point.X - size.Width / 2, point.Y - size.Height / 2, size.Width, size.Height);
            if (bounds.Left < 4 || bounds.Right > Width - 4 || bounds.Top < 55 || bounds.Bottom > Height - 4) continue;
            int polygonIndex = -1;
            if (!continentLevel)
            {
                // A country label needs a land polygon that contains both its anchor and all four
                // corners of its box, with the corners converted back to degrees by reversing
                // Project's formula. A polygon that already holds a drawn label is passed over, so
                // each polygon carries at most one country name. Labels over sea or crossing a
                // coastline find no polygon and are not drawn.
                for (int i = 0; i < Land.Count; i++)
                {
                    var poly = Land[i];
                    if (!ContainsGeoPoint(poly, label.Lon, label.Lat) || usedPolygons.Contains(i)) continue;
                    var corners = new[] { new PointF(bounds.Left, bounds.Top), new PointF(bounds.Right, bounds.Top), new PointF(bounds.Left, bounds.Bottom), new PointF(bounds.Right, bounds.Bottom) };
                    if (corners.All(c => { double lon = (c.X - Width / 2d - pan.X) / zoom * 360 / (Width * 0.96), lat = -((c.Y - Height / 2d - pan.Y) / zoom) * 180 / (Height * 0.9); return ContainsGeoPoint(poly, lon, lat); }))
                    {
                        polygonIndex = i;
                        break;
                    }
                }
                if (polygonIndex < 0) continue;
            }
            const float gap = 7;
            // Boxes are padded by 7 px horizontally and 4 px vertically before the overlap test,
            // so drawn labels keep at least that gap.
            var padded = RectangleF.Inflate(bounds, gap, 4);
            bool overlaps = occupied.Any(r => r.IntersectsWith(padded));
            if (!overlaps)
            {
                occupied.Add(padded);
                // A polygon is claimed only when its label is actually drawn.
                if (polygonIndex >= 0) usedPolygons.Add(polygonIndex);
                g.DrawString(text, labelFont, continentLevel ? continentBrush : countryBrush, bounds.Location);
            }
        }
    }
    /// <summary>
    /// The paint order sets the layering: background, grid, land, labels, ordinary pins, selected
    /// pin, sweep, then the opaque 31 px header band on top.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var background = new LinearGradientBrush(ClientRectangle, ThemePalette.Surface, Color.FromArgb(25, ThemePalette.Accent), LinearGradientMode.Vertical)) g.FillRectangle(background, ClientRectangle);
        using var grid = new Pen(Color.FromArgb(48, ThemePalette.Accent), 1);
        // Meridians every 30° from -150 to 150 and parallels every 30° from -60 to 60, projected
        // so they follow zoom and pan.
        for (int lon = -150; lon <= 150; lon += 30) { var a = Project(lon, -90); var b = Project(lon, 90); g.DrawLine(grid, a, b); }
        for (int lat = -60; lat <= 60; lat += 30) { var a = Project(-180, lat); var b = Project(180, lat); g.DrawLine(grid, a, b); }
        using var land = new SolidBrush(ThemePalette.Header);
        using var outline = new Pen(Color.FromArgb(180, ThemePalette.Accent), Math.Clamp((float)(1.2 + zoom * 0.22), 1.4f, 2.5f));
        foreach (var polygon in Land)
        {
            var points = polygon.Select(p => Project(p.X, p.Y)).ToArray();
            if (points.Length <= 2) continue;
            g.FillPolygon(land, points);
            g.DrawPolygon(outline, points);
        }

        DrawGeographicLabels(g); // Etykiety kontynentów i kluczowych państw, z kolizją i zakazem morza.
        foreach (var pin in pins.Where(p => p.Ip != SelectedIp)) DrawPin(g, pin, false);
        // Pins matching SelectedIp are drawn in a second pass, so they sit above all the others.
        foreach (var pin in pins.Where(p => p.Ip == SelectedIp)) DrawPin(g, pin, true);
        DrawRadarSweep(g);
        using (var header = new SolidBrush(ThemePalette.Surface)) g.FillRectangle(header, 0, 0, Width, 31);
        using var font = new Font("Segoe UI", 9);
        using var text = new SolidBrush(Color.FromArgb(210, 220, 235));
        string hints = Polish ? "ŚWIAT  •  kółko: przybliżanie  •  przeciągnij: przesuwanie  •  dwuklik: reset" : "WORLD  •  wheel: zoom  •  drag: pan  •  double-click: reset";
        string locations = Polish ? "Lokalizacje: " : "Locations: ";
        string count = pins.Count.ToString("N0");
        var hintsSize = g.MeasureString(hints, font);
        var locationsSize = g.MeasureString(locations, font);
        var countSize = g.MeasureString(count, font);
        // Right-aligns the location count 12 px from the edge but never places it left of x = 12.
        // For example, Width 800 with a 70 px label and 30 px count gives rightX = 688.
        float rightX = Math.Max(12, Width - 12 - locationsSize.Width - countSize.Width);
        var state = g.Save();
        // Clipping the hints to end 10 px before rightX keeps them from running under the count on
        // narrow controls, and Restore removes the clip before the count is drawn.
        g.SetClip(new RectangleF(10, 0, Math.Max(0, rightX - 20), 31));
        g.DrawString(hints, font, text, 12, (31 - hintsSize.Height) / 2);
        g.Restore(state);
        g.DrawString(locations, font, text, rightX, (31 - locationsSize.Height) / 2);
        using var accent = new SolidBrush(ThemePalette.ChartRequests);
        g.DrawString(count, font, accent, rightX + locationsSize.Width, (31 - countSize.Height) / 2);
    }
}
