/*
 * Writes bytes to a file in a folder that UniformFileNameHash.StablePathFrom picks from the root
 * path and the bare file name, creating that folder when it is missing. CreateAndSave returns the
 * written path, or an empty string when any step throws or the resolved file would not sit
 * directly in that folder.
 */
using System;
using System.IO;
using prineTia.Framework.Utilities;

namespace prineTia.ReportPortal {
    public class WriteHashFile {
        public static string CreateAndSave(byte[] bytes_, string rootpath_, string filename_, string ext_) {
            try {

                var actualfilename = Path.GetFileName(filename_);

                var subpath = UniformFileNameHash.StablePathFrom(rootpath_, actualfilename);
                if (!Directory.Exists(subpath)) {
                    Directory.CreateDirectory(subpath);
                }

                // With filename "a/report" and ext "pdf", the file is report.pdf inside subpath.
                var targetfile = Path.Combine(subpath, actualfilename) + "." + ext_;
                var targetfolder = Path.GetDirectoryName(Path.GetFullPath(targetfile));
                var subfolder = Path.GetFullPath(subpath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!string.Equals(targetfolder, subfolder, StringComparison.OrdinalIgnoreCase)) {
                    return string.Empty;
                }
                File.WriteAllBytes(targetfile, bytes_);

                return targetfile;
            } catch (Exception) {
                return string.Empty;
            }
        }
    }
}
