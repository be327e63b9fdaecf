// Replacement for the logging part of the maker's shared TELTATRO.Common library, which can't be
// had here. IErrorLogger is handed in by the library's caller.
namespace TELTATRO.Common.Logging
{
    public interface IErrorLogger
    {
        void AddToErrorLog(Exception exception, LogMetaData logMetaData);
        void AddToErrorLog(Exception exception, string message);
        void AddToErrorLog(string message);
        void AddToSystemLog(string message);
        void AddToSystemLog(string message, LogMetaData logMetaData);
    }

    /// <summary>
    /// Extra data attached to a log entry; None carries nothing.
    /// </summary>
    public class LogMetaData
    {
        public static readonly LogMetaData None = new LogMetaData();
    }
}
