/*
 * Starts the game executable from the client's system folder, first placing a loopback TCP relay
 * in front of it unless the launcher config turns on local login. GameBridge.Run checks that the
 * executable exists, reads the optional JSON config, then takes a named mutex. The holder opens
 * the relay, starts the game and keeps the relay open while matching processes remain. LoginRelay
 * accepts connections on a background thread and, for each one, dials the remote host and copies
 * bytes both ways until either side closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;

/// Login relay: listens on the player's loopback port and bridges both
/// directions to the public auth host. Only one launcher owns the mutex; the
/// other copy connects to that shared bridge instead of racing for port 2106.
internal sealed class LoginRelay : IDisposable
{
    private readonly string host;
    private readonly int remotePort;
    private readonly TcpListener listener;
    /// <summary>
    /// Volatile so the accept thread sees Dispose's flag; stopping the listener makes the blocked
    /// accept throw, which ends the loop.
    /// </summary>
    private volatile bool stopped;

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public LoginRelay(int localPort, string remoteHost, int destinationPort)
    {
        host = remoteHost;
        remotePort = destinationPort;
        listener = new TcpListener(IPAddress.Loopback, localPort);
        // Exclusive use stops another socket from binding the same port alongside this one; if the
        // port is already taken, Start throws.
        listener.Server.ExclusiveAddressUse = true;
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    private void Accept()
    {
        while (!stopped)
        {
            try
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(delegate { Connect(client); });
            }
            catch (SocketException) { if (stopped) break; }
            catch (ObjectDisposedException) { break; }
        }
    }

    /// <summary>
    /// Waits up to 12 seconds for the remote connection and closes both sockets on timeout or
    /// failure. Otherwise one direction is pumped on a pool thread and the other on this thread.
    /// </summary>
    private void Connect(TcpClient client)
    {
        TcpClient server = new TcpClient();
        try
        {
            var connect = server.BeginConnect(host, remotePort, null, null);
            using (connect.AsyncWaitHandle)
            {
                if (!connect.AsyncWaitHandle.WaitOne(12000)) throw new IOException("Connection timed out");
                server.EndConnect(connect);
            }
            client.NoDelay = true;
            server.NoDelay = true;
            ThreadPool.QueueUserWorkItem(delegate { Pump(client, server); });
            Pump(server, client);
        }
        catch { client.Close(); server.Close(); }
    }

    /// <summary>
    /// When either direction ends, closing both sockets makes the opposite pump's read fail, so the
    /// pair shuts down together.
    /// </summary>
    private static void Pump(TcpClient source, TcpClient destination)
    {
        try { source.GetStream().CopyTo(destination.GetStream()); }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally { source.Close(); destination.Close(); }
    }

    public void Dispose()
    {
        stopped = true;
        listener.Stop();
    }
}

internal sealed class LauncherConfig
{
    public bool LocalLogin { get; set; }
}

internal static class GameBridge
{
    public static void Run(string root)
    {
        string system = Path.Combine(root, "system");
        string game = Path.Combine(system, "l2.exe");
        if (!File.Exists(game)) throw new IOException("ไม่พบตัวเกม กรุณาแตกไฟล์ตัวเกมให้ครบก่อนใช้งาน");
        bool local = false;
        string configPath = Path.Combine(root, "dalletec-launcher.json");
        if (File.Exists(configPath))
        {
            LauncherConfig config = new JavaScriptSerializer().Deserialize<LauncherConfig>(File.ReadAllText(configPath));
            local = config != null && config.LocalLogin;
        }
        // Local login skips the mutex and relay entirely.
        if (local) { StartGame(game, system); return; }

        bool owner;
        using (Mutex mutex = new Mutex(true, @"Local\EVVAVIK_Public_Login_v1", out owner))
        {
            if (!owner) { StartGame(game, system); return; }
            try
            {
                using (new LoginRelay(2106, "login-relay.example", 26530))
                {
                    // StartGame blocks until the launched process exits; after that the relay
                    // stays open, polled every 1.5 seconds, while any process with the
                    // executable's name still runs, such as one started by another launcher copy.
                    StartGame(game, system);
                    while (Process.GetProcessesByName("l2").Length > 0) Thread.Sleep(1500);
                }
            }
            finally { mutex.ReleaseMutex(); }
        }
    }

    private static void StartGame(string game, string directory)
    {
        using (Process process = Process.Start(new ProcessStartInfo
        {
            FileName = game,
            WorkingDirectory = directory,
            UseShellExecute = true
        }))
        {
            if (process == null) throw new IOException("เปิดเกมไม่สำเร็จ");
            // Waiting here makes StartGame block, so Run returns only after the game exits.
            process.WaitForExit();
        }
    }
}
