namespace HTServer
{
    /// <summary>
    /// What the watchers do with a recognised file: process it now or on a thread of its own.
    /// </summary>
    public interface IFileHandler
    {
        void ProcessFile();
        void ProcessFileAsync();
    }
}
