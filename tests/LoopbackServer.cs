/*
 * Serves HTTP over a raw TcpListener on the loopback address at a port the OS picks. The
 * constructor starts listening and a background accept thread. Each connection gets its own
 * background thread, which does the following in order: parses the head, reads a Content-Length
 * body, records the Request in Requests, asks the handler for a Response, and writes it with
 * Connection: close. A 200 answer to a request carrying a Range header is cut to that byte range
 * and sent as 206. Dispose stops the listener, which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace gartevo.Tests
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 for the tests. It reads the socket itself, so it also
    /// answers proxy-form request lines (GET http://host/path), and it honours Range with 206.
    /// </summary>
    public class LoopbackServer : IDisposable
    {
        /// <summary>
        /// One parsed request. Target is the request line's second word exactly as sent, so a
        /// request that came through a proxy carries the full absolute URL. Header names compare
        /// without case, and a repeated header keeps its last value.
        /// </summary>
        public class Request
        {
            public string Method;
            public string Target;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body;
        }

        /// <summary>
        /// Defaults give a 200 text/plain answer with an empty body, so a handler sets only what it
        /// needs.
        /// </summary>
        public class Response
        {
            public int Status = 200;
            public string ContentType = "text/plain";
            public byte[] Body = new byte[0];
        }

        private TcpListener m_listener;
        private Func<Request, Response> m_handler;
        /// <summary>
        /// Serving threads append to this under a lock, in the order requests arrive. Each request
        /// is added before its response is written, so it is already here when the client has its
        /// answer.
        /// </summary>
        public List<Request> Requests = new List<Request>();

        public LoopbackServer(Func<Request, Response> handler)
        {
            m_handler = handler;
            // Port 0 asks the OS for a free port, which Port then reads back from the bound
            // endpoint.
            m_listener = new TcpListener(IPAddress.Loopback, 0);
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        // A port that nothing listens on.
        public static int ClosedPort()
        {
            // Binds port 0 to learn a free port, then stops listening so that a connection to that
            // port is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    // Blocks until the next client connects. Once Dispose stops the listener this
                    // call throws, and the empty catch lets the thread end quietly.
                    TcpClient client = m_listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    var request = new Request();
                    // ReadHead returns the head without its closing blank line, so lines[0] is the
                    // request line and every later entry is a header line.
                    string[] lines = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] first = lines[0].Split(' ');
                    request.Method = first[0];
                    request.Target = first[1];
                    for (int i = 1; i < lines.Length; i++)
                    {
                        int colon = lines[i].IndexOf(':');
                        // A colon at 0 or no colon at all means there is no header name, and such
                        // a line is skipped.
                        if (colon > 0)
                            request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                    }
                    string value;
                    // HttpWebRequest sends Expect: 100-continue with a POST body by default, and
                    // it can wait for this interim reply before sending the body.
                    if (request.Headers.TryGetValue("Expect", out value))
                        Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    // Only a Content-Length body is read. With no such header the body is empty
                    // and nothing more is taken from the socket.
                    int length = request.Headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0;
                    request.Body = new byte[length];
                    for (int read = 0; read < length; )
                        read += stream.Read(request.Body, read, length - read);
                    lock (Requests)
                        Requests.Add(request);

                    Response response = m_handler(request);
                    byte[] body = response.Body;
                    string extra = "";
                    // Only a 200 is cut to a range. A 404 with a Range header still goes out
                    // whole.
                    if (response.Status == 200 && request.Headers.TryGetValue("Range", out value))
                    {
                        // bytes=start- or bytes=start-end, both ends inclusive.
                        string[] range = value.Substring("bytes=".Length).Split('-');
                        int start = int.Parse(range[0]);
                        // Example: for a 3000-byte body, bytes=100- gives start 100, end 2999,
                        // Content-Range bytes 100-2999/3000 and a 2900-byte part. bytes=0-99 gives
                        // the first 100 bytes.
                        int end = range[1] == "" ? body.Length - 1 : int.Parse(range[1]);
                        extra = "Content-Range: bytes " + start + "-" + end + "/" + body.Length + "\r\n";
                        byte[] part = new byte[end - start + 1];
                        Buffer.BlockCopy(body, start, part, 0, part.Length);
                        body = part;
                        response.Status = 206;
                    }
                    // Every status other than 404 is sent with the reason phrase OK, 206 included.
                    // The exact Content-Length lets the client read the body to its end, and
                    // leaving the using block then closes the socket.
                    string head = "HTTP/1.1 " + response.Status + " " + (response.Status == 404 ? "Not Found" : "OK") + "\r\n" +
                                  "Server: gartevo-test\r\nContent-Type: " + response.ContentType + "\r\n" + extra +
                                  "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                    Write(stream, Encoding.ASCII.GetBytes(head));
                    Write(stream, body);
                }
            }
            catch (Exception)
            {
            }
        }

        private static string ReadHead(NetworkStream stream)
        {
            var head = new MemoryStream();
            while (true)
            {
                // Reads one byte at a time so that no byte past the blank line is taken, which
                // leaves the body in the socket for the Content-Length read.
                int b = stream.ReadByte();
                // A peer that closes before the blank line makes this throw, and Serve's catch
                // swallows the error.
                if (b < 0)
                    throw new IOException("connection closed");
                head.WriteByte((byte)b);
                // GetBuffer returns the underlying array, which can be longer than what was
                // written, so the check uses n, the real length.
                byte[] bytes = head.GetBuffer();
                long n = head.Length;
                if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
                    return Encoding.ASCII.GetString(bytes, 0, (int)n - 4);
            }
        }

        private static void Write(NetworkStream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept thread. Connections already being served run
            // on to their end.
            m_listener.Stop();
        }
    }
}
