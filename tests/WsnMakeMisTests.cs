/*
 * Runs the built WsnMakeMis as a child process in a fresh temporary folder and checks the files it
 * writes. Run captures the exit code and stderr, Compile demands success, and RawImage returns the
 * raw image, whose byte offsets most tests check. The XmlMis model and the PythonArray helpers are
 * called in process instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WsnBuild.XmlMis;
using Xunit;

namespace WsnBuild
{
    public class WsnMakeMisTests
    {
        /// <summary>
        /// Run splits this on single spaces, so no name may contain one, and the names resolve in
        /// the folder Run creates.
        /// </summary>
        const string Outputs = "-m out.mis -b out.bin -r out.raw in.xml";

        static readonly string ExamplePath = Path.Combine(AppContext.BaseDirectory, "example.xml");
        /// <summary>
        /// Tests derive variants with string.Replace on this text, which changes every occurrence
        /// found.
        /// </summary>
        static readonly string Example = File.ReadAllText(ExamplePath);

        // Starts the built WsnMakeMis in a new folder holding xml as in.xml.
        static (int Code, string Error, string Dir) Run(string xml, string args = Outputs)
        {
            string dir = Directory.CreateTempSubdirectory("wsnmakemis").FullName;
            File.WriteAllText(Path.Combine(dir, "in.xml"), xml);
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "WsnMakeMis"))
            {
                WorkingDirectory = dir,
                RedirectStandardError = true,
            };
            foreach (string arg in args.Split(' '))
                info.ArgumentList.Add(arg);
            using Process process = Process.Start(info);
            // Stderr is read to its end before WaitForExit, since waiting first could stall once
            // the child fills the pipe.
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, error, dir);
        }

        // Runs WsnMakeMis, which must succeed, and gives the folder of its outputs.
        static string Compile(string xml, string args = Outputs)
        {
            var (code, error, dir) = Run(xml, args);
            Assert.True(code == 0, error);
            return dir;
        }

        static byte[] RawImage(string xml) => File.ReadAllBytes(Path.Combine(Compile(xml), "out.raw"));

        /// <summary>
        /// Builds one ai channel of one point; the caller splices in a range element and picks the
        /// version.
        /// </summary>
        static string OneChannel(int version, string range) =>
            "<mis version=\"" + version + "\" module-id=\"1\" hotswap-id=\"0\" semaphore-time=\"0\"><name>m</name>" +
            "<cis id=\"1\" type=\"ai\" points=\"1\" reps=\"1\"><name>c</name>" + range + "</cis></mis>";

        [Fact]
        public void RawImageHasHeaderRecordsTrailerAndChecksum()
        {
            byte[] raw = RawImage(Example);
            int end = raw.Length - 2;

            Assert.Equal("GWF", System.Text.Encoding.ASCII.GetString(raw, 0, 3));
            Assert.Equal(raw.Length, BitConverter.ToUInt16(raw, 3));
            // These are version 64, module id 0x7A12 low byte first, hotswap id 3, then 7, the
            // length of the name Example.
            Assert.Equal(new byte[] { 64, 0x12, 0x7A, 3, 7 }, raw[5..10]);
            Assert.Equal("Example", System.Text.Encoding.ASCII.GetString(raw, 10, 7));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 5, 2, 3 }, raw[17..24]);
            // the first channel's error: count, id, then the name as a string_8
            Assert.Equal(new byte[] { 1, 11, 12, (byte)'d' }, raw[43..47]);
            // Each channel record opens with its own 16-bit length, so adding it to 24 finds the
            // next record.
            int second = 24 + BitConverter.ToUInt16(raw, 24);
            // The second record ends where PMM begins, so the example holds two records.
            Assert.Equal(end - 3, second + BitConverter.ToUInt16(raw, second));
            Assert.Equal("PMM", System.Text.Encoding.ASCII.GetString(raw, end - 3, 3));
            // The checksum is the sum of all earlier bytes, kept to 16 bits.
            Assert.Equal(raw[..end].Sum(b => b) & 0xffff, BitConverter.ToUInt16(raw, end));
        }

        [Fact]
        public void BinImageIsFfThenRawBytesBitReversed()
        {
            string dir = Compile(Example);
            byte[] raw = File.ReadAllBytes(Path.Combine(dir, "out.raw"));
            byte[] bin = File.ReadAllBytes(Path.Combine(dir, "out.bin"));

            Assert.Equal(raw.Length + 1, bin.Length);
            Assert.Equal(0xFF, bin[0]);
            for (int i = 0; i < raw.Length; i++)
            {
                int reversed = 0;
                for (int bit = 0; bit < 8; bit++)
                    reversed |= ((raw[i] >> bit) & 1) << (7 - bit);
                Assert.Equal(reversed, bin[i + 1]);
            }
        }

        [Theory]
        [InlineData("out.mis", "1")]
        [InlineData("WSN-TARGET.mis", "0")]
        public void MisImageIsDownloadMarkThenUpperCaseHex(string misName, string mark)
        {
            string dir = Compile(Example, "-m " + misName + " -b out.bin -r out.raw in.xml");
            string hex = Convert.ToHexString(File.ReadAllBytes(Path.Combine(dir, "out.raw")));

            // The mis file is the mark plus the uppercase hex of the raw image, with no line
            // break; of these cases, only WSN-TARGET.mis gets 0.
            Assert.Equal(mark + hex, File.ReadAllText(Path.Combine(dir, misName)));
        }

        [Theory]
        [InlineData("-m out.mis -b out.bin -r out.raw", null, null, "Error: Wrong number of arguments")]
        [InlineData("-m out.mis -r out.raw -b out.bin in.xml", null, null, "Error: Did not find -b flag at correct location")]
        [InlineData("-m out.mis -b out.bin -r out.raw missing.xml", null, null, "Error: Could not load, or could not validate XML source file missing.xml")]
        [InlineData(Outputs, "</mis>", "", "Error: Could not load, or could not validate XML source file in.xml")]
        [InlineData(Outputs, "hotswap-id=\"3\"", "hotswap-id=\"256\"", "Error:Integer too large for 8 bits (256)")]
        [InlineData(Outputs, "type=\"u16\"", "type=\"u64\"", "Error: Unrecognized attribute type")]
        [InlineData(Outputs, "version=\"64\"", "version=\"63\"", "Error: Only di, ai, ci, do, ao, and co channel types are supported")]
        public void MistakesAreRefusedWithUsage(string args, string find, string replace, string message)
        {
            // Each edit breaks one thing: no closing tag makes the XML invalid, 256 overflows the
            // 8-bit hotswap id, u64 is an unknown range type, and version 63 meets the example's
            // wfi channel.
            var (code, error, _) = Run(find == null ? Example : Example.Replace(find, replace), args);

            // Every refusal exits with 1 and prints the usage line too.
            Assert.Equal(1, code);
            Assert.Contains(message, error);
            Assert.Contains("Usage: WsnMakeMis -m myMis.mis -b myMis.bin -r myMis.raw myMis.xml", error);
        }

        [Fact]
        public void TestPythonIndexingPrintsEachCaseWithItsElements()
        {
            // Console.Out is process-wide, so finally restores it even if the call throws.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                PythonArray.TestPythonIndexing();
            }
            finally
            {
                Console.SetOut(console);
            }
            string[] lines = output.ToString().Split(Environment.NewLine);

            // Seven case headings end in "):", and the five lines after the negative start heading
            // are the indented elements in wrapped order.
            Assert.Equal(7, lines.Count(line => line.EndsWith("):")));
            int negativeStart = Array.IndexOf(lines, "Array Copy (negative start) (-2, 2):");
            Assert.Equal(new[] { "    ddd", "    eee", "    aaa", "    bbb", "    ccc" },
                         lines[(negativeStart + 1)..(negativeStart + 6)]);
        }

        [Fact]
        public void XmlMisLoadsTheObjectModel()
        {
            mis loaded = new mis(ExamplePath);

            // The model keeps the module id as its attribute text, so 0x7A12 is not parsed here.
            Assert.Equal(("Example", "64", "0x7A12", "3"), (loaded.name, loaded.version, loaded.moduleid, loaded.hotswapid));
            Assert.Equal(new[] { "ai", "wfi" }, loaded.cis.Select(c => c.type));
            Assert.Equal(1000m, loaded.cis[1].points);
            range range = loaded.cis[0].range[0];
            Assert.Equal((-40f, 125f, 20.5f), (range.low, range.high, range.rangeDefault));
        }

        [Theory]
        [InlineData("0x7A12")]
        [InlineData("31250")]
        public void ModuleIdIsReadAsHexOrDecimal(string moduleId)
        {
            // 31250 is 0x7A12 in decimal, so both spellings must give the same bytes at offset 6.
            byte[] raw = RawImage(Example.Replace("0x7A12", moduleId));

            Assert.Equal(0x7A12, BitConverter.ToUInt16(raw, 6));
        }

        [Fact]
        public void PointsTakeOneByteUpToCoAndFourForWfi()
        {
            byte[] raw = RawImage(Example);
            int second = 24 + BitConverter.ToUInt16(raw, 24);

            // ai: points, then the name's length
            Assert.Equal(new byte[] { 2, 1, 11 }, raw[29..32]);
            // wfi: four bytes of points, then the name's length
            Assert.Equal(6, raw[second + 5]);
            // The 1000 wfi points need four bytes at second + 6, and the name length 8 follows at
            // second + 10; the bytes 2 and 6 checked above equal ChannelTypes.AI and WFI.
            Assert.Equal(1000u, BitConverter.ToUInt32(raw, second + 6));
            Assert.Equal(8, raw[second + 10]);
        }

        [Theory]
        [InlineData(64, 0x41C80000u)]
        [InlineData(63, 0x40000000u)]
        public void F32RangeDefaultIsAFloatFrom64AndScaledBelow(int version, uint stored)
        {
            // Version 64 stores the default 25 as the float 0x41C80000; at 63, 0x40000000 is a
            // quarter of 2^32, as 25 lies a quarter of the way from 0 to 100.
            byte[] raw = RawImage(OneChannel(version,
                "<range type=\"f32\" id=\"0\" unit=\"0\"><low>0</low><high>100</high><default>25</default></range>"));

            // the default stands before the attribute and command counts, "PMM" and the checksum
            Assert.Equal(stored, BitConverter.ToUInt32(raw, raw.Length - 11));
        }

        [Fact]
        public void DigitalRangeDefaultTakesOneBitAPoint()
        {
            // Eight di points give an eight-bit default, so 0xA5 fills one byte, while low 0 and
            // high 255 take four bytes each, low byte first.
            byte[] raw = RawImage(OneChannel(64,
                "<range type=\"u32\" id=\"0\" unit=\"0\"><low>0</low><high>255</high><default>0xA5</default></range>")
                .Replace("type=\"ai\" points=\"1\"", "type=\"di\" points=\"8\""));

            // id, type (8 bits), unit, low, high, then one byte of default before the counts, "PMM" and the checksum
            Assert.Equal(new byte[] { 0, 8, 0, 0, 0, 0, 0, 255, 0, 0, 0, 0xA5 }, raw[^19..^7]);
        }

        [Theory]
        [InlineData(-2, -1, "ddd eee")]
        [InlineData(1, -2, "bbb ccc ddd")]
        [InlineData(-2, 2, "ddd eee aaa bbb ccc")]
        public void PySubsetWrapsNegativeIndexes(int start, int end, string expected)
        {
            // From the cases: start -2 is index 3, ends -1 and -2 reach indexes 4 and 3 inclusive,
            // and a start past the end wraps to the front, so (-2, 2) ends at ccc.
            string[] src = { "aaa", "bbb", "ccc", "ddd", "eee" };

            Assert.Equal(expected, string.Join(" ", PythonArray.PySubset(src, start, end)));
        }
    }
}
