// Stand-in for the agent's common plugin library (persisted plugin data), which this project
// can't get.

using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    public interface IPolicyReceiverPluginData
    {
    }

    /// <summary>
    /// Keeps one T, read and changed under a lock. It is stored as JSON in the agent's data folder
    /// under PluginCacheIdentifier and loaded from there on first use.
    /// </summary>
    public abstract class BasePluginDataUtility<T> where T : class, IPolicyReceiverPluginData, new()
    {
        private readonly object _lock = new object();
        private readonly IAgent _agent;
        private readonly ILog _log;
        private T _data;

        protected BasePluginDataUtility(IAgent agent, ILog log)
        {
            _agent = agent;
            _log = log;
        }

        protected abstract string PluginCacheIdentifier { get; }

        private string CacheFile => Path.Combine(_agent.DataFolder, PluginCacheIdentifier + ".json");

        // Callers hold _lock.
        private T Data => _data ??= (File.Exists(CacheFile) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(CacheFile)) : null) ?? new T();

        public TResult ReadPluginData<TResult>(Func<T, TResult> read)
        {
            lock (_lock) return read(Data);
        }

        public void UpdatePluginData(Action<T> update)
        {
            lock (_lock) update(Data);
        }

        public bool SecureSavePluginCache()
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(_agent.DataFolder);
                    File.WriteAllText(CacheFile + ".tmp", JsonConvert.SerializeObject(Data));
                    File.Move(CacheFile + ".tmp", CacheFile, true);
                    return true;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    _log?.Error("SecureSavePluginCache: {0}", e.Message);
                    return false;
                }
            }
        }
    }
}
