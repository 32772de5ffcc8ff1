/*
 * Tests a package-building command-line tool end to end by running its built assembly through
 * dotnet in a temporary directory. The directory is seeded with a three-byte image and an MIS
 * file. Each test compares the exit code, stderr text and exact bytes of the written package.
 * xUnit creates a new instance per test, so each test gets its own directory, which Dispose
 * deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace WsnBuild.Tests
{
    /// <summary>
    /// Runs the built WsnMakePkg.dll as a user would, since Main exits the process on errors.
    /// </summary>
    public class WsnMakePkgTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("wsnpkg").FullName;
        private readonly byte[] image = { 0x01, 0x02, 0x03 };
        private readonly byte[] mis = Encoding.ASCII.GetBytes("MIS");

        public WsnMakePkgTests()
        {
            File.WriteAllBytes(Path.Combine(dir, "img.bin"), image);
            File.WriteAllBytes(Path.Combine(dir, "node.mis"), mis);
        }

        public void Dispose() => Directory.Delete(dir, true);

        private (int exitCode, string stderr) Run(params string[] args)
        {
            // Relative names such as img.bin and out.pkg resolve inside the temporary directory
            // because it is the working directory.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardError = true };
            // ArgumentList keeps each argument whole, so "fw 1.0" reaches the tool as one argument
            // despite its space.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WsnMakePkg.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using Process process = Process.Start(info)!;
            // Stderr is read to the end before waiting, so a full pipe buffer cannot block the
            // child while the test waits.
            string stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, stderr);
        }

        /// <summary>
        /// Spaces only group fields for readability, e.g. "1234 00000002" becomes bytes 12 34 00 00
        /// 00 02.
        /// </summary>
        private static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

        [Fact]
        public void Format12PacksPidVersionPaddedDescriptionAndImage()
        {
            Assert.Equal(0, Run("-v", "0x00000002", "-p", "0x1234", "-s", "fw 1.0", "img.bin", "out.pkg").exitCode);
            // The description field is 257 bytes: "fw 1.0" takes 6 and the other 251 stay zero,
            // between the 2-byte pid plus 4-byte big-endian version and the image.
            byte[] description = new byte[257];
            Encoding.ASCII.GetBytes("fw 1.0").CopyTo(description, 0);
            Assert.Equal(Hex("1234 00000002").Concat(description).Concat(image), File.ReadAllBytes(Path.Combine(dir, "out.pkg")));

            // A 300-character description is cut to exactly 257 bytes with no terminating zero.
            Assert.Equal(0, Run("-v", "0x00000002", "-p", "0x1234", "-s", new string('d', 300), "img.bin", "long.pkg").exitCode);
            Assert.Equal(Hex("1234 00000002").Concat(Enumerable.Repeat((byte)'d', 257)).Concat(image), File.ReadAllBytes(Path.Combine(dir, "long.pkg")));
        }

        [Fact]
        public void Format13WithLongOptionsWritesTaggedRecords()
        {
            Assert.Equal(0, Run("--version=16", "--pid=4660", "--description=abc", "--mis=node.mis", "img.bin", "out.pkg").exitCode);
            // Two zero bytes, then tag/length/data records: tag 1 holds pid 0x1234, tag 2 "abc"
            // plus a zero, tag 3 the image, tag 4 the MIS bytes.
            byte[] expected = Hex("0000 00000001 00000004 00001234 00000002 00000004 61626300 00000003 00000003 010203 00000004 00000003 4D4953");
            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(dir, "out.pkg")));

            // Decimal 16 and 4660 equal 0x10 and 0x1234, so hex input must give identical bytes.
            Assert.Equal(0, Run("--version=0x10", "--pid=0x1234", "--description=abc", "--mis=node.mis", "img.bin", "hex.pkg").exitCode);
            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(dir, "hex.pkg")));
        }

        [Fact]
        public void HelpPrintsUsageAndExits1()
        {
            // -h wins even when all other arguments are valid.
            var (exitCode, stderr) = Run("-h", "-v", "2", "-p", "1", "-s", "a", "img.bin", "out.pkg");
            Assert.Equal(1, exitCode);
            Assert.StartsWith("Usage: WsnMakePkg.exe", stderr);
            Assert.Contains("--mis=MIS", stderr);
            Assert.False(File.Exists(Path.Combine(dir, "out.pkg")));
        }

        [Theory]
        [InlineData("Error: additional arguments needed", "-v", "2", "-p", "1", "img.bin", "out.pkg")]
        [InlineData("Error: additional arguments needed", "-v", "2", "-p", "1", "-p", "2", "-s", "a", "img.bin", "out.pkg")]
        [InlineData("Error: additional arguments needed", "-v", "2", "-p", "0xZZ", "-s", "a", "img.bin", "out.pkg")]
        [InlineData("Error: This pkg version requires a -m/--mis argument and an MIS file", "-v", "0x10", "-p", "1", "-s", "a", "img.bin", "out.pkg")]
        [InlineData("Error: Invalid pkg version used 0x00000003", "-v", "3", "-p", "1", "-s", "a", "img.bin", "out.pkg")]
        [InlineData("Error: Could not read image none.bin", "-v", "2", "-p", "1", "-s", "a", "none.bin", "out.pkg")]
        [InlineData("Error: Could not read mis none.mis", "-v", "0x10", "-p", "1", "-s", "a", "-m", "none.mis", "img.bin", "out.pkg")]
        public void RejectedCallsExit1WithTheirErrorAndNoOutput(string error, params string[] args)
        {
            var (exitCode, stderr) = Run(args);
            Assert.Equal(1, exitCode);
            Assert.Contains(error, stderr);
            Assert.False(File.Exists(Path.Combine(dir, "out.pkg")));
        }
    }
}
