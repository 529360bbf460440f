using System.Diagnostics;
using System.Reflection;

namespace LorraVan;

/// <summary>What net48 lacks and the Polyfill package does not give.</summary>
internal static class Net48Compat
{
    extension(Environment)
    {
        /// <summary>The launcher's own exe, also under Mono, where the process image is the mono binary.</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;

        public static int ProcessId
        {
            get
            {
                using var self = Process.GetCurrentProcess();
                return self.Id;
            }
        }
    }

    extension(Application)
    {
        /// <summary>net48 has no run-time DPI switch (that is app.manifest's job), so the mode is never set.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}

internal enum HighDpiMode
{
    PerMonitorV2,
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
