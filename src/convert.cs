/*
 * Re-encodes a text file whose header lines have the form "level TAG value" into UTF-8 and marks
 * the result with a "1 CHAR UTF8" line. Conv resets the shared static fields and calls prescan to
 * read the DEST, SOUR and CHAR values. From those it picks a decoder. It copies the whole text to
 * the output path and then calls resetchar, which rewrites the output's CHAR line in place. A CHAR
 * value of ANSEL goes to ConvAnsel instead, which decodes byte by byte before the same resetchar
 * step. Status text builds up in the static retval, so calls must not overlap.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;      
using System.IO;
namespace GedcomCodepageFixer
{
    static class convert
    {
         

        /// <summary>
        /// These fields are static; Conv resets them at its start, so each conversion begins
        /// with an empty header scan and status text.
        /// </summary>
        static string retval = "";
        /// <summary>
        /// Holds the DEST value once one is seen, otherwise the first SOUR value. prescan copies it
        /// into dest when there is no DEST line.
        /// </summary>
        static string dial = "";
        /// <summary>
        /// Conv lowercases this and looks for "haza" in it. A match overrides whatever CHAR said.
        /// </summary>
        static string dest = ""; 
        /// <summary>
        /// Holds the first CHAR value in the file. When it is empty, Conv uses its default reader,
        /// which looks for a byte order mark.
        /// </summary>
        static string encode = "";
        private static void prescan(string fn)
        {
            // The reader honours a byte order mark and otherwise reads UTF-8. Header tags and
            // ASCII values read the same under UTF-8 and under the single-byte encodings Conv
            // handles.
            StreamReader SR = new StreamReader(fn);
            // Scanning goes on until both DEST and CHAR are found, or the file ends.
            while ((dest == "" || encode == "") && (!SR.EndOfStream))
            {
                string l = SR.ReadLine();
                // The split gives at most three parts, so the value keeps its inner spaces: "1
                // SOUR My Program" gives ["1", "SOUR", "My Program"]. Lines with fewer parts, such
                // as "0 HEAD", are skipped.
                string[] tok = l.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length == 3)
                {
                    // The level in tok[0] is not checked, so a DEST, SOUR or CHAR line at any
                    // level counts. A DEST value replaces a SOUR value already held in dial.
                    if (tok[1]=="DEST")
                    {
                        dial = tok[2];
                        dest = dial;
                    }
                    else if (String.IsNullOrEmpty(dial) && tok[1]=="SOUR")
                    {
                        dial = tok[2];
                    }
                    else if (String.IsNullOrEmpty(encode) && tok[1] == "CHAR" )
                    {
                        encode = tok[2];
                    }   
                }

            }
            // With no DEST line, dest falls back on the SOUR value, or stays empty if neither tag
            // was seen.
            if (dest == "")
            {
                dest = dial;
            }
            SR.Close();
        } // Prescan
        /// <summary>
        /// Rewrites fn in place as UTF-8 with "1 CHAR UTF8" as its second line. The content is
        /// first moved to fn + "temp" ("out.ged" becomes "out.gedtemp") and read from there, so fn
        /// can be recreated. Any leftover file of that name is deleted first, since File.Copy
        /// throws if the target exists.
        /// </summary>
        private static void resetchar(string fn)
        {
            // delete old temp file first, if any
            
            if (System.IO.File.Exists(fn + "temp")) System.IO.File.Delete(fn + "temp");

            System.IO.File.Copy(fn, fn + "temp");
            System.IO.File.Delete(fn);
            

            // The copy is read as UTF-8 because both callers have just written fn with
            // Encoding.UTF8.
            StreamReader sr = new StreamReader(fn + "temp", Encoding.UTF8);
            StreamWriter sw = new StreamWriter(fn, false, Encoding.UTF8);

            // The first line is copied unchanged and the new CHAR line follows it directly, so the
            // inserted line always lands on line two.
            string s = sr.ReadLine();
            sw.WriteLine(s);
            sw.WriteLine("1 CHAR UTF8");
            s = sr.ReadLine();
            while (!(sr.EndOfStream))
            {
                // Any line that starts with "1 CHAR" after trimming is dropped wherever it
                // appears, so an old declaration does not sit beside the new one. The last line is
                // the exception, see below.
                if (!(s.Trim().StartsWith("1 CHAR"))) sw.WriteLine(s);
                s = sr.ReadLine();
            }
            // The loop stops as soon as the reader is at its end, so the last line read is written
            // here without the CHAR check. When the converted text already ended in a line break,
            // this is the empty line added by Conv's WriteLine.
            sw.WriteLine(s);
            sw.Flush();
            sw.Close();
            sr.Close();

            // remove temp file
            if (System.IO.File.Exists(fn + "temp")) System.IO.File.Delete(fn + "temp");
            
        } // Resetchar

        /// <summary>
        /// Converts filenamein into a UTF-8 filenameout and returns the status text. Fields are
        /// reset first so values from an earlier file cannot leak into this scan. A DEST or SOUR
        /// value containing "haza" in any case forces code page 858 whatever CHAR says. Unlike
        /// ConvAnsel, this path has no catch, so I/O exceptions reach the caller.
        /// </summary>
        internal static string Conv(string filenamein, string filenameout)
        {
            retval = "";
            dial = "";
            dest = "";
            encode = "";
            prescan(filenamein);
            
            if (dest.ToLower().Contains("haza")) encode = "HAZA";

            // ToUpper makes the match case-insensitive: "ansel" and "Ansel" both go here. retval
            // then holds only ConvAnsel's messages, whether success or error.
            if (encode.ToUpper() == "ANSEL")
            {
                // ConvAnsel writes its own output and resets its CHAR line.
                ConvAnsel(filenamein, filenameout);
                return retval;
            }
           
            StreamWriter SW = new StreamWriter(filenameout, false, Encoding.UTF8);
            System.IO.StreamReader sr;
            // Empty or unlisted CHAR values, UTF8 and UNICODE among them, fall to the default
            // branch.
            switch (encode.ToUpper())
            {
                case "HAZA":
                case "IBMPC":
                    // Code page 858 is a single-byte DOS code page, so each input byte becomes one
                    // char.
                    sr = new StreamReader(filenamein, Encoding.GetEncoding(858));
                    break;
                case "ASCII":
                    // Encoding.ASCII decodes bytes above 127 as '?'.
                    sr = new StreamReader(filenamein, Encoding.ASCII);
                    break;
                case "ANSI":
                    // A file declared ANSI is read as Windows-1252.
                    sr = new StreamReader(filenamein, Encoding.GetEncoding(1252));
                    break;
                default:
                    // The true argument makes the reader detect a byte order mark. Without one it
                    // reads UTF-8.
                    sr = new StreamReader(filenamein, true);
                    break;
            }

            // The whole file is decoded into memory at once and re-encoded as UTF-8. WriteLine
            // adds one more line break at the end.
            SW.WriteLine(sr.ReadToEnd());
            SW.Flush();
            SW.Close();
            sr.Close();
            sr.Dispose();
            SW.Dispose();

            // resetchar copies and deletes filenameout, so SW must already be closed here.
            resetchar(filenameout);
            // retval is still empty at this point, because nothing since the reset wrote to it.
            // The result is just the success line.
            return retval + "\nDe conversie is geslaagd";
        }
        /// <summary>
        /// Decodes an ANSEL file byte by byte into a StringBuilder, writes it as UTF-8 and then
        /// fixes its CHAR line through resetchar. It adds warnings and a final success or error
        /// line to retval but never clears it. Called directly, outside Conv, it therefore keeps
        /// messages from earlier runs in front.
        /// </summary>
        public static void ConvAnsel(string filenamein, string filenameout)
        {
            try
            {
                byte by, by1;
                // Code page 28591 maps each byte 0-255 to the char of the same value, so casting
                // Read() back to byte gives the raw byte. At end of file Read() returns -1, which
                // the cast turns into 255.
                StreamReader SR = new StreamReader(filenamein, Encoding.GetEncoding(28591));
                StringBuilder sb = new StringBuilder(36000);
                StreamWriter SW = new StreamWriter(filenameout, false, Encoding.UTF8);
                // Number of bytes read so far; one char per byte in Latin-1.
                long offset = 0;
                // ANSEL 0xA1-0xCF are letters and signs of one byte each; '\uFFFD' marks an unused byte.
                const string spacing = "ŁØĐÞÆŒʹ·♭®±ƠƯʼ\uFFFDʻłøđþæœʺı£ð\uFFFDơư□■°ℓ℗©♯¿¡ß€\uFFFD\uFFFD\uFFFD\uFFFD\uFFFD\uFFFDß";
                // The Unicode combining marks of the ANSEL diacritics 0xE0-0xFF.
                const string marks = "\u0309\u0300\u0301\u0302\u0303\u0304\u0306\u0307\u0308\u030C\u030A\uFE20\uFE21\u0315\u030B\u0310\u0327\u0328\u0323\u0324\u0325\u0333\u0332\u0326\u031C\u032E\uFE22\uFE23\uFFFD\uFFFD\u0313\uFFFD";
                while (!(SR.EndOfStream))
                {
                    by = (byte)SR.Read();
                    offset++;
                    // Bytes up to 127, and byte 148, are copied through as they are; 0xA1-0xCF are
                    // looked up in spacing; every other byte is treated as the first of a two-byte
                    // combining-mark pair.
                    if (by <= 127 || by == 148)
                    {
                        sb.Append((char)by);
                        
                    }
                    else if (by >= 0xa1 && by <= 0xcf)
                    {
                        // The index is the byte minus 0xA1: 0xA1 gives 'Ł', 0xA5 gives 'Æ', and
                        // 0xCF gives the last entry.
                        sb.Append(spacing[by - 0xa1]);
                    }
                    else
                    {
                        // Bytes 0x80-0xA0 other than 148, and bytes 0xD0-0xDF, also land here and
                        // consume the next byte. Neither the tables nor the composition step
                        // handles them, so both bytes are dropped unless the second is a line
                        // break.
                        by1 = (byte)SR.Read();
                        offset++;
                        // The length is kept so the check further down can tell whether any table
                        // appended a char.
                        int length = sb.Length;
                        // A line break right after a diacritic byte means there is no base letter:
                        // the break is kept, the diacritic is dropped, and the diacritic's byte
                        // offset is reported.
                        if (by1 == 10 || by1 == 13)
                        {
                            sb.Append((char)by1);
                            // offset - 2 is the zero-based position of the diacritic byte. If it
                            // is the 10th byte, offset is 11 after reading by1, and 9 is reported.
                            retval += "\nBij codepage conversie illegaal teken aangetroffen op offset " + (offset - 2) + " ten opzichte van het begin van het bestand";
                            
                        }                      
                        else if (by > 0xe0)
                        {
                            // The test above is strictly greater than 0xE0, so 0xE0 pairs skip
                            // these tables and go to composition. The tables give precomposed
                            // letters for 0xE1 grave, 0xE2 acute, 0xE3 circumflex, 0xE4 tilde,
                            // 0xE8 diaeresis and 0xF0 cedilla on the listed letters only. Any
                            // other letter falls through.
                            if (by == 0xe1)
                            {
                                switch ((char)by1)
                                {
                                    case 'a':
                                        sb.Append('à');
                                        break;
                                    case 'e':
                                        sb.Append('è');
                                        break;
                                    case 'i':
                                        sb.Append('ì');
                                        break;
                                    case 'o':
                                        sb.Append('ò');
                                        break;
                                    case 'u':
                                        sb.Append('ù');
                                        break;
                                    case 'A':
                                        sb.Append('À');
                                        break;
                                    case 'E':
                                        sb.Append('È');
                                        break;
                                    case 'I':
                                        sb.Append('Ì');
                                        break;
                                    case 'O':
                                        sb.Append('Ò');
                                        break;
                                    case 'U':
                                        sb.Append('Ù');
                                        break;
                                }
                            }
                            else if (by == 0xe2)
                            {
                                switch ((char)by1)
                                {
                                    case 'a':
                                        sb.Append('á');
                                        break;
                                    case 'e':
                                        sb.Append('é');
                                        break;
                                    case 'i':
                                        sb.Append('í');
                                        break;
                                    case 'o':
                                        sb.Append('ó');
                                        break;
                                    case 'u':
                                        sb.Append('ú');
                                        break;
                                    case 'A':
                                        sb.Append('Á');
                                        break;
                                    case 'E':
                                        sb.Append('É');
                                        break;
                                    case 'I':
                                        sb.Append('Í');
                                        break;
                                    case 'O':
                                        sb.Append('Ó');
                                        break;
                                    case 'U':
                                        sb.Append('Ú');
                                        break;
                                }
                            }
                            else if (by == 0xe3)
                            {
                                switch ((char)by1)
                                {
                                    case 'a':
                                        sb.Append('â');
                                        break;
                                    case 'e':
                                        sb.Append('ê');
                                        break;
                                    case 'i':
                                        sb.Append('î');
                                        break;
                                    case 'o':
                                        sb.Append('ô');
                                        break;
                                    case 'u':
                                        sb.Append('û');
                                        break;
                                    case 'A':
                                        sb.Append('Â');
                                        break;
                                    case 'E':
                                        sb.Append('Ê');
                                        break;
                                    case 'I':
                                        sb.Append('Î');
                                        break;
                                    case 'O':
                                        sb.Append('Ô');
                                        break;
                                    case 'U':
                                        sb.Append('Û');
                                        break;
                                }
                            }
                            else if (by == 0xe4)
                            {
                                switch ((char)by1)
                                {
                                    case 'a':
                                        sb.Append('ã');
                                        break;
                                    case 'n':
                                        sb.Append('ñ');
                                        break;
                                    case 'o':
                                        sb.Append('õ');
                                        break;
                                    case 'A':
                                        sb.Append('Ã');
                                        break;
                                    case 'N':
                                        sb.Append('Ñ');
                                        break;
                                    case 'O':
                                        sb.Append('Õ');
                                        break;
                                }
                            }
                            else if (by == 0xe8)
                            {
                                switch ((char)by1)
                                {
                                    case 'a':
                                        sb.Append('ä');
                                        break;
                                    case 'e':
                                        sb.Append('ë');
                                        break;
                                    case 'i':
                                        sb.Append('ï');
                                        break;
                                    case 'o':
                                        sb.Append('ö');
                                        break;
                                    case 'u':
                                        sb.Append('ü');
                                        break;
                                    case 'A':
                                        sb.Append('Ä');
                                        break;
                                    case 'E':
                                        sb.Append('Ë');
                                        break;
                                    case 'I':
                                        sb.Append('Ï');
                                        break;
                                    case 'O':
                                        sb.Append('Ö');
                                        break;
                                    case 'U':
                                        sb.Append('Ü');
                                        break;
                                }
                            }
                            else if (by == 0xf0)
                            {
                                switch ((char)by1)
                                {
                                    case 'C':
                                        sb.Append("Ç");
                                        break;
                                    case 'c':
                                        sb.Append("ç");
                                        break;
                                }
                            }

                        }
                        // A pair not listed above is composed from its letter and Unicode combining mark;
                        // a diacritic at the end of the file, where Read() gave -1, has no letter.
                        if (sb.Length == length && by >= 0xe0 && by1 <= 127)
                        {
                            // For example, 0xE2 then 'y' matches no case, so "y" plus marks[2]
                            // (U+0301) is normalized to form C, giving 'ý'. Where no precomposed
                            // char exists, the letter and combining mark stay separate. A by1
                            // above 127 adds nothing, so that pair is dropped.
                            sb.Append((((char)by1).ToString() + marks[by - 0xe0]).Normalize());
                        }
                    }
                }
                // Write, not WriteLine, so no line break is added at the end.
                SW.Write(sb.ToString());
                SW.Flush();
                SW.Close();
                SR.Close();
                SR.Dispose();
                SW.Dispose();
                // SW is closed first because resetchar copies, deletes and rewrites this same
                // file.
                resetchar(filenameout);
                retval += "\nDe conversie is geslaagd";
            }
          catch (Exception)
            {
               // Any exception from reading, writing or resetchar ends up here. The success line
               // is then not added, and the caller sees this message instead.
               retval += "\nEr is een onvoorziene fout opgetreden tijdens de conversie";  
            }
        }
    }
}
