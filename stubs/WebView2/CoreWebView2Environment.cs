// Stand-in for the Microsoft Edge WebView2 runtime, which exists only on Windows. It holds just the members
// the launcher calls. WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, the runtime's own override, naming a folder that
// does not exist makes it report the runtime as missing, so the launcher's "not found" path can be tried.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private const string FolderOverrideVariable = "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER";

    public static string GetAvailableBrowserVersionString()
    {
        var folder = Environment.GetEnvironmentVariable(FolderOverrideVariable);
        if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            throw new WebView2RuntimeNotFoundException("No WebView2 runtime in " + folder + ".");
        return "stand-in " + typeof(CoreWebView2Environment).Assembly.GetName().Version;
    }
}

public sealed class WebView2RuntimeNotFoundException(string message) : Exception(message);
