/*
 * Turns a file name into a path inside the running executable's folder; Path.Combine returns an
 * already rooted name unchanged.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace FileNameHandling
{
    public class FileNameConverter
    {
        public static string ConvertFromRelativePathToAbsolute(string FileName)
        {
            String s = Application.ExecutablePath;
            s = Path.GetDirectoryName(s);
            return Path.Combine(s, FileName);
        }
    }
}
