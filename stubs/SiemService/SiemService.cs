// Stand-in for the Dravotec SIEM service: a WebSocket server (RFC 6455, over TcpListener since
// Mono's HttpListener does not accept WebSockets) on 127.0.0.1:PORT. A client whose
// "Authorization: Bearer TOKEN" header matches TOKEN gets every *.json event file of FOLDER as one
// text message; others get HTTP 401. The connection stays open until the client closes it, or
// until the line "close" on standard input closes every open connection as the server ends a session.
// Usage: mono SiemService.exe PORT TOKEN FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SiemService
{
    internal static class Program
    {
        private static string _token;
        private static string _folder;
        private static readonly List<Stream> _open = new List<Stream>();

        private static int Main(string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: mono SiemService.exe PORT TOKEN FOLDER");
                return 2;
            }
            _token = args[1];
            _folder = args[2];
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SIEM stand-in listening on ws://127.0.0.1:{port}/, sending {Path.GetFullPath(_folder)}");
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;)
                    if (line.Trim() == "close")
                        lock (_open)
                            foreach (Stream open in _open)
                                SendFrame(open, 0x8, new byte[] { 0x03, 0xE8 }); // 1000: normal closure
            }) { IsBackground = true }.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    string[] lines = ReadRequest(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string Header(string name) => lines.Skip(1).Where(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                        .Select(l => l.Substring(name.Length + 1).Trim()).FirstOrDefault();
                    if (Header("Authorization") != "Bearer " + _token)
                    {
                        Console.WriteLine($"Refused {client.Client.RemoteEndPoint}: wrong or missing token");
                        WriteText(stream, "HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(
                        Encoding.ASCII.GetBytes(Header("Sec-WebSocket-Key") + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    WriteText(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                        $"Sec-WebSocket-Accept: {accept}\r\n\r\n");
                    Console.WriteLine($"Accepted {client.Client.RemoteEndPoint} ({lines[0]})");

                    lock (_open)
                    {
                        foreach (string file in Directory.GetFiles(_folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                        {
                            SendFrame(stream, 0x1, Encoding.UTF8.GetBytes(File.ReadAllText(file)));
                            Console.WriteLine($"Sent {Path.GetFileName(file)}");
                        }
                        _open.Add(stream);
                    }

                    // Answers pings and close frames until the client closes.
                    while (true)
                    {
                        int opcode = ReadFrame(stream, out byte[] payload);
                        if (opcode == 0x9)
                        {
                            SendFrame(stream, 0xA, payload);
                        }
                        else if (opcode == 0x8 || opcode < 0)
                        {
                            if (opcode == 0x8)
                            {
                                SendFrame(stream, 0x8, payload.Take(2).ToArray());
                            }
                            Console.WriteLine($"Closed {client.Client.RemoteEndPoint}");
                            return;
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                    Console.WriteLine($"Connection lost: {e.Message}");
                }
                finally
                {
                    lock (_open)
                        _open.Remove(stream);
                }
            }
        }

        private static string ReadRequest(Stream stream)
        {
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("Connection closed during the handshake.");
                }
                request.Append((char)b);
            }
            return request.ToString();
        }

        private static void WriteText(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // Server frames are sent unmasked, in one final frame.
        private static void SendFrame(Stream stream, int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                bool shortLength = payload.Length <= ushort.MaxValue;
                frame.WriteByte((byte)(shortLength ? 126 : 127));
                for (int i = shortLength ? 1 : 7; i >= 0; i--)
                {
                    frame.WriteByte((byte)((long)payload.Length >> (8 * i)));
                }
            }
            frame.Write(payload, 0, payload.Length);
            stream.Write(frame.ToArray(), 0, (int)frame.Length);
        }

        // Returns the opcode (-1 at end of stream) and the unmasked payload of one client frame.
        private static int ReadFrame(Stream stream, out byte[] payload)
        {
            payload = new byte[0];
            byte[] head = ReadExactly(stream, 2);
            if (head == null)
            {
                return -1;
            }
            long length = head[1] & 0x7F;
            int extra = length == 126 ? 2 : length == 127 ? 8 : 0;
            if (extra > 0)
            {
                length = ReadExactly(stream, extra).Aggregate(0L, (n, b) => (n << 8) | b);
            }
            byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(stream, 4) : null;
            payload = ReadExactly(stream, (int)length) ?? new byte[0];
            for (int i = 0; mask != null && i < payload.Length; i++)
            {
                payload[i] ^= mask[i % 4];
            }
            return head[0] & 0x0F;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                {
                    return null;
                }
            }
            return buffer;
        }
    }
}
