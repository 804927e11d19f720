using System.Diagnostics;
using AutoSearcher.Core;

namespace AutoSearcher.Tests;

public class ProgramStartTests
{
    internal static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../001_AutoSearcher/bin/Debug/net48/AutoSearcher.exe"));

    [Fact]
    public void ProgramStartsOnNewDataFolderWithItsEightTabs()
    {
        string data = Path.Combine(Path.GetTempPath(), "as-start-" + Guid.NewGuid().ToString("N"));
        using var program = Process.Start(new ProcessStartInfo("mono", $"\"{Exe}\" --ui-smoke --data \"{data}\"") { UseShellExecute = false });
        Assert.True(program!.WaitForExit(180_000), "The program did not end its start check.");
        var state = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "ui-state.json"))).RootElement;
        Assert.Equal("FenlaRen 1.0.0 · Twój następny samochód", state.GetProperty("Title").GetString());
        Assert.Equal(("Wszystkie", 7), (state.GetProperty("Filter").GetString(), state.GetProperty("Count").GetInt32()));
        Assert.All(Enumerable.Range(0, 8), i => Assert.True(new FileInfo(Path.Combine(data, $"ui-{i}.png")).Length > 0));
        // The later self-checks of the mode (offers, loading, VIN, diagnostics, maintenance) report here.
        string error = Path.Combine(data, "ui-error.txt");
        Assert.False(File.Exists(error), File.Exists(error) ? File.ReadAllText(error) : "");
        Assert.Contains("session.end", File.ReadAllText(Path.Combine(data, "logs", "sync.log")));
    }

    [Fact]
    public void MapSelfCheckOnNewDataFolderWritesItsResultAndNoError()
    {
        string data = Path.Combine(Path.GetTempPath(), "as-map-" + Guid.NewGuid().ToString("N"));
        using var program = Process.Start(new ProcessStartInfo("mono", $"\"{Exe}\" --map-ui-smoke --data \"{data}\"") { UseShellExecute = false });
        Assert.True(program!.WaitForExit(180_000), "The program did not end its map check.");
        string error = Path.Combine(data, "map-ui-error.txt");
        Assert.False(File.Exists(error), File.Exists(error) ? File.ReadAllText(error) : "");
        Assert.True(File.Exists(Path.Combine(data, "map-ui-test.json")));
        Assert.Equal(0, program.ExitCode);
    }
}
