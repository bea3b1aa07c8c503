// STAND-IN: not the maker's patch host, which can't be had here. It publishes a folder of game
// files the way PatchEngine reads them: a manifest signed with a key of its own (never the maker's,
// so the launcher's TrustedKey refuses it), served at manifest.json, and the files' chunks at
// blobs/<sha256>.bin, over plain HTTP with HttpListener under the prefix that it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Dalletec.Patching;

public sealed class PatchHost : IDisposable
{
    private sealed class ChunkSource
    {
        public string File;
        public long Offset;
        public int Size;
    }

    private readonly HttpListener listener = new HttpListener();
    private readonly string basePath;
    private readonly object gate = new object();
    private byte[] envelope;
    private Dictionary<string, ChunkSource> chunks = new Dictionary<string, ChunkSource>();

    public PatchHost(string prefix)
    {
        basePath = prefix.Substring(prefix.IndexOf('/', prefix.IndexOf("://") + 3));
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Hashes every file below the folder into chunks of at most PatchEngine.ChunkSize bytes and
    /// signs the manifest's payload bytes with SHA-256. Chunks are read from the folder when asked
    /// for, so a file changed after publishing no longer matches its hash.
    /// </summary>
    public void Publish(string folder, string privateKeyXml, long sequence, string version, string message)
    {
        string top = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var files = new List<PatchFile>();
        var sources = new Dictionary<string, ChunkSource>();
        foreach (string path in Directory.GetFiles(top, "*", SearchOption.AllDirectories))
        {
            var list = new List<PatchChunk>();
            byte[] data = File.ReadAllBytes(path);
            for (long offset = 0; offset < data.Length; offset += PatchEngine.ChunkSize)
            {
                int size = (int)Math.Min(PatchEngine.ChunkSize, data.Length - offset);
                byte[] part = new byte[size];
                Array.Copy(data, offset, part, 0, size);
                string hash = PatchEngine.HashBytes(part);
                list.Add(new PatchChunk { hash = hash, size = size });
                sources[hash] = new ChunkSource { File = path, Offset = offset, Size = size };
            }
            files.Add(new PatchFile { path = path.Substring(top.Length).Replace(Path.DirectorySeparatorChar, '/'), hash = PatchEngine.HashBytes(data), size = data.Length, chunks = list.ToArray() });
        }
        var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new PatchManifest { schema = 1, sequence = sequence, version = version, message = message, files = files.ToArray() }));
        byte[] signature;
        using (var rsa = new RSACryptoServiceProvider())
        using (var sha = SHA256.Create())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(privateKeyXml);
            signature = rsa.SignData(payload, sha);
        }
        byte[] signed = Encoding.UTF8.GetBytes(json.Serialize(new SignedEnvelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
        lock (gate) { envelope = signed; chunks = sources; }
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
            ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
        }
    }

    private void Answer(HttpListenerContext context)
    {
        try
        {
            string name = context.Request.Url.AbsolutePath.Substring(basePath.Length);
            byte[] body = null;
            ChunkSource chunk;
            lock (gate)
            {
                if (name == "manifest.json") body = envelope;
                else if (name.StartsWith("blobs/") && name.EndsWith(".bin") && chunks.TryGetValue(name.Substring(6, name.Length - 10), out chunk))
                {
                    using (var stream = File.OpenRead(chunk.File))
                    {
                        stream.Position = chunk.Offset;
                        body = new BinaryReader(stream).ReadBytes(chunk.Size);
                    }
                }
            }
            if (body == null) context.Response.StatusCode = 404;
            else
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); context.Response.StatusCode = 500; }
        finally { context.Response.Close(); }
    }

    public void Dispose()
    {
        listener.Close();
    }
}
