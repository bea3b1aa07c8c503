// STAND-IN: command line of the patch host stand-in (PatchHost.cs).
// PatchServer <prefix> <game files folder> <private key file> <sequence> <version> <message>
// A missing key file is made, with its public half beside it as <key file>.public.xml.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

internal static class PatchServerProgram
{
    private static int Main(string[] args)
    {
        if (args.Length != 6)
        {
            Console.Error.WriteLine("usage: PatchServer <prefix> <folder> <key file> <sequence> <version> <message>");
            return 2;
        }
        if (!File.Exists(args[2]))
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                rsa.PersistKeyInCsp = false;
                File.WriteAllText(args[2], rsa.ToXmlString(true));
                File.WriteAllText(args[2] + ".public.xml", rsa.ToXmlString(false));
            }
        }
        using (PatchHost host = new PatchHost(args[0]))
        {
            host.Publish(args[1], File.ReadAllText(args[2]), long.Parse(args[3]), args[4], args[5]);
            Console.WriteLine("serving " + args[1] + " at " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
        return 0;
    }
}
