/*
 * Tests run the launcher executable under mono, with its server list and install root passed
 * through the KZ_SERVERS and KZ_ROOT environment variables. Each test builds zip bodies in memory,
 * serves them over a local HttpListener, starts the launcher, and then checks either its exit code
 * and the installed files or that the titled message box appeared. Every test instance gets its
 * own temp root, listener and launcher process, and Dispose tears all three down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Runs the built launcher under mono, as a user does, against an HTTP server on 127.0.0.1.
public class KzLauncherTests : IDisposable
{
    private const string ExeName = "口子编年史.exe";
    /// <summary>
    /// Climbs four levels from the test output folder, so ".../repo/tests/bin/Debug/net8.0/"
    /// resolves to ".../repo".
    /// </summary>
    private static readonly string Repo =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private readonly string root = Directory.CreateTempSubdirectory("kz").FullName;
    private readonly HttpListener listener = new HttpListener();
    private Process launcher;

    private string ClientDir
    {
        get { return Path.Combine(root, "口子编年史"); }
    }

    [Fact]
    public void LaunchesClientFromSecondServer()
    {
        // FreePort releases the port it found, so nothing listens on this first URL; the trailing
        // semicolon joins it to the served list, which makes the served zip the second server.
        string closed = "http://127.0.0.1:" + FreePort() + "/kz_skeleton.zip;";
        Start(closed + Serve(Zip(true, "Config/client.ini", "[client]", "../escape.txt", "out")));
        Assert.True(launcher.WaitForExit(60000));
        Assert.Equal(0, launcher.ExitCode);
        foreach (string sub in new string[] { "Config", "Data", "Map", "Wav", "Resources", "debug" })
        {
            Assert.True(Directory.Exists(Path.Combine(ClientDir, sub)), sub);
        }
        Assert.Equal("[client]", File.ReadAllText(Path.Combine(ClientDir, "Config/client.ini")));
        // The zip holds a "../escape.txt" entry, and this search of the whole temp root checks
        // that it was written nowhere.
        Assert.Empty(Directory.GetFiles(root, "escape.txt", SearchOption.AllDirectories));
        Assert.True(File.Exists(Path.Combine(ClientDir, "skeleton_ok.txt")));
        Assert.Equal(ClientDir, File.ReadAllText(Path.Combine(ClientDir, "client_started.txt")));
    }

    [Fact]
    public void NoUsableServerShowsBox()
    {
        // 2000 zero bytes, which is not a valid zip; the other body is a real zip without the
        // client executable.
        byte[] notZip = new byte[2000];
        Start(Serve(Zip(false, "small.txt", "x"), notZip));
        AssertBox();
        Assert.False(File.Exists(Path.Combine(ClientDir, "small.txt")));
        Assert.False(File.Exists(Path.Combine(ClientDir, "skeleton_ok.txt")));
    }

    [Fact]
    public void SkeletonWithoutClientShowsBox()
    {
        // This zip is served alone and holds only a data file, so the test expects extraction to
        // happen but no client to be found.
        Start(Serve(Zip(false, "Data/items.txt", new string('x', 2000))));
        AssertBox();
        Assert.True(File.Exists(Path.Combine(ClientDir, "Data/items.txt")));
        Assert.False(File.Exists(Path.Combine(ClientDir, "skeleton_ok.txt")));
    }

    public void Dispose()
    {
        // The launcher is stopped before the temp root is deleted, and the listener is closed,
        // which makes GetContext throw and ends the serving thread.
        if (launcher != null && !launcher.HasExited)
        {
            launcher.Kill();
        }
        listener.Close();
        Directory.Delete(root, true);
    }

    private void Start(string servers)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono");
        psi.ArgumentList.Add(Path.Combine(Repo, "src/bin/Debug/net48/KzLauncher.exe"));
        psi.Environment["KZ_SERVERS"] = servers;
        psi.Environment["KZ_ROOT"] = root;
        launcher = Process.Start(psi);
    }

    // Waits for the message box titled exactly "KZ Launcher", then ends the launcher.
    private void AssertBox()
    {
        // With --sync, xdotool blocks until a window matches the anchored title regex and then
        // exits.
        using (Process search = Process.Start(
            "xdotool", new string[] { "search", "--sync", "--name", "^KZ Launcher$" }))
        {
            bool found = search.WaitForExit(60000);
            if (!found)
            {
                search.Kill();
            }
            // The launcher is killed whether or not the box was found, and the assertion comes
            // last, so a failure still leaves no launcher process running.
            launcher.Kill();
            launcher.WaitForExit(60000);
            Assert.True(found, "no KZ Launcher box");
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port, which is read back before the listener
        // is stopped.
        TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        return port;
    }

    // Serves each body at its own path; returns their URLs for KZ_SERVERS.
    private string Serve(params byte[][] bodies)
    {
        string prefix = "http://127.0.0.1:" + FreePort() + "/";
        listener.Prefixes.Add(prefix);
        listener.Start();
        Thread thread = new Thread(delegate ()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    // The request path is the body index, so "/1" returns bodies[1]; a path that
                    // is not a valid index throws, and the empty catch ends the loop.
                    byte[] body = bodies[int.Parse(ctx.Request.Url.AbsolutePath.Substring(1))];
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception)
            {
            }
        });
        // As a background thread it does not keep the test process alive.
        thread.IsBackground = true;
        thread.Start();
        string urls = prefix + 0;
        for (int i = 1; i < bodies.Length; i++)
        {
            urls += ";" + prefix + i;
        }
        return urls;
    }

    // A zip of name/text pairs, stored uncompressed; withClient adds the stand-in client.
    private byte[] Zip(bool withClient, params string[] entries)
    {
        MemoryStream ms = new MemoryStream();
        // leaveOpen keeps the stream usable, and the archive must be disposed before ToArray so
        // that the zip directory has been written.
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            if (withClient)
            {
                string exe = Path.Combine(root, ExeName);
                Process mcs = Process.Start("mcs", new string[] { "-out:" + exe, Path.Combine(Repo, "stubs/KzClient.cs") });
                Assert.True(mcs.WaitForExit(60000));
                zip.CreateEntryFromFile(exe, ExeName, CompressionLevel.NoCompression);
            }
            // Entries alternate name and text, so the count must be even.
            for (int i = 0; i < entries.Length; i += 2)
            {
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(entries[i], CompressionLevel.NoCompression).Open()))
                {
                    w.Write(entries[i + 1]);
                }
            }
        }
        return ms.ToArray();
    }
}
