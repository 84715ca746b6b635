/*
 * Prepares a client folder, tries candidate URLs in order until one yields a valid zip, unpacks it
 * into that folder, then starts the packaged executable and waits for it. Main drives the flow.
 * Download saves each attempt to one shared temp file and relies on IsZip to reject non-archive
 * responses. Extract runs only after a download succeeds, and any unexpected exception ends in an
 * error dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows.Forms;

/// <summary>
/// Downloads client skeleton from a list of fallback servers,
/// extracts to D:\, then launches 口子编年史.exe
/// </summary>
static class KzLauncher
{
    private static readonly string[] RemoteServers = new string[]
    {
        "http://192.168.1.8:8090/kz_skeleton.zip",
        "http://game.example:8090/kz_skeleton.zip",
        "http://203.0.113.10:8090/kz_skeleton.zip",
    };

    private const string ClientDirName = "口子编年史";
    /// <summary>
    /// The root comes from KZ_ROOT when that variable is set, else the fixed drive root, and is
    /// read once at type initialization.
    /// </summary>
    private static readonly string ClientDir = Path.Combine(
        Environment.GetEnvironmentVariable("KZ_ROOT") ?? "D:\\", ClientDirName);
    private const string ExeName = "口子编年史.exe";
    private const string ZipName = "kz_skeleton.zip";

    [STAThread]
    static void Main()
    {
        try
        {
            Directory.CreateDirectory(ClientDir);
            // These subfolders are created before any download, so they exist even when every
            // server fails.
            foreach (string sub in new string[]
            {
                "Config", "Data", "Map", "Wav", "Resources", "Resources\\data", "debug"
            })
            {
                Directory.CreateDirectory(Path.Combine(ClientDir, sub));
            }

            string zip = Path.Combine(Path.GetTempPath(), ZipName);
            bool ok = false;
            string servers = Environment.GetEnvironmentVariable("KZ_SERVERS");
            // KZ_SERVERS, when set, replaces the built-in list entirely; a trailing ';' yields an
            // empty URL that Download rejects by catching the failure.
            foreach (string url in servers != null ? servers.Split(';') : RemoteServers)
            {
                // URLs with this prefix get 3000 ms for connecting and reading; all others get
                // 20000 ms.
                int timeout = url.StartsWith("http://192.168.", StringComparison.OrdinalIgnoreCase)
                    ? 3000
                    : 20000;
                if (Download(url, zip, timeout))
                {
                    ok = true;
                    break;
                }
            }
            if (!ok)
            {
                MessageBox.Show(
                    "Failed to download the client skeleton. Check the network and try again.",
                    "KZ Launcher",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            Extract(zip, ClientDir);

            string exe = Path.Combine(ClientDir, ExeName);
            if (!File.Exists(exe))
            {
                MessageBox.Show(
                    "Client skeleton is incomplete: launcher executable is missing.",
                    "KZ Launcher",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Reached only once the executable is confirmed present; the marker holds the current
            // local time in round-trip format.
            File.WriteAllText(
                Path.Combine(ClientDir, "skeleton_ok.txt"), DateTime.Now.ToString("O"));

            ProcessStartInfo psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = ClientDir;
            Process proc = Process.Start(psi);
            if (proc != null)
            {
                // Blocks until the client exits, so the launcher lives as long as the game.
                proc.WaitForExit();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.ToString(),
                "KZ Launcher Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Every attempt writes the same temp path with FileMode.Create, truncating what an earlier
    /// attempt left. Success needs status 200, a matching signature and more than 1024 bytes;
    /// errors that GetResponse raises as exceptions also return false.
    /// </summary>
    private static bool Download(string url, string path, int timeout)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeout;
            req.ReadWriteTimeout = timeout;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }
                using (FileStream fs = new FileStream(
                    path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    resp.GetResponseStream().CopyTo(fs);
                }
            }
            return IsZip(path) && new FileInfo(path).Length > 1024L;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsZip(string path)
    {
        try
        {
            using (FileStream fs = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // ReadByte returns -1 past the end, so a file under four bytes fails the
                // comparison instead of throwing.
                int first = fs.ReadByte();
                int second = fs.ReadByte();
                int third = fs.ReadByte();
                int fourth = fs.ReadByte();
                return first == 0x50 && second == 0x4B &&
                    (third == 0x03 || third == 0x05 || third == 0x07) &&
                    (fourth == 0x04 || fourth == 0x06 || fourth == 0x08);
            }
        }
        catch
        {
            return false;
        }
    }

    private static void Extract(string zipPath, string dest)
    {
        string root = Path.GetFullPath(dest);
        // The trailing separator stops a sibling such as C:\K2 from matching root C:\K\.
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            root += Path.DirectorySeparatorChar;
        }
        using (ZipArchive zip = ZipFile.OpenRead(zipPath))
        {
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string full = Path.GetFullPath(Path.Combine(dest, entry.FullName));
                // An entry resolving outside the destination, e.g. ../K2/a under C:\K giving
                // C:\K2\a, is skipped without failing extraction.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // An empty Name means FullName ends in a separator, i.e. a directory record.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(full);
                    continue;
                }
                string folder = Path.GetDirectoryName(full);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                // Existing files are overwritten, so a re-run refreshes the client in place.
                entry.ExtractToFile(full, true);
            }
        }
    }
}
