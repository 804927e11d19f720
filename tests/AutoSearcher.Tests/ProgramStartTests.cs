/*
 * Starts the built program under mono as a separate process, pointed at a fresh data folder, in
 * one of its self-check modes. It then checks the files that run left behind. The main start check
 * reads ui-state.json, eight screenshots, the error file and the sync log. The other checks look
 * for their result file, no error files and exit code 0.
 */
using System.Diagnostics;
using AutoSearcher.Core;

namespace AutoSearcher.Tests;

public class ProgramStartTests
{
    /// <summary>
    /// Goes five levels up from the test output folder to the Debug net48 build of the program.
    /// </summary>
    internal static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../AutoSearcher/bin/Debug/net48/AutoSearcher.exe"));

    [Fact]
    public void ProgramStartsOnNewDataFolderWithItsEightTabs()
    {
        string data = Path.Combine(Path.GetTempPath(), "as-start-" + Guid.NewGuid().ToString("N"));
        // The data folder does not exist yet, so the program starts as on a first run.
        using var program = Process.Start(new ProcessStartInfo("mono", $"\"{Exe}\" --ui-smoke --data \"{data}\"") { UseShellExecute = false });
        // Waits at most 180 seconds. WaitForExit returns false on timeout, and the process is then
        // left running.
        Assert.True(program!.WaitForExit(180_000), "The program did not end its start check.");
        var state = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "ui-state.json"))).RootElement;
        Assert.Equal("FenlaRen 1.0.0 · Twój następny samochód", state.GetProperty("Title").GetString());
        Assert.Equal(("Wszystkie", 7), (state.GetProperty("Filter").GetString(), state.GetProperty("Count").GetInt32()));
        // ui-0.png to ui-7.png must each exist and be non-empty, one per tab.
        Assert.All(Enumerable.Range(0, 8), i => Assert.True(new FileInfo(Path.Combine(data, $"ui-{i}.png")).Length > 0));
        // The later self-checks of the mode (offers, loading, VIN, diagnostics, maintenance) report here.
        string error = Path.Combine(data, "ui-error.txt");
        // When the error file exists, its text becomes the failure message.
        Assert.False(File.Exists(error), File.Exists(error) ? File.ReadAllText(error) : "");
        Assert.Contains("session.end", File.ReadAllText(Path.Combine(data, "logs", "sync.log")));
    }

    [Theory]
    [InlineData("--map-ui-smoke", "map-ui-test.json")]
    [InlineData("--embedded-map-ui-smoke", "embedded-map-test.json")]
    [InlineData("--toast-smoke", "toast-test.json")]
    [InlineData("--trip-ui-smoke", "trip-ui-test.json")]
    [InlineData("--privacy-ui-smoke", "privacy-ui-test.json")]
    public void SelfCheckOnNewDataFolderWritesItsResultAndNoError(string mode, string result)
    {
        string data = Path.Combine(Path.GetTempPath(), "as-check-" + Guid.NewGuid().ToString("N"));
        using var program = Process.Start(new ProcessStartInfo("mono", $"\"{Exe}\" {mode} --data \"{data}\"") { UseShellExecute = false });
        Assert.True(program!.WaitForExit(180_000), "The program did not end its check " + mode + ".");
        // If the program never created the data folder, the error list is empty and only the
        // result-file check fails.
        var errors = Directory.Exists(data) ? Directory.GetFiles(data, "*-error.txt") : [];
        Assert.True(errors.Length == 0, string.Join("\n", errors.Select(File.ReadAllText)));
        Assert.True(File.Exists(Path.Combine(data, result)), result);
        Assert.Equal(0, program.ExitCode);
    }
}
