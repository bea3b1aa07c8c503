/*
 * Tests GameBridge.Run and LoginRelay on loopback. The Run tests use a throwaway folder from
 * LauncherRunTests.NewFolder. One places the l2.exe built beside the tests under system and sets
 * LocalLogin, and the other leaves the folder empty. The relay test puts a line-answering TCP
 * server behind a LoginRelay and sends two clients through it at once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class GameBridgeTests
{
    [Fact]
    public void LocalLoginStartsTheGameInSystemWithoutARelay()
    {
        string root = LauncherRunTests.NewFolder();
        try
        {
            string system = Path.Combine(root, "system");
            Directory.CreateDirectory(system);
            // The assertion below reads l2-standin.log from system, so it holds only if the game
            // ran with system as its working folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "l2.exe"), Path.Combine(system, "l2.exe"));
            File.WriteAllText(Path.Combine(root, "dalletec-launcher.json"), "{\"LocalLogin\": true}");

            GameBridge.Run(root);

            // The stand-in found nothing listening on the login port, so no relay was opened.
            Assert.Contains("no login server on 127.0.0.1:2106", File.ReadAllText(Path.Combine(system, "l2-standin.log")));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void MissingGameIsReportedBeforeAnythingStarts()
    {
        string root = LauncherRunTests.NewFolder();
        try
        {
            // An empty folder has no system/l2.exe. The exact Thai message is compared, so any
            // rewording breaks this test.
            IOException error = Assert.Throws<IOException>(() => GameBridge.Run(root));
            Assert.Equal("ไม่พบตัวเกม กรุณาแตกไฟล์ตัวเกมให้ครบก่อนใช้งาน", error.Message);
        }
        finally { Directory.Delete(root, true); }
    }

    private static string Exchange(int port, string line)
    {
        using (TcpClient client = new TcpClient("127.0.0.1", port))
        using (StreamReader reader = new StreamReader(client.GetStream()))
        {
            byte[] data = Encoding.ASCII.GetBytes(line + "\n");
            client.GetStream().Write(data, 0, data.Length);
            // Setting the timeout before the read means a relay that never answers fails the call
            // after 15 seconds instead of hanging the test.
            client.GetStream().ReadTimeout = 15000;
            return reader.ReadLine();
        }
    }

    [Fact]
    public async Task RelayBridgesEachClientToTheRemoteHostUntilDisposed()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for the
        // relay.
        TcpListener remote = new TcpListener(IPAddress.Loopback, 0);
        remote.Start();
        int relayPort;
        try
        {
            // The remote side answers every line it gets on each connection.
            _ = Task.Run(delegate
            {
                while (true)
                {
                    TcpClient peer;
                    // The Stop in the finally makes AcceptTcpClient throw, which ends this loop.
                    try { peer = remote.AcceptTcpClient(); } catch (SocketException) { return; } catch (ObjectDisposedException) { return; }
                    Task.Run(delegate
                    {
                        using (peer)
                        using (StreamReader reader = new StreamReader(peer.GetStream()))
                        using (StreamWriter writer = new StreamWriter(peer.GetStream()) { AutoFlush = true })
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null) writer.WriteLine("remote:" + line);
                        }
                    });
                }
            });
            // The relay also listens on port 0, and relay.Port reports the port it got. relayPort
            // lives outside the using so it can be checked after disposal.
            using (LoginRelay relay = new LoginRelay(0, "127.0.0.1", ((IPEndPoint)remote.LocalEndpoint).Port))
            {
                relayPort = relay.Port;
                // Both clients run at once, so each answer must return on its own connection.
                Task<string> first = Task.Run(() => Exchange(relayPort, "one"));
                Task<string> second = Task.Run(() => Exchange(relayPort, "two"));
                Assert.Equal("remote:one", await first);
                Assert.Equal("remote:two", await second);
            }
        }
        finally { remote.Stop(); }
        // After Dispose nothing listens on relayPort, so the connection is refused.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", relayPort).Dispose());
    }
}
