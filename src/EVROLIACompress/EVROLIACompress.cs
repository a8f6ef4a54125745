/*
 * Walks a directory tree and passes each file to a native compression library, either into a
 * mirrored destination tree or back in place, and records every step as XML. Main parses the
 * arguments, opens a log named by its start time, initializes the library and calls proc. proc
 * handles the files of one directory and then recurses into each subdirectory with the same log
 * writer. The finally block in Main closes the log and uninitializes the library even when proc
 * throws.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Xml;

namespace DrateZo
{
    class EVROLIACompress
    {
        /// <summary>
        /// proc treats a return of 0 as success and logs the text the library leaves in messageBuf
        /// in both cases; messageBufCapacity tells the library how large the buffer is.
        /// </summary>
        [DllImport("evrolia-compress.dll", CharSet = CharSet.Unicode)]
        static extern uint Compress(
            string filePath,
            string outFilePath,
            int requested_transfer_syntax_id,
            int codec_option,
            int messageBufCapacity,
            StringBuilder messageBuf);

        /// <summary>
        /// Called once in Main before any Compress call; UninitCompress is paired with it in the
        /// finally block.
        /// </summary>
        [DllImport("evrolia-compress.dll", CharSet = CharSet.Unicode)]
        static extern uint InitCompress();

        [DllImport("evrolia-compress.dll", CharSet = CharSet.Unicode)]
        static extern uint UninitCompress();

        static void Main(string[] args)
        {
            // With fewer than three arguments only the usage text is printed, and no log file is
            // created.
            if (args.Length < 3) {
                Console.WriteLine("usage: <transfer syntax> <option> <src path> [<dst dir>]");
                Console.WriteLine("    transfer syntax:");
                Console.WriteLine("        0: Implicit VR Little Endian");
                Console.WriteLine("        1: Explicit VR Little Endian");
                Console.WriteLine("        2: JPEG Baseline (8-bit)");
                Console.WriteLine("        3: JPEG Extended (12-bit)");
                Console.WriteLine("        4: Lossless JPEG");
                Console.WriteLine("        5: Lossless JPEG (First order Predict)");
                Console.WriteLine("        6: PNG");
                Console.WriteLine("    option:");
                Console.WriteLine("  bit 0-7: Codec Option");
                Console.WriteLine("        8: allow re-compression same method");
                Console.WriteLine("        9: allow re-compression different lossless method");
                Console.WriteLine("       10: allow re-compression from lossy to lossless");
                Console.WriteLine("       11: allow re-compression from lossy to lossy");
                return;
            }
            int ts = int.Parse(args[0]);
            // Low bits select the codec option and bits 8-11 allow re-compression, e.g. 261 =
            // 0x100 + 5 is codec option 5 with re-compression by the same method allowed.
            int opt = int.Parse(args[1]);
            string src_dir = args[2];
            // Without a fourth argument the destination equals the source, which makes proc
            // compress in place.
            string dst_dir = src_dir;
            if (args.Length > 3) {
                dst_dir = args[3];
            }

            string home = Directory.GetCurrentDirectory();
            // Relative arguments resolve against the working directory; an absolute argument stays
            // as it is, because Path.Combine returns a rooted second argument unchanged.
            src_dir = Path.Combine(home, src_dir);
            dst_dir = Path.Combine(home, dst_dir);

            DateTime st = DateTime.Now;

            // The name has one-second resolution, and FileMode.Create overwrites a log started in
            // the same second.
            string log_name = "evrolia-compress-" + st.ToString("yyyy.MM.dd.HH.mm.ss") + ".log";
            FileStream log_file = new FileStream(log_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            XmlTextWriter sax = new XmlTextWriter(log_file, Encoding.GetEncoding("Shift_JIS"));
            sax.Formatting = Formatting.Indented;
            // WriteStartDocument(true) marks the document standalone.
            sax.WriteStartDocument(true);
            sax.WriteStartElement("log");
            sax.WriteAttributeString("start", st.ToString("yyyy.MM.dd.HH.mm.ss"));
            // Rejoins the arguments with single spaces for the arg attribute.
            StringBuilder arg = new StringBuilder();
            foreach (string arg1 in args) {
                if (arg.Length != 0) {
                    arg.Append(' ');
                }
                arg.Append(arg1);
            }
            sax.WriteAttributeString("arg", arg.ToString());
            sax.WriteAttributeString("cwd", home);

            try {
                InitCompress();
                proc(src_dir, dst_dir, ts, opt, sax);
            }

            finally {
                // WriteEndDocument closes any elements still open, so the log stays well formed if
                // proc throws partway through an element.
                sax.WriteEndElement();
                sax.WriteEndDocument();
                sax.Close();
                log_file.Close();
                UninitCompress();
            }
       }

       /// <summary>
       /// Writes an error element with point, message and source inside whatever element is
       /// currently open.
       /// </summary>
       static void error_xml(string point, Exception ex, XmlTextWriter sax)
       {
            sax.WriteStartElement("error");
            sax.WriteAttributeString("point", point);
            sax.WriteStartElement("message");
            sax.WriteString(ex.Message);
            sax.WriteEndElement();
            sax.WriteStartElement("source");
            sax.WriteString(ex.Source);
            sax.WriteEndElement();
            sax.WriteEndElement();
        }

       static void proc(string src_dir, string dst_dir, int ts, int opt, XmlTextWriter sax) {
            // If creating the directory fails, the error is logged and the file loop still runs,
            // so each later write reports its own failure.
            if (!Directory.Exists(dst_dir)) {
                try {
                    Directory.CreateDirectory(dst_dir);
                } catch (Exception ex) {
                    Console.Write("Directory.CreateDirectory(" + dst_dir + ") : ");
                    Console.WriteLine(ex.Message);
                    error_xml("Directory.CreateDirectory(" + dst_dir + ")", ex, sax);
                }
            }
            // GetFiles is not recursive; subdirectories are handled after all the files in this
            // directory.
            foreach (string src_path in Directory.GetFiles(src_dir)) {
                string src_fn = Path.GetFileName(src_path);
                string dst_path = Path.Combine(dst_dir, src_fn);
                // Names not starting with a letter or digit are copied as they are, never passed
                // to the codec. In place there is nothing to copy.
                if (!Char.IsLetterOrDigit(src_fn[0])) {
                    try {
                        if (src_dir != dst_dir)
                            File.Copy(src_path, dst_path, true);
                    } catch (Exception ex) {
                        Console.Write("File.Copy(" + src_path + ", " + dst_path + ") : ");
                        Console.WriteLine(ex.Message);
                        error_xml("File.Copy(" + src_path + ", " + dst_path + ")", ex, sax);
                    }
                    continue;
                }

                // Length is read before an in-place replace, so file-size holds the original size.
                FileInfo info = new FileInfo(src_path);
                Console.WriteLine(src_path);
                if (src_dir == dst_dir) {
                    // dst_path is already rooted, so Combine yields dst_path with the suffix
                    // appended, which is a temp file beside the original.
                    dst_path = Path.Combine(dst_dir, dst_path + ".evrolia-comperss.tmp");
                }
                StringBuilder message = new StringBuilder(512);
                DateTime cst = DateTime.Now;
                uint hr = Compress(src_path, dst_path, ts, opt, message.Capacity, message);
                DateTime cet = DateTime.Now;

                sax.WriteStartElement("compress");
                // Eight hex digits, e.g. success is written as 00000000.
                sax.WriteAttributeString("hr", hr.ToString("X8"));
                sax.WriteAttributeString("file", src_path);
                sax.WriteAttributeString("file-size", info.Length.ToString());
                sax.WriteAttributeString("start", cst.ToString("yyyy.MM.dd.HH.mm.ss.ff"));
                sax.WriteAttributeString("elapsed", cet.Subtract(cst).TotalSeconds.ToString());
                // Only a zero status gets a compressed element; any other value is logged as an
                // error.
                if (hr == 0) {
                    // In place, the original is deleted and the temp file is renamed to its name;
                    // on either failure the compress element is closed and flushed before moving
                    // on, so the log stays balanced.
                    if (src_dir == dst_dir) {
                        string dst_tmp = dst_path;
                        dst_path = Path.Combine(dst_dir, src_fn);
                        try {
                            File.Delete(dst_path);
                        } catch (Exception ex) {
                            Console.Write("File.Delete(" + dst_path + ") : ");
                            Console.WriteLine(ex.Message);
                            error_xml("File.Delete(" + dst_path + ")", ex, sax);
                            sax.WriteEndElement();
                            sax.Flush();
                            continue;
                        }
                        try {
                            // If this fails after the delete succeeded, the compressed data exists
                            // only under the temp name.
                            File.Move(dst_tmp, dst_path);
                        } catch (Exception ex) {
                            Console.Write("File.Move(" + dst_tmp + ", " + dst_path + ") : ");
                            Console.WriteLine(ex.Message);
                            error_xml("File.Move(" + dst_tmp + ", " + dst_path + ")", ex, sax);
                            sax.WriteEndElement();
                            sax.Flush();
                            continue;
                        }
                    }
                    FileInfo dst_info = new FileInfo(dst_path);
                    sax.WriteStartElement("compressed");
                    sax.WriteAttributeString("file-size", dst_info.Length.ToString());
                    // E.g. 1000 source bytes and 250 output bytes give 4; a zero-length output
                    // gives infinity from double division.
                    sax.WriteAttributeString("file-ratio", ((double)info.Length/dst_info.Length).ToString());
                    sax.WriteString(message.ToString());
                    sax.WriteEndElement();
                }
                else {
                    string emessage = message.ToString();
                    Console.WriteLine(emessage);
                    sax.WriteStartElement("error");
                    sax.WriteString(emessage);
                    sax.WriteEndElement();
                    // When mirroring, a file the codec rejected is copied unchanged, so the
                    // destination tree still holds every file.
                    if (src_dir != dst_dir) {
                        try {
                            File.Copy(src_path, dst_path, true);
                        }
                        catch (Exception ex) {
                            Console.Write("File.Copy(" + src_path + ", " + dst_path + ") : ");
                            Console.WriteLine(ex.Message);
                            error_xml("File.Copy(" + src_path + ", " + dst_path + ")", ex, sax);
                        }
                    }
                }
                sax.WriteEndElement();
                // Flushing after each file keeps the log on disk current while the tree is being
                // processed.
                sax.Flush();
            }

            foreach (string src_subdir in Directory.GetDirectories(src_dir)) {
                string subdir_name = Path.GetFileName(src_subdir);
                string dst_subdir = Path.Combine(dst_dir, subdir_name);
                // Each subdirectory is mirrored under the same name beneath the destination.
                proc(src_subdir, dst_subdir, ts, opt, sax);
            }
        }
    }
}
