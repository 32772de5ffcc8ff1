/*
 * Command-line tool that builds a firmware package file. It parses options with optparse, reads
 * the image and an optional MIS file into memory, lays out header and payload for the requested
 * format version, and writes the bytes to the output path. Version 0x00000002 gives a fixed header
 * of PID, version and a 257-byte description, followed by the image. Version 0x00000010 gives a
 * run of tag, length and value records for PID, description, image and MIS. Every number is
 * big-endian via PackLib, and any bad input ends the process with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using optparse;

namespace WsnBuild
{
    class WsnMakePkg
    {
        /// <summary>
        /// Accepted values for -v; the 1.2 value is also written into its own header.
        /// </summary>
        const UInt32 PKG_VERSION_1_2 = 0x00000002;
        const UInt32 PKG_VERSION_1_3 = 0x00000010;

        /// <summary>
        /// Tag numbers that open each record in the 1.3 layout, each followed by a four-byte
        /// length.
        /// </summary>
        const UInt32 TAG_PID = 1;
        const UInt32 TAG_DESCRIPTION = 2;
        const UInt32 TAG_FW = 3;
        const UInt32 TAG_MIS = 4;

        static void Main(string[] args)
        {
            // Invariant culture keeps the Convert parsing of option text independent of the
            // machine's locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            optparse.optparse optParser = 
                new optparse.optparse("Usage: WsnMakePkg.exe -v 0x00000002 -p <Node PID> "+
                                      "-s <pkg fw description string> -m <mis file> "+
                                      "<image file> <output .pkg file>\r\n"+
                                      "WARNING: If you use any incorrect parameters you *will* permanently break the WSN Node.");
            // The embedded line breaks followed by 31 spaces line up continuation lines with the
            // help column that display_help uses for long rows.
            optParser.add_option("-v", "--version", optparse.optparse.optionType.integerType,
                ".pkg format version to use.  Use 0x00000002 for\r\n                               Nexdyne WSN 1.2 and before.  Use 0x00000010 for Nexdyne\r\n                               WSN 1.3");
            optParser.add_option("-p", "--pid", optparse.optparse.optionType.integerType,
                "Product ID (PID) for the target node");
            optParser.add_option("-s", "--description", optparse.optparse.optionType.stringType,
                "String description for the firmware package");
            optParser.add_option("-m", "--mis", optparse.optparse.optionType.stringType,
                "Matching MIS for the firmware image");

            List<string> trueArgs = new List<string>();
            Dictionary<string,string> opts = optParser.parse_args(args, ref trueArgs);

            // Verify arguments manually
            if (!(opts.ContainsKey("pid") && opts.ContainsKey("version") && opts.ContainsKey("description")) || trueArgs.Count != 2)
            {
                // parse_args returns an empty dictionary after -h or any option error, so those
                // runs also end here. The image and output paths are the two positional arguments.
                Console.Error.WriteLine("Error: additional arguments needed");
                optParser.display_help();
                Environment.Exit(1);
            }

            // Parse arguments
            UInt16 pid = 0;
            UInt32 pkgVer = 0;
            try
            {
                // Values arrive as decimal text, with hex already converted by the parser. A PID
                // outside 0..65535, or a version outside the UInt32 range, throws and exits.
                pid = Convert.ToUInt16(opts["pid"]);
                pkgVer = Convert.ToUInt32(opts["version"]);
            }
            catch
            {
                Console.Error.WriteLine("Error: PID or pkg version out of range");
                Environment.Exit(1);
            }
            string pkgDescription = opts["description"];

            string matchingMis = "";
            if (opts.ContainsKey("mis"))
                matchingMis = opts["mis"];

            string imageFile = trueArgs[0];
            string outputFile = trueArgs[1];
            
            // Read in image data
            byte[] imageData = new byte[] { };
            try { 
                imageData = System.IO.File.ReadAllBytes(imageFile);
            }
            catch 
            {
                Console.Error.WriteLine("Error: Could not read image " + imageFile);
                Environment.Exit(1);
            }

            // Read in mis data
            byte[] misData = new byte[] { };
            // The MIS file is read only when -m was given, and only the 1.3 layout writes its
            // bytes.
            if (matchingMis.Length > 0)
            {
                try
                {
                    misData = System.IO.File.ReadAllBytes(matchingMis);
                }
                catch
                {
                    Console.Error.WriteLine("Error: Could not read mis " + matchingMis);
                    Environment.Exit(1);
                }
            }

            // Compose pkg
            List<byte> outData = new List<byte>();

            switch (pkgVer)
            {
                case PKG_VERSION_1_2:
                    // The header is 263 bytes: the PID as two big-endian bytes, the version as
                    // four, then the description cut or zero-padded to 257 bytes.
                    outData.AddRange(PackLib.Pack(">HL257s", pid, pkgVer, pkgDescription));
                    outData.AddRange(imageData);

                    try
                    {
                        using (FileStream outf = new FileStream(outputFile, FileMode.Create))
                        {
                            using (BinaryWriter bw = new BinaryWriter(outf))
                            {
                                bw.Write(outData.ToArray());
                            }
                        }
                    }
                    catch
                    {
                        Console.Error.WriteLine("Error: Could not write output " + outputFile);
                        Environment.Exit(1);
                    }
                    break;
                case PKG_VERSION_1_3:
                    UInt16 padBytes = 0;
                    string desc;

                    // The 1.3 layout always carries an MIS record, so a missing -m stops here.
                    if (matchingMis.Length == 0)
                    {
                        Console.Error.WriteLine("Error: This pkg version requires a -m/--mis argument and an MIS file");
                        optParser.display_help();
                        Environment.Exit(1);
                    }

                    // First record: two zero bytes, then tag 1, length 4 and the PID widened to
                    // four big-endian bytes, 14 bytes in all.
                    outData.AddRange(PackLib.Pack(">HLLL", padBytes, TAG_PID, 4, pid));

                    desc = pkgDescription + "\0";
                    // The length counts the description plus the zero that the trailing B writes:
                    // "abc" gives 00 00 00 02, 00 00 00 04, 61 62 63 00.
                    outData.AddRange(PackLib.Pack(">LLsB", TAG_DESCRIPTION, desc.Length, pkgDescription, 0));

                    // Image and MIS records put their byte count ahead of the raw file contents.
                    outData.AddRange(PackLib.Pack(">LL", TAG_FW, imageData.Length));
                    outData.AddRange(imageData);

                    outData.AddRange(PackLib.Pack(">LL", TAG_MIS, misData.Length));
                    outData.AddRange(misData);

                    break;
                default:
                    // Prints the rejected value as eight hex digits, left-aligned in a
                    // ten-character field.
                    Console.Error.WriteLine("Error: Invalid pkg version used 0x{0,-10:x8}", pkgVer);
                    optParser.display_help();
                    Environment.Exit(1);
                    break;
            }
            try
            {
                // FileMode.Create replaces any existing file at the output path; a failure opening
                // or writing it exits with code 1.
                using (FileStream outf = new FileStream(outputFile, FileMode.Create))
                {
                    using (BinaryWriter bw = new BinaryWriter(outf))
                    {
                        bw.Write(outData.ToArray());
                    }
                }
            }
            catch
            {
                Console.Error.WriteLine("Error: Could not write output " + outputFile);
                Environment.Exit(1);
            }
        }
    }
}
