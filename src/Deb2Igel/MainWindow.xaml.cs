/*
 * Turns a selected package archive into a custom-partition bundle. Build_Click runs every step in
 * order on the clicking thread: it checks the inputs, unpacks the archive beside the source file,
 * unpacks data.tar.xz into an app folder, writes a shell script, measures the size, calls 7za.exe
 * twice to make a .tar and then a .tar.bz2, writes an .inf and a README.md, and removes the
 * intermediate files. The steps share no fields; they pass data through fixed paths under the
 * source file's folder. GetEntryPath keeps extracted entries inside their target folder, and
 * GetDirectorySize provides the byte count behind the size estimate.
 */
namespace Deb2Igel {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window {
        public MainWindow() {
            InitializeComponent();
        }

        private void Build_Click(object sender, System.Windows.RoutedEventArgs e) {
            // This local is named File, so the static System.IO.File class has to be written out
            // in full throughout the method.
            SevenZipExtractor.ArchiveFile File;

            // The checks run in order (path not empty, file exists, name given, version given),
            // and each failure shows its own message; igelbuild_textbox is not checked, so an
            // empty build value still goes into the version strings.
            if(filepath_textbox.Text != "") {
                if(System.IO.File.Exists(filepath_textbox.Text)) {
                    if(appname_textbox.Text != "") {
                        if(appversion_textbox.Text != "") {
                            // The later increments of 10, 20, 20, 20, 20 and 10 add up to 100, so
                            // a run that finishes ends with a full bar.
                            progressbar.Value = 0;
                            var Filepath_Split = filepath_textbox.Text.Split('\\');
                            var Basepath = "";
                            var Targetdeb = "";
                            var Targetpath = "";
                            var Script = "";
                            string Exe = null;
                            var Readme = "";
                            var Content = new List<string>();
                            var Icon = new List<string>();
                            var Size = 0.0;

                            // Every segment except the last is joined back together, so
                            // "C:\pkgs\foo.deb" gives Basepath "C:\pkgs" and Targetdeb "\foo.deb".
                            for(int i = 0; i < Filepath_Split.Length - 1; i++) {
                                Basepath += Filepath_Split[i] + "\\";
                            }

                            Basepath = Basepath.TrimEnd('\\');
                            Targetdeb = "\\" + Filepath_Split[Filepath_Split.Length - 1];

                            progressbar.Value += 10;
                            using(File = new SevenZipExtractor.ArchiveFile(Basepath + Targetdeb)) {
                                // Extract all files
                                foreach(var entry in File.Entries) {
                                    var entryPath = GetEntryPath(Basepath, entry.FileName);

                                    // Entries that would land outside Basepath are skipped. Files
                                    // that already exist are not overwritten, so a data.tar.xz
                                    // left beside the source file is kept and read in the next
                                    // step instead of a fresh copy.
                                    if(entryPath != null && !System.IO.File.Exists(entryPath)) {
                                        entry.Extract(entryPath);
                                    }
                                }
                            }

                            progressbar.Value += 20;
                            // This step expects the previous extraction to have placed data.tar.xz
                            // directly in Basepath. Only its first entry is read, and it is read
                            // into memory and then opened as a tar archive.
                            using(File = new SevenZipExtractor.ArchiveFile(Basepath + "\\data.tar.xz")) {
                                MemoryStream m = new MemoryStream();

                                File.Entries[0].Extract(m);

                                using(var tarFile = new SevenZipExtractor.ArchiveFile(m, SevenZipExtractor.SevenZipFormat.Tar)) {
                                    // Extract all files
                                    foreach(var entry in tarFile.Entries) {
                                        // Any entry whose extraction throws is skipped without a
                                        // message, and the loop goes on with the next entry.
                                        try {
                                            var entryPath = GetEntryPath(Basepath + "\\app\\" + appname_textbox.Text.ToLower(), entry.FileName);

                                            if(entryPath != null) {
                                                entry.Extract(entryPath, true);
                                            }
                                        } catch { }
                                    }
                                }
                            }

                            progressbar.Value += 20;
                            Targetpath = "\\app\\custompart-" + appname_textbox.Text.ToLower();
                            // The script is stored in the app folder next to the extracted tree.
                            // On "init" it symlinks each path under CP to the same path with the
                            // CP prefix stripped, unless that path already exists. On "stop" it
                            // unlinks those paths.
                            Script = "#!/bin/sh\n\nACTION=\"custompart-" + appname_textbox.Text.ToLower() + "_${1}\"\n\n# mount point path\nMP=$(get custom_partition.mountpoint)\n\n# custom partition path\nCP=\"${MP}/" + appname_textbox.Text.ToLower() + "\"";

                            // Check if app has binary
                            if(Directory.Exists(Basepath + "\\app\\" + appname_textbox.Text.ToLower() + "\\usr\\bin")) {
                                string[] files = Directory.GetFiles(Basepath + "\\app\\" + appname_textbox.Text.ToLower() + "\\usr\\bin");

                                if(files.Length > 0) {
                                    // The first file that GetFiles returns in usr\bin becomes the
                                    // command. Only its file name is kept, and it is used for BIN
                                    // and for the README.
                                    Exe = files[0];

                                    var Exe_Split = Exe.Split('\\');
                                    Exe = Exe_Split[Exe_Split.Length - 1];

                                    Script += "\n# only needed if application has an executable\nBIN=\"/usr/bin/" + Exe + "\"";
                                }
                            }

                            Script += "\n# output to systemlog with ID amd tag\nLOGGER=\"logger -it ${ACTION}\"\n\necho \"Starting\" | $LOGGER\n\ncase \"$1\" in\ninit)\n        # Linking files and folders on proper path\n\tfind ${CP} | while read LINE\n        do\n                                DEST=$(echo -n \"${LINE}\" | sed -e \"s|${CP}||g\")\n                if [ ! -z \"${DEST}\" -a ! -e \"${DEST}\" ]; then\n# Remove the last slash, if it is a dir\n                        [ -d $LINE ] && DEST=$(echo \"${DEST}\" | sed -e \"s/\\/$//g\") | $LOGGER\n                        if [ ! -z \"${DEST}\" ]; then\n                                ln -sv \"${LINE}\" \"${DEST}\" | $LOGGER\n                         fi\n                fi\n        done\n;;\n                            stop)\n        # unlink linked files\n\t    find ${CP} | while read LINE\n            do\n                                DEST=$(echo -n \"${LINE}\" | sed -e \"s|${CP}||g\")\n\t\t    unlink $DEST | $LOGGER\n        done\n;;\n                            esac\n\n                            echo \"Finished\" | $LOGGER\n\n                            exit 0\n";
                            System.IO.File.WriteAllText(Basepath + Targetpath, Script);

                            // The script written just above is included in the count. For example,
                            // 10,485,760 bytes gives 10 MiB, times 1.5 gives 15, which the .inf
                            // records as "15M"; 3.2 MiB would give 4.8 and round up to "5M".
                            Size = (Convert.ToDouble(GetDirectorySize(Basepath + "\\app", true)) / (1024 * 1024) * 1.5);    // Calculate the size of the package
                            // These are full paths of every .png anywhere under app, and they are
                            // listed in the README.
                            Icon = new List<string>(Directory.GetFiles(Basepath + "\\app", "*.png", SearchOption.AllDirectories));

                            // Using 7z to package the files
                            Process.Start(Directory.GetCurrentDirectory() + "\\7za.exe", "a -ttar \"" + Basepath + "\\" + appname_textbox.Text + ".tar\" \"" + Basepath + "\\app\\" + appname_textbox.Text.ToLower() + "\" \"" + Basepath + Targetpath + "\"").WaitForExit();

                            // The tar made above holds app\<name> and the script. It is compressed
                            // into <lowercase name>_<version>.tar.bz2, and WaitForExit makes sure
                            // each archive is finished before the next step reads it or the
                            // cleanup deletes it.
                            progressbar.Value += 20;
                            // Using 7z to package the files
                            Process.Start(Directory.GetCurrentDirectory() + "\\7za.exe", "a -tbzip2 \"" + Basepath + "\\" + appname_textbox.Text.ToLower() + "_" + appversion_textbox.Text + ".tar.bz2\" \"" + Basepath + "\\" + appname_textbox.Text + ".tar\"").WaitForExit();

                            progressbar.Value += 20;
                            // The file value names the .tar.bz2 built above, and the size value is
                            // the rounded-up estimate.
                            Content.Add("[INFO]");
                            Content.Add("[PART]");
                            Content.Add("file=\"" + appname_textbox.Text.ToLower() + "_" + appversion_textbox.Text + ".tar.bz2\"");
                            Content.Add("version=\"" + appversion_textbox.Text + "_igel" + igelbuild_textbox.Text + "\"");
                            Content.Add("size=\"" + Convert.ToInt64(Math.Ceiling(Size)).ToString() + "M\"");
                            Content.Add("name=\"" + appname_textbox.Text.ToLower() + "\"");
                            Content.Add("minfw=\"11.01.100\"");
                            System.IO.File.WriteAllLines(Basepath + "\\" + appname_textbox.Text.ToLower() + ".inf", Content);

                            //Create README.md
                            Readme = "IGEL PACKAGE INFO\r\n==========================\r\nfile = \"" + appname_textbox.Text.ToLower() + "_" + appversion_textbox.Text + ".tar.bz2\"\r\nversion = \"" + appversion_textbox.Text + "_igel" + igelbuild_textbox.Text + "\"\r\nsize = \"" + Convert.ToInt64(Math.Ceiling(Size)).ToString() + "M\"\r\nname = \"" + appname_textbox.Text.ToLower() + "\"\r\nminfw = \"11.01.100\"\r\n\r\nUMS Settings:\r\n==========================\r\nInitializing Action -> /\"enter your mountpoint\"/custompart-" + appname_textbox.Text.ToLower() + " init\r\nFinalizing Action -> /\"enter your mountpoint\"/custompart-" + appname_textbox.Text.ToLower() + " stop";

                            // The Command line is added only when usr\bin held at least one file.
                            if(Exe != null) {
                                Readme += "\nCommand -> " + Exe;
                            }

                            Readme += "\r\n\r\nIcon Name(s):\r\n==========================\r\n";

                            foreach(var item in Icon) {
                                Readme += item + "\n";
                            }

                            Readme += "\n\nFor more information about UMS settings see https://kb.igel.com/igelos-11.04/en/creating-a-profile-for-the-custom-partition-32868992.html";
                            System.IO.File.WriteAllText(Basepath + "\\README.md", Readme);

                            //Clean Up
                            System.IO.File.Delete(Basepath + "\\data.tar.xz");
                            // After cleanup, only the .tar.bz2, the .inf and README.md are left
                            // beside the source file; the extracted archives, the uncompressed tar
                            // and the whole app tree are removed.
                            System.IO.File.Delete(Basepath + "\\control.tar.gz");
                            System.IO.File.Delete(Basepath + "\\" + appname_textbox.Text + ".tar");
                            System.IO.Directory.Delete(Basepath + "\\app", true);

                            progressbar.Value += 10;
                            System.Windows.MessageBox.Show("Paket wurde erfolgreich erstellt.", "Erfolg", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        } else {
                            System.Windows.MessageBox.Show("Es wurde keine App Version angegeben.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }
                    } else {
                        System.Windows.MessageBox.Show("Es wurde kein App Name angegeben.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                } else {
                    System.Windows.MessageBox.Show("Datei wurde nicht gefunden.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            } else {
                System.Windows.MessageBox.Show("Es wurde keine Datei ausgewählt.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void SearchSource_Click(object sender, System.Windows.RoutedEventArgs e) {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            var result = dialog.ShowDialog();

            // ShowDialog returns a nullable bool, so only a confirmed selection changes the path;
            // a cancelled dialog leaves it as it was.
            if(result == true) {
                filepath_textbox.Text = dialog.FileName;
            }
        }

        private static string GetEntryPath(string folder, string entryName) {
            // The trailing separator makes the prefix check match whole folder names, so "C:\a"
            // does not accept "C:\ab\x".
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Leading slashes are trimmed because Path.Combine would otherwise treat a rooted
            // entry name as replacing the root.
            var target = Path.GetFullPath(Path.Combine(root, entryName.TrimStart('/', '\\')));

            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? target : null;
        }

        /// <summary>
        /// Counts only the files directly inside p and does not go into subfolders.
        /// </summary>
        public static long GetDirectorySize(string p) {
            string[] files = Directory.GetFiles(p, "*.*");

            long size = 0;
            foreach(string name in files) {
                FileInfo info = new FileInfo(name);
                size += info.Length;
            }

            return size;
        }

        /// <summary>
        /// Walks the tree with an explicit stack instead of recursion, adding each folder's own
        /// files with the single-argument overload.
        /// </summary>
        public static long GetDirectorySize(string p, bool recurse) {
            if(!recurse) {
                return GetDirectorySize(p);
            }

            long size = 0;
            Stack<string> stack = new Stack<string>();

            stack.Push(p);
            while(stack.Count > 0) {
                string dir = stack.Pop();
                // If a folder's files cannot be read, that folder and its whole subtree are
                // skipped. If only listing its subfolders fails, its files are still counted.
                try {
                    // add all files at this directory
                    size += GetDirectorySize(dir);

                    // push all directories into the stack
                    //    to be processed later
                    string[] dirs = Directory.GetDirectories(dir);
                    foreach(string dn in dirs) {
                        stack.Push(dn);
                    }
                }
                catch { };
            }

            return size;
        }

    }
}
