/*
 * Converts folders of daily price data, either binary master-indexed files or delimited text, into
 * one NT8 .Last.txt file per symbol. FindConvertibleFolders walks a tree and yields each folder
 * that holds a master index file or a .txt/.csv file passing the text sniff. ConvertOneFolder
 * reads the binary index and its data files first, then every text file, and passes each symbol's
 * bars through AddSeries into one dictionary keyed by the mapped upper-case alphanumeric symbol.
 * That dictionary is the only shared state of a conversion: it merges bars by date, rejects a
 * second original symbol that maps to a taken name, and drives the sorted output files and the
 * per-folder symbol list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace NinjaTrader.NinjaScript.Indicators
{
    internal static class WealthMetaStockToNT8ConverterCore
    {
        /// <summary>
        /// Buffer size in bytes for every FileStream and StreamReader opened here (64 KiB).
        /// </summary>
        private const int ReadBufferSize = 64 * 1024;
        /// <summary>
        /// Characters reserved per bar when sizing the output StringBuilder; the builder still
        /// grows past this if needed.
        /// </summary>
        private const int WriteEstimatePerBar = 48;

        public static string GetDisclaimerText()
        {
            return "MetaStock® is a registered trademark of its respective owner(s). "
                 + "This software is not affiliated with, endorsed by, or sponsored by the MetaStock brand owner(s). "
                 + "It is designed solely to be compatible with MetaStock data formats.";
        }

        /// <summary>
        /// Lazily yields the root first, then every descendant folder at any depth that holds a
        /// master index file or a text file passing the sniff. The folder checks swallow their own
        /// errors, but an exception from walking the tree itself is not caught and reaches the
        /// caller during iteration.
        /// </summary>
        public static IEnumerable<string> FindConvertibleFolders(string root)
        {
            if (IsConvertibleFolder(root))
                yield return root;

            foreach (string dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
            {
                if (IsConvertibleFolder(dir))
                    yield return dir;
            }
        }

        /// <summary>
        /// Either format is enough here; ConvertOneFolder runs both readers when both match.
        /// </summary>
        private static bool IsConvertibleFolder(string folder)
        {
            return IsMetaStockBinaryFolder(folder) || IsMetaStockAsciiFolder(folder);
        }

        /// <summary>
        /// Names are lower-cased before lookup, so MASTER, Master and master all count. The check
        /// is only that one of the three index names exists, not that it reads; any error while
        /// listing counts as not binary.
        /// </summary>
        private static bool IsMetaStockBinaryFolder(string folder)
        {
            try
            {
                var files = new HashSet<string>(
                    Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)
                             .Select(f => Path.GetFileName(f).ToLowerInvariant())
                );

                return files.Contains("master")
                    || files.Contains("emaster")
                    || files.Contains("xmaster");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True as soon as one .txt or .csv file in the folder passes LooksLikeMetaStockAsciiFile;
        /// listing errors are swallowed and give false.
        /// </summary>
        private static bool IsMetaStockAsciiFolder(string folder)
        {
            try
            {
                foreach (string file in EnumerateAsciiFiles(folder))
                {
                    if (LooksLikeMetaStockAsciiFile(file))
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Lists only the folder's own files and keeps those whose final extension is .txt or .csv
        /// in any letter case; data.csv.bak has extension .bak and is left out.
        /// </summary>
        private static IEnumerable<string> EnumerateAsciiFiles(string folder)
        {
            foreach (string filePath in Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly))
            {
                string ext = Path.GetExtension(filePath);
                if (ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    yield return filePath;
                }
            }
        }

        /// <summary>
        /// Looks only at the first non-empty line. A header naming TICKER, DTYYYYMMDD, OPEN and
        /// CLOSE passes at once. Otherwise the line must split into at least nine fields in the
        /// headerless order, with field 2 an integer and fields 4 to 7 floats, as in
        /// ABC,D,19990105,0,10.5,11,9.75,10.25,1200. Empty files and read errors give false.
        /// </summary>
        private static bool LooksLikeMetaStockAsciiFile(string path)
        {
            try
            {
                using (var fs = OpenSequentialRead(path))
                using (var sr = new StreamReader(fs, Encoding.UTF8, true, ReadBufferSize))
                {
                    // At end of stream this is null, which the next check treats as empty.
                    string firstNonEmpty = ReadNextNonEmptyLine(sr);
                    if (string.IsNullOrWhiteSpace(firstNonEmpty))
                        return false;

                    if (IsAsciiHeader(firstNonEmpty))
                        return true;

                    char delimiter = DetectDelimiter(firstNonEmpty);
                    string[] parts = SplitDelimitedLine(firstNonEmpty, delimiter);

                    // A data row in the headerless layout has nine fields, so shorter lines are
                    // rejected without parsing; ticker, period, time and volume are not inspected.
                    if (parts.Length >= 9)
                    {
                        int dummyInt;
                        float dummyF;

                        return int.TryParse(CleanField(parts[2]), NumberStyles.Integer, CultureInfo.InvariantCulture, out dummyInt)
                            && float.TryParse(CleanField(parts[4]), NumberStyles.Float, CultureInfo.InvariantCulture, out dummyF)
                            && float.TryParse(CleanField(parts[5]), NumberStyles.Float, CultureInfo.InvariantCulture, out dummyF)
                            && float.TryParse(CleanField(parts[6]), NumberStyles.Float, CultureInfo.InvariantCulture, out dummyF)
                            && float.TryParse(CleanField(parts[7]), NumberStyles.Float, CultureInfo.InvariantCulture, out dummyF);
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The input folder's path below inputRoot, empty for the root itself. A folder outside
        /// the root gives only its last name.
        /// </summary>
        private static string GetRelativeInputPath(string inputFolder, string inputRoot)
        {
            try
            {
                // The trailing separator stops C:\data2 from matching the root C:\data as a
                // prefix. The folder gets one too, so the root itself matches with an empty path.
                string rootFull = Path.GetFullPath(inputRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string folderFull = Path.GetFullPath(inputFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                if (folderFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                {
                    // Root C:\data and folder C:\data\US\NYSE give US\NYSE\ with a trailing
                    // separator, which the callers drop when they split.
                    return folderFull.Substring(rootFull.Length);
                }
                else
                {
                    // The separator is trimmed again so GetFileName returns the last folder name
                    // instead of an empty string.
                    return Path.GetFileName(folderFull.TrimEnd(Path.DirectorySeparatorChar));
                }
            }
            catch
            {
                // GetFullPath throws on malformed paths; the last name of the raw input is used
                // then.
                return Path.GetFileName(inputFolder);
            }
        }

        /// <summary>
        /// Mirrors the input tree under outputRoot, putting folderPrefix before each cleaned level.
        /// With prefix WL_, input root C:\data and folder C:\data\US\NYSE, the result is
        /// outputRoot\WL_US\WL_NYSE. The input root itself maps to outputRoot with no subfolder.
        /// </summary>
        private static string BuildOutputFolder(string inputFolder, string inputRoot, string outputRoot, string folderPrefix)
        {
            string relative = GetRelativeInputPath(inputFolder, inputRoot);

            var safeParts = relative
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => folderPrefix + MakeSafeFolderName(p))
                .ToArray();

            return Path.Combine(new[] { outputRoot }.Concat(safeParts).ToArray());
        }

        /// <summary>
        /// Flattens the same relative path into one name by joining the prefixed, cleaned levels
        /// with a double underscore, giving WL_US__WL_NYSE for the example above. The input root
        /// itself gives the prefix plus Root, such as WL_Root. ConvertOneFolder uses this name for
        /// the symbol list file written directly in outputRoot.
        /// </summary>
        private static string GetRelativeFolderIdentity(string inputFolder, string inputRoot, string folderPrefix)
        {
            string relative = GetRelativeInputPath(inputFolder, inputRoot);

            var parts = relative
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => folderPrefix + MakeSafeFileName(p))
                .ToArray();

            string joined = string.Join("__", parts);
            if (string.IsNullOrWhiteSpace(joined))
                joined = folderPrefix + "Root";

            return joined;
        }

        /// <summary>
        /// Converts one folder and returns counts and file lists. The output folder is created
        /// first, even when nothing is found later. Binary series are added before text ones, so
        /// when both give the same symbol and date, the text bar replaces the binary one. Errors
        /// while reading the binary index or data files are not caught here and reach the caller,
        /// while a failing text file is only logged.
        /// </summary>
        public static WealthConvertResult ConvertOneFolder(string inputFolder, string inputRoot, string outputRoot, string folderPrefix, StatusLogger logger)
        {
            string outFolder = BuildOutputFolder(inputFolder, inputRoot, outputRoot, folderPrefix);
            Directory.CreateDirectory(outFolder);

            string folderIdentity = GetRelativeFolderIdentity(inputFolder, inputRoot, folderPrefix);

            var outputFiles = new List<string>();
            var mappings = new List<WealthSymbolMapItem>();
            var duplicates = new List<WealthDuplicateSymbolItem>();
            // Keyed by mapped symbol, ignoring case. This is the only place bars accumulate for
            // the folder: AddSeries fills it, and the writing loop and the symbol list below read
            // it.
            var mappedSeen = new Dictionary<string, WealthMappedSymbolState>(StringComparer.OrdinalIgnoreCase);

            bool hasBinary = false;
            bool hasAscii = false;

            if (IsMetaStockBinaryFolder(inputFolder))
            {
                hasBinary = true;
                var index = ReadIndex(inputFolder);

                foreach (var item in index)
                {
                    string dataPath = Path.Combine(inputFolder, item.FileName);
                    // An index entry whose data file is absent is skipped without a log line.
                    if (!File.Exists(dataPath))
                        continue;

                    var bars = ReadDataFileBars(dataPath);
                    AddSeries(item.Symbol, bars, inputFolder, mappedSeen, mappings, duplicates);
                }
            }

            if (IsMetaStockAsciiFolder(inputFolder))
            {
                hasAscii = true;
                var ascii = ParseAsciiFolder(inputFolder, logger);

                foreach (var kv in ascii)
                {
                    // The per-date values are copied into a list because AddSeries takes a list;
                    // their order does not matter because MergeBars keys them by date again.
                    AddSeries(kv.Key, kv.Value.Values.ToList(), inputFolder, mappedSeen, mappings, duplicates);
                }
            }

            int filesWritten = 0;
            int barsWritten = 0;

            // Files are written in mapped-symbol order, and each file's bars in ascending date
            // order, so repeated runs give the same output. A series left with no bars gets no
            // file and is not counted.
            foreach (var state in mappedSeen.Values.OrderBy(s => s.Series.MappedSymbol, StringComparer.OrdinalIgnoreCase))
            {
                var bars = state.Series.BarsByDate.Values.OrderBy(b => b.YyyyMmDd).ToList();
                if (bars.Count == 0)
                    continue;

                // Each symbol gets MAPPED.Last.txt in outFolder, and an existing file with that
                // name is replaced.
                string outFile = Path.Combine(outFolder, state.Series.MappedSymbol + ".Last.txt");
                WriteNt8LastBuffered(outFile, bars);

                filesWritten++;
                barsWritten += bars.Count;
                outputFiles.Add(outFile);

                if (logger != null)
                {
                    logger("Converted file: " + outFile +
                           " | bars=" + bars.Count +
                           " | originalSymbol=" + state.Series.OriginalSymbol +
                           " | mappedSymbol=" + state.Series.MappedSymbol);
                }
            }

            string folderListFile = string.Empty;

            // The list holds mapped symbols, the names used for the .Last.txt files. It also
            // includes any symbol whose bars were all rejected, which got no file above.
            var folderSymbols = mappedSeen.Keys
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (folderSymbols.Count > 0)
            {
                // The list is written in outputRoot beside the per-folder trees, named for example
                // WL_US__WL_NYSE-NT8-Symbol-Import-List.txt, and replaces an earlier file of that
                // name.
                folderListFile = Path.Combine(
                    outputRoot,
                    folderIdentity + "-NT8-Symbol-Import-List.txt"
                );

                File.WriteAllLines(folderListFile, folderSymbols, new UTF8Encoding(false));

                if (logger != null)
                {
                    logger("Folder NT8 import symbol list created outside NT-folder: " +
                           folderListFile +
                           " | symbols=" + folderSymbols.Count);
                }
            }

            // This check runs after the writing steps. When neither format was detected,
            // mappedSeen is empty, so nothing has been written and the zeroed result loses
            // nothing.
            if (!hasBinary && !hasAscii)
            {
                if (logger != null)
                    logger("No valid MetaStock binary or ASCII files found in folder: " + inputFolder);

                return new WealthConvertResult
                {
                    OutputFolder = outFolder,
                    FilesWritten = 0,
                    TotalBars = 0,
                    DuplicateMappedSymbolsSkipped = 0,
                    OutputFiles = new List<string>(),
                    SymbolMappings = new List<WealthSymbolMapItem>(),
                    DuplicateSymbols = new List<WealthDuplicateSymbolItem>(),
                    FolderImportListFile = string.Empty
                };
            }

            // Duplicates are logged only here, after all files are written.
            if (duplicates.Count > 0 && logger != null)
            {
                foreach (var dup in duplicates)
                {
                    logger("Duplicate mapped symbol skipped: mapped=" + dup.MappedSymbol +
                           " | original=" + dup.OriginalSymbol +
                           " | conflictsWith=" + dup.ConflictOriginalSymbol +
                           " | folder=" + dup.SourceFolder);
                }
            }

            // DuplicateMappedSymbolsSkipped equals DuplicateSymbols.Count. SymbolMappings holds
            // one row per accepted AddSeries call, including skipped duplicates and repeated
            // symbols.
            return new WealthConvertResult
            {
                OutputFolder = outFolder,
                FilesWritten = filesWritten,
                TotalBars = barsWritten,
                DuplicateMappedSymbolsSkipped = duplicates.Count,
                OutputFiles = outputFiles,
                SymbolMappings = mappings,
                DuplicateSymbols = duplicates,
                FolderImportListFile = folderListFile
            };
        }

        /// <summary>
        /// Routes one symbol's bars into mappedSeen. The symbol is trimmed and mapped with
        /// MapSymbolToNt8. If the mapped name is new, a series is created. If the same original
        /// symbol (ignoring case) already holds the name, the bars are merged. If a different
        /// original holds it, as when AB.C arrives after ABC and both map to ABC, the new bars are
        /// dropped and a duplicate is recorded. The first symbol to claim a name keeps it.
        /// </summary>
        private static void AddSeries(
            string originalSymbol,
            List<WealthBar> bars,
            string sourceFolder,
            Dictionary<string, WealthMappedSymbolState> mappedSeen,
            List<WealthSymbolMapItem> mappings,
            List<WealthDuplicateSymbolItem> duplicates)
        {
            string cleanOriginal = (originalSymbol ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleanOriginal))
                return;

            string mapped = MapSymbolToNt8(cleanOriginal);
            if (string.IsNullOrWhiteSpace(mapped))
                return;

            // The mapping is recorded before the duplicate check, so rejected symbols still appear
            // in the mappings.
            mappings.Add(new WealthSymbolMapItem
            {
                OriginalSymbol = cleanOriginal,
                MappedSymbol = mapped
            });

            WealthMappedSymbolState existing;
            if (mappedSeen.TryGetValue(mapped, out existing))
            {
                if (!string.Equals(existing.OriginalSymbol, cleanOriginal, StringComparison.OrdinalIgnoreCase))
                {
                    duplicates.Add(new WealthDuplicateSymbolItem
                    {
                        MappedSymbol = mapped,
                        OriginalSymbol = cleanOriginal,
                        ConflictOriginalSymbol = existing.OriginalSymbol,
                        SourceFolder = sourceFolder,
                        ConflictSourceFolder = existing.SourceFolder,
                        Reason = "Two original symbols map to the same NT8 symbol"
                    });
                    return;
                }

                // The same original symbol seen again, for example from two index entries or from
                // both formats, adds to the existing series; a bar for a date already present
                // replaces the older one.
                MergeBars(existing.Series.BarsByDate, bars);
                return;
            }

            var series = new WealthSeriesData
            {
                OriginalSymbol = cleanOriginal,
                MappedSymbol = mapped,
                SourceFolder = sourceFolder
            };

            MergeBars(series.BarsByDate, bars);

            mappedSeen[mapped] = new WealthMappedSymbolState
            {
                OriginalSymbol = cleanOriginal,
                SourceFolder = sourceFolder,
                Series = series
            };
        }

        /// <summary>
        /// Copies bars into the date-keyed dictionary, skipping null bars and date 0, which
        /// TryYYMMDDToYYYYMMDD returns for an invalid date. A later bar overwrites an earlier one
        /// for the same date, so the last source read wins.
        /// </summary>
        private static void MergeBars(Dictionary<int, WealthBar> target, List<WealthBar> bars)
        {
            for (int i = 0; i < bars.Count; i++)
            {
                var b = bars[i];
                if (b == null || b.YyyyMmDd == 0)
                    continue;

                target[b.YyyyMmDd] = b;
            }
        }

        /// <summary>
        /// Returns the symbol part of an output file name: C:\out\ABC.Last.txt gives ABC, matching
        /// the name WriteNt8LastBuffered used. Any other name loses only its final extension, so
        /// ABC.csv gives ABC. Blank input gives an empty string.
        /// </summary>
        public static string ExtractSymbolFromNt8FileName(string fileNameOrPath)
        {
            if (string.IsNullOrWhiteSpace(fileNameOrPath))
                return string.Empty;

            string name = Path.GetFileName(fileNameOrPath);

            if (name.EndsWith(".Last.txt", StringComparison.OrdinalIgnoreCase))
                return name.Substring(0, name.Length - ".Last.txt".Length);

            return Path.GetFileNameWithoutExtension(name);
        }

        /// <summary>
        /// Keeps only letters and digits, Unicode letters included, and upper-cases them with the
        /// invariant culture, so ^abc.b becomes ABCB and " x-1 " becomes X1. A symbol with no
        /// letter or digit becomes INSTRUMENT, so several such symbols collide in AddSeries and
        /// only the first is kept. Whitespace-only input gives an empty string.
        /// </summary>
        public static string MapSymbolToNt8(string originalSymbol)
        {
            if (string.IsNullOrWhiteSpace(originalSymbol))
                return string.Empty;

            var sb = new StringBuilder(originalSymbol.Length);

            string cleanOriginal = originalSymbol.Trim();

            for (int i = 0; i < cleanOriginal.Length; i++)
            {
                char c = cleanOriginal[i];
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
            }

            string result = sb.ToString().Trim();
            if (string.IsNullOrWhiteSpace(result))
                result = "Instrument";

            return result.ToUpperInvariant();
        }

        /// <summary>
        /// Cleans one path level for use as a folder name by dropping directory separators,
        /// characters invalid in file names and control characters, then trimming. A name left
        /// empty becomes Folder; the caller adds the prefix.
        /// </summary>
        private static string MakeSafeFolderName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Folder";

            var sb = new StringBuilder(name.Length);
            string cleanName = name.Trim();

            for (int i = 0; i < cleanName.Length; i++)
            {
                char c = cleanName[i];
                if (c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar)
                    continue;

                if (Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0)
                    continue;

                if (char.IsControl(c))
                    continue;

                sb.Append(c);
            }

            string result = sb.ToString().Trim();
            if (string.IsNullOrWhiteSpace(result))
                result = "Folder";

            return result;
        }

        /// <summary>
        /// Does the same cleaning as MakeSafeFolderName without the separate separator test. It is
        /// used for the flattened identity, where levels are joined with double underscores instead
        /// of separators.
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Folder";

            var sb = new StringBuilder(name.Length);
            string cleanName = name.Trim();

            for (int i = 0; i < cleanName.Length; i++)
            {
                char c = cleanName[i];

                if (Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0)
                    continue;

                if (char.IsControl(c))
                    continue;

                sb.Append(c);
            }

            string result = sb.ToString().Trim();
            if (string.IsNullOrWhiteSpace(result))
                result = "Folder";

            return result;
        }

        /// <summary>
        /// Opens the file read-only and lets other readers share it. It uses the shared buffer size
        /// and a sequential-scan hint, because every reader here goes through the file once from
        /// the start.
        /// </summary>
        private static FileStream OpenSequentialRead(string path)
        {
            return new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                ReadBufferSize,
                FileOptions.SequentialScan
            );
        }

        /// <summary>
        /// Fills count bytes at offset, looping because Stream.Read may return fewer bytes than
        /// asked. Returns false if the stream ends first; the buffer then holds a partial record,
        /// which callers discard.
        /// </summary>
        private static bool ReadExact(Stream stream, byte[] buffer, int offset, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, offset + read, count - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Little-endian: bytes 0x34, 0x12 give 0x1234, which is 4660.
        /// </summary>
        private static ushort ReadUInt16LE(byte[] buffer, int offset)
        {
            return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
        }

        private static float ReadMbf32FromBuffer(byte[] buffer, int offset)
        {
            return Mbf32ToIeee(buffer[offset], buffer[offset + 1], buffer[offset + 2], buffer[offset + 3]);
        }

        /// <summary>
        /// Reads only one index, preferring XMASTER, then EMASTER, then MASTER, each tried first in
        /// upper case and then in lower case. With no index file the folder yields no binary
        /// series.
        /// </summary>
        private static List<WealthIndexItem> ReadIndex(string folder)
        {
            string x = Path.Combine(folder, "XMASTER");
            string e = Path.Combine(folder, "EMASTER");
            string m = Path.Combine(folder, "MASTER");

            if (File.Exists(x)) return ReadXMaster(x);
            if (File.Exists(e)) return ReadEMaster(e);
            if (File.Exists(m)) return ReadMaster(m);

            x = Path.Combine(folder, "xmaster");
            e = Path.Combine(folder, "emaster");
            m = Path.Combine(folder, "master");

            if (File.Exists(x)) return ReadXMaster(x);
            if (File.Exists(e)) return ReadEMaster(e);
            if (File.Exists(m)) return ReadMaster(m);

            return new List<WealthIndexItem>();
        }

        /// <summary>
        /// Converts a four-byte Microsoft Binary Format single to IEEE 754. MBF keeps a bias-129
        /// exponent in b3 and the sign in the top bit of b2, while IEEE spreads sign, bias-127
        /// exponent and top mantissa bits over the two high bytes. The code moves the sign to bit
        /// 15, lowers the exponent by 2, shifts it into bits 7 to 14, and keeps b2's low seven
        /// mantissa bits. Example: 1.0 in MBF is 00 00 00 81; expMbf is 0x7F00, shifted to 0x3F80,
        /// giving IEEE bytes 00 00 80 3F.
        /// </summary>
        private static float Mbf32ToIeee(byte b0, byte b1, byte b2, byte b3)
        {
            // Both high bytes zero means MBF zero, which is returned directly instead of going
            // through the exponent arithmetic.
            if ((b2 | b3) == 0) return 0.0f;

            int expBits = (b3 << 8) | b2;
            int expMbf = (expBits & 0xFF00) - 0x200;
            expBits = (expBits & 0x7F) | ((expBits << 8) & 0x8000);
            expBits = expBits | (expMbf >> 1);

            byte ieeeB2 = (byte)(expBits & 0xFF);
            byte ieeeB3 = (byte)((expBits >> 8) & 0xFF);

            return BitConverter.ToSingle(new byte[] { b0, b1, ieeeB2, ieeeB3 }, 0);
        }

        /// <summary>
        /// Turns a stored date number into yyyyMMdd by adding 1900 to the part above four digits:
        /// 990105 gives 19990105, and 1000105 (year part 100) gives 20000105. Month must be 1 to 12
        /// and day 1 to 31, with no check against the month's length. Zero, negative and
        /// out-of-range values give 0, and callers skip that bar.
        /// </summary>
        private static int TryYYMMDDToYYYYMMDD(float yymmdd)
        {
            int raw;

            try
            {
                // Rounding absorbs float error in the stored value; a float holds integers below
                // 16,777,216 exactly, which covers these seven-digit values.
                raw = (int)Math.Round(yymmdd);
            }
            catch
            {
                return 0;
            }

            if (raw <= 0)
                return 0;

            int yy = raw / 10000;
            int mm = (raw % 10000) / 100;
            int dd = raw % 100;
            int year = 1900 + yy;

            if (mm < 1 || mm > 12 || dd < 1 || dd > 31)
                return 0;

            return year * 10000 + mm * 100 + dd;
        }

        /// <summary>
        /// Index records are 53 bytes. The first record is a header whose byte 0 holds the entry
        /// count, so at most 255 entries are read. In each entry, byte 0 is the data file number
        /// and offset 0x24 starts a NUL-terminated symbol of up to 14 characters; number 7 names
        /// F7.DAT. Entries with blank symbols are dropped, and reading stops early at end of file.
        /// </summary>
        private static List<WealthIndexItem> ReadMaster(string path)
        {
            var list = new List<WealthIndexItem>();

            using (var fs = OpenSequentialRead(path))
            {
                byte[] header = new byte[53];
                if (!ReadExact(fs, header, 0, header.Length))
                    return list;

                int numRecords = header[0];
                byte[] rec = new byte[53];

                for (int i = 0; i < numRecords; i++)
                {
                    if (!ReadExact(fs, rec, 0, rec.Length))
                        break;

                    int fileNum = rec[0];
                    string sym = ReadCstr(rec, 0x24, 14);

                    if (!string.IsNullOrWhiteSpace(sym))
                    {
                        list.Add(new WealthIndexItem
                        {
                            Symbol = sym.Trim(),
                            FileName = "F" + fileNum + ".DAT"
                        });
                    }
                }
            }

            return DedupIndex(list);
        }

        /// <summary>
        /// Follows the same pattern with 192-byte records: count in header byte 0, file number in
        /// record byte 2, symbol at offset 11 up to 14 characters, data in F&lt;n&gt;.DAT.
        /// </summary>
        private static List<WealthIndexItem> ReadEMaster(string path)
        {
            var list = new List<WealthIndexItem>();

            using (var fs = OpenSequentialRead(path))
            {
                byte[] header = new byte[192];
                if (!ReadExact(fs, header, 0, header.Length))
                    return list;

                int numRecords = header[0];
                byte[] rec = new byte[192];

                for (int i = 0; i < numRecords; i++)
                {
                    if (!ReadExact(fs, rec, 0, rec.Length))
                        break;

                    int fileNum = rec[2];
                    string sym = ReadCstr(rec, 11, 14);

                    if (!string.IsNullOrWhiteSpace(sym))
                    {
                        list.Add(new WealthIndexItem
                        {
                            Symbol = sym.Trim(),
                            FileName = "F" + fileNum + ".DAT"
                        });
                    }
                }
            }

            return DedupIndex(list);
        }

        /// <summary>
        /// Records are 150 bytes. The header's count is a little-endian 16-bit value at offset 10,
        /// allowing up to 65535 entries. The symbol starts at offset 1 with up to 15 characters,
        /// and the 16-bit file number at 0x41 names F&lt;n&gt;.MWD instead of a .DAT file.
        /// </summary>
        private static List<WealthIndexItem> ReadXMaster(string path)
        {
            var list = new List<WealthIndexItem>();

            using (var fs = OpenSequentialRead(path))
            {
                byte[] header = new byte[150];
                if (!ReadExact(fs, header, 0, header.Length))
                    return list;

                ushort numRecords = ReadUInt16LE(header, 10);
                byte[] rec = new byte[150];

                for (int i = 0; i < numRecords; i++)
                {
                    if (!ReadExact(fs, rec, 0, rec.Length))
                        break;

                    string sym = ReadCstr(rec, 1, 15);
                    if (!string.IsNullOrWhiteSpace(sym))
                    {
                        ushort fileNum = ReadUInt16LE(rec, 0x41);
                        list.Add(new WealthIndexItem
                        {
                            Symbol = sym.Trim(),
                            FileName = "F" + fileNum + ".MWD"
                        });
                    }
                }
            }

            return DedupIndex(list);
        }

        /// <summary>
        /// Drops an entry when its symbol and file name, joined with a bar and compared ignoring
        /// case, were already seen; the first entry and the original order are kept. The same
        /// symbol with two different data files stays twice, and AddSeries then merges both into
        /// one series.
        /// </summary>
        private static List<WealthIndexItem> DedupIndex(List<WealthIndexItem> list)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var outList = new List<WealthIndexItem>();

            foreach (var item in list)
            {
                string key = (item.Symbol ?? string.Empty) + "|" + (item.FileName ?? string.Empty);
                if (seen.Add(key))
                    outList.Add(item);
            }

            return outList;
        }

        /// <summary>
        /// Reads ASCII bytes from offset up to the first NUL, at most length bytes and never past
        /// the buffer end, then trims spaces. A field padded with spaces and no NUL gives its
        /// trimmed text.
        /// </summary>
        private static string ReadCstr(byte[] buf, int offset, int length)
        {
            int end = offset;
            int max = Math.Min(buf.Length, offset + length);

            while (end < max && buf[end] != 0)
                end++;

            return Encoding.ASCII.GetString(buf, offset, end - offset).Trim();
        }

        /// <summary>
        /// Data files are 28-byte records. The first is a header whose 16-bit count at offset 2
        /// includes the header itself, so a count of 101 gives 100 bars and a count of 0 gives
        /// none. Each bar record holds MBF date, open, high, low, close and volume at offsets 0 to
        /// 20; bytes 24 to 27 are not read. Bars with a bad date or any price at or below zero are
        /// skipped.
        /// </summary>
        private static List<WealthBar> ReadDataFileBars(string path)
        {
            var bars = new List<WealthBar>();

            using (var fs = OpenSequentialRead(path))
            {
                byte[] first = new byte[28];
                if (!ReadExact(fs, first, 0, first.Length))
                    return bars;

                ushort numRecords = ReadUInt16LE(first, 2);
                int realRecords = Math.Max(0, numRecords - 1);

                byte[] rec = new byte[28];

                for (int i = 0; i < realRecords; i++)
                {
                    if (!ReadExact(fs, rec, 0, rec.Length))
                        break;

                    float date = ReadMbf32FromBuffer(rec, 0);
                    float open = ReadMbf32FromBuffer(rec, 4);
                    float high = ReadMbf32FromBuffer(rec, 8);
                    float low = ReadMbf32FromBuffer(rec, 12);
                    float close = ReadMbf32FromBuffer(rec, 16);
                    float volume = ReadMbf32FromBuffer(rec, 20);

                    int yyyymmdd = TryYYMMDDToYYYYMMDD(date);
                    if (yyyymmdd == 0)
                        continue;

                    int vol = 0;
                    // Volume is rounded to an int and floored at zero.
                    try { vol = (int)Math.Round(volume); } catch { vol = 0; }
                    if (vol < 0) vol = 0;

                    if (open <= 0 || high <= 0 || low <= 0 || close <= 0)
                        continue;

                    // High and low are recomputed over all four prices so that low <= open, close
                    // <= high: open 10, high 9.5, low 9, close 11 is stored with high 11 and low
                    // 9.
                    float fixedHigh = Math.Max(Math.Max(open, high), Math.Max(low, close));
                    float fixedLow = Math.Min(Math.Min(open, high), Math.Min(low, close));

                    bars.Add(new WealthBar
                    {
                        YyyyMmDd = yyyymmdd,
                        O = open,
                        H = fixedHigh,
                        L = fixedLow,
                        C = close,
                        V = vol
                    });
                }
            }

            return bars;
        }

        /// <summary>
        /// Parses every .txt and .csv file of the folder into one dictionary from ticker to bars by
        /// date. Tickers are compared ignoring case, so a ticker spread over several files becomes
        /// one series. A file that throws is logged, and the bars it added before the failure are
        /// kept.
        /// </summary>
        private static Dictionary<string, Dictionary<int, WealthBar>> ParseAsciiFolder(string folder, StatusLogger logger)
        {
            var series = new Dictionary<string, Dictionary<int, WealthBar>>(StringComparer.OrdinalIgnoreCase);

            foreach (string filePath in EnumerateAsciiFiles(folder))
            {
                try
                {
                    ParseAsciiFile(filePath, series);
                }
                catch (Exception ex)
                {
                    if (logger != null)
                        logger("ASCII file not fully read: " + filePath + " | " + ex.Message);
                }
            }

            return series;
        }

        /// <summary>
        /// The delimiter and the header decision come from the first non-empty line only. With a
        /// header, columns come from BuildAsciiColumnMap; without one, the default AsciiColumnMap
        /// applies and that first line is parsed as data. Every later line, including a repeated
        /// header, goes through ProcessAsciiDataLine, which rejects a line whose date field is not
        /// an integer.
        /// </summary>
        private static void ParseAsciiFile(string path, Dictionary<string, Dictionary<int, WealthBar>> series)
        {
            using (var fs = OpenSequentialRead(path))
            using (var sr = new StreamReader(fs, Encoding.UTF8, true, ReadBufferSize))
            {
                string firstNonEmpty = ReadNextNonEmptyLine(sr);
                if (string.IsNullOrWhiteSpace(firstNonEmpty))
                    return;

                char delimiter = DetectDelimiter(firstNonEmpty);

                AsciiColumnMap map = new AsciiColumnMap();
                bool firstLineConsumed = IsAsciiHeader(firstNonEmpty);

                if (firstLineConsumed)
                {
                    map = BuildAsciiColumnMap(firstNonEmpty, delimiter);
                }
                else
                {
                    ProcessAsciiDataLine(firstNonEmpty, delimiter, map, series);
                }

                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    ProcessAsciiDataLine(line, delimiter, map, series);
                }
            }
        }

        private static string ReadNextNonEmptyLine(StreamReader sr)
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (!string.IsNullOrWhiteSpace(line))
                    return line;
            }

            return null;
        }

        /// <summary>
        /// Matches substrings of the whole normalized line, not individual columns, so both
        /// &lt;TICKER&gt;,&lt;PER&gt;,&lt;DTYYYYMMDD&gt;,... and "Ticker";"DTYYYYMMDD";... pass.
        /// </summary>
        private static bool IsAsciiHeader(string line)
        {
            string normalized = NormalizeHeaderTokenLine(line);

            return normalized.Contains("TICKER")
                && normalized.Contains("DTYYYYMMDD")
                && normalized.Contains("OPEN")
                && normalized.Contains("CLOSE");
        }

        /// <summary>
        /// Removes angle brackets, double quotes and spaces, then upper-cases with the invariant
        /// culture: " &lt;Open&gt; " becomes OPEN. Null gives an empty string.
        /// </summary>
        private static string NormalizeHeaderTokenLine(string line)
        {
            if (line == null)
                return string.Empty;

            return line
                .Replace("<", string.Empty)
                .Replace(">", string.Empty)
                .Replace("\"", string.Empty)
                .Replace(" ", string.Empty)
                .ToUpperInvariant();
        }

        /// <summary>
        /// Each field is cleaned and normalized, then matched exactly. VOL and VOLUME both set the
        /// volume column, unknown tokens are ignored, and when a name appears twice the later
        /// column wins.
        /// </summary>
        private static AsciiColumnMap BuildAsciiColumnMap(string headerLine, char delimiter)
        {
            // The optional columns that the header does not name are absent, so they read as
            // empty instead of at their default places.
            var map = new AsciiColumnMap { Per = -1, Time = -1, Vol = -1 };
            string[] parts = SplitDelimitedLine(headerLine, delimiter);

            for (int i = 0; i < parts.Length; i++)
            {
                string tok = NormalizeHeaderTokenLine(CleanField(parts[i]));

                switch (tok)
                {
                    case "TICKER": map.Ticker = i; break;
                    case "PER": map.Per = i; break;
                    case "DTYYYYMMDD": map.Date = i; break;
                    case "TIME": map.Time = i; break;
                    case "OPEN": map.Open = i; break;
                    case "HIGH": map.High = i; break;
                    case "LOW": map.Low = i; break;
                    case "CLOSE": map.Close = i; break;
                    case "VOL":
                    case "VOLUME": map.Vol = i; break;
                }
            }

            return map;
        }

        /// <summary>
        /// Turns one data line into a bar in series. Any failed check returns without adding
        /// anything.
        /// </summary>
        private static void ProcessAsciiDataLine(string line, char delimiter, AsciiColumnMap map, Dictionary<string, Dictionary<int, WealthBar>> series)
        {
            string[] parts = SplitDelimitedLine(line, delimiter);

            // The line must reach the highest required column. Vol at -1 never raises this, and
            // Per is left out because SafePart reads a missing column as empty. With the default
            // map Vol is 8, so a headerless line needs nine fields.
            int maxIndex = Math.Max(map.Ticker, Math.Max(map.Date, Math.Max(map.Open, Math.Max(map.Close, Math.Max(map.High, Math.Max(map.Low, map.Vol))))));

            if (parts.Length <= maxIndex)
                return;

            string ticker = SafePart(parts, map.Ticker);
            if (string.IsNullOrWhiteSpace(ticker))
                return;

            // An empty period is accepted; any value other than D, in any case, marks a non-daily
            // row, which is skipped.
            string per = SafePart(parts, map.Per);
            if (!string.IsNullOrWhiteSpace(per) &&
                !per.Equals("D", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            int date;
            if (!int.TryParse(SafePart(parts, map.Date), NumberStyles.Integer, CultureInfo.InvariantCulture, out date))
                return;

            // Only the numeric range 19000101 to 20991231 is checked; the month and day digits are
            // taken as they are.
            if (date < 19000101 || date > 20991231)
                return;

            float open;
            if (!float.TryParse(SafePart(parts, map.Open), NumberStyles.Float, CultureInfo.InvariantCulture, out open))
                return;

            float high;
            if (!float.TryParse(SafePart(parts, map.High), NumberStyles.Float, CultureInfo.InvariantCulture, out high))
                return;

            float low;
            if (!float.TryParse(SafePart(parts, map.Low), NumberStyles.Float, CultureInfo.InvariantCulture, out low))
                return;

            float close;
            if (!float.TryParse(SafePart(parts, map.Close), NumberStyles.Float, CultureInfo.InvariantCulture, out close))
                return;

            // Bars with any price at or below zero are skipped, as in the binary reader.
            if (open <= 0 || high <= 0 || low <= 0 || close <= 0)
                return;

            // Volume is optional: a missing, empty or unparsable column leaves 0, and negative
            // values become 0.
            int vol = 0;
            double volD;
            if (double.TryParse(SafePart(parts, map.Vol), NumberStyles.Float, CultureInfo.InvariantCulture, out volD))
            {
                try { vol = (int)Math.Round(volD); } catch { vol = 0; }
                if (vol < 0) vol = 0;
            }

            // Repairs high and low in the same way as the binary reader.
            float realHigh = Math.Max(Math.Max(open, high), Math.Max(low, close));
            float realLow = Math.Min(Math.Min(open, high), Math.Min(low, close));

            // The key is the cleaned raw ticker; AddSeries maps it to the NT8 name later. A second
            // line for the same ticker and date replaces the first.
            Dictionary<int, WealthBar> dict;
            if (!series.TryGetValue(ticker, out dict))
            {
                dict = new Dictionary<int, WealthBar>();
                series[ticker] = dict;
            }

            dict[date] = new WealthBar
            {
                YyyyMmDd = date,
                O = open,
                H = realHigh,
                L = realLow,
                C = close,
                V = vol
            };
        }

        /// <summary>
        /// Returns a cleaned field, or empty for a negative or too-large index; this is how absent
        /// optional columns read as empty.
        /// </summary>
        private static string SafePart(string[] parts, int index)
        {
            if (index < 0 || index >= parts.Length)
                return string.Empty;

            return CleanField(parts[index]);
        }

        /// <summary>
        /// Trims whitespace, then surrounding double quotes, then whitespace again: ' "ABC " '
        /// gives ABC. Null gives empty.
        /// </summary>
        private static string CleanField(string value)
        {
            if (value == null) return string.Empty;
            return value.Trim().Trim('"').Trim();
        }

        /// <summary>
        /// Counts each candidate in the line, quoted text included, and picks the most frequent.
        /// Ties go to comma, then semicolon, so a line with none of them gives comma and splits
        /// into a single field.
        /// </summary>
        private static char DetectDelimiter(string line)
        {
            int commas = line.Count(c => c == ',');
            int semicolons = line.Count(c => c == ';');
            int tabs = line.Count(c => c == '\t');

            if (commas >= semicolons && commas >= tabs) return ',';
            if (semicolons >= commas && semicolons >= tabs) return ';';
            return '\t';
        }

        /// <summary>
        /// Splits on the delimiter outside double quotes. Each quote toggles quoting and is
        /// dropped, so a,"b,c",d gives a, b,c and d, and a doubled quote adds no character. The
        /// result always has at least one element, and a trailing delimiter adds an empty last
        /// field.
        /// </summary>
        private static string[] SplitDelimitedLine(string line, char delimiter)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                if (c == delimiter && !inQuotes)
                {
                    result.Add(current.ToString());
                    current.Length = 0;
                    continue;
                }

                current.Append(c);
            }

            result.Add(current.ToString());
            return result.ToArray();
        }

        /// <summary>
        /// Builds the whole file in memory, then writes it in one call as UTF-8 without a byte
        /// order mark, replacing any existing file. Each bar becomes one line
        /// yyyyMMdd;open;high;low;close;volume, such as 19990105;10.5;11;9.75;10.25;1200. Prices
        /// use the invariant culture, so the decimal mark is a period, and lines end with
        /// Environment.NewLine. Callers pass bars already sorted by date.
        /// </summary>
        private static void WriteNt8LastBuffered(string outFile, List<WealthBar> bars)
        {
            string dir = Path.GetDirectoryName(outFile);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            var sb = new StringBuilder(Math.Max(256, bars.Count * WriteEstimatePerBar));

            for (int i = 0; i < bars.Count; i++)
            {
                var b = bars[i];

                sb.Append(b.YyyyMmDd);
                sb.Append(';');
                sb.Append(b.O.ToString(CultureInfo.InvariantCulture));
                sb.Append(';');
                sb.Append(b.H.ToString(CultureInfo.InvariantCulture));
                sb.Append(';');
                sb.Append(b.L.ToString(CultureInfo.InvariantCulture));
                sb.Append(';');
                sb.Append(b.C.ToString(CultureInfo.InvariantCulture));
                sb.Append(';');
                sb.Append(b.V);
                sb.AppendLine();
            }

            File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// One index entry: the symbol and the data file name built from its record, relative to
        /// the index folder.
        /// </summary>
        internal class WealthIndexItem
        {
            public string Symbol;
            public string FileName;
        }

        /// <summary>
        /// One daily bar. YyyyMmDd is also the dictionary key for merging, and V is a whole-number
        /// volume floored at zero.
        /// </summary>
        internal class WealthBar
        {
            public int YyyyMmDd;
            public float O;
            public float H;
            public float L;
            public float C;
            public int V;
        }

        /// <summary>
        /// A series being built. BarsByDate keys bars by yyyyMMdd, so a repeated date overwrites
        /// the earlier bar; the writer sorts the bars when it writes them.
        /// </summary>
        internal class WealthSeriesData
        {
            public string OriginalSymbol;
            public string MappedSymbol;
            public string SourceFolder;
            public Dictionary<int, WealthBar> BarsByDate = new Dictionary<int, WealthBar>();
        }

        internal class WealthSymbolMapItem
        {
            public string OriginalSymbol;
            public string MappedSymbol;
        }

        /// <summary>
        /// Describes a symbol whose bars were dropped: the mapped name it wanted, its own original
        /// symbol and folder, and the original and folder that already held that name.
        /// </summary>
        internal class WealthDuplicateSymbolItem
        {
            public string MappedSymbol;
            public string OriginalSymbol;
            public string ConflictOriginalSymbol;
            public string SourceFolder;
            public string ConflictSourceFolder;
            public string Reason;
        }

        /// <summary>
        /// The value type of mappedSeen. OriginalSymbol and SourceFolder repeat those of Series,
        /// and the duplicate check compares against this OriginalSymbol.
        /// </summary>
        internal class WealthMappedSymbolState
        {
            public string OriginalSymbol;
            public string SourceFolder;
            public WealthSeriesData Series;
        }

        /// <summary>
        /// Column positions for the headerless layout:
        /// TICKER,PER,DTYYYYMMDD,TIME,OPEN,HIGH,LOW,CLOSE,VOL. A header line sets the columns it
        /// names; PER, TIME and VOL that it does not name are absent, the others keep these places.
        /// </summary>
        internal class AsciiColumnMap
        {
            public int Ticker;
            public int Per = 1;
            public int Date = 2;
            public int Time = 3;
            public int Open = 4;
            public int High = 5;
            public int Low = 6;
            public int Close = 7;
            public int Vol = 8;
        }

        /// <summary>
        /// Receives progress and error lines. Every call site checks for null first, so a null
        /// logger is allowed.
        /// </summary>
        internal delegate void StatusLogger(string message);

        /// <summary>
        /// The result of ConvertOneFolder. As a struct it is copied on assignment, but its lists
        /// are shared references.
        /// </summary>
        internal struct WealthConvertResult
        {
            public string OutputFolder;
            public int FilesWritten;
            public int TotalBars;
            public int DuplicateMappedSymbolsSkipped;
            public List<string> OutputFiles;
            public List<WealthSymbolMapItem> SymbolMappings;
            public List<WealthDuplicateSymbolItem> DuplicateSymbols;
            public string FolderImportListFile;
        }
    }
}
