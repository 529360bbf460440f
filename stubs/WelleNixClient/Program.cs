// Stand-in for the game client WelleNixClient.exe that the launcher starts through its launch gate. It takes
// --aura-launch=<token>, reads launch_gate_<token> in its working folder and accepts when the first line is
// the token and the second (Unix seconds) is not past. It deletes the gate, appends "launch accepted <token>"
// or "launch refused: <reason>" to client.log beside itself and exits 0 or 1. No game runs.
namespace LorraVan.Stubs;

internal static class Program
{
    private const string LaunchSwitch = "--aura-launch=";

    private static int Main(string[] args)
    {
        var token = args.FirstOrDefault(a => a.StartsWith(LaunchSwitch, StringComparison.Ordinal))?.Substring(LaunchSwitch.Length);
        var refusal = Check(token);
        var line = refusal == null ? "launch accepted " + token : "launch refused: " + refusal;
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.log"), line + Environment.NewLine);
        Console.WriteLine(line);
        return refusal == null ? 0 : 1;
    }

    /// <summary>Why the launch is refused, or null when the gate lets it through.</summary>
    private static string? Check(string? token)
    {
        if (string.IsNullOrEmpty(token))
            return "no token";
        var gate = Path.Combine(Environment.CurrentDirectory, "launch_gate_" + token);
        if (!File.Exists(gate))
            return "no gate file";
        var lines = File.ReadAllText(gate).Split('\n');
        File.Delete(gate);
        if (lines[0] != token)
            return "token mismatch";
        if (lines.Length < 2 || !long.TryParse(lines[1], out var expires))
            return "no expiry";
        return expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "gate expired" : null;
    }
}
