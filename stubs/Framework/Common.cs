// Stand-in for the agent framework's logging and plugin annotation, which this project can't get.

namespace Torritix.Client.Framework.Common
{
    public interface ILog
    {
        void Info(string format, params object[] args);
        void Error(string format, params object[] args);
        void Trace(string format, params object[] args);
        void Debug(string format, params object[] args);
    }

    /// <summary>
    /// Writes each line, with its level and the log's name, to standard error.
    /// </summary>
    public sealed class StandardErrorLog : ILog
    {
        private readonly string _name;

        public StandardErrorLog(string name) => _name = name;

        public void Info(string format, params object[] args) => Write("INFO", format, args);
        public void Error(string format, params object[] args) => Write("ERROR", format, args);
        public void Trace(string format, params object[] args) => Write("TRACE", format, args);
        public void Debug(string format, params object[] args) => Write("DEBUG", format, args);

        // Formats only when arguments are given: messages may hold JSON with braces.
        private void Write(string level, string format, object[] args) =>
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {_name}: {(args == null || args.Length == 0 ? format : string.Format(format, args))}");
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        public string Guid { get; }
        public string Name { get; }
        public string Version { get; set; }
    }
}
