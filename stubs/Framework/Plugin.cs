// Stand-in for the agent's common plugin library (base plugin, notifier, data models and
// interfaces), which this project can't get.

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common
{
    public static class PluginLookup
    {
        public static class Inventory
        {
            public const string Guid = "{D766AAC8-8BFD-4696-9CBD-5FB5B8354C88}";
            public const string ApiVersion = "1.0";
        }
    }

    /// <summary>
    /// Start calls OnPluginStarting, then runs OnPluginProcess on a thread of its own every
    /// Period, and at once when WakeUpEvent is set. Stop ends that loop, then calls
    /// OnPluginStopping.
    /// </summary>
    public abstract class BaseAgentPlugin
    {
        private Thread _thread;
        private volatile bool _stopping;

        protected BaseAgentPlugin(IAgent agent, string logName)
        {
            Agent = agent;
            Log = new StandardErrorLog(logName);
        }

        protected IAgent Agent { get; }
        protected ILog Log { get; }
        protected AutoResetEvent WakeUpEvent { get; } = new AutoResetEvent(false);

        /// <summary>
        /// Time between two passes of OnPluginProcess.
        /// </summary>
        public TimeSpan Period { get; set; } = TimeSpan.FromSeconds(3);

        public abstract AgentPluginInfo GetAgentPluginInfo();
        protected abstract string PluginDescription { get; }
        protected abstract void OnPluginStarting();
        protected abstract void OnPluginProcess();
        protected abstract void OnPluginStopping();

        public void Start()
        {
            OnPluginStarting();
            _stopping = false;
            _thread = new Thread(Run) { IsBackground = true, Name = GetType().Name };
            _thread.Start();
        }

        public void Stop()
        {
            _stopping = true;
            WakeUpEvent.Set();
            _thread?.Join();
            OnPluginStopping();
        }

        private void Run()
        {
            while (!_stopping)
            {
                try
                {
                    OnPluginProcess();
                }
                catch (Exception e)
                {
                    Log.Error("OnPluginProcess: {0}", e);
                }

                WakeUpEvent.WaitOne(Period);
            }
        }
    }

    /// <summary>
    /// The way a plugin reports to the inventory plugin: the report is raised on the agent's
    /// IInventoryManager under this notifier's plugin id, while that plugin is enabled.
    /// </summary>
    public class InventoryNotifier
    {
        private readonly IAgent _agent;
        private readonly AgentPluginInfo _info;
        private readonly string _pluginGuid;
        private readonly Func<ILog> _log;

        public InventoryNotifier(IAgent agent, AgentPluginInfo info, string pluginGuid, Func<ILog> log)
        {
            _agent = agent;
            _info = info;
            _pluginGuid = pluginGuid;
            _log = log;
        }

        public void NotifyInventoryPlugin(InventoryNotification notification)
        {
            if (_agent.FindPluginByType(typeof(IInventoryManager)) is IInventoryManager inventory && inventory.CheckEnabledStatus())
            {
                inventory.RaiseEvent(_pluginGuid, this, new EventManagerArgs(notification), _log());
            }
            else
            {
                _log()?.Debug("NotifyInventoryPlugin: inventory plugin not enabled, {0} notification from {1} dropped", notification.type, _info?.PluginName ?? _pluginGuid);
            }
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.DataModels
{
    public class ChangedInfo
    {
        public string Field { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
    }

    public class QueuedPlugin
    {
        public string PluginId { get; set; }
        public List<ChangedInfo> Payload { get; set; }
        public int Version { get; set; }
    }

    public class InventoryJsonFile
    {
        public List<QueuedPlugin> Inventory { get; set; }
    }

    public enum InventoryNotificationType
    {
        NotifyPluginState,
        NotifyUpdatedPolicy,
        NotifyDependencyStateChanged
    }

    public class InventoryNotification
    {
        public InventoryNotificationType type { get; set; }
        public object NotificationPayload { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    public interface IReceivesPolicy
    {
        void OnSetPolicies(object newPolicies, bool forceApply);
        bool IsValid(PluginPolicy rawPolicy);
    }

    public interface IInventoryManager : IEventManager
    {
        bool CheckEnabledStatus();
    }

    public interface ISchemaValidator
    {
    }
}
