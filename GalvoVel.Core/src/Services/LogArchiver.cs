/*
 * Applies the retention period to the log and audit directories. Each top-level file last written
 * before the cutoff is zipped into the archive directory and then deleted, and old .zip files
 * found there are deleted outright. Any exception ends the pass silently.
 */
using System;
using System.IO;
using System.IO.Compression;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Services;

/// <summary>KVKK: eski logları arşivle / sil.</summary>
public static class LogArchiver
{
    public static void RunMaintenance(ProxySettings settings)
    {
        if (!settings.Kvkk.AutoArchive)
            return;
        try
        {
            var logDir = settings.Logging.Directory;
            var archiveDir = settings.Kvkk.ArchiveDirectory;
            var retain = settings.Kvkk.RetentionDays;
            // A retention of zero or less turns archiving off.
            if (retain <= 0)
                return;

            if (!Directory.Exists(archiveDir))
                Directory.CreateDirectory(archiveDir);

            var cutoff = DateTime.Now.AddDays(-retain);
            foreach (var dir in new[] { logDir, settings.Kvkk.AuditDirectory })
            {
                if (!Directory.Exists(dir))
                    continue;
                foreach (var file in Directory.GetFiles(dir))
                {
                    var fi = new FileInfo(file);
                    if (fi.LastWriteTime >= cutoff)
                        continue;
                    if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(file);
                        continue;
                    }
                    var zipPath = Path.Combine(archiveDir, fi.Name + ".zip");
                    // An existing zip with the same name is left as it is, and the source file is
                    // still deleted.
                    if (!File.Exists(zipPath))
                    {
                        // The using block closes the zip before the source file is deleted.
                        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                        zip.CreateEntryFromFile(file, fi.Name);
                    }
                    File.Delete(file);
                }
            }
        }
        catch { }
    }
}
