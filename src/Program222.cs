/*
 * Fetches web content three ways, all through COM objects or HttpWebRequest. The first path
 * URL-encodes a keyword as GB2312, requests a search results page synchronously with
 * MSXML2.ServerXMLHTTP, and turns the raw response bytes into text with ADODBStreamObj2Txt. Main22
 * and OnReadyStateChange show an asynchronous XMLHTTP request whose result is printed from the
 * state-change callback. Worker and Down fill one local file from two HTTP byte-range requests,
 * and each range is written at the position the file stream was given beforehand.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Web;
using System.IO;
using Microsoft.VisualBasic;

namespace gartevo
{
    public class Program222
    {
        //核心下载函数
        public string 动态XMLHTTP下载Html(string keyword, string Referer)
        {

            String Html = "";
            try
            {
                Encoding GB2312 = Encoding.GetEncoding("gb2312");

                // The keyword is percent-encoded from its GB2312 bytes, not UTF-8, so the query
                // matches the gb2312 charset used again to decode the reply.
                string key = HttpUtility.UrlEncode(keyword, GB2312);
                //字符集转换为GB2312

                string urlStr = String.Format("http://www.baidu.com/s?wd={0}&rsv_bp=0&rsv_spt=3&inputT={1}", key,
                                              new Random().Next(90000));//每次都会使用不用的随机数放置在URL后,模拟刷新链接.不用担心因为关键字重复
                //而被百度合并.
                dynamic xmlHttp = Interaction.CreateObject("MSXML2.ServerXMLHTTP");//这个对象很重要
                //模拟浏览器

                // The third argument false makes the call synchronous, so readyState can be
                // checked right after send. Request headers can only be set once it is open.
                xmlHttp.open("GET", urlStr, false, null, null);//open方法的最后两个参数是UserName,Password这里设置为null
                //调用对象的动态语言成员,这部分不知道是设置什么来着
                xmlHttp.setRequestHeader("Content-Type", "text/html"); //设置Content-Type属性
                xmlHttp.setRequestHeader("Referer", Referer);
                xmlHttp.setRequestHeader("Cookie",//虽然写什么都可以.但没有Cookie对于XMLHttp来说无法请求
                    "BAIDUID=" + Guid.NewGuid().ToString().ToUpper().Replace("-", "") + ":FG=1");
                xmlHttp.send("");//发请求.因为是GET请求.所以发送的参数是""
                //发送请求后.如果请求结束.那么返回状态码4
                if (xmlHttp.readyState == 4)
                {
                    // readyState 4 means the request has finished; responseBody holds raw bytes,
                    // so they are decoded here with an explicit charset instead of relying on
                    // responseText.
                    Html = ADODBStreamObj2Txt(xmlHttp.responseBody, "gb2312");//获取响应正文,
                    //可上面的判断发现.获取reponseBody代表读取一次完成
                }
                else
                {
                    Html = "";
                }
            }
            catch (Exception ex)
            {
                // On any exception the returned string is the exception message, so a caller gets
                // page text and error text through the same return value.
                Html = ex.Message;
            }

            //有时候会跳转到百度的url加密指向网页,那么这时候的Html是一个300多的数值.
            return Html;

        }
        public string ADODBStreamObj2Txt(object ob, string charset)
        {
            //用于把二进制转换为文字的
            string result = "";
            try
            {
                var stmObj = new ADODB.Stream();
                stmObj.Type = ADODB.StreamTypeEnum.adTypeBinary;
                stmObj.Mode = ADODB.ConnectModeEnum.adModeReadWrite;
                stmObj.Open(Type.Missing, ADODB.ConnectModeEnum.adModeUnknown,
                            ADODB.StreamOpenOptionsEnum.adOpenStreamUnspecified, "", "");
                // The binary bytes go in first; Position must then go back to 0 so that the stream
                // can switch to text mode and read from the beginning.
                stmObj.Write(ob);
                stmObj.Position = 0;
                stmObj.Type = ADODB.StreamTypeEnum.adTypeText;
                stmObj.Charset = charset;
                // The argument -1 reads the whole stream. If any step throws, the empty catch
                // leaves result as "".
                result = stmObj.ReadText(-1);
                stmObj.Close();
                stmObj = null;
            }
            catch
            {
            }
            return result;
        }
        public static void Main22(string[] args)
        {

            dynamic xmlHttp = Interaction.CreateObject("Msxml2.XMLHTTP");
            xmlHttp.open("GET", "http://blog.example/demouser", true);
            xmlHttp.onreadystatechange = new OnReadyStateChange(xmlHttp, new EventHandler(OnReadyStateChange));
            xmlHttp.send(null);
            // The request is asynchronous (third open argument true), so waiting for a key keeps
            // the process alive until the callback has run.
            Console.ReadKey(false);
        }

        public static void OnReadyStateChange(object sender, EventArgs e)
        {
            dynamic xmlHttp = sender;
            // The handler runs on every state change, so "fail" is printed for each intermediate
            // state before completion.
            if (xmlHttp.readyState == 4 && xmlHttp.status == 200) Console.WriteLine("success" + "\r\n" + xmlHttp.responseText);
            else Console.WriteLine("fail");
        }

        public void Worker()
        {
            //断点续传下载
            string url = "http://files.example/fileuser/HttpSer.zip";
            const string savePath = "a.zip";
            using (var fs = new FileStream(savePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 2048, FileOptions.RandomAccess))
            {
                //第一线程断开100开始，并下载后续内容
                fs.Seek(100, SeekOrigin.Begin);
                // With a 1000-byte file, this request fetches bytes 100–999 and writes them at
                // offset 100; the next call fills offsets 0–99.
                Down(fs, url, 100);
                //第二线程下载0到99
                fs.Seek(0, SeekOrigin.Begin);
                Down(fs, url, 0, 99);
            }


        }

        /// <summary>
        /// Bytes are written at fs's current position, so the caller must seek first. The range end
        /// is inclusive: start 0 and end 99 give 100 bytes.
        /// </summary>
        public void Down(FileStream fs, string url, int start, int end = -1)
        {
            var req = HttpWebRequest.Create(url) as HttpWebRequest;
            //如果是结尾，则下载到结尾
            if (end == -1)
                req.AddRange(start);
            else
                req.AddRange(start, end);
            var resp = req.GetResponse() as HttpWebResponse;
            using (var rs = resp.GetResponseStream())
            {
                var buffer = new byte[2048];
                int read;
                while ((read = rs.Read(buffer, 0, buffer.Length)) != 0)
                {
                    fs.Write(buffer, 0, read);
                }
            }
        }
    }
}
