// Stand-in for the SevenZipExtractor package: reads a .deb (ar), an .xz and a tar through SharpCompress instead of 7-Zip's 7z.dll.
namespace SevenZipExtractor {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using SharpCompress.Archives.Tar;
    using SharpCompress.Compressors.Xz;

    public enum SevenZipFormat {
        Tar
    }

    public class ArchiveFile : IDisposable {
        private readonly TarArchive tar;

        public ArchiveFile(string archiveFilePath) {
            var data = File.ReadAllBytes(archiveFilePath);

            // Any file that does not start with the ar signature is read as xz, whereas the
            // library detects the archive format itself; ar members get no timestamp here.
            if(Encoding.ASCII.GetString(data, 0, Math.Min(8, data.Length)) != "!<arch>\n") {
                Entries.Add(new Entry(Path.GetFileNameWithoutExtension(archiveFilePath), false, null, () => new XZStream(new MemoryStream(data))));
                return;
            }

            for(int offset = 8; offset + 60 <= data.Length; ) {
                var name = Encoding.ASCII.GetString(data, offset, 16).TrimEnd(' ', '/');
                var size = int.Parse(Encoding.ASCII.GetString(data, offset + 48, 10).Trim());
                var start = offset + 60;

                Entries.Add(new Entry(name, false, null, () => new MemoryStream(data, start, size, false)));
                offset = start + size + size % 2;
            }
        }

        /// <summary>
        /// The format argument is ignored, so the stream is always opened as tar.
        /// </summary>
        public ArchiveFile(Stream archiveStream, SevenZipFormat format) {
            archiveStream.Position = 0;
            tar = TarArchive.Open(archiveStream);

            foreach(var entry in tar.Entries) {
                Entries.Add(new Entry(entry.Key, entry.IsDirectory, entry.LastModifiedTime, entry.OpenEntryStream));
            }
        }

        public IList<Entry> Entries { get; } = new List<Entry>();

        public void Dispose() {
            tar?.Dispose();
        }
    }

    public class Entry {
        private readonly bool isFolder;
        private readonly DateTime? time;
        private readonly Func<Stream> open;

        internal Entry(string fileName, bool isFolder, DateTime? time, Func<Stream> open) {
            FileName = fileName;
            this.isFolder = isFolder;
            this.time = time;
            this.open = open;
        }

        public string FileName { get; }

        public void Extract(string fileName, bool preserveTimestamp = false) {
            if(isFolder) {
                Directory.CreateDirectory(fileName);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using(var file = File.Create(fileName)) {
                Extract(file);
            }

            if(preserveTimestamp && time != null) {
                File.SetLastWriteTime(fileName, time.Value);
            }
        }

        public void Extract(Stream stream) {
            using(var entryStream = open()) {
                entryStream.CopyTo(stream);
            }
        }
    }
}
