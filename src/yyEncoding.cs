/*
 * Guesses a file's text encoding and converts between Encoding objects and short names such as
 * "UTF-8", "UnicodeBIG" or "ANSI". 文件2编码类型 reads the whole file through 文件流2编码类型, which checks
 * byte-order marks first, then two UTF-8 tests, then a count of zero bytes for UTF-16 without a
 * mark. If nothing matches, it keeps Encoding.Default. The caller turns the chosen Encoding into a
 * name, and 编码名称2类型 turns each of those names back into an Encoding. The UTF-8 and UTF-16
 * heuristics run only while the result is still Encoding.Default, so the first stage that decides
 * wins.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace gartevo
{
    /// <summary>
    /// Holds only static methods and no fields, so no state carries over between calls.
    /// </summary>
    class yyEncoding
    {
        /// <summary>
        /// The name must match exactly, including case: "utf-8", null or any unknown name falls
        /// through every test and yields Encoding.Default, the same as "ANSI". The names are
        /// distinct, so at most one if applies.
        /// </summary>
        public static Encoding 编码名称2类型(string Encoding_NAME)
        {
            Encoding encoding_result = Encoding.Default;
            if (Encoding_NAME == "UnicodeBIG")
            {
                encoding_result = Encoding.BigEndianUnicode;
            }
            if (Encoding_NAME == "Unicode")
            {
                encoding_result = Encoding.Unicode;
            }
            if (Encoding_NAME == "UTF-8")
            {
                encoding_result = Encoding.UTF8;
            }
            if (Encoding_NAME == "UTF-7")
            {
                encoding_result = Encoding.UTF7;
            }
            if (Encoding_NAME == "UTF-32")
            {
                encoding_result = Encoding.UTF32;
            }
            if (Encoding_NAME == "UTF-32BE")
            {
                // Code page 12001 is the .NET identifier for big-endian UTF-32. Encoding.UTF32 is
                // the little-endian form.
                encoding_result = Encoding.GetEncoding(12001);
            }
            if (Encoding_NAME == "ANSI")
            {
                encoding_result = Encoding.Default;
            }
            return encoding_result;
        }
        //得到指定文件的编码类型
        public static string 文件2编码类型(string FILE_NAME)
        {
            //读入
            string str_result = "";
            // Any exception from opening or reading the file is caught here. The method then
            // returns its initial empty result instead of a name.
            try {
                System.IO.FileStream file_stream = new System.IO.FileStream(FILE_NAME, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                Encoding encoding_mark = 文件流2编码类型(file_stream);
                file_stream.Close();

                // Encoding does not overload ==, so these are reference comparisons. They match
                // only because the detector returns these same static properties.
                if (encoding_mark == Encoding.BigEndianUnicode)
                {
                    str_result = "UnicodeBIG";
                }
                else if (encoding_mark == Encoding.Unicode)
                {
                    str_result = "Unicode";
                }
                else if (encoding_mark == Encoding.UTF8)
                {
                    str_result = "UTF-8";
                }
                else if (encoding_mark == Encoding.UTF7)
                {
                    str_result = "UTF-7";
                }
                else if (encoding_mark == Encoding.UTF32)
                {
                    str_result = "UTF-32";
                }
                else if (encoding_mark == Encoding.GetEncoding(12001))
                {
                    str_result = "UTF-32BE";
                }
                else
                {
                    // Any other result, including the Encoding.Default fallback, is reported as
                    // "ANSI".
                    str_result = "ANSI";
                }
            } catch { }
            return str_result;
        }
        //通过文件流返回编码类型
        static Encoding 文件流2编码类型(System.IO.FileStream fs)
        {
            Encoding reVal = Encoding.Default;
 
            // ReadBytes ignores the reader's encoding, which only affects character reads. Closing
            // the reader also closes fs.
            System.IO.BinaryReader r = new System.IO.BinaryReader(fs, System.Text.Encoding.Default);
 
	      int Len_All;
	      // fs.Length is a long. For a file longer than int.MaxValue the parse fails and leaves
	      // Len_All at 0, so no bytes are read and the empty sample is classified as UTF-8 further
	      // down.
	      int.TryParse(fs.Length.ToString(),out Len_All);
	      byte[] sample_bytes =  r.ReadBytes(Len_All);
           
           r.Close();
 
              if (sample_bytes==null) return reVal;
            // reVal is still Encoding.Default here, so only the length picks the branch. Inside, a
            // later match overwrites an earlier one. FF FE followed by a nonzero third byte means
            // UTF-16LE, while FF FE 00 stays undecided so the four-byte checks can tell UTF-32LE
            // from UTF-16LE.
            if (reVal == Encoding.Default & (sample_bytes.Length >= 3))
            {
                if (sample_bytes[0] == 0xef && sample_bytes[1] == 0xbb && sample_bytes[2] == 0xbf)
                    reVal = System.Text.Encoding.UTF8;
                if (sample_bytes[0] == 0xfe && sample_bytes[1] == 0xff)
                    reVal = System.Text.Encoding.BigEndianUnicode;
                if (sample_bytes[0] == 0xff && sample_bytes[1] == 0xfe && sample_bytes[2] == 0x41)
                    reVal = System.Text.Encoding.Unicode;
                if (sample_bytes[0] == 0xff && sample_bytes[1] == 0xfe && sample_bytes[2] != 0x00)
                    reVal = System.Text.Encoding.Unicode; 
                if (sample_bytes[0] == 0x2b && sample_bytes[1] == 0x2f && sample_bytes[2] == 0x76)
                    reVal = System.Text.Encoding.UTF7;
            }
                else
                  {
                      // Covers samples of two bytes, where the three-byte marks cannot be tested.
                      // For example, FF FE alone gives Unicode and FE FF alone gives
                      // BigEndianUnicode.
                      if (reVal == Encoding.Default && sample_bytes.Length >= 2 && sample_bytes[0] == 0xff && sample_bytes[1] == 0xfe && sample_bytes.Length < 4) reVal = Encoding.Unicode;
 
                      if (reVal == Encoding.Default && sample_bytes.Length >= 2 && sample_bytes[0] == 0xfe && sample_bytes[1] == 0xff) reVal = Encoding.BigEndianUnicode;
                  }
               if (reVal == Encoding.Default & (sample_bytes.Length >= 4))
             {
 
 
                // Examples: FF FE 00 00 gives UTF32, FF FE 00 41 gives Unicode because the fourth
                // byte is nonzero, and 00 00 FE FF ends as code page 12001.
                if (sample_bytes[0] == 0xFF && sample_bytes[1] == 0xFE && sample_bytes[2] == 0x00 && sample_bytes[3] == 0x00)
                     reVal = System.Text.Encoding.UTF32;
                if (sample_bytes[0] == 0xFF && sample_bytes[1] == 0xFE && sample_bytes[3] != 0x00)
                    reVal = System.Text.Encoding.Unicode;
                if (sample_bytes[0] == 0x00 && sample_bytes[1] == 0x00 && sample_bytes[2] == 0xfe && sample_bytes[3] == 0xff)
                    reVal = System.Text.Encoding.UTF32;            
                if (sample_bytes[0] == 0x0 && sample_bytes[1] == 0x0 && sample_bytes[2] == 0xfe && sample_bytes[3] == 0xff)
                    reVal = System.Text.Encoding.GetEncoding(12001);
             }
           else
            {
                // Reached for samples shorter than four bytes. It settles a three-byte FF FE 00,
                // which the three-byte checks left undecided, as Unicode.
                if (reVal == Encoding.Default && sample_bytes.Length >= 2 && sample_bytes[0] == 0xff && sample_bytes[1] == 0xfe && sample_bytes.Length < 4) reVal = Encoding.Unicode;
            }
           // IsUTF8Bytes returns true for an empty sample and for ASCII with no zero byte, so both
           // end as UTF-8 rather than ANSI. ANSI remains only when both UTF-8 tests and the
           // zero-byte heuristics fail.
           if (reVal == Encoding.Default  )
              {
                 // utf8_probability runs only when the strict test fails, so mostly valid UTF-8
                 // with a few broken sequences can still count as UTF-8 if its score clears the
                 // thresholds.
                 if (IsUTF8Bytes(sample_bytes) || (utf8_probability(sample_bytes) != 0))
                       reVal = System.Text.Encoding.UTF8;
             }
 
 
              if (reVal == Encoding.Default  )
              {
                   // A null result leaves Encoding.Default, which the caller reports as ANSI.
                   Encoding enc = DetectUnicodeInByteSampleByHeuristics(sample_bytes);
                   if (enc != null) reVal = enc;
              }
 
            return reVal;
            
        }
        /// <summary>
        /// Walks the bytes once, using charByteCounter as the number of bytes still owed to the
        /// current character. A lead byte sets it from its count of leading one bits, and each
        /// continuation byte lowers it until it is back at 1.
        /// </summary>
        static bool IsUTF8Bytes(byte[] data)
        {
            int charByteCounter = 1;//计算当前正分析的字符应还有的字节数
            byte curByte; //当前分析的字节.
            for (int i = 0; i < data.Length; i++)
            {
                curByte = data[i];
                if (charByteCounter == 1)
                {
                    // A zero byte is not text, while UTF-16 has one in each ASCII character.
                    if (curByte == 0)
                    {
                        return false;
                    }
                    if (curByte >= 0x80)
                    {
                        //判断当前
                        while (((curByte <<= 1) & 0x80) != 0)
                        {
                            charByteCounter++;
                        }
                        //标记位首位若为非0 则至少以2个1开始 如:110XXXXX...........1111110X 
                        if (charByteCounter == 1 || charByteCounter > 6)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    //若是UTF-8 此时第一位必须为1
                    if ((curByte & 0xC0) != 0x80)
                    {
                        return false;
                    }
                    charByteCounter--;
                }
            }
            if (charByteCounter > 1)
            {
                // Reached when the data ends inside a multi-byte sequence.
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the percentage of non-ASCII bytes that form well-shaped two- or three-byte UTF-8
        /// sequences, or 0 when that share is not convincing. Zero bytes count as ASCII here.
        /// </summary>
        static int utf8_probability(byte[] rawtext)
        {
            int score = 0;
            int i, rawtextlen = 0;
            int goodbytes = 0, asciibytes = 0;
 
            // Maybe also use UTF8 Byte Order Mark: EF BB BF 
            // Check to see if characters fit into acceptable ranges 
            rawtextlen = rawtext.Length;
            // The loop stops two bytes before the end, so the final two bytes are never classified
            // and always count in the non-ASCII denominator. A sample shorter than three bytes
            // therefore scores 0.
            for (i = 0; i < rawtextlen - 2; i++)
            {
 
                if ((rawtext[i] & 0x7F) == rawtext[i]) // One byte 
                {
                    asciibytes++;
                    // Ignore ASCII, can throw off count 
                }
                else
                {
                    // High bytes that fit neither pattern, including four-byte leads, add to
                    // neither count and lower the score.
                    int tmp = rawtext[i];
                    int tmp2 = rawtext[i + 1];
                    int tmp3 = rawtext[i + 2];
                    // Two bytes 
 
                    if ((0xC0 <= tmp && tmp <= 0xDF) && (i + 1 < rawtextlen) && (0x80 <= tmp2 && tmp2 <= 0xBF))
                    {
                        goodbytes += 2;
                        i++;
                    }
                    // Three bytes 
                    else if ((0xE0 <= tmp && tmp <= 0xEF) && (i + 2 < rawtextlen) && (0x80 <= tmp2 && tmp2 <= 0xBF) && (0x80 <= tmp3 && tmp3 <= 0xBF))
                    {
                        goodbytes += 3;
                        i += 2;
                    }
                }
            }
            if (asciibytes == rawtextlen) return 0;
 
            // Example: 40 good bytes among 41 non-ASCII bytes gives 100*40/41 = 97.56, truncated
            // to 97. That passes the second rule because it is above 95 with more than 30 good
            // bytes. 3 good bytes out of 3 give 100 and pass the first rule.
            score = (int)(100 * ((float)(goodbytes) / (rawtextlen - asciibytes)));
 
            // If not above 98, reduce to zero to prevent coincydence 
            // Allows for some (few)bad formed sequences 
            if (score > 98) return score; else if ((score > 95) && (goodbytes > 30)) return score; else return 0;
        }
        /// <summary>
        /// Looks for UTF-16 without a byte-order mark by counting zero bytes at even and odd
        /// offsets. ASCII text in UTF-16LE puts its zero byte at odd offsets, and UTF-16BE puts it
        /// at even ones.
        /// </summary>
        static Encoding DetectUnicodeInByteSampleByHeuristics(byte[] SampleBytes)
        {
            long ByteCount_Even_Zero = 0, ByteCount_Odd_Zero = 0, SuspiciousUTF8SequenceCount = 0,
                 SuspiciousUTF8SequenceSize = 0, ByteCount_ASCII = 0;
            long CurrentPos = 0; int SkipUTF8Bytes = 0;
 
 
            while (CurrentPos < SampleBytes.Length)
            {
                if (SampleBytes[CurrentPos] == 0)
                {
                    if (CurrentPos % 2 == 0)
                        ByteCount_Even_Zero++;
                    else
                        ByteCount_Odd_Zero++;
                }
                if (IsCommonUSASCIIByte(SampleBytes[CurrentPos]))
                    ByteCount_ASCII++;
 
                // Once a sequence of n bytes is found, its next n-1 positions are not tried as
                // sequence starts. They are still counted for zeros and ASCII.
                if (SkipUTF8Bytes == 0)
                {
                    int CurSuspiciousBytesCount = DetectSuspiciousUTF8SequenceLength(SampleBytes, CurrentPos);
                    if (CurSuspiciousBytesCount > 0)
                    {
                        SuspiciousUTF8SequenceCount++;
                        SuspiciousUTF8SequenceSize += CurSuspiciousBytesCount;
 
                        SkipUTF8Bytes = CurSuspiciousBytesCount - 1;
                    }
                }
                else
                {
                    SkipUTF8Bytes--;
                }
 
                CurrentPos++;
            }
 
            // Example: "AB" in UTF-16LE is 41 00 42 00, with two zeros at odd offsets and none at
            // even ones. 2*2/4 = 1.0 is above 0.60 and 0 is below 0.20, so Unicode is returned.
            if ((((double)ByteCount_Even_Zero * 2) / SampleBytes.Length) < 0.20 && (((double)ByteCount_Odd_Zero * 2) / SampleBytes.Length) > 0.60)
                return Encoding.Unicode;
            else if ((((double)ByteCount_Odd_Zero * 2) / SampleBytes.Length) < 0.20 && (((double)ByteCount_Even_Zero * 2) / SampleBytes.Length) > 0.60)
                return Encoding.BigEndianUnicode;
 
 
            string SampleString = System.Text.Encoding.ASCII.GetString(SampleBytes);
            Regex UTF8LooksLikeLegible = new Regex(@"\A([\x09\x0A\x0D\x20-\x7E]|[\xC2-\xDF][\x80-\xBF]|\xE0[\xA0-\xBF][\x80-\xBF]|[\xE1-\xEC\xEE\xEF][\x80-\xBF]{2}|\xED[\x80-\x9F][\x80-\xBF]|\xF0[\x90-\xBF][\x80-\xBF]{2}|[\xF1-\xF3][\x80-\xBF]{3}|\xF4[\x80-\x8F][\x80-\xBF]{2})*\z");
            if (UTF8LooksLikeLegible.IsMatch(SampleString))
            {
            }
 
            // null tells the caller that no UTF-16 pattern was found.
            return null;
        }
        /// <summary>
        /// True for tab, LF, CR and every printable byte from 0x20 through 0x7E. The separate
        /// ranges together cover that span without a gap.
        /// </summary>
        static bool IsCommonUSASCIIByte(byte testByte)
        {
            if ((
                    (testByte == 0x0a) ||  // \n
                    (testByte == 0x0d) ||  // \r
                    (testByte == 0x09) ||  // \t
                    ((testByte >= 0x20) && (testByte <= 0x2F)) || // space and punctuation
                    ((testByte >= 0x30) && (testByte <= 0x39)) || // 0-9
                    ((testByte >= 0x3A) && (testByte <= 0x40)) || // :, ;, <, =, >, ?, @
                    ((testByte >= 0x41) && (testByte <= 0x5A)) || // A-Z
                    ((testByte >= 0x5B) && (testByte <= 0x60)) || // [, \, ], ^, _, `
                    ((testByte >= 0x61) && (testByte <= 0x7A)) || // a-z
                    ((testByte >= 0x7B) && (testByte <= 0x7E))    // {, |, }, ~
                )
                )
                return true;
            else return false;
 
        }
        /// <summary>
        /// Returns 2 or 3 when a lead byte C2, C3, C5, C6, CB or E2 is followed by one of the
        /// listed bytes, otherwise 0. The else-if chain keys on the lead byte, and each branch
        /// first checks that the sample still holds the one or two bytes it reads.
        /// </summary>
        static int DetectSuspiciousUTF8SequenceLength(byte[] SampleBytes, long currentPos)
        {
            int SkipBytes = 0;
            // We find c2{81|8d|8f|90|9d|a0-bf} or c3{80-bf} 
            if (SampleBytes.Length > (currentPos + 1) && SampleBytes[currentPos] == 0xc2)
            {
                if (SampleBytes[currentPos + 1] == 0x81 || SampleBytes[currentPos + 1] == 0x8d ||
                        SampleBytes[currentPos + 1] == 0x8f)
                    SkipBytes = 2;
                else if (SampleBytes[currentPos + 1] == 0x90 || SampleBytes[currentPos + 1] == 0x9d)
                    SkipBytes = 2;
                else if (SampleBytes[currentPos + 1] >= 0xa0 && SampleBytes[currentPos + 1] <= 0xbf)
                    SkipBytes = 2;
 
            }
            else if (SampleBytes.Length > (currentPos + 1) && SampleBytes[currentPos] == 0xc3)
            {
                if (SampleBytes[currentPos + 1] >= 0x80 && SampleBytes[currentPos + 1] <= 0xbf)
                    SkipBytes = 2;
 
            }
            else if (SampleBytes.Length > (currentPos + 1) && SampleBytes[currentPos] == 0xc5)
            {
                if (SampleBytes[currentPos + 1] == 0x92 || SampleBytes[currentPos + 1] == 0x93)
                    SkipBytes = 2;
                else if (SampleBytes[currentPos + 1] == 0xa0 || SampleBytes[currentPos + 1] == 0xa1)
                    SkipBytes = 2;
                else if (SampleBytes[currentPos + 1] == 0xb8 || SampleBytes[currentPos + 1] == 0xbd ||
                        SampleBytes[currentPos + 1] == 0xbe)
                    SkipBytes = 2;
            }
            else if (SampleBytes.Length > (currentPos + 1) && SampleBytes[currentPos] == 0xc6)
            {
                if (SampleBytes[currentPos + 1] == 0x92)
                    SkipBytes = 2;
            }
            else if (SampleBytes.Length > (currentPos + 1) && SampleBytes[currentPos] == 0xcb)
            {
                if (SampleBytes[currentPos + 1] == 0x86 || SampleBytes[currentPos + 1] == 0x9c)
                    SkipBytes = 2;
            }
            // We find e2 80{93-94|98-9a|9c-9e|a0-a2|a6|b0|b9-ba} 
            else if (SampleBytes.Length > (currentPos + 2) && SampleBytes[currentPos] == 0xe2)
            {
                // The inner values are all distinct, so at most one of these ifs sets SkipBytes,
                // and an E2 80 pair with any other third byte returns 0.
                if (SampleBytes[currentPos + 1] == 0x80)
                {
                    if (SampleBytes[currentPos + 2] == 0x93 || SampleBytes[currentPos + 2] == 0x94)
                        SkipBytes = 3;
                    if (SampleBytes[currentPos + 2] == 0x98 || SampleBytes[currentPos + 2] == 0x99 ||
                            SampleBytes[currentPos + 2] == 0x9a)
                        SkipBytes = 3;
                    if (SampleBytes[currentPos + 2] == 0x9c || SampleBytes[currentPos + 2] == 0x9d ||
                            SampleBytes[currentPos + 2] == 0x9e)
                        SkipBytes = 3;
                    if (SampleBytes[currentPos + 2] == 0xa0 || SampleBytes[currentPos + 2] == 0xa1 ||
                            SampleBytes[currentPos + 2] == 0xa2)
                        SkipBytes = 3;
                    if (SampleBytes[currentPos + 2] == 0xa6)
                        SkipBytes = 3;
                    if (SampleBytes[currentPos + 2] == 0xb0)
                        SkipBytes = 3;
                    if (SampleBytes[currentPos + 2] == 0xb9 || SampleBytes[currentPos + 2] == 0xba)
                        SkipBytes = 3;
                }
                else if (SampleBytes[currentPos + 1] == 0x82 && SampleBytes[currentPos + 2] == 0xac)
                    SkipBytes = 3;
                else if (SampleBytes[currentPos + 1] == 0x84 && SampleBytes[currentPos + 2] == 0xa2)
                    SkipBytes = 3;
            }
            return SkipBytes;
        }
    }
}
