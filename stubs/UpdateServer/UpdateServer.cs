// Stand-in for the update server (not part of this project). It listens on 127.0.0.1 and answers
//   GET /ServerInfo/<culture>/<model>/<model>_<os>_<culture>.xml  from a folder of files: the file gzip-compressed
//       with header ALURC: 0 when the Alririo access code checks out against the SN header (the SHA-1 rule the
//       client builds it with; an empty file with no body), else ALURC: 401 for a wrong code or 404 for a missing
//       file, and no body;
//   POST <path>  by saving the body to <folder>/<path>, answered ALURC: 0.
// The client reaches it through a proxy setting, so a request line may carry the whole URL, and each reply closes
// the connection by both headers (Mono keeps a proxy's connection open unless Proxy-Connection says close).
// Usage: UpdateServer <folder> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    public class UpdateServer
    {
        private readonly string _folder;
        private readonly TcpListener _listener;

        public UpdateServer(string folder, int port)
        {
            _folder = Path.GetFullPath(folder);
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            UpdateServer server = new UpdateServer(args[0], int.Parse(args[1]));
            server.Start();
            Console.WriteLine("Update server stand-in on 127.0.0.1:" + server.Port + ", serving " + server._folder);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }
                using (client)
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private void Answer(Stream stream)
        {
            string[] head = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] requestLine = head[0].Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < head.Length; i++)
            {
                int colon = head[i].IndexOf(':');
                headers[head[i].Substring(0, colon).Trim()] = head[i].Substring(colon + 1).Trim();
            }
            string Header(string name) => headers.TryGetValue(name, out string value) ? value : null;

            Uri target;
            string path = Uri.TryCreate(requestLine[1], UriKind.Absolute, out target) ? target.AbsolutePath : requestLine[1].Split('?')[0];
            Console.WriteLine("Update server stand-in: " + requestLine[0] + " " + path + (Header("SN") != null ? ", SN " + Header("SN") : ""));
            string file = Path.GetFullPath(Path.Combine(_folder, Uri.UnescapeDataString(path).TrimStart('/')));
            if (!file.StartsWith(_folder + Path.DirectorySeparatorChar))
            {
                Reply(stream, "404", null);
                return;
            }

            if (requestLine[0] == "POST")
            {
                if (Header("Expect") != null)
                {
                    Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                }
                byte[] body = new byte[int.Parse(Header("Content-Length") ?? "0")];
                for (int read = 0, count; read < body.Length; read += count)
                {
                    count = stream.Read(body, read, body.Length - read);
                    if (count == 0)
                    {
                        throw new IOException("The request body ended early.");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, body);
                Reply(stream, "0", null);
            }
            else if (!AccessCodeValid(Header("Alririo"), Header("SN")))
            {
                Reply(stream, "401", null);
            }
            else if (!File.Exists(file))
            {
                Reply(stream, "404", null);
            }
            else
            {
                MemoryStream compressed = new MemoryStream();
                byte[] content = File.ReadAllBytes(file);
                using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress))
                {
                    gzip.Write(content, 0, content.Length);
                }
                Reply(stream, "0", content.Length > 0 ? compressed.ToArray() : null);
            }
        }

        /// <summary>
        /// The code is "1", the hash of the server's file (40 hex digits), 7 random hex digits, then the first 5 bytes
        /// of SHA-1("1" + hash + random + SN + "1") in hex.
        /// </summary>
        private static bool AccessCodeValid(string code, string serialNumber)
        {
            if (code == null || serialNumber == null || code.Length != 58)
            {
                return false;
            }
            string version = code.Substring(0, 1);
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.ASCII.GetBytes(version + code.Substring(1, 47) + serialNumber + version));
                return code.Substring(48) == BitConverter.ToString(hash, 0, 5).Replace("-", "");
            }
        }

        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("The request ended early.");
                }
                head.Append((char)b);
            }
            return head.ToString();
        }

        private static void Reply(Stream stream, string alurc, byte[] gzipBody)
        {
            string head = "HTTP/1.1 200 OK\r\nALURC: " + alurc + "\r\nContent-Length: " + (gzipBody?.Length ?? 0) + "\r\n"
                + (gzipBody != null ? "Content-Encoding: gzip\r\n" : "") + "Connection: close\r\nProxy-Connection: close\r\n\r\n";
            Write(stream, Encoding.ASCII.GetBytes(head));
            if (gzipBody != null)
            {
                Write(stream, gzipBody);
            }
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
