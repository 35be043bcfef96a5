/*
 * Drives XmlHttpDownload against LoopbackServer directly by URL and counts its three events in
 * instance fields. xUnit builds a new instance for each test, so the counts start at zero. Each
 * test opens, sends and then pumps until DownOK or a timeout before asserting. The assembly
 * attribute turns off parallel runs, so the default proxy, console and current directory swapped
 * by other test classes are never changed while these tests run.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace gartevo.Tests
{
    public class XmlHttpDownloadTests
    {
        private int m_ticks;
        private int m_arrived;
        private int m_errors;
        /// <summary>
        /// Holds DownOK as seen inside the arrival or error handler. A false here means DownOK
        /// becomes true only after that event's handlers have run.
        /// </summary>
        private bool m_downOKInHandler;

        private XmlHttpDownload NewDownload()
        {
            var download = new XmlHttpDownload();
            // Counts every ready-state notification, including any raised while the request is
            // still in flight.
            download.OnReadyStateChange += (s, e) => m_ticks++;
            download.OnDateArrived += (s, e) => { m_arrived++; m_downOKInHandler = download.DownOK; };
            download.OnDateErr += (s, e) => { m_errors++; m_downOKInHandler = download.DownOK; };
            return download;
        }

        // Runs the WinForms message loop, so the control's timer ticks, until done or 10 s pass.
        private static void Pump(Func<bool> done)
        {
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < limit)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void Fetches_a_page_as_text_decoded_with_WebCode()
        {
            // Spaces and line breaks surround the gb2312 text, and the expected ResponseText has
            // them trimmed. The Content-Type carries no charset, so WebCode alone picks gb2312.
            using (var server = new LoopbackServer(r => new LoopbackServer.Response { Body = Encoding.GetEncoding("gb2312").GetBytes("  \r\n中文网页 text\r\n ") }))
            using (XmlHttpDownload download = NewDownload())
            {
                download.WebCode = "gb2312";
                // An empty save path keeps the body as text instead of writing a file.
                download.Open("GET", server.Url("/page"), "");
                download.Send();
                Pump(() => download.DownOK);

                Assert.True(download.DownOK);
                Assert.True(m_ticks > 0);
                Assert.Equal(1, m_arrived);
                Assert.Equal(0, m_errors);
                Assert.False(m_downOKInHandler);
                Assert.Equal("中文网页 text", download.ResponseText);
                // This fixed DownStatusInfo message is expected for a 200.
                Assert.Equal("交易成功", download.DownStatusInfo);
                Assert.Equal("/page", server.Requests[0].Target);
            }
        }

        [Fact]
        public void Saves_the_body_to_a_file_replacing_one_already_there()
        {
            byte[] body = new byte[1000];
            for (int i = 0; i < body.Length; i++)
                body[i] = (byte)(i * 7);
            string path = Path.GetTempFileName();
            // The old file is 5000 bytes, longer than the 1000-byte body, so an exact match shows
            // it was replaced rather than partly overwritten.
            File.WriteAllText(path, new string('x', 5000));
            try
            {
                using (var server = new LoopbackServer(r => new LoopbackServer.Response { ContentType = "application/zip", Body = body }))
                using (XmlHttpDownload download = NewDownload())
                {
                    download.Open("GET", server.Url("/a.zip"), path);
                    download.Send();
                    Pump(() => download.DownOK);

                    Assert.Equal(1, m_arrived);
                    Assert.Equal(body, File.ReadAllBytes(path));

                    // A folder that is not there: nothing is saved, so it is an error.
                    download.Open("GET", server.Url("/a.zip"), Path.Combine(path + ".missing", "a.zip"));
                    download.Send();
                    Pump(() => download.DownOK);
                    // The counts run across both downloads: still one arrival, and the failed save
                    // adds the only error.
                    Assert.Equal(1, m_arrived);
                    Assert.Equal(1, m_errors);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Reports_a_404_and_an_unreachable_host_through_OnDateErr()
        {
            using (var server = new LoopbackServer(r => new LoopbackServer.Response { Status = 404, Body = Encoding.ASCII.GetBytes("missing") }))
            using (XmlHttpDownload download = NewDownload())
            {
                // Open is also called without a save path.
                download.Open("GET", server.Url("/missing"));
                download.Send();
                Pump(() => download.DownOK);

                Assert.Equal(1, m_errors);
                Assert.Equal(0, m_arrived);
                Assert.Equal(404, download.StatusNow);
                // A 404 is expected to give this fixed message, and StatusNow keeps the HTTP code.
                Assert.Equal("没有发现文件?查询或URl", download.DownStatusInfo);

                // A refused connection is still expected to end with DownOK true, a second error
                // and no arrival.
                download.Open("GET", "http://127.0.0.1:" + LoopbackServer.ClosedPort() + "/");
                download.Send();
                Pump(() => download.DownOK);

                Assert.True(download.DownOK);
                Assert.Equal(2, m_errors);
                Assert.Equal(0, m_arrived);
            }
        }

        [Fact]
        public void Posts_headers_and_a_body_and_reads_the_live_response_then_Close_stops_the_timer()
        {
            // /slow sleeps 2 s in the handler, after the request is recorded but before any
            // response bytes go out. Other paths echo the posted body behind a fixed prefix.
            using (var server = new LoopbackServer(r => new LoopbackServer.Response
                   {
                       ContentType = "text/plain; charset=utf-8",
                       Body = r.Target == "/slow" ? Slow() : Encoding.UTF8.GetBytes("收到 " + Encoding.UTF8.GetString(r.Body))
                   }))
            using (XmlHttpDownload download = NewDownload())
            {
                download.Open("POST", server.Url("/post"));
                download.SetRequestHeader("X-Gartevo", "test");
                download.SetRequestHeader("Content-Type", "text/plain");
                // The string body is expected to reach the server as exactly these UTF-8 bytes.
                download.Send("a=1&b=2");
                Pump(() => download.DownOK);

                LoopbackServer.Request request = server.Requests[0];
                Assert.Equal("POST", request.Method);
                Assert.Equal("test", request.Headers["X-Gartevo"]);
                Assert.Equal("text/plain", request.Headers["Content-Type"]);
                Assert.Equal("a=1&b=2", Encoding.UTF8.GetString(request.Body));

                Assert.Equal(4, download.ReadyStateNow);
                Assert.Equal(200, download.StatusNow);
                // The server sends OK as the reason phrase for every status but 404.
                Assert.Equal("OK", download.StatusTextNow);
                Assert.Equal("gartevo-test", download.getResponseHeaderNowServer);
                Assert.Equal("text/plain; charset=utf-8", download.getResponseHeaderNowContent_Type);
                // 14 bytes: 3 for each of the two Chinese characters, 1 for the space and 7 for
                // a=1&b=2.
                Assert.Equal("14", download.getResponseHeaderNowContent_Length);
                Assert.Contains("Server: gartevo-test\r\n", download.GetAllResponseHeadersNow);
                Assert.Equal("收到 a=1&b=2", download.ResponseTextNow);
                Assert.Equal(Encoding.UTF8.GetBytes("收到 a=1&b=2"), download.ResponseBodyNow);

                // Close while a request is in flight: no tick and no event follows.
                download.Open("GET", server.Url("/slow"));
                download.Send();
                // The first request already made m_ticks positive, so in practice this waits for
                // the second request to reach the server. Close then lands while that request's
                // handler is still sleeping.
                Pump(() => m_ticks > 0 && server.Requests.Count == 2);
                download.Close();
                int ticks = m_ticks;
                DateTime until = DateTime.Now.AddMilliseconds(500);
                // Pumps for half a second after Close. The tick count must not move and no arrival
                // or error may fire.
                Pump(() => DateTime.Now >= until);
                Assert.Equal(ticks, m_ticks);
                Assert.Equal(1, m_arrived);
                Assert.Equal(0, m_errors);
                // After Close, ReadyStateNow is expected to throw RuntimeBinderException, the
                // error raised by C# dynamic binding.
                Assert.Throws<Microsoft.CSharp.RuntimeBinder.RuntimeBinderException>(() => download.ReadyStateNow);
            }
        }

        private static byte[] Slow()
        {
            // Runs on the server thread serving this connection and holds the response 2 s, longer
            // than the 500 ms the test watches after Close.
            Thread.Sleep(2000);
            return new byte[] { 1 };
        }
    }
}
