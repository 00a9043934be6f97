/*
 * Exercises convert.Conv end to end: each test builds input bytes, writes them to a temporary
 * file, converts into a second temporary file, then reads the result back as UTF-8 along with the
 * returned status. The assertions fix how ANSEL accent bytes combine with the next letter, which
 * headers select codepage 858 or Windows-1252, that the output header gets one CHAR UTF8 line
 * right after HEAD, and that nothing carries over from one conversion to the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
namespace GedcomCodepageFixer.Tests
{
    // convert keeps its state in static fields, so all its tests stay in this one class
    // and do not run in parallel.
    public class ConvertTests
    {
        /// <summary>
        /// Each value is unboxed as int before the byte cast, so byte values must be passed as int
        /// literals such as 0xE2; a boxed byte would throw InvalidCastException.
        /// </summary>
        private static byte[] Bytes(params object[] parts)
        {
            // Strings are taken as ASCII text, bytes as they are.
            return parts.SelectMany(p => p is string ? Encoding.ASCII.GetBytes((string)p) : new byte[] { (byte)(int)p }).ToArray();
        }

        private static string Run(byte[] input, out string status)
        {
            // GetTempFileName creates both files empty, so the output path already exists before
            // Conv runs.
            string fin = Path.GetTempFileName();
            string fout = Path.GetTempFileName();
            File.WriteAllBytes(fin, input);
            status = convert.Conv(fin, fout);
            string result = File.ReadAllText(fout, Encoding.UTF8);
            File.Delete(fin);
            File.Delete(fout);
            return result;
        }

        private static void AssertUtf8Header(string result)
        {
            // Splitting on both CRLF and LF keeps the check independent of the output's line
            // ending.
            string[] lines = result.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            Assert.Equal("0 HEAD", lines[0]);
            Assert.Equal("1 CHAR UTF8", lines[1]);
            // Assert.Single shows the input's own CHAR line was replaced rather than kept beside
            // the new one.
            Assert.Single(lines, l => l.StartsWith("1 CHAR"));
        }

        [Fact]
        public void AnselComposesAccentsAndSetsCharUtf8()
        {
            string status;
            // Each accent byte comes before its base letter and merges with it: 0xE2 then e gives
            // é, 0xE8 then u gives ü, 0xF0 then c gives ç.
            string result = Run(Bytes("0 HEAD\n1 SOUR PAF\n1 DEST ANSTFILE\n1 CHAR ANSEL\n0 @I1@ INDI\n1 NAME Ren", 0xE2, "e /M", 0xE8, "uller/ Fran", 0xF0, "cois\n1 NOTE ", 0xA5, "sa Stra", 0xCF, "e ", 0xE9, "Capek ", 0xE2, "y\n0 TRLR\n"), out status);
            Assert.Contains("1 NAME René /Müller/ François", result);
            // One-byte letters, and pairs that are not listed in ConvAnsel, keep their letter.
            Assert.Contains("1 NOTE Æsa Straße Čapek ý\n", result);
            AssertUtf8Header(result);
            Assert.Contains("De conversie is geslaagd", status);
        }

        [Fact]
        public void AnselLoneAccentBeforeLineBreakIsReportedAtItsOffset()
        {
            byte[] input = Bytes("0 HEAD\n1 SOUR PAF\n1 CHAR ANSEL\n0 @I1@ INDI\n1 NAME Ab", 0xE2, "\ncd\n0 TRLR\n");
            // Counting the header bytes gives 7 + 11 + 13 + 12 + 9 = 52, so the reported offset is
            // a zero-based byte index.
            Assert.Equal(0xE2, input[52]);
            string status;
            string result = Run(input, out status);
            Assert.Contains("illegaal teken aangetroffen op offset 52 ten opzichte van het begin van het bestand", status);
            // The lone accent is dropped and the line break after it is kept.
            Assert.Contains("1 NAME Ab\ncd\n", result);
        }

        [Fact]
        public void AnselAccentAtEndOfFileAddsNoLetter()
        {
            string status;
            string result = Run(Bytes("0 HEAD\n1 CHAR ANSEL\n0 TRLR\n", 0xE2), out status);
            // The trailing 0xE2 has nothing to combine with, so the output ends as if it were
            // absent.
            Assert.EndsWith("\n0 TRLR\n", result);
        }

        [Theory]
        [InlineData("1 SOUR PAF\n1 CHAR IBMPC\n")]
        [InlineData("1 SOUR PAF\n1 DEST Haza-Data\n1 CHAR ANSI\n")]
        public void IbmpcAndHazaAreReadAsCodepage858(string header)
        {
            string status;
            // 0x82, 0x81 and 0xD5 are é, ü and € in codepage 858; the second case shows a
            // Haza-Data DEST outweighs CHAR ANSI.
            string result = Run(Bytes("0 HEAD\n" + header + "0 @I1@ INDI\n1 NAME Ren", 0x82, " /M", 0x81, "ller/ ", 0xD5, "\n0 TRLR\n"), out status);
            Assert.Contains("1 NAME René /Müller/ €", result);
            AssertUtf8Header(result);
        }

        [Fact]
        public void AnsiIsReadAsWindows1252()
        {
            string status;
            // Same text as the codepage 858 test but with Windows-1252 codes, so picking the wrong
            // codepage would garble the name.
            string result = Run(Bytes("0 HEAD\n1 CHAR ANSI\n0 @I1@ INDI\n1 NAME Ren", 0xE9, " /M", 0xFC, "ller/ ", 0x80, "\n0 TRLR\n"), out status);
            Assert.Contains("1 NAME René /Müller/ €", result);
            AssertUtf8Header(result);
        }

        // The files have no DEST line and a blank line, so the header scan reads them to the end.
        [Theory]
        [InlineData("1 CHAR ASCII\n")]
        [InlineData("1 CHAR UTF-8\n")]
        [InlineData("")]
        public void OtherFilesAreRewrittenAsUtf8(string charLine)
        {
            string status;
            string result = Run(Bytes("0 HEAD\n1 SOUR PAF\n" + charLine + "0 @I1@ INDI\n\n1 NAME Jan /Smit/\n0 TRLR\n"), out status);
            AssertUtf8Header(result);
            Assert.Contains("1 NAME Jan /Smit/", result);
            // EndsWith because the success message comes last and nothing else is reported here.
            Assert.EndsWith("De conversie is geslaagd", status);
        }

        [Fact]
        public void SecondFileDoesNotReuseTheFirstFilesHeader()
        {
            string status;
            Run(Bytes("0 HEAD\n1 CHAR ANSEL\n1 NAME Ab", 0xE2, "\n0 TRLR\n"), out status);
            string result = Run(Bytes("0 HEAD\n1 CHAR IBMPC\n0 @I1@ INDI\n1 NAME Ren", 0x82, "\n0 TRLR\n"), out status);
            Assert.Contains("1 NAME René", result);
            // The first run's lone accent would add an offset message; this exact match shows none
            // of it remains.
            Assert.Equal("\nDe conversie is geslaagd", status);
        }
    }
}
