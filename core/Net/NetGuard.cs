using System;
using System.Diagnostics;
using System.Linq;

namespace Quaverex.Core.Net;

/// <summary>Finds a running packet sniffer or HTTP debugging proxy.</summary>
public static class NetGuard
{
    static readonly string[] Names =
    {
        "wireshark", "tshark", "dumpcap", "fiddler", "fiddler everywhere", "charles",
        "httpdebuggerui", "httpdebuggerpro", "mitmproxy", "mitmdump", "mitmweb",
        "burpsuite", "proxyman", "httptoolkit",
    };

    /// <summary>The name of the first one running, or null.</summary>
    public static string? DetectSniffer()
    {
        foreach (var process in Process.GetProcesses())
        {
            string name;
            try { name = process.ProcessName.ToLowerInvariant(); }
            catch (InvalidOperationException) { continue; }
            finally { process.Dispose(); }
            string? found = Names.FirstOrDefault(n => n == name);
            if (found != null) return found;
        }
        return null;
    }
}
