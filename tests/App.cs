using System.Globalization;
using System.Reflection;
using MivoRa;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogAnalyzer.Tests;

// The real MainForm in a data folder of its own ($XDG_DATA_HOME), driven through its controls.
sealed class App : IDisposable
{
    public readonly string Data;
    public readonly MainForm Form;

    public App(string? data = null, Action<MainForm>? beforeShow = null)
    {
        // Each App gets a fresh folder. Passing the Data of a disposed App reopens the same stored
        // state.
        Data = data ?? Path.Combine(Path.GetTempPath(), "loganalyzer-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Data);
        // This is set before MainForm is constructed, so the form's files land under Data.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Form = new MainForm();
        beforeShow?.Invoke(Form);
        Form.Show();
        Pump();
    }

    public string Folder => Path.Combine(Data, "ixraTro", "LogAnalyzerNative");

    public static void Pump(int ms = 60)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        // DoEvents runs at least once, even for ms = 0, so pending timers and handlers get a turn.
        do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.UtcNow < until);
    }

    /// <summary>
    /// Depth-first traversal, with each control listed before its children.
    /// </summary>
    public static IEnumerable<Control> Tree(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Tree(c)));

    /// <summary>
    /// First throws when nothing matches, which fails the test at the lookup.
    /// </summary>
    public T Find<T>(Func<T, bool>? match = null) where T : Control => Tree(Form).OfType<T>().First(match ?? (_ => true));

    public void Click(string text)
    {
        Find<Button>(b => b.Text == text).PerformClick();
        Pump();
    }

    /// <summary>
    /// The paste box is recognised by its MaxLength alone.
    /// </summary>
    public TextBox PasteBox => Find<TextBox>(t => t.MaxLength == 10_000_000);

    public void AddPasted(params string[] lines)
    {
        PasteBox.Text = string.Join("\r\n", lines);
        Click(Find<Button>(b => b.Text.StartsWith("＋")).Text);
    }

    public ModernCombo Combo(string item) => Find<ModernCombo>(c => c.Items.Contains(item));

    public void Choose(string item)
    {
        var combo = Combo(item);
        combo.SelectedIndex = combo.Items.IndexOf(item);
        Pump();
    }

    public string[] Tiles => Tree(Form).OfType<GradientTile>().Select(t => t.ValueText).ToArray();

    /// <summary>
    /// The second tile holds the request count, formatted with the current culture's thousands
    /// separator.
    /// </summary>
    public int Requests => int.Parse(Tiles[1], NumberStyles.AllowThousands, CultureInfo.CurrentCulture);

    public string Info => Find<Label>(l => l.Text.StartsWith("Zapisane") || l.Text.StartsWith("Stored")).Text;

    // Opens a page with its nav button and returns its grid's rows.
    public List<string[]> Page(string nav)
    {
        Click(nav);
        return Rows(Grid);
    }

    public DataGridView Grid => Find<DataGridView>(g => g.Visible);

    public static List<string[]> Rows(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()).ToList();

    public static void DoubleClick(DataGridView grid, int row) => Raise(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, row));

    // What a person's mouse would make the control raise.
    public static void Raise(Control control, string method, EventArgs e)
    {
        control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [e]);
        Pump();
    }

    public static void WaitFor(Func<bool> done, int seconds = 40)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until) Pump(50);
        // The final check asserts, so running out of time fails the test.
        Assert.True(done(), "timed out");
    }

    // Runs an action that opens a modal dialog and answers it from a timer: a message box with its button,
    // a file dialog by typing `fileName` and opening. Returns the message box's text, or null if none opened.
    public string? Answer(Action open, string button, string? fileName = null)
    {
        string? message = null;
        // A Windows Forms timer ticks on the UI thread inside the dialog's modal loop, while
        // open() is still blocked.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible);
            if (dialog is null) return;
            timer.Stop();
            // The message text is read from a non-public field. It is null when the dialog has no
            // such field.
            message = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(dialog) as string;
            if (fileName != null)
                Tree(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = fileName;
            // Ampersands are removed because they mark mnemonics in button texts.
            Tree(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
        };
        timer.Start();
        open();
        Pump();
        return message;
    }

    public void Dispose()
    {
        // A lookup still running would go on reaching the stand-in after the window is gone.
        Tree(Form).OfType<Button>().FirstOrDefault(b => b.Text is "Zatrzymaj sprawdzanie" or "Stop lookup")?.PerformClick();
        Pump();
        Form.Dispose();
        Pump();
    }
}

static class Log
{
    // One Combined Log Format line for a day `daysAgo` before today.
    public static string Line(string ip, int daysAgo, string path, int status = 200, string agent = "Mozilla/5.0 (X11; Linux x86_64) Firefox/120.0", string referrer = "-", int second = 0) =>
        $"{ip} - - [{DateTime.Today.AddDays(-daysAgo).AddHours(12).AddSeconds(second).ToString("dd/MMM/yyyy:HH:mm:ss", CultureInfo.InvariantCulture)} +0000] \"GET {path} HTTP/1.1\" {status} 512 \"{referrer}\" \"{agent}\"";
}
