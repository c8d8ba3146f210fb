using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace GalvoVel.Core.Infrastructure;

public record PortConflict(string Protocol, int Port, int? ProcessId);

public static class PortChecker
{
    public static bool IsPortListening(int port) =>
        IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);

    /// <summary>Dinlenemeyecek (başka programca kullanılan) portlar.</summary>
    public static List<PortConflict> FindConflicts(IEnumerable<(string Protocol, int Port)> ports)
    {
        var list = new List<PortConflict>();
        foreach (var (protocol, port) in ports)
        {
            try
            {
                var probe = new TcpListener(IPAddress.Any, port);
                probe.Start();
                probe.Stop();
            }
            catch (SocketException)
            {
                list.Add(new PortConflict(protocol, port, FindOwnerPid(port)));
            }
        }
        return list;
    }

    /// <summary>Portu dinleyen süreç (Windows: netstat -ano); bilinmiyorsa null.</summary>
    private static int? FindOwnerPid(int port)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var psi = new ProcessStartInfo("netstat", "-ano -p TCP") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var proc = Process.Start(psi)!;
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);
            foreach (var line in output.Split('\n'))
            {
                var cols = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (cols.Length >= 5 && cols[3] == "LISTENING" && cols[1].EndsWith(":" + port) && int.TryParse(cols[4], out var pid))
                    return pid;
            }
        }
        catch { /* PID bilgisi opsiyonel */ }
        return null;
    }
}
