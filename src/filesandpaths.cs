/*
 * Sets up a tool's working files: the constructor builds a fixed nest of five directories under
 * the startup path and pairs six tool file names with a destination path in that tree.
 * make_mfg_files_periphery creates the directories and copies each file into place.
 * check_existen_of_Mfg_Files tests for the files by bare name, which resolves against the
 * process's current directory. deleteSourceFiles and deleteLogFile remove files from the startup
 * path. Every public operation reports failure through a bool return and, where present, an error
 * message instead of throwing.
 */
using System;

namespace FUCntr {
    internal class FilesAndPaths {
        /// <summary>
        /// These counts size the arrays below and bound every loop over them, so valid indexes are
        /// 0 to 4 for directories and 0 to 5 for files.
        /// </summary>
        private const ushort max_directories = 5;
        private const ushort max_files = 6;
        private const bool OVERWRITE = true;
        private const string version = "113";
        private const string logfilename = "mfgtool.log";
        private EnvironmentChecks myuser;
        /// <summary>
        /// The constructor always overwrites this initial value with the path it is given.
        /// </summary>
        private string startuppath = version;
        private string[] myfiles = new string[max_files];
        private string[] myfilespath = new string[max_files];
        private string[] mydirectory = new string[max_directories];
        public FilesAndPaths(string start_Up_Path) {
            startuppath = start_Up_Path;

            myuser = new EnvironmentChecks();

            // Each entry sits inside the previous one, so index 4 is the deepest folder; every
            // path is passed through ReplaceString, which gets the %NAME% segments.
            mydirectory[0] = myuser.ReplaceString(start_Up_Path + @"\a");
            mydirectory[1] = myuser.ReplaceString(start_Up_Path + @"\a\Profiles");
            mydirectory[2] = myuser.ReplaceString(start_Up_Path + @"\a\Profiles\%NAME%");
            mydirectory[3] = myuser.ReplaceString(start_Up_Path + @"\a\Profiles\%NAME%\OS firmware");
            mydirectory[4] = myuser.ReplaceString(start_Up_Path + @"\a\Profiles\%NAME%\OS firmware\files");

            myfiles[0] = "MfgTool.exe";
            myfiles[1] = "player.ini";
            myfiles[2] = "uce_ivt.sb";
            myfiles[3] = "ucl.xml";
            myfiles[4] = "NK.nb0";
            myfiles[5] = "ebootivt.sb";

            // Files map to folders like this: file 0 goes to folder 0, file 1 to folder 2, files 2
            // and 3 to folder 3, and files 4 and 5 to folder 4.
            myfilespath[0] = mydirectory[0] + @"\" + myfiles[0];
            myfilespath[1] = mydirectory[2] + @"\" + myfiles[1];
            myfilespath[2] = mydirectory[3] + @"\" + myfiles[2];
            myfilespath[3] = mydirectory[3] + @"\" + myfiles[3];
            myfilespath[4] = mydirectory[4] + @"\" + myfiles[4];
            myfilespath[5] = mydirectory[4] + @"\" + myfiles[5];
        }

        /// <summary>
        /// Returns the executable's path inside the created tree, not its source location.
        /// </summary>
        public string ApplicationName { get { return myfilespath[0]; } }

        public string JustApplicationName { get { return myfiles[0]; } }

        public string StartUpPath { get { return startuppath; } }

        /// <summary>
        /// Out-of-range indexes give null rather than throwing; for example, files(6) is null and
        /// files(5) is "ebootivt.sb".
        /// </summary>
        public string files(ushort i) {
            if (i >= max_files) return null;
            return myfiles[i];
        }

        public string filesPath(ushort i) {
            if (i >= max_files) return null;
            return myfilespath[i];
        }

        /// <summary>
        /// deleteFile swallows its own exceptions, so true only means nothing escaped to this
        /// method, not that the log is gone.
        /// </summary>
        public bool deleteLogFile() {
            try {
                deleteFile(startuppath, logfilename);
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// A file that is absent or cannot be deleted is silently ignored.
        /// </summary>
        private void deleteFile(string path, string fileName) {
            string tmp = path + @"\" + fileName;
            try {
                if (System.IO.File.Exists(tmp)) {
                    System.IO.File.Delete(tmp);
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Stops at the first missing file and puts its name in errmsg; the null branch returns
        /// false with errmsg left empty.
        /// </summary>
        public bool check_existen_of_Mfg_Files(out string errmsg) {
            try {
                errmsg = "";
                for (ushort i = 0; i < max_files; i++) {
                    string filename = myfiles[i];
                    if (filename == null) {
                        return false;
                    } else {
                        if (!System.IO.File.Exists(filename)) {
                            errmsg = filename + strings.is_missing;
                            return false;
                        }
                    }
                }
                return true;
            } catch (Exception ex) {
                errmsg = strings.exception + ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Existence is checked again after each delete because deleteFile hides failures; the
        /// first file that survives ends the loop, and files deleted before it stay deleted.
        /// </summary>
        public bool deleteSourceFiles(out string errmsg) {
            try {
                errmsg = "";
                for (ushort i = 0; i < max_files; i++) {
                    deleteFile(startuppath, myfiles[i]);
                    string filepath = startuppath + @"\" + myfiles[i];
                    if (System.IO.File.Exists(filepath)) {
                        errmsg = strings.DeleteFileErr + filepath;
                        return false;
                    }
                }
                return true;
            } catch (Exception ex) {
                errmsg = "deleteSourceFiles " + strings.exception + ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Directories are created before any copy so that every destination folder exists. Copy
        /// sources are bare names, resolved against the current directory, and existing copies are
        /// overwritten. Any exception, such as a missing source, yields a generic message without
        /// its details.
        /// </summary>
        public bool make_mfg_files_periphery(out string errmsg) {
            try {
                errmsg = "";
                ushort i;
                System.IO.DirectoryInfo info;
                for (i = 0; i < max_directories; i++) {
                    info = System.IO.Directory.CreateDirectory(mydirectory[i]);
                    if (!(info.Exists)) {
                        errmsg = strings.DirectoryErr + mydirectory[i];
                        return false;
                    }
                }
                for (i = 0; i < max_files; i++) {
                    System.IO.File.Copy(myfiles[i], myfilespath[i], OVERWRITE);
                    if (!System.IO.File.Exists(myfilespath[i])) {
                        errmsg = strings.DirectoryErr + myfilespath[i];
                        return false;
                    }
                }
                return true;
            } catch (Exception) {
                errmsg = strings.exception + "make_mfg_files_periphery";
                return false;
            }
        }
    }
}
