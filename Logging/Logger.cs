using System.Collections.Generic;

namespace Logging
{
    /// <summary>
    /// Hands each message to the writers whose level it reaches; a writer gets the messages at
    /// its own level and the more severe ones.
    /// </summary>
    public class Logger
    {
        public const int LogLevelDebug = 0;
        public const int LogLevelNotice = 1;
        public const int LogLevelError = 2;

        private readonly List<KeyValuePair<FileWriter, int>> writers = new List<KeyValuePair<FileWriter, int>>();

        public void AddLogWriter(FileWriter writer, int level)
        {
            lock (writers)
            {
                writers.Add(new KeyValuePair<FileWriter, int>(writer, level));
            }
        }

        public void Write(string message, int level)
        {
            lock (writers)
            {
                foreach (var writer in writers)
                {
                    if (level >= writer.Value)
                    {
                        writer.Key.Write(message);
                    }
                }
            }
        }
    }
}
