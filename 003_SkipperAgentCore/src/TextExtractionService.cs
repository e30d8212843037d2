/*
 * Turns a named stream into a TextExtractionResult. A ".zip" name either lists the archive's
 * entries as CRLF-joined lines or extracts one entry. Other names must pass the file-name and
 * extension lists; they are then read fully into memory and sent to a rich-format extractor chosen
 * by extension, or decoded as plain text by BOM detection and a fixed list of fallback encodings.
 * A bad archive, a missing entry, an unsupported type or undecodable bytes comes back as a result
 * with Success false rather than an exception; only a null stream or a blank name throws here.
 * Paging works the same way in every path: a start character and a window of at most 10000
 * characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Skipper.Agent.Core
{
    public sealed class TextExtractionService
    {
        /// <summary>
        /// Used when a caller passes a window size below 1.
        /// </summary>
        public const int DefaultMaxCharacters = 10000;
        /// <summary>
        /// Upper bound on any window; larger requests are cut down to it.
        /// </summary>
        public const int MaxCharactersPerCall = 10000;

        /// <summary>
        /// Case-insensitive, so ".CS" and ".Docx" match; this list decides which names reach
        /// extraction at all, including the rich formats.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".asm", ".bas", ".bat", ".c", ".cc", ".cjs", ".cls", ".cmd", ".config", ".cpp", ".cppm", ".cs", ".csproj", ".csx",
            ".css", ".csv", ".cts", ".cxx", ".def", ".dpr", ".eml", ".env", ".fs", ".gitattributes", ".gitignore", ".go", ".h", ".hh",
            ".hlsl", ".hlsli", ".hpp", ".htm", ".html", ".hxx", ".ics", ".idl", ".inc", ".ini", ".inl", ".ipp", ".ixx",
            ".java", ".js", ".json", ".jsx", ".kt", ".log", ".mak", ".md", ".mjs", ".mk", ".natvis", ".pas", ".php", ".pdf",
            ".pkgdef", ".pkgundef", ".pp", ".potm", ".potx", ".ppsm", ".ppsx", ".pptm", ".pptx", ".props", ".ps1", ".ps1xml", ".psd1",
            ".psm1", ".pssc", ".py", ".rb", ".rc", ".rc2", ".rs", ".sct", ".sh", ".sln", ".slnf", ".slnx", ".sql",
            ".swift", ".targets", ".toml", ".ts", ".tsx", ".tsv", ".tt", ".txt", ".vb", ".vbe", ".vbs", ".vcf", ".vsct", ".vstemplate",
            ".xlsm", ".xlsx", ".xltm", ".xltx", ".xml", ".xsl", ".yaml", ".yml",
            ".docm", ".docx", ".dotm", ".dotx"
        };

        /// <summary>
        /// Compared against the whole file name, not the extension, so extensionless names such as
        /// "Makefile" pass.
        /// </summary>
        private static readonly HashSet<string> SupportedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".editorconfig", "dockerfile", "makefile", "readme"
        };

        /// <summary>
        /// Convenience overload that always starts reading at character 0.
        /// </summary>
        public TextExtractionResult Extract(Stream stream, string sourceName, string archiveEntryPath = null, int maxCharacters = DefaultMaxCharacters)
        {
            return Extract(stream, sourceName, archiveEntryPath, 0, maxCharacters);
        }

        public TextExtractionResult Extract(Stream stream, string sourceName, string archiveEntryPath, int startChar, int maxCharacters)
        {
            // These two throw; every later problem is reported through the result object instead.
            if (stream == null) throw new ArgumentNullException("stream");
            if (string.IsNullOrWhiteSpace(sourceName)) throw new ArgumentNullException("sourceName");

            // Only the lower bound is applied here; the upper bound depends on the text length and
            // is clamped by the result builders.
            startChar = Math.Max(0, startChar);
            maxCharacters = NormalizeRequestedMaxCharacters(maxCharacters);
            var normalizedSourceName = sourceName.Trim();
            // The archive is recognized by its extension only; the content is not inspected until
            // ZipArchive opens it.
            if (IsZipFileName(normalizedSourceName))
            {
                if (!string.IsNullOrWhiteSpace(archiveEntryPath))
                {
                    return ExtractArchiveEntry(stream, normalizedSourceName, archiveEntryPath, startChar, maxCharacters);
                }

                return ListArchiveEntries(stream, normalizedSourceName, startChar, maxCharacters);
            }

            // An entry path on a non-zip name counts as a failure, not as an unsupported type.
            if (!string.IsNullOrWhiteSpace(archiveEntryPath))
            {
                return CreateFailure(normalizedSourceName, "Archive entry syntax is only supported for .zip files.");
            }

            if (!IsSupportedTextFileName(normalizedSourceName))
            {
                return CreateUnsupported(normalizedSourceName, "This file type is not supported yet. The current version reads common text, Office Open XML, PDF, and HTML files.");
            }

            // The whole stream is buffered, since the decoders and rich extractors take a byte
            // array.
            var bytes = ReadAllBytes(stream);
            // Outside an archive the resolved name is the source name itself.
            return ExtractSupportedFile(normalizedSourceName, normalizedSourceName, bytes, startChar, maxCharacters);
        }

        public bool IsSupportedTextFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            // Directory parts are stripped first, so "src/Makefile" matches "makefile" in the name
            // list.
            var trimmedFileName = Path.GetFileName(fileName.Trim());
            if (SupportedFileNames.Contains(trimmedFileName))
            {
                return true;
            }

            // Names without an extension, such as "LICENSE", give an empty extension and are
            // rejected; "x.tar.gz" is checked only as ".gz".
            var extension = Path.GetExtension(trimmedFileName);
            return !string.IsNullOrWhiteSpace(extension) && SupportedExtensions.Contains(extension);
        }

        private static TextExtractionResult ListArchiveEntries(Stream stream, string sourceName, int startChar, int maxCharacters)
        {
            try
            {
                // leaveOpen is true, so disposing the archive leaves the caller's stream open; the
                // caller keeps ownership of it.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
                {
                    // Entries with a blank Name are directory entries and are dropped; the
                    // remaining full paths are normalized to forward slashes without leading or
                    // trailing slashes.
                    var entries = archive.Entries
                        .Where(entry => !string.IsNullOrWhiteSpace(entry?.Name))
                        .Select(entry => NormalizeArchiveEntryName(entry.FullName))
                        .Where(entry => !string.IsNullOrWhiteSpace(entry))
                        .ToList();

                    return CreateArchiveListingResult(sourceName, entries, startChar, maxCharacters);
                }
            }
            catch (InvalidDataException)
            {
                return CreateFailure(sourceName, "The ZIP archive could not be opened.");
            }
        }

        /// <summary>
        /// Pages over whole entry names, never splitting one. Positions are measured in the listing
        /// text made by joining the names with "\r\n".
        /// </summary>
        private static TextExtractionResult CreateArchiveListingResult(string sourceName, List<string> entries, int startChar, int maxCharacters)
        {
            // Example: "a.txt" and "dir/b.md" give ranges [0,5) and [7,15); the two characters
            // between are the line break, and the total is 15.
            var ranges = BuildArchiveLineRanges(entries, "\r\n");
            var totalCharacterCount = ranges.Count == 0 ? 0 : ranges[ranges.Count - 1].EndExclusive;
            var normalizedStartChar = Math.Min(Math.Max(0, startChar), totalCharacterCount);
            // Picks the first entry that starts at or after the position, so a position inside a
            // name moves forward to the next one: with the ranges above, 3 gives index 1.
            var startIndex = FindArchiveStartIndex(ranges, normalizedStartChar);

            // Reached for an empty archive or a position past the start of the last entry, such as
            // 15 above; an empty, finished page is returned.
            if (startIndex < 0)
            {
                return new TextExtractionResult
                {
                    Success = true,
                    ResultKind = "archive_listing",
                    SourceName = sourceName,
                    ResolvedName = sourceName,
                    DetectedType = "zip",
                    StartChar = normalizedStartChar,
                    EndCharExclusive = normalizedStartChar,
                    ReturnedCharacterCount = 0,
                    MaxCharactersApplied = maxCharacters,
                    TotalCharacterCount = totalCharacterCount,
                    TextContent = string.Empty,
                    HasMore = false,
                    NextStartChar = null,
                    TextTruncated = normalizedStartChar > 0
                };
            }

            // The first entry is always included, even if it alone exceeds maxCharacters; later
            // entries are added only while the run still fits.
            var endIndex = startIndex;
            for (var i = startIndex; i < ranges.Count; i++)
            {
                // The run is measured from the first entry's start to this entry's end, line
                // breaks included. With max 10 and the example above, entry 0 gives 5, entry 1
                // gives 15 > 10, so the page holds one entry.
                var runLength = ranges[i].EndExclusive - ranges[startIndex].Start;
                if (i != startIndex && runLength > maxCharacters)
                {
                    break;
                }

                endIndex = i;
            }

            // Relies on ranges and entries sharing indexes, which holds because ranges are built
            // from the same list in order.
            var returnedEntries = entries.GetRange(startIndex, endIndex - startIndex + 1);
            var returnedStart = ranges[startIndex].Start;
            var returnedEndExclusive = ranges[endIndex].EndExclusive;
            var hasMore = endIndex < ranges.Count - 1;
            var result = new TextExtractionResult
            {
                Success = true,
                ResultKind = "archive_listing",
                SourceName = sourceName,
                ResolvedName = sourceName,
                DetectedType = "zip",
                StartChar = returnedStart,
                EndCharExclusive = returnedEndExclusive,
                ReturnedCharacterCount = returnedEndExclusive - returnedStart,
                MaxCharactersApplied = maxCharacters,
                TotalCharacterCount = totalCharacterCount,
                TextContent = string.Join("\r\n", returnedEntries),
                HasMore = hasMore,
                NextStartChar = hasMore ? ranges[endIndex + 1].Start : (int?)null,
                TextTruncated = returnedStart > 0 || hasMore
            };
            // The same page of names is also returned as a list, so callers do not need to split
            // TextContent.
            result.ArchiveEntries.AddRange(returnedEntries);
            return result;
        }

        /// <summary>
        /// The line break is counted only between entries, not after the last, so the total equals
        /// the length of the joined listing.
        /// </summary>
        private static List<ArchiveLineRange> BuildArchiveLineRanges(List<string> entries, string lineBreak)
        {
            var ranges = new List<ArchiveLineRange>();
            if (entries == null || entries.Count == 0)
            {
                return ranges;
            }

            // Running offset into the joined listing; the next entry starts where the previous one
            // ended, plus the break.
            var cursor = 0;
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i] ?? string.Empty;
                var end = cursor + entry.Length;
                ranges.Add(new ArchiveLineRange
                {
                    Start = cursor,
                    EndExclusive = end
                });

                cursor = end;
                if (i < entries.Count - 1)
                {
                    cursor += lineBreak.Length;
                }
            }

            return ranges;
        }

        /// <summary>
        /// Linear scan in listing order; returns -1 when nothing starts at or after the position.
        /// </summary>
        private static int FindArchiveStartIndex(List<ArchiveLineRange> ranges, int startChar)
        {
            if (ranges == null || ranges.Count == 0)
            {
                return -1;
            }

            for (var i = 0; i < ranges.Count; i++)
            {
                if (ranges[i].Start >= startChar)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Character span of one entry name within the joined listing, with an exclusive end.
        /// </summary>
        private sealed class ArchiveLineRange
        {
            public int Start { get; set; }
            public int EndExclusive { get; set; }
        }

        /// <summary>
        /// Finds one entry by path and extracts it like a standalone file, with the same paging;
        /// the archive-level name is reported as the source.
        /// </summary>
        private TextExtractionResult ExtractArchiveEntry(Stream stream, string sourceName, string archiveEntryPath, int startChar, int maxCharacters)
        {
            try
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
                {
                    var normalizedEntryPath = TextExtractionRequestPathParser.NormalizeArchiveEntryPath(archiveEntryPath);
                    // Each entry's full name is normalized the same way as in the listing and
                    // compared case-insensitively; if several match, the first in archive order
                    // wins.
                    var entry = archive.Entries.FirstOrDefault(candidate => string.Equals(
                        NormalizeArchiveEntryName(candidate?.FullName),
                        normalizedEntryPath,
                        StringComparison.OrdinalIgnoreCase));

                    if (entry == null)
                    {
                        return CreateFailure(sourceName, "The requested ZIP entry was not found.");
                    }

                    // A blank Name means the path ends in a slash, which marks a directory entry.
                    if (string.IsNullOrWhiteSpace(entry.Name))
                    {
                        return CreateFailure(sourceName, "The requested ZIP entry is a directory, not a file.");
                    }

                    // Checked before the supported-name test, so a nested archive gets its own
                    // message instead of the generic unsupported one.
                    if (IsZipFileName(entry.Name))
                    {
                        return CreateUnsupported(sourceName, "Nested ZIP extraction is not supported yet.");
                    }

                    // Only the entry's last path segment is tested, so folders inside the archive
                    // do not matter.
                    if (!IsSupportedTextFileName(entry.Name))
                    {
                        return CreateUnsupported(sourceName, "This ZIP entry type is not supported yet. The current version reads common text, Office Open XML, PDF, and HTML files.");
                    }

                    using (var entryStream = entry.Open())
                    {
                        var bytes = ReadAllBytes(entryStream);
                        // The normalized entry path becomes the resolved name, so the detected
                        // type comes from the entry's extension, not from ".zip".
                        return ExtractSupportedFile(sourceName, normalizedEntryPath, bytes, startChar, maxCharacters);
                    }
                }
            }
            catch (InvalidDataException)
            {
                return CreateFailure(sourceName, "The ZIP archive could not be opened.");
            }
        }

        /// <summary>
        /// The rich-format checks run in order and the first matching extension decides the
        /// extractor. Anything else falls through to plain-text decoding. An exception from a rich
        /// extractor becomes a failure naming the detected type, while the plain-text path reports
        /// its own decoding failure.
        /// </summary>
        private static TextExtractionResult ExtractSupportedFile(string sourceName, string resolvedName, byte[] bytes, int startChar, int maxCharacters)
        {
            var extension = Path.GetExtension(resolvedName ?? string.Empty);
            // Example: "Report.DOCX" gives "docx" for the result and for a failure message.
            var detectedType = GetDetectedType(resolvedName);

            try
            {
                if (TextExtractionRichFormatSupport.IsWordOpenXmlExtension(extension))
                {
                    return TextExtractionResultFactory.CreateTextResult(
                        sourceName,
                        resolvedName,
                        detectedType,
                        TextExtractionRichFormatSupport.ExtractWordText(bytes),
                        startChar,
                        maxCharacters);
                }

                if (TextExtractionRichFormatSupport.IsSpreadsheetOpenXmlExtension(extension))
                {
                    return TextExtractionResultFactory.CreateTextResult(
                        sourceName,
                        resolvedName,
                        detectedType,
                        TextExtractionRichFormatSupport.ExtractSpreadsheetText(bytes),
                        startChar,
                        maxCharacters);
                }

                if (TextExtractionRichFormatSupport.IsPresentationOpenXmlExtension(extension))
                {
                    return TextExtractionResultFactory.CreateTextResult(
                        sourceName,
                        resolvedName,
                        detectedType,
                        TextExtractionRichFormatSupport.ExtractPresentationText(bytes),
                        startChar,
                        maxCharacters);
                }

                if (TextExtractionRichFormatSupport.IsPdfExtension(extension))
                {
                    return TextExtractionResultFactory.CreateTextResult(
                        sourceName,
                        resolvedName,
                        detectedType,
                        TextExtractionRichFormatSupport.ExtractPdfText(bytes),
                        startChar,
                        maxCharacters);
                }

                if (TextExtractionRichFormatSupport.IsEmlExtension(extension))
                {
                    return TextExtractionResultFactory.CreateTextResult(
                        sourceName,
                        resolvedName,
                        detectedType,
                        TextExtractionRichFormatSupport.ExtractEmlText(bytes),
                        startChar,
                        maxCharacters);
                }

                if (TextExtractionRichFormatSupport.IsHtmlExtension(extension))
                {
                    return TextExtractionResultFactory.CreateTextResult(
                        sourceName,
                        resolvedName,
                        detectedType,
                        TextExtractionRichFormatSupport.ExtractHtmlText(bytes),
                        startChar,
                        maxCharacters);
                }
            }
            catch (Exception)
            {
                return CreateFailure(sourceName, "The file could not be read as " + detectedType + " text.");
            }

            string decodedText;
            // Empty bytes count as decoded empty text, so an empty file yields a successful, empty
            // result.
            if (!TryDecodeText(bytes, out decodedText))
            {
                return CreateFailure(sourceName, "The file could not be decoded as supported text.");
            }

            return TextExtractionResultFactory.CreateTextResult(
                sourceName,
                resolvedName,
                detectedType,
                decodedText,
                startChar,
                maxCharacters);
        }

        /// <summary>
        /// The same rule as in the result factory, applied again there; applying it twice gives the
        /// same value, so the window is never larger than 10000.
        /// </summary>
        private static int NormalizeRequestedMaxCharacters(int maxCharacters)
        {
            if (maxCharacters < 1)
            {
                return DefaultMaxCharacters;
            }

            return Math.Min(maxCharacters, MaxCharactersPerCall);
        }

        /// <summary>
        /// Unsupported true tells a caller the type is not handled, as opposed to CreateFailure,
        /// where the content or request was bad.
        /// </summary>
        private static TextExtractionResult CreateUnsupported(string sourceName, string errorMessage)
        {
            return new TextExtractionResult
            {
                Success = false,
                Unsupported = true,
                SourceName = sourceName,
                ResolvedName = sourceName,
                ErrorMessage = errorMessage
            };
        }

        private static TextExtractionResult CreateFailure(string sourceName, string errorMessage)
        {
            return new TextExtractionResult
            {
                Success = false,
                Unsupported = false,
                SourceName = sourceName,
                ResolvedName = sourceName,
                ErrorMessage = errorMessage
            };
        }

        /// <summary>
        /// A null name becomes empty, so the check returns false instead of throwing.
        /// </summary>
        private static bool IsZipFileName(string fileName)
        {
            return string.Equals(Path.GetExtension(fileName ?? string.Empty), ".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: "Report.PDF" gives "pdf"; "makefile" has no extension and gives "text".
        /// </summary>
        private static string GetDetectedType(string fileName)
        {
            var extension = Path.GetExtension(fileName ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(extension))
            {
                return extension.TrimStart('.').ToLowerInvariant();
            }

            return "text";
        }

        /// <summary>
        /// Example: "\\docs\\a.txt" becomes "docs/a.txt"; blank input returns null, which the
        /// listing's Where filter then drops.
        /// </summary>
        private static string NormalizeArchiveEntryName(string fullName)
        {
            return string.IsNullOrWhiteSpace(fullName)
                ? null
                : fullName.Replace('\\', '/').Trim('/');
        }

        /// <summary>
        /// A MemoryStream is turned into an array directly, and its whole contents are returned
        /// whatever its Position. Any other stream is copied from its current position to the end.
        /// </summary>
        private static byte[] ReadAllBytes(Stream stream)
        {
            var memoryStream = stream as MemoryStream;
            if (memoryStream != null)
            {
                return memoryStream.ToArray();
            }

            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>
        /// Empty input counts as successfully decoded empty text. Without a byte order mark,
        /// candidates are tried in order: strict UTF-8, the system default code page, UTF-16 LE,
        /// then UTF-16 BE, and the first that decodes and looks like text wins.
        /// </summary>
        private static bool TryDecodeText(byte[] bytes, out string decodedText)
        {
            decodedText = string.Empty;
            if (bytes == null || bytes.Length == 0)
            {
                return true;
            }

            // A BOM, when present and decodable, takes priority over the fallback list.
            if (TryDecodeWithBom(bytes, out decodedText))
            {
                return true;
            }

            // Each encoding is built to throw on invalid bytes instead of substituting, so a wrong
            // guess fails in TryDecode and the next one is tried. The UTF-16 arguments are
            // big-endian, BOM and throw-on-invalid in that order.
            var encodings = new[]
            {
                new UTF8Encoding(false, true),
                Encoding.GetEncoding(0, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),
                new UnicodeEncoding(false, true, true),
                new UnicodeEncoding(true, true, true)
            };

            for (var i = 0; i < encodings.Length; i++)
            {
                if (TryDecode(bytes, encodings[i], out decodedText))
                {
                    return true;
                }
            }

            // Null on failure, unlike the empty string used for empty input.
            decodedText = null;
            return false;
        }

        /// <summary>
        /// Each BOM is checked against the start of the bytes, and the preamble length is passed as
        /// the start index so the mark is not part of the text. It returns false both without a BOM
        /// and when decoding after the BOM fails, and either way TryDecodeText moves on to the
        /// fallback encodings.
        /// </summary>
        private static bool TryDecodeWithBom(byte[] bytes, out string decodedText)
        {
            decodedText = null;

            if (HasPrefix(bytes, Encoding.UTF8.GetPreamble()))
            {
                return TryDecode(bytes, new UTF8Encoding(true, true), Encoding.UTF8.GetPreamble().Length, out decodedText);
            }

            if (HasPrefix(bytes, Encoding.Unicode.GetPreamble()))
            {
                return TryDecode(bytes, new UnicodeEncoding(false, true, true), Encoding.Unicode.GetPreamble().Length, out decodedText);
            }

            if (HasPrefix(bytes, Encoding.BigEndianUnicode.GetPreamble()))
            {
                return TryDecode(bytes, new UnicodeEncoding(true, true, true), Encoding.BigEndianUnicode.GetPreamble().Length, out decodedText);
            }

            var utf32LePreamble = new byte[] { 0xFF, 0xFE, 0x00, 0x00 };
            if (HasPrefix(bytes, utf32LePreamble))
            {
                return TryDecode(bytes, new UTF32Encoding(false, true, true), utf32LePreamble.Length, out decodedText);
            }

            var utf32BePreamble = new byte[] { 0x00, 0x00, 0xFE, 0xFF };
            if (HasPrefix(bytes, utf32BePreamble))
            {
                return TryDecode(bytes, new UTF32Encoding(true, true, true), utf32BePreamble.Length, out decodedText);
            }

            return false;
        }

        /// <summary>
        /// An empty or null prefix never matches, and neither does input shorter than the prefix.
        /// </summary>
        private static bool HasPrefix(byte[] bytes, byte[] prefix)
        {
            if (bytes == null || prefix == null || prefix.Length == 0 || bytes.Length < prefix.Length)
            {
                return false;
            }

            for (var i = 0; i < prefix.Length; i++)
            {
                if (bytes[i] != prefix[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool TryDecode(byte[] bytes, Encoding encoding, out string decodedText)
        {
            return TryDecode(bytes, encoding, 0, out decodedText);
        }

        /// <summary>
        /// startIndex skips a BOM; 0 decodes everything. Strict encodings throw
        /// DecoderFallbackException, a subclass of ArgumentException, so the first catch handles
        /// bad bytes and the second handles other argument problems.
        /// </summary>
        private static bool TryDecode(byte[] bytes, Encoding encoding, int startIndex, out string decodedText)
        {
            decodedText = null;

            try
            {
                var value = encoding.GetString(bytes, startIndex, bytes.Length - startIndex);
                if (!LooksLikeText(value))
                {
                    return false;
                }

                decodedText = value;
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// A NUL or replacement character rejects the text at once. Other control characters, apart
        /// from CR, LF and tab, are counted, and up to max(2, length / 100) of them are tolerated.
        /// Example: a 500-character string may hold 5 and a 50-character one only 2; one more
        /// rejects it.
        /// </summary>
        private static bool LooksLikeText(string decoded)
        {
            if (decoded == null)
            {
                return false;
            }

            var controlCharacterCount = 0;
            for (var i = 0; i < decoded.Length; i++)
            {
                var ch = decoded[i];
                if (ch == '\0' || ch == '\uFFFD')
                {
                    return false;
                }

                if (char.IsControl(ch) && ch != '\r' && ch != '\n' && ch != '\t')
                {
                    controlCharacterCount++;
                }
            }

            return controlCharacterCount == 0 || controlCharacterCount <= Math.Max(2, decoded.Length / 100);
        }
    }
}
