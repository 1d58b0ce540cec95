// Stand-in for 7-Zip's 7za.exe: packs "a -ttar ARCHIVE PATH..." and "a -tbzip2 ARCHIVE FILE" through SharpCompress.
namespace SevenZip {
    using System.IO;
    using SharpCompress.Common;
    using SharpCompress.Compressors;
    using SharpCompress.Compressors.BZip2;
    using SharpCompress.Writers.Tar;

    public static class Program {
        public static void Main(string[] args) {
            // An existing archive is overwritten, unlike 7-Zip's a command, which adds to it;
            // args[0] is never read, and every type other than -tbzip2 writes a tar.
            using(var archive = File.Create(args[2])) {
                if(args[1] == "-tbzip2") {
                    using(var bzip2 = new BZip2Stream(archive, CompressionMode.Compress, false))
                    using(var file = File.OpenRead(args[3])) {
                        file.CopyTo(bzip2);
                    }
                    return;
                }

                using(var tar = new TarWriter(archive, new TarWriterOptions(CompressionType.None, true))) {
                    for(int i = 3; i < args.Length; i++) {
                        var path = Path.GetFullPath(args[i]).TrimEnd(Path.DirectorySeparatorChar);
                        var root = Path.GetDirectoryName(path).Length + 1;
                        var files = Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : new[] { path };

                        foreach(var name in files) {
                            using(var file = File.OpenRead(name)) {
                                tar.Write(name.Substring(root).Replace('\\', '/'), file, File.GetLastWriteTime(name));
                            }
                        }
                    }
                }
            }
        }
    }
}
