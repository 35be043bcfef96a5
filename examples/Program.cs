using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace gartevo.Example
{
    // Fetches the URL given on the command line with XmlHttpDownload, or saves it to the
    // optional path, and prints what came back.
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: gartevo.Example.exe url [save-path]");
                return 2;
            }
            string savePath = args.Length > 1 ? args[1] : "";
            var download = new XmlHttpDownload();
            download.Open("GET", args[0], savePath);
            download.Send();
            while (!download.DownOK)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Console.WriteLine(download.DownStatusInfo);
            if (savePath == "")
                Console.WriteLine(download.ResponseText);
            else if (File.Exists(savePath))
                Console.WriteLine(savePath + ": " + new FileInfo(savePath).Length + " bytes");
            return download.StatusNow == 200 ? 0 : 1;
        }
    }
}
