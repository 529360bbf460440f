/*
 * Entry point. A --replace command line turns the process into the self-replace worker before any
 * UI setup. Otherwise Main sets up Windows Forms, cleans update leftovers beside its own
 * executable and refuses a second instance. It also warns if the game client is running and
 * requires the WebView2 runtime before showing MainForm.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace LorraVan;

internal static class Program
{
    private const string WebView2DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    [STAThread]
    private static void Main(string[] args)
    {
        // This is handled first, so the worker never competes for the single-instance mutex, which
        // the exiting launcher still holds while the worker waits for it.
        if (PatcherSelfReplace.TryParseReplaceArgs(args, out var parentPid, out var targetExePath))
        {
            PatcherSelfReplace.RunReplaceWorker(parentPid, targetExePath);
            return;
        }

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        ApplicationConfiguration.Initialize();

        var selfPath = Environment.ProcessPath
                       ?? Path.Combine(AppContext.BaseDirectory, "WelleNix.exe");
        // Cleanup runs before the mutex check, so it also runs when another instance is open; the
        // .new checks keep a staging file that instance is using.
        PatcherStartupGuard.CleanupInstallDirArtifacts(
            Path.GetDirectoryName(selfPath) ?? AppContext.BaseDirectory,
            Path.GetFileName(selfPath));

        // The using keeps the mutex owned until Application.Run returns.
        using var mutex = PatcherStartupGuard.TryAcquireSingleInstance();
        if (mutex == null)
        {
            MessageBox.Show(
                "WelleNix ya está abierto.\n\n" +
                "Cierra la otra ventana del launcher antes de abrirlo de nuevo.",
                "WelleNix",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        PatcherStartupGuard.WarnIfGameRunning();

        if (!IsWebView2Available())
        {
            ShowWebView2MissingMessage();
            return;
        }

        Application.Run(new MainForm());
    }

    internal static void ShowWebView2MissingMessage()
    {
        MessageBox.Show(
            "WelleNix Patcher necesita el runtime Microsoft Edge WebView2.\n\n" +
            $"Descárgalo e instálalo desde:\n{WebView2DownloadUrl}",
            "WebView2 no encontrado",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);

        try
        {
            // Opens the download page through the shell's default handler. If that fails, the
            // message box text is all the user gets.
            Process.Start(new ProcessStartInfo
            {
                FileName = WebView2DownloadUrl,
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    private static bool IsWebView2Available()
    {
        try
        {
            // GetAvailableBrowserVersionString returns the installed runtime version, so a blank
            // result counts as missing, just like the two exceptions.
            return !string.IsNullOrWhiteSpace(
                CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }
}
