// Stand-in for the Thermo .raw file reader (RawFileReader) used before uploading acquisition files. The real reader
// cannot be had here; this one checks the file's header (magic 0xA101 and "Finnigan" in UTF-16) and reports the
// file facts it can read without the Thermo library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class RawFileMetadata
    {
        /// <summary>True when the file is not a readable .raw file.</summary>
        public bool DoNotUpload { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public int FileRevision { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime ModifiedUtc { get; set; }

        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>
            {
                { "FileName", FileName },
                { "FileSize", FileSize },
                { "RawFileRevision", FileRevision },
                { "CreationDate", CreatedUtc.ToString("o") },
                { "ModifiedDate", ModifiedUtc.ToString("o") }
            };
        }
    }

    public static class RawFileAccess
    {
        private const int HeaderLength = 38;

        /// <param name="readScans">Would also read the scan index; the stand-in reads the header only.</param>
        public static RawFileMetadata ReadRawFileMetadata(string fullPath, bool readScans)
        {
            var info = new FileInfo(fullPath);
            var result = new RawFileMetadata { FileName = info.Name, DoNotUpload = true };
            if (!info.Exists || info.Length < HeaderLength)
            {
                return result;
            }

            result.FileSize = info.Length;
            result.CreatedUtc = info.CreationTimeUtc;
            result.ModifiedUtc = info.LastWriteTimeUtc;
            var header = new byte[HeaderLength];
            using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (stream.Read(header, 0, HeaderLength) < HeaderLength)
                {
                    return result;
                }
            }

            var signature = Encoding.Unicode.GetString(header, 2, 16);
            result.DoNotUpload = header[0] != 0x01 || header[1] != 0xA1 || signature != "Finnigan";
            result.FileRevision = BitConverter.ToUInt16(header, 36);
            return result;
        }
    }
}
