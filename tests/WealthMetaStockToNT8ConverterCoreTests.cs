using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace NinjaTrader.Custom.Tests
{
    /// <summary>
    /// Runs the converter core as the converter window does, on MetaStock folders that each test
    /// writes into its own temporary folder.
    /// </summary>
    public class WealthMetaStockToNT8ConverterCoreTests : IDisposable
    {
        private const string Prefix = "MS_";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
        /// removes it with everything in it.
        /// </summary>
        private readonly string tempRoot = Path.Combine(Path.GetTempPath(), "nt8-converter-" + Guid.NewGuid().ToString("N"));
        private readonly string outputRoot;
        private readonly List<string> logLines = new List<string>();

        public WealthMetaStockToNT8ConverterCoreTests()
        {
            outputRoot = Path.Combine(tempRoot, "out");
        }

        public void Dispose()
        {
            if (Directory.Exists(tempRoot))
                Directory.Delete(tempRoot, true);
        }

        [Fact]
        public void MasterFolderIsConvertedToLastFilesAndImportList()
        {
            string input = NewFolder("in");
            WriteIndex(Path.Combine(input, "MASTER"), 53, 0, 0, 0x24, "AAA", "BBB", "NODATA");
            // Dates count years from 1900, so 1240103 is 2024-01-03. The bar with a zero open and
            // the one dated month 13, day 99 are dropped, and the rest come out sorted by date.
            WriteDataFile(Path.Combine(input, "F1.DAT"),
                new[] { 1240103f, 10f, 11f, 9f, 10.5f, 1000f },
                // The high is below the close and the low above the high: both are rebuilt.
                new[] { 1240102f, 10f, 9.5f, 9.75f, 10.25f, 500f },
                new[] { 1240105f, 0f, 11f, 9f, 10f, 100f },
                new[] { 1241399f, 10f, 11f, 9f, 10f, 100f });
            WriteDataFile(Path.Combine(input, "F2.DAT"), new[] { 1240102f, 20f, 21f, 19f, 20.5f, 300f });

            WealthMetaStockToNT8ConverterCore.WealthConvertResult result = Convert(input, input);

            // The rebuilt high is the largest of the four prices (10.25) and the low the smallest
            // (9.5).
            Assert.Equal(new[] { "20240102;10;10.25;9.5;10.25;500", "20240103;10;11;9;10.5;1000" },
                File.ReadAllLines(Path.Combine(outputRoot, "AAA.Last.txt")));
            Assert.Equal(new[] { "20240102;20;21;19;20.5;300" }, File.ReadAllLines(Path.Combine(outputRoot, "BBB.Last.txt")));
            // NODATA has no F3.DAT, so it writes no file and stays out of the list. The list for
            // the input root itself is named "Root" with the prefix.
            Assert.Equal(new[] { "AAA", "BBB" }, File.ReadAllLines(Path.Combine(outputRoot, "MS_Root-NT8-Symbol-Import-List.txt")));
            Assert.Equal(2, result.FilesWritten);
            // Two AAA bars plus one BBB bar.
            Assert.Equal(3, result.TotalBars);
            Assert.Equal(0, result.DuplicateMappedSymbolsSkipped);
            Assert.Equal(Path.Combine(outputRoot, "MS_Root-NT8-Symbol-Import-List.txt"), result.FolderImportListFile);
        }

        [Fact]
        public void EMasterAndXMasterIndexesArePreferredOverOlderOnes()
        {
            float[] bar = { 1240102f, 10f, 11f, 9f, 10.5f, 1000f };

            string emaster = NewFolder("in", "E");
            // With an EMASTER present the MASTER entry OLD is ignored, though both point at
            // F1.DAT.
            WriteIndex(Path.Combine(emaster, "MASTER"), 53, 0, 0, 0x24, "OLD");
            WriteIndex(Path.Combine(emaster, "EMASTER"), 192, 0, 2, 11, "EEE");
            WriteDataFile(Path.Combine(emaster, "F1.DAT"), bar);

            string xmaster = NewFolder("in", "X");
            WriteIndex(Path.Combine(xmaster, "MASTER"), 53, 0, 0, 0x24, "OLD");
            WriteIndex(Path.Combine(xmaster, "EMASTER"), 192, 0, 2, 11, "EEE");
            // XMASTER file number 1 is read from F1.MWD; OLD and EEE produce nothing.
            WriteIndex(Path.Combine(xmaster, "XMASTER"), 150, 10, 0x41, 1, "XXX");
            WriteDataFile(Path.Combine(xmaster, "F1.DAT"), bar);
            WriteDataFile(Path.Combine(xmaster, "F1.MWD"), bar);

            Assert.Equal(new[] { "EEE.Last.txt" }, OutputFileNames(Convert(emaster, emaster).OutputFolder));

            // With the parent as input root the output lands in a mirrored subfolder, so the
            // returned OutputFolder is read instead of outputRoot.
            string xmasterOutput = Convert(xmaster, Path.Combine(tempRoot, "in")).OutputFolder;
            Assert.Equal(new[] { "XXX.Last.txt" }, OutputFileNames(xmasterOutput));
            Assert.Equal(new[] { "20240102;10;11;9;10.5;1000" }, File.ReadAllLines(Path.Combine(xmasterOutput, "XXX.Last.txt")));
        }

        [Fact]
        public void AsciiFolderReadsHeaderOrDefaultLayoutWithAnyDelimiter()
        {
            string input = NewFolder("in");
            File.WriteAllLines(Path.Combine(input, "a.csv"), new[]
            {
                "<DTYYYYMMDD>,<TICKER>,<PER>,<CLOSE>,<OPEN>,<HIGH>,<LOW>,<VOL>",
                "20240102,AAA,D,10.5,10,11,9,1000",
                "20240103,AAA,I,10.5,10,11,9,1000",
                "20240104,AAA,D,10.5,10,11,9,"
            });
            // A file with no header uses the default layout of ticker, period, date, time, open,
            // high, low, close and volume, whatever the delimiter.
            File.WriteAllText(Path.Combine(input, "b.txt"), "BBB;D;20240102;0;20;21;19;20.5;300\n");
            File.WriteAllText(Path.Combine(input, "c.TXT"), "CCC\tD\t20240102\t0\t30\t31\t29\t30.5\t400\n");
            // A header that names no period, or no volume: the bars are daily, with volume 0.
            File.WriteAllText(Path.Combine(input, "d.csv"), "<TICKER>,<DTYYYYMMDD>,<OPEN>,<HIGH>,<LOW>,<CLOSE>,<VOL>\nDDD,20240102,40,41,39,40.5,500\n");
            File.WriteAllText(Path.Combine(input, "e.csv"), "<TICKER>,<PER>,<DTYYYYMMDD>,<OPEN>,<HIGH>,<LOW>,<CLOSE>\nEEE,D,20240102,50,51,49,50.5\n");

            WealthMetaStockToNT8ConverterCore.WealthConvertResult result = Convert(input, input);

            Assert.Equal(new[] { "20240102;10;11;9;10.5;1000", "20240104;10;11;9;10.5;0" },
                File.ReadAllLines(Path.Combine(outputRoot, "AAA.Last.txt")));
            Assert.Equal(new[] { "20240102;20;21;19;20.5;300" }, File.ReadAllLines(Path.Combine(outputRoot, "BBB.Last.txt")));
            Assert.Equal(new[] { "20240102;30;31;29;30.5;400" }, File.ReadAllLines(Path.Combine(outputRoot, "CCC.Last.txt")));
            Assert.Equal(new[] { "20240102;40;41;39;40.5;500" }, File.ReadAllLines(Path.Combine(outputRoot, "DDD.Last.txt")));
            Assert.Equal(new[] { "20240102;50;51;49;50.5;0" }, File.ReadAllLines(Path.Combine(outputRoot, "EEE.Last.txt")));
            Assert.Equal(5, result.FilesWritten);
            // Two AAA bars plus one for each of the other four.
            Assert.Equal(6, result.TotalBars);
        }

        [Fact]
        public void BinaryAndAsciiSourcesMergeAndCollidingSymbolsAreSkipped()
        {
            string input = NewFolder("in");
            WriteIndex(Path.Combine(input, "MASTER"), 53, 0, 0, 0x24, "AAA", "BRK.B");
            WriteDataFile(Path.Combine(input, "F1.DAT"),
                new[] { 1240102f, 10f, 11f, 9f, 10f, 100f },
                new[] { 1240103f, 10f, 11f, 9f, 10f, 100f });
            WriteDataFile(Path.Combine(input, "F2.DAT"), new[] { 1240102f, 50f, 51f, 49f, 50f, 500f });
            File.WriteAllLines(Path.Combine(input, "data.csv"), new[]
            {
                "AAA,D,20240103,0,12,13,11,12,200",
                "AAA,D,20240104,0,12,13,11,12,200",
                "BRK-B,D,20240103,0,60,61,59,60,600"
            });

            WealthMetaStockToNT8ConverterCore.WealthConvertResult result = Convert(input, input);

            // Both sources have a bar on 2024-01-03 and the ASCII one (open 12) wins. The sources
            // merge because both name AAA exactly.
            Assert.Equal(new[] { "20240102;10;11;9;10;100", "20240103;12;13;11;12;200", "20240104;12;13;11;12;200" },
                File.ReadAllLines(Path.Combine(outputRoot, "AAA.Last.txt")));
            // BRK.B and BRK-B both map to BRKB; the binary symbol keeps the name and the ASCII one
            // is skipped.
            Assert.Equal(new[] { "20240102;50;51;49;50;500" }, File.ReadAllLines(Path.Combine(outputRoot, "BRKB.Last.txt")));
            Assert.Equal(1, result.DuplicateMappedSymbolsSkipped);
            Assert.Equal("BRK-B", result.DuplicateSymbols[0].OriginalSymbol);
            Assert.Equal("BRK.B", result.DuplicateSymbols[0].ConflictOriginalSymbol);
            Assert.Contains(logLines, l => l.StartsWith("Duplicate mapped symbol skipped: mapped=BRKB", StringComparison.Ordinal));
        }

        [Fact]
        public void FolderTreeIsMirroredWithPrefixAndEmptyFolderIsReported()
        {
            string root = NewFolder("in");
            string nyse = NewFolder("in", "US", "NYSE");
            string empty = NewFolder("in", "Empty");
            File.WriteAllText(Path.Combine(root, "root.csv"), "ROOT,D,20240102,0,1,2,0.5,1.5,10\n");
            File.WriteAllText(Path.Combine(nyse, "nyse.csv"), "IBM,D,20240102,0,100,101,99,100.5,10\n");
            File.WriteAllText(Path.Combine(empty, "readme.txt"), "no quotes here\n");

            List<string> folders = WealthMetaStockToNT8ConverterCore.FindConvertibleFolders(root).ToList();
            // US holds only a subfolder and Empty only a text with no quotes, so neither is
            // listed. The root comes before its subfolders.
            Assert.Equal(new[] { root, nyse }, folders);

            foreach (string folder in folders)
                Convert(folder, root);

            Assert.True(File.Exists(Path.Combine(outputRoot, "ROOT.Last.txt")));
            // Every mirrored folder name gets the prefix, and the import list name joins them with
            // "__".
            Assert.True(File.Exists(Path.Combine(outputRoot, "MS_US", "MS_NYSE", "IBM.Last.txt")));
            Assert.Equal(new[] { "IBM" }, File.ReadAllLines(Path.Combine(outputRoot, "MS_US__MS_NYSE-NT8-Symbol-Import-List.txt")));

            WealthMetaStockToNT8ConverterCore.WealthConvertResult result = Convert(empty, root);
            Assert.Equal(0, result.FilesWritten);
            Assert.Empty(result.OutputFiles);
            Assert.Equal(string.Empty, result.FolderImportListFile);
            Assert.Contains("No valid MetaStock binary or ASCII files found in folder: " + empty, logLines);
        }

        [Fact]
        public void SymbolNamesMapToNt8AndBackFromFileNames()
        {
            Assert.Equal("BRKB", WealthMetaStockToNT8ConverterCore.MapSymbolToNt8(" brk.b "));
            // A non-blank symbol that has nothing left after stripping falls back to INSTRUMENT,
            // while a blank one maps to empty.
            Assert.Equal("INSTRUMENT", WealthMetaStockToNT8ConverterCore.MapSymbolToNt8("^.^"));
            Assert.Equal(string.Empty, WealthMetaStockToNT8ConverterCore.MapSymbolToNt8(" "));

            Assert.Equal("BRKB", WealthMetaStockToNT8ConverterCore.ExtractSymbolFromNt8FileName(Path.Combine("out", "BRKB.Last.txt")));
            Assert.Equal("AAA", WealthMetaStockToNT8ConverterCore.ExtractSymbolFromNt8FileName("AAA.csv"));
            Assert.Equal(string.Empty, WealthMetaStockToNT8ConverterCore.ExtractSymbolFromNt8FileName(""));
        }

        private WealthMetaStockToNT8ConverterCore.WealthConvertResult Convert(string folder, string inputRoot)
        {
            return WealthMetaStockToNT8ConverterCore.ConvertOneFolder(folder, inputRoot, outputRoot, Prefix, logLines.Add);
        }

        private string NewFolder(params string[] names)
        {
            string path = Path.Combine(new[] { tempRoot }.Concat(names).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }

        private static string[] OutputFileNames(string folder)
        {
            return Directory.GetFiles(folder, "*.Last.txt").Select(Path.GetFileName).ToArray();
        }

        /// <summary>
        /// Writes a MetaStock index: a header record that holds the record count, then a record a
        /// symbol whose file number is its position, starting at 1.
        /// </summary>
        private static void WriteIndex(string path, int recordSize, int countOffset, int fileNumberOffset, int symbolOffset, params string[] symbols)
        {
            var bytes = new byte[recordSize * (symbols.Length + 1)];
            PutUInt16(bytes, countOffset, symbols.Length);

            for (int i = 0; i < symbols.Length; i++)
            {
                // Record 0 is the header, so symbol i sits in record i + 1 and names F{i+1}.
                // Symbol bytes past its length stay zero.
                int record = recordSize * (i + 1);
                PutUInt16(bytes, record + fileNumberOffset, i + 1);
                Encoding.ASCII.GetBytes(symbols[i]).CopyTo(bytes, record + symbolOffset);
            }

            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Writes a MetaStock data file: a 28-byte header record whose count includes itself, then
        /// each bar as date (YYMMDD from 1900), open, high, low, close and volume in MBF floats.
        /// </summary>
        private static void WriteDataFile(string path, params float[][] bars)
        {
            // Each record is 28 bytes, seven 4-byte fields; a bar fills the first six and the
            // seventh stays zero.
            var bytes = new byte[28 * (bars.Length + 1)];
            // The count includes the header record, so two bars store 3.
            PutUInt16(bytes, 2, bars.Length + 1);

            for (int i = 0; i < bars.Length; i++)
            {
                for (int field = 0; field < bars[i].Length; field++)
                    ToMbf32(bars[i][field]).CopyTo(bytes, 28 * (i + 1) + 4 * field);
            }

            File.WriteAllBytes(path, bytes);
        }

        private static void PutUInt16(byte[] bytes, int offset, int value)
        {
            bytes[offset] = (byte)(value & 0xFF);
            // Low byte first; values above 65535 lose their high bits.
            bytes[offset + 1] = (byte)(value >> 8);
        }

        /// <summary>
        /// IEEE 754 single to Microsoft Binary Format: the exponent moves to the last byte with a
        /// bias of 129 instead of 127, and the sign takes the top bit of the third byte.
        /// </summary>
        private static byte[] ToMbf32(float value)
        {
            // MBF zero is four zero bytes. Without this, an IEEE zero would come out with exponent
            // byte 2 and would not read back as zero.
            if (value == 0)
                return new byte[4];

            byte[] ieee = BitConverter.GetBytes(value);
            // This relies on BitConverter giving little-endian bytes. The 8-bit exponent spans the
            // low 7 bits of byte 3 and the top bit of byte 2.
            int exponent = ((ieee[3] & 0x7F) << 1) | (ieee[2] >> 7);

            // The +2 moves from bias 127 to 129: 1.0f has IEEE exponent 127 and gets MBF byte 129
            // (0x81). Byte 2 keeps its 7 mantissa bits and takes the sign in bit 7.
            return new[] { ieee[0], ieee[1], (byte)((ieee[2] & 0x7F) | (ieee[3] & 0x80)), (byte)(exponent + 2) };
        }
    }
}
