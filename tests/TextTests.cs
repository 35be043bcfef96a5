/*
 * Checks yyEncoding, yyString and both ADODBStreamObj2Txt methods against fixed samples. The
 * encoding test writes each sample to its own file in a fresh temp folder, which is deleted in
 * finally. It compares the name 文件2编码类型 gives for each file, then checks which Encoding 编码名称2类型
 * returns for each name. The other tests call the methods directly.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace gartevo.Tests
{
    public class TextTests
    {
        [Fact]
        public void 文件2编码类型_names_each_encoding_and_编码名称2类型_maps_it_back()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Every sample gets its own file, so no check reads bytes left by an earlier one.
                Func<byte[], string> detect = bytes =>
                {
                    string path = Path.Combine(dir, Guid.NewGuid().ToString("N"));
                    File.WriteAllBytes(path, bytes);
                    return yyEncoding.文件2编码类型(path);
                };
                byte[] ascii = Encoding.ASCII.GetBytes("plain text");
                byte[] utf8 = Encoding.UTF8.GetBytes("中文字符 text");

                Assert.Equal("UTF-8", detect(utf8));
                Assert.Equal("UTF-8", detect(Concat(new byte[] { 0xEF, 0xBB, 0xBF }, utf8)));
                Assert.Equal("ANSI", detect(Encoding.GetEncoding(936).GetBytes("中文字符和汉字")));
                Assert.Equal("Unicode", detect(Concat(new byte[] { 0xFF, 0xFE }, Encoding.Unicode.GetBytes("Abc"))));
                Assert.Equal("UnicodeBIG", detect(Concat(new byte[] { 0xFE, 0xFF }, Encoding.BigEndianUnicode.GetBytes("Abc"))));
                Assert.Equal("UnicodeBIG", detect(Concat(new byte[] { 0xFE, 0xFF }, Encoding.BigEndianUnicode.GetBytes("中文"))));
                // These samples have no byte-order mark. UTF-16 text of ASCII letters, with a zero
                // in every other byte, is still expected to be named by its byte order.
                Assert.Equal("Unicode", detect(Encoding.Unicode.GetBytes("plain text")));
                Assert.Equal("UnicodeBIG", detect(Encoding.BigEndianUnicode.GetBytes("plain text")));
                // FF FE 00 00 begins with the UTF-16 little-endian mark, so UTF-32 is expected
                // only if the four-byte mark is told apart from the two-byte one.
                Assert.Equal("UTF-32", detect(Concat(new byte[] { 0xFF, 0xFE, 0, 0 }, Encoding.UTF32.GetBytes("Abc"))));
                // Plain ASCII bytes follow the UTF-32BE mark, not UTF-32 text, so the mark alone
                // has to decide.
                Assert.Equal("UTF-32BE", detect(Concat(new byte[] { 0, 0, 0xFE, 0xFF }, ascii)));
                // A missing file is expected to give the empty string, not an exception.
                Assert.Equal("", yyEncoding.文件2编码类型(Path.Combine(dir, "missing.txt")));

                // Assert.Same demands the framework's shared instances for the UTF-8 and UTF-16
                // names. The UTF-32 names are checked by code page: 12000 for little-endian, 12001
                // for big-endian.
                Assert.Same(Encoding.UTF8, yyEncoding.编码名称2类型("UTF-8"));
                Assert.Same(Encoding.Unicode, yyEncoding.编码名称2类型("Unicode"));
                Assert.Same(Encoding.BigEndianUnicode, yyEncoding.编码名称2类型("UnicodeBIG"));
                Assert.Equal(12000, yyEncoding.编码名称2类型("UTF-32").CodePage);
                Assert.Equal(12001, yyEncoding.编码名称2类型("UTF-32BE").CodePage);
                Assert.Same(Encoding.Default, yyEncoding.编码名称2类型("ANSI"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void 规范化文件名_drops_illegal_characters_dots_and_space_runs_and_cuts_by_bytes()
        {
            // Example: everything between b and c except the two spaces goes, as do the leading
            // and trailing dots, and the two spaces become one. That leaves "ab c.txt", well under
            // the 50-byte limit.
            Assert.Equal("ab c.txt", yyString.规范化文件名("..a\\b/:*?\"<>|\t\r\n  c.txt..", 50));
            // 中 counts as two bytes, so "ab中" is 4 bytes. A limit of 3 drops the whole character
            // rather than half of it.
            Assert.Equal("ab", yyString.规范化文件名("ab中", 3));
            Assert.Equal("ab中", yyString.规范化文件名("ab中", 4));
            Assert.Equal(4, yyString.StrLengthByByte("ab中"));
        }

        [Fact]
        public void ADODBStreamObj2Txt_decodes_gb2312_and_gives_empty_for_an_unknown_charset()
        {
            byte[] gb = Encoding.GetEncoding("gb2312").GetBytes("中文网页");
            var program = new Program222();
            // Both classes are expected to give the same results. An unknown charset name gives
            // the empty string rather than an exception.
            Assert.Equal("中文网页", program.ADODBStreamObj2Txt(gb, "gb2312"));
            Assert.Equal("", program.ADODBStreamObj2Txt(gb, "no-such-charset"));
            using (var download = new XmlHttpDownload())
            {
                Assert.Equal("中文网页", download.ADODBStreamObj2Txt(gb, "gb2312"));
                Assert.Equal("", download.ADODBStreamObj2Txt(gb, "no-such-charset"));
            }
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] all = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, all, 0, a.Length);
            Buffer.BlockCopy(b, 0, all, a.Length, b.Length);
            return all;
        }
    }
}
