/*
 * Compares a remote version string with the file version of PublishToVelvoNix.dll in the working
 * directory. If they differ, it downloads the architecture-specific DLL and each listed file into
 * update-tmp, then moves them into the working directory. The exit code reports the outcome: 0
 * updated, 1 already current, 2 wrong argument count, 3 any exception.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Security.Permissions;

[assembly: SecurityPermission(SecurityAction.RequestMinimum, Execution = true)]
namespace AutoUpdate
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try {

                Encoding asci = Encoding.ASCII;
                WebClient webclient = new WebClient();
                // The version is fetched before the argument check, so a failed download exits
                // with 3 even when the arguments are wrong.
                string version = asci.GetString(webclient.DownloadData("https://editor.publisher.example/extensions/arcmap/version"));

                String[] args = System.Environment.GetCommandLineArgs();
                if (args.Length != 2) {
                    Environment.Exit(2);
                }
                String arch = args[1];

                // Plain string comparison, so any difference triggers an update, even an older
                // remote version.
                if (FileVersionInfo.GetVersionInfo("PublishToVelvoNix.dll").FileVersion != version) {

                    // Clears leftovers from an interrupted earlier run.
                    if (Directory.Exists("update-tmp")) {
                        Directory.Delete("update-tmp", true);
                    }
                    Directory.CreateDirectory("update-tmp");
                    webclient.DownloadFile("https://www.publisher.example/extensions/arcmap/"+version+"/PublishToVelvoNix"+arch+".dll", "update-tmp/PublishToVelvoNix.dll");

                    string[] filelist = asci.GetString(webclient.DownloadData("https://www.publisher.example/extensions/arcmap/"+version+"/filelist")).Split("\n".ToCharArray());

                    for (int i = 0; i < filelist.Length; i++) {
                        // Skips empty entries and one-character ones such as a stray carriage
                        // return.
                        if (filelist[i].Length>1) {
                            string target = "update-tmp/"+filelist[i];
                            if (!IsInsideFolder("update-tmp", target))
                                continue;
                            webclient.DownloadFile("https://www.publisher.example/extensions/arcmap/"+version+"/"+filelist[i], target);
                        }
                    }

                    foreach (var fileName in Directory.GetFiles("update-tmp", "*.*")) {
                        string name = Path.GetFileName(fileName);
                        // File.Move does not overwrite, so the existing copy is deleted first;
                        // only top-level files of update-tmp are moved.
                        if (File.Exists(name)) {
                            File.Delete(name);
                        }
                        File.Move(fileName, name);
                    }
                    Directory.Delete("update-tmp");
                    Environment.Exit(0);
                    
                } else {
                    Environment.Exit(1);
                }
            } catch {
                Environment.Exit(3);
            }
        }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            // The trailing separator keeps a sibling such as update-tmp2 from matching;
            // "update-tmp/../x.dll" resolves outside root and returns false.
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
