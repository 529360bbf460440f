/*
 * Drives the real MainForm on one shared STA thread against a StubPatchHost. Each test creates its
 * host, shows a window, and polls named controls until the patch run and the news have settled. It
 * then asserts on their texts and on files written into the install folder. All control access
 * goes through OnUi, which invokes on the UI thread and rethrows any failure on the test thread;
 * WaitFor polls it every 20 ms for up to 30 s. The launch test skips the window and runs
 * GameLaunchGate's steps against the stub client copied into the install folder.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace LorraVan.Tests;

/// <summary>The main window as Program.Main creates it, and the launch of the game it makes.</summary>
public class LauncherTests
{
    [Fact]
    public void First_run_in_the_window_enables_play_and_shows_ready_server_online_and_the_news()
    {
        // The host comes before the window because its constructor points AuraAppData.Root at the
        // install folder and writes the settings with its manifest URL.
        using var host = new StubPatchHost();
        WithWindow(form =>
        {
            // Both conditions are read in one OnUi call, so an enabled play button and the ready
            // text are seen in the same state.
            WaitFor(() => Find(form, "play").Enabled && Find(form, "status").Text == LangResources.Current.StatusReady);
            WaitFor(() => Find(form, "news0").Visible);
            OnUi(() =>
            {
                Assert.Equal(LangResources.Current.ServerOnline, Find(form, "server").Text);
                // The version label must contain the patch tag stored in the install folder by the
                // run; the null-forgiving operator assumes the run wrote one.
                Assert.Contains(PatchTagFile.Read(host.Install)!, Find(form, "version").Text);
                Assert.StartsWith("Winter event starts", Find(form, "news0").Text);
                Assert.False(Find(form, "newsNone").Visible);
            });
        });
    }

    [Fact]
    public void Choosing_a_language_changes_the_texts_saves_it_and_writes_locale_cfg()
    {
        using var host = new StubPatchHost();
        WithWindow(form => OnUi(() =>
        {
            var menu = Find(form, "language").ContextMenuStrip!;
            Assert.Equal(LangResources.LanguageCodes.Length, menu.Items.Count);
            // Tag holds the language code; Single throws unless exactly one item has it.
            menu.Items.Cast<ToolStripItem>().Single(i => Equals(i.Tag, "ro")).PerformClick();
            Assert.Equal("10000 1250 ro", File.ReadAllText(Path.Combine(host.Install, "locale.cfg")));
            menu.Items.Cast<ToolStripItem>().Single(i => Equals(i.Tag, "pl")).PerformClick();

            Assert.Equal("pl", LangResources.CurrentCode);
            Assert.Equal("Postęp całkowity", Find(form, "totalCaption").Text);
            Assert.Equal("Graj", ((ImageButton)Find(form, "play")).LabelText);
        }));
        // Read back after the window has closed and through LoadSettings, so the choice must have
        // been saved to disk.
        Assert.Equal("pl", PatchEngine.LoadSettings(host.Install).Language);
        Assert.Equal("10000 1250 pl", File.ReadAllText(Path.Combine(host.Install, "locale.cfg")));
    }

    [Fact]
    public void A_missing_news_feed_shows_no_news()
    {
        using var host = new StubPatchHost(withNews: false);
        WithWindow(form =>
        {
            WaitFor(() => Find(form, "newsNone").Visible);
            OnUi(() =>
            {
                Assert.Equal(LangResources.Current.NewsNone, Find(form, "newsNone").Text);
                Assert.False(Find(form, "news0").Visible);
                Assert.False(Find(form, "viewAll").Visible);
            });
        });
    }

    [Fact]
    public void Play_starts_the_client_through_a_launch_gate_it_accepts()
    {
        using var host = new StubPatchHost();
        // Before the client is copied in, ResolveClientExePath throws with ClientMissingMessage.
        var missing = Assert.Throws<InvalidOperationException>(() => GameLaunchGate.ResolveClientExePath(host.Install));
        Assert.Equal(GameLaunchGate.ClientMissingMessage, missing.Message);

        // The stub client logs to client.log in its own folder, which is the install folder here.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "WelleNixClient.exe"), host.InstalledFile("WelleNixClient.exe"));
        var exe = GameLaunchGate.ResolveClientExePath(host.Install);
        var token = GameLaunchGate.PrepareLaunch(host.Install);
        // The gate's first line is the token; the stub client also needs an unexpired Unix-seconds
        // second line.
        Assert.Equal(token, File.ReadAllText(host.InstalledFile("launch_gate_" + token)).Split('\n')[0]);
        using (var client = GameLaunchGate.StartGameProcess(host.Install, exe, token))
            Assert.True(client!.WaitForExit(30000));

        Assert.Equal("launch accepted " + token, File.ReadAllText(host.InstalledFile("client.log")).Trim());
        // The stub client deletes the gate when it reads it, so a leftover file means the check
        // never ran.
        Assert.False(File.Exists(host.InstalledFile("launch_gate_" + token)));
    }

    /// <summary>
    /// Searches nested controls too; Single fails when the name is missing or repeated.
    /// </summary>
    private static Control Find(Form form, string name) => form.Controls.Find(name, true).Single();

    /// <summary>
    /// One UI thread for every test, as in the program: Mono marshals WinForms posts to the first UI thread.
    /// </summary>
    private static readonly Lazy<Control> UiThread = new(() =>
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            marshal = new Control();
            // Reading Handle creates the window handle on this thread, which Invoke needs in order
            // to marshal calls here.
            _ = marshal.Handle;
            // Signalled before Application.Run, which never returns, so Lazy can hand back the
            // marshal control.
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        // WinForms controls need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    });

    /// <summary>
    /// A new MainForm shown on the UI thread, whose own message loop runs it while the test thread waits:
    /// Mono can reorder posts that Application.DoEvents handles, but not those of the message loop.
    /// </summary>
    private static void WithWindow(Action<MainForm> checks)
    {
        var form = OnUi(() =>
        {
            // Created on the UI thread, so the form and its controls belong to it and are only
            // touched there.
            var shown = new MainForm();
            shown.Show();
            return shown;
        });
        try
        {
            checks(form);
        }
        finally
        {
            // Closed in finally so that a failed check still takes the window down before the next
            // test.
            OnUi(form.Close);
        }
    }

    private static T OnUi<T>(Func<T> body)
    {
        T result = default!;
        Exception? failure = null;
        // Invoke blocks the test thread until body has run; exceptions are caught inside so that
        // they can be rethrown on the test thread.
        UiThread.Value.Invoke(new Action(() =>
        {
            try
            {
                result = body();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        }));
        if (failure != null)
            ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }

    private static void OnUi(Action body) => OnUi(() =>
    {
        body();
        return true;
    });

    private static void WaitFor(Func<bool> condition)
    {
        var waited = Stopwatch.StartNew();
        // Each check runs on the UI thread, and the sleep happens outside it so that the message
        // loop keeps working between checks.
        while (!OnUi(condition))
        {
            if (waited.Elapsed > TimeSpan.FromSeconds(30))
                throw new TimeoutException("The window did not get there in 30 s.");
            Thread.Sleep(20);
        }
    }
}
