/*
 * Tests Program222 against LoopbackServer by pointing WebRequest.DefaultWebProxy at it. Requests
 * the code sends to fixed hosts then reach the loopback server, with their absolute URL as Target.
 * xUnit builds a new instance for each test and disposes it afterwards, which puts back the proxy
 * saved at construction. The assertions pin down what each Program222 method sends, how it decodes
 * the page and which bytes it writes.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace gartevo.Tests
{
    // The code names fixed hosts; these tests reach the loopback server through the proxy setting.
    public class Program222Tests : IDisposable
    {
        /// <summary>
        /// This is read when the instance is built, before any UseProxy call in the test has
        /// changed it.
        /// </summary>
        private IWebProxy m_proxy = WebRequest.DefaultWebProxy;

        private static void UseProxy(int port)
        {
            // Requests created after this call go through the loopback server on the given port.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = m_proxy;
        }

        [Fact]
        public void 动态XMLHTTP下载Html_sends_the_gb2312_keyword_referer_and_cookie_and_decodes_the_page()
        {
            // The response's Content-Type names no charset, so the charset used to decode the
            // gb2312 page has to come from the method itself.
            byte[] page = Encoding.GetEncoding("gb2312").GetBytes("<html>百度结果</html>");
            using (var server = new LoopbackServer(r => new LoopbackServer.Response { ContentType = "text/html", Body = page }))
            {
                UseProxy(server.Port);
                string html = new Program222().动态XMLHTTP下载Html("中文 关键字", "http://referer.example/");

                Assert.Equal("<html>百度结果</html>", html);
                LoopbackServer.Request request = server.Requests[0];
                // The keyword is expected percent-encoded as gb2312 bytes, with the space sent as
                // +. StartsWith leaves room for more query parameters after the &.
                Assert.StartsWith("http://www.baidu.com/s?wd=%D6%D0%CE%C4+%B9%D8%BC%FC%D7%D6&", request.Target, StringComparison.OrdinalIgnoreCase);
                Assert.Equal("http://referer.example/", request.Headers["Referer"]);
                // The regex is anchored at both ends: a fixed name, then exactly 32 uppercase hex
                // digits and :FG=1, with nothing after.
                Assert.Matches(new Regex("^BAIDUID=[0-9A-F]{32}:FG=1$"), request.Headers["Cookie"]);
            }

            // The proxy port now refuses connections. The method is expected to return a non-empty
            // message that contains no page, instead of throwing.
            UseProxy(LoopbackServer.ClosedPort());
            string message = new Program222().动态XMLHTTP下载Html("关键字", "http://referer.example/");
            Assert.NotEqual("", message);
            Assert.DoesNotContain("<html>", message);
        }

        [Fact]
        public void Main22_prints_success_and_the_page_for_200_and_fail_for_404()
        {
            int status = 200;
            // The handler reads the captured local status on every request, so setting it to 404
            // later changes the next answer without a new server.
            using (var server = new LoopbackServer(r => new LoopbackServer.Response
                   {
                       Status = status,
                       ContentType = "text/html; charset=utf-8",
                       Body = Encoding.UTF8.GetBytes("<p>博客</p>")
                   }))
            {
                UseProxy(server.Port);
                // Console.Out is restored in finally even when an assertion fails, so later tests
                // write to the real console.
                TextWriter console = Console.Out;
                try
                {
                    // The page is expected on the line right after success.
                    Assert.Contains("success\r\n<p>博客</p>", RunMain22());
                    // Target is the absolute URL because the request came through the proxy.
                    Assert.Equal("http://blog.example/demouser", server.Requests[0].Target);

                    status = 404;
                    string output = RunMain22();
                    Assert.Contains("fail", output);
                    Assert.DoesNotContain("success", output);
                }
                finally
                {
                    Console.SetOut(console);
                }
            }
        }

        // Console.ReadKey returns at once without a terminal, so wait for the callback's line.
        private static string RunMain22()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Program222.Main22(new string[0]);
            // Polls every 10 ms for up to 10 s and stops at the first success or fail. A timeout
            // returns text with neither word, which fails the caller's assertions.
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (!output.ToString().Contains("success") && !output.ToString().Contains("fail") && DateTime.Now < limit)
                Thread.Sleep(10);
            return output.ToString();
        }

        [Fact]
        public void Worker_downloads_the_file_in_two_ranges_and_Down_writes_the_asked_range()
        {
            // The pattern i*13+5, truncated to a byte, gives 5, 18, 31 and so on for i = 0, 1, 2,
            // so the checked bytes are not uniform.
            byte[] file = new byte[3000];
            for (int i = 0; i < file.Length; i++)
                file[i] = (byte)(i * 13 + 5);
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // a.zip is expected in the current directory, so the test switches to a fresh temp
            // folder. In finally it restores the old directory before deleting the folder.
            string current = Directory.GetCurrentDirectory();
            using (var server = new LoopbackServer(r => new LoopbackServer.Response { ContentType = "application/zip", Body = file }))
            {
                try
                {
                    UseProxy(server.Port);
                    Directory.SetCurrentDirectory(dir);
                    new Program222().Worker();

                    Assert.Equal(file, File.ReadAllBytes(Path.Combine(dir, "a.zip")));
                    Assert.Equal("http://files.example/fileuser/HttpSer.zip", server.Requests[0].Target);
                    // The order is expected to be byte 100 to the end first, then bytes 0-99. The
                    // server answers each with 206 and that slice, and the two together must
                    // rebuild all 3000 bytes.
                    Assert.Equal("bytes=100-", server.Requests[0].Headers["Range"]);
                    Assert.Equal("bytes=0-99", server.Requests[1].Headers["Range"]);

                    string part = Path.Combine(dir, "part");
                    using (var fs = new FileStream(part, FileMode.Create))
                    {
                        // The stream is first placed at offset 10. Down is expected to write the
                        // inclusive range 500-519, which is 20 bytes, at the current position,
                        // making a 30-byte file whose last 20 bytes equal file[500..519].
                        fs.Seek(10, SeekOrigin.Begin);
                        new Program222().Down(fs, "http://files.example/f", 500, 519);
                    }
                    byte[] written = File.ReadAllBytes(part);
                    Assert.Equal(30, written.Length);
                    Assert.Equal(new ArraySegment<byte>(file, 500, 20), new ArraySegment<byte>(written, 10, 20));
                }
                finally
                {
                    Directory.SetCurrentDirectory(current);
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}
