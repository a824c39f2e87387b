using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quaverex.Core.Settings;

namespace Quaverex.Core.Mpv;

/// <summary>
/// Checks that the engine runs on this machine: its file, its version, and the decoding of a
/// short clip it generates, with no video or audio output. The report is for support.
/// </summary>
public static class MpvSelfTest
{
    public static async Task<(bool, string)> RunAsync(string mpvPath, AppPaths paths, CancellationToken ct = default)
    {
        var report = new StringBuilder();
        report.AppendLine("engine: " + mpvPath);
        if (!File.Exists(mpvPath))
        {
            report.AppendLine("the engine file is missing");
            return (false, report.ToString());
        }
        bool ok = await StepAsync(report, mpvPath, "--no-config --version", paths, ct).ConfigureAwait(false)
            && await StepAsync(report, mpvPath,
                "--no-config --vo=null --ao=null --length=2 " +
                "\"av://lavfi:testsrc2=size=320x240:rate=25\"", paths, ct).ConfigureAwait(false);
        report.AppendLine(ok ? "result: passed" : "result: failed");
        return (ok, report.ToString());
    }

    static async Task<bool> StepAsync(StringBuilder report, string mpvPath, string arguments, AppPaths paths, CancellationToken ct)
    {
        report.AppendLine("> mpv " + arguments);
        var output = new StringBuilder();
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(mpvPath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = paths.Root,
            },
        };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            while (!process.HasExited)
                await Task.Delay(100, timeout.Token).ConfigureAwait(false);
            process.WaitForExit();
        }
        catch (Exception ex)
        {
            try { if (!process.HasExited) process.Kill(); } catch (Exception) { }
            report.AppendLine("failed: " + ex.Message);
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            return false;
        }
        string[] lines;
        lock (output) lines = output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines.Skip(Math.Max(0, lines.Length - 15)))
            report.AppendLine("  " + line.TrimEnd('\r'));
        report.AppendLine("exit code " + process.ExitCode);
        return process.ExitCode == 0;
    }
}
