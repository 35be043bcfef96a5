/*
 * Turns arbitrary text into a usable file name and cuts strings to a width in which some
 * characters count double. The name routine deletes line breaks, tabs, null and the characters \ /
 * : * ? " < > |, then trims leading and trailing dots and collapses runs of spaces. Last, it calls
 * StrLengthByByte and StrCutLeftBybyte to cap the result at words units. Every width measure here
 * shares one rule: a character counts 2 if Encoding.Default gives it more than one byte, otherwise
 * 1.
 */
using System;
using System.Text;

namespace gartevo
{
    /// <summary>
    /// Holds static helpers only, so no state is kept between calls.
    /// </summary>
    class yyString
    {
        /// <summary>
        /// 规范化文件名 替换非法字符 规范空格 对超长文件名按指定长度截取
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string 规范化文件名(string fileName,int words)
        {
            // Each forbidden character is deleted rather than replaced, so "a:b" becomes "ab". A
            // null fileName fails at the first Replace call.
            string newfilename = fileName;
            //替换新行符
            newfilename = newfilename.Replace("\r\n", "");
            //替换回车符
            newfilename = newfilename.Replace("\r", "");
            //替换回车符另一半
            newfilename = newfilename.Replace("\n", "");
            //替换垂直制表符
            newfilename = newfilename.Replace("\v", "");
            //替换反斜杠
            newfilename = newfilename.Replace("\\", "");
            //替换斜杠
            newfilename = newfilename.Replace("/", "");
            //替换冒号
            newfilename = newfilename.Replace(":", "");
            //替换星号
            newfilename = newfilename.Replace("*", "");
            //替换问号
            newfilename = newfilename.Replace("?", "");
            //替换双引号
            newfilename = newfilename.Replace("\"", "");
            //替换小于号
            newfilename = newfilename.Replace("<", "");
            //替换大于号
            newfilename = newfilename.Replace(">", "");
            //替换垂直线
            newfilename = newfilename.Replace("|", "");
            //替换空字符
            newfilename = newfilename.Replace("\0", "");
            //替换制表符
            newfilename = newfilename.Replace("\t", "");
            //替换开头的点
            int i = 0;
            // Drops dots from the front one at a time, so "..a" becomes "a". A name that is just
            // "." stays as it is, because the loop stops once only one character remains.
            do
            {
                i = newfilename.IndexOf(".");
                if (i == 0)
                    if (newfilename.Length > 1)
                        newfilename = newfilename.Substring(1);
                    else
                        break;
                else
                    break;
            }
            while (i == 0);
            //替换结尾的点
            i = 0;
            // Drops trailing dots one per pass, so "a.." becomes "a" once LastIndexOf no longer
            // points at the last index. For an empty string both values are -1, so the inner
            // length check ends the loop without cutting.
            do
            {
                i = newfilename.LastIndexOf(".");
                if (i == newfilename.Length - 1)
                    if (newfilename.Length > 1)
                        newfilename = newfilename.Substring(0, newfilename.Length - 1);
                    else
                        break;
                else
                    break;
            }
            while (i > 0);
            //替换连续空格
            i = 0;
            // Each Replace only halves a run of spaces, so the loop repeats until no double space
            // is left: four spaces become two, then one.
            do
            {
                i = newfilename.IndexOf("  ");
                if (i != -1)
                {
                    newfilename = newfilename.Replace("  ", " ");
                }
                else
                {
                    break;
                }
            }
            while (i != -1);
            //截取名称长度
            if (StrLengthByByte(newfilename) > words)
                newfilename = StrCutLeftBybyte(newfilename, words);
            return newfilename;
        }
        /// <summary>  
        /// 获取字符串长度，一个中文算两个字符  
        /// </summary>  
        /// <param name="Text"></param>  
        /// <returns></returns>  
        public static int StrLengthByByte(string Text)
        {
            int len = 0;
            for (int i = 0; i < Text.Length; i++)
            {
                // Encodes one UTF-16 char at a time and adds up the per-character widths. "ab中"
                // gives 4 when 中 encodes to more than one byte, and empty Text gives 0.
                byte[] b = Encoding.Default.GetBytes(Text.Substring(i, 1));
                if (b.Length > 1)
                    len = len + 2;
                else
                    len++;
            }
            return len;
        }
        /// <summary>
        /// 截取字符串 左起
        /// </summary>
        /// <param name="str"></param>
        /// <param name="bybytelength"></param>
        /// <returns></returns>
        private static string StrCutLeftBybyte(string str, int bybytelength)
        {
            int i = 0;
            StringBuilder stb = new StringBuilder();
            for (int j = 0; j < str.Length; j++)
            {
                byte[] b = Encoding.Default.GetBytes(str.Substring(j, 1));
                if (b.Length > 1)
                    i = i + 2;
                else
                    i++;
                // i is the width including character j, and the first character that would push it
                // past bybytelength ends the loop. With bybytelength 5 and "ab中文", where each
                // Chinese character counts 2, i runs 1, 2, 4, 6, so the result is "ab中".
                if (i > bybytelength)
                    break;
                else
                {
                    stb.Append(str[j].ToString());
                    continue;
                }
            }
            return stb.ToString();
        }
        /// <summary>
        /// 截取字符串 右起
        /// </summary>
        /// <param name="str"></param>
        /// <param name="bybytelength"></param>
        /// <returns></returns>
        private static string StrCutRightBybyte(string str, int bybytelength)
        {
            int i = 0;
            StringBuilder stb = new StringBuilder();
            // Walks from the last character backward and inserts each one at the front, so the
            // kept suffix stays in order. It stops at the first character, counted from the right,
            // that would exceed bybytelength.
            for (int j = str.Length - 1; j >= 0; j--)
            {
                byte[] b = Encoding.Default.GetBytes(str.Substring(j, 1));
                if (b.Length > 1)
                    i = i + 2;
                else
                    i++;
                if (i > bybytelength)
                    break;
                else
                {
                    stb.Insert(0,str[j].ToString());
                    continue;
                }
            }
            return stb.ToString();
        }
        /// <summary>
        /// 截取字符串 从中间
        /// </summary>
        /// <param name="str"></param>
        /// <param name="startbybyte">起始字节</param>
        /// <param name="bybytelength">长度</param>
        /// <returns></returns>
        private static string StrCutMidBybyte(string str, int startbybyte, int bybytelength)
        {
            int i = 0;
            StringBuilder stb = new StringBuilder();
            for (int j = 0; j < str.Length; j++)
            {
                byte[] b = Encoding.Default.GetBytes(str.Substring(j, 1));
                if (b.Length > 1)
                    i = i + 2;
                else
                    i++;
                // A character is kept while startbybyte <= i < startbybyte + bybytelength, with i
                // counted to the end of that character. For start 2 and length 3 on "abcdef", i
                // runs 1 to 5, keeping b, c and d and stopping at e.
                if (i < startbybyte + bybytelength)
                {
                    if (i >= startbybyte)
                        stb.Append(str[j].ToString());
                }
                else
                    break;
            }
            return stb.ToString();
        }
    }
}
