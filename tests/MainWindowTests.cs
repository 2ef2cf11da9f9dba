using FatturaPA.App;
using Xunit;

namespace FatturaPA.Tests;

/// <summary>
/// Drives the main window the way a user does: the program's start (company initialised, then the
/// interactive constructor), with every start-up dialog closed as it opens.
/// </summary>
public class MainWindowTests
{
    public MainWindowTests() => _ = TestRoots.Root;

    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Runs the main window, closing the other windows, and calls <paramref name="act"/> once none is left.</summary>
    internal static void Run(Action<MainForm> act, bool interactive = true)
    {
        using var form = interactive ? new MainForm() : (MainForm)Activator.CreateInstance(typeof(MainForm), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { false }, null)!;
        Exception? failure = null;
        var started = DateTime.Now;
        var shown = false;
        var quiet = 0;
        form.Shown += (_, _) => shown = true;
        var timer = new System.Windows.Forms.Timer { Interval = 250 };
        timer.Tick += (_, _) =>
        {
            foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) other.Close();
            if (DateTime.Now - started > TimeSpan.FromSeconds(90)) { timer.Stop(); failure = new TimeoutException(); form.Close(); }
            // Acts once the start has finished: shown, and no other window for two ticks.
            quiet = shown && Application.OpenForms.Count == 1 ? quiet + 1 : 0;
            if (quiet < 2) return;
            timer.Stop();
            try { act(form); } catch (Exception error) { failure = error; }
            form.Close();
        };
        timer.Start();
        Application.Run(form);
        if (failure != null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    [Fact]
    public void EachNavButtonShowsItsPage()
    {
        var shown = new List<string>();
        Run(form =>
        {
            var prefix = StringDecoder.Get(624453161);
            var pages = All(form).Where(c => c.Name.StartsWith("page-")).ToList();
            foreach (var nav in All(form).OfType<Button>().Where(b => b.Name.StartsWith(prefix)).ToList())
            {
                nav.PerformClick();
                Application.DoEvents();
                var key = nav.Name.Substring(prefix.Length);
                Assert.Equal(new[] { "page-" + key }, pages.Where(p => p.Visible).Select(p => p.Name));
                shown.Add(key);
            }
        });
        Assert.Equal(9, shown.Count);
    }
}
