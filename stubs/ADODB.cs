// Stand-in for ADODB, Windows' ActiveX Data Objects COM library, which no registry serves for
// this machine. Only the members that gartevo calls: a Stream that buffers bytes in memory,
// reads them back as text in a named charset and saves them to a file.
using System;
using System.IO;
using System.Text;

namespace ADODB
{
    public enum StreamTypeEnum
    {
        adTypeBinary = 1,
        adTypeText = 2
    }

    public enum ConnectModeEnum
    {
        adModeUnknown = 0,
        adModeReadWrite = 3
    }

    public enum StreamOpenOptionsEnum
    {
        adOpenStreamUnspecified = -1
    }

    public enum SaveOptionsEnum
    {
        adSaveCreateOverWrite = 2
    }

    public class Stream
    {
        private MemoryStream m_buffer = new MemoryStream();

        public StreamTypeEnum Type { get; set; }

        public ConnectModeEnum Mode { get; set; }

        public string Charset { get; set; }

        public int Position
        {
            get
            {
                return (int)m_buffer.Position;
            }
            set
            {
                m_buffer.Position = value;
            }
        }

        public void Open(object Source = null, ConnectModeEnum Mode = ConnectModeEnum.adModeUnknown,
                         StreamOpenOptionsEnum Options = StreamOpenOptionsEnum.adOpenStreamUnspecified,
                         string UserName = "", string Password = "")
        {
            m_buffer = new MemoryStream();
        }

        public void Write(object Buffer)
        {
            byte[] bytes = (byte[])Buffer;
            m_buffer.Write(bytes, 0, bytes.Length);
        }

        // -1 reads all the text from Position to the end.
        public string ReadText(int NumChars = -1)
        {
            byte[] rest = new byte[m_buffer.Length - m_buffer.Position];
            m_buffer.Read(rest, 0, rest.Length);
            string text = Encoding.GetEncoding(Charset).GetString(rest);
            if (NumChars >= 0 && NumChars < text.Length)
            {
                text = text.Substring(0, NumChars);
            }
            return text;
        }

        public void SaveToFile(string FileName, SaveOptionsEnum Options)
        {
            File.WriteAllBytes(FileName, m_buffer.ToArray());
        }

        public void Close()
        {
            m_buffer.Dispose();
        }
    }
}
