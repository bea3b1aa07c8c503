// STAND-IN: not the game client. The real system/l2.exe is a host program that can't be had
// here; this small console program takes its place so that the launcher's game start and login
// relay run. It connects to the login port on loopback, sends one line, and writes the line that
// comes back to its standard output and to l2-standin.log in its working folder.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

internal static class GameClientStandIn
{
    private static int Main()
    {
        string result;
        try
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect("127.0.0.1", 2106);
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 15000;
                byte[] line = Encoding.UTF8.GetBytes("l2 stand-in hello\n");
                stream.Write(line, 0, line.Length);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    result = "answer: " + reader.ReadLine();
            }
        }
        catch (Exception ex) when (ex is SocketException || ex is IOException)
        {
            result = "no login server on 127.0.0.1:2106: " + ex.Message;
        }
        Console.WriteLine(result);
        File.AppendAllText("l2-standin.log", DateTime.Now.ToString("s") + " " + result + Environment.NewLine);
        return 0;
    }
}
