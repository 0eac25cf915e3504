using System;
using System.IO;

namespace Logging
{
    /// <summary>
    /// Appends each message to one file as a line that starts with its time.
    /// </summary>
    public class FileWriter
    {
        private readonly string path;

        public FileWriter(string path)
        {
            this.path = path;
        }

        public void Write(string message)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
