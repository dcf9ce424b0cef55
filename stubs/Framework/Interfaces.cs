// Stand-in for the agent framework's and the agent's interfaces and data models, which this
// project can't get.

using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        AgentState State { get; }

        /// <summary>
        /// Folder where plugins keep their persisted data.
        /// </summary>
        string DataFolder { get; }

        object FindPluginByType(Type type);
        IEnumerable<object> FindPluginsByType(Type type);
        List<AgentPluginInfo> GetPluginInformation(Type type);
        void RegisterForEvent(string eventName, EventManagerHandler handler);
        void UnregisterForEvent(string eventName, EventManagerHandler handler);
        void NotifyPluginStateChanged();
    }

    public enum AgentState
    {
        Active,
        ShuttingDown
    }

    public interface IEventManager
    {
        void RegisterForEvent(string eventName, EventManagerHandler handler);
        void UnregisterForEvent(string eventName, EventManagerHandler handler);
        void RaiseEvent(string eventName, object sender, EventManagerArgs e, ILog log = null);
    }

    public class EventManagerArgs : EventArgs
    {
        public EventManagerArgs(object tag) => Tag = tag;

        public object Tag { get; }
    }

    public delegate void EventManagerHandler(object sender, EventManagerArgs e);
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    public enum PowerBroadcastStatusChange
    {
        SuspendRequested
    }

    public class PowerBroadcastEventArgs : EventManagerArgs
    {
        public PowerBroadcastEventArgs(PowerBroadcastStatusChange status) : base(status) => Status = status;

        public PowerBroadcastStatusChange Status { get; }
    }
}

namespace Torritix.Genoa.Agent.Interfaces
{
    public interface IDeviceManager
    {
        bool IsRegistered { get; }
    }

    public interface IRestManager
    {
    }

    public interface IAgentDataHandler
    {
        void ProcessData(string payload, DataModels.AgentDataType dataType);
    }
}

namespace Torritix.Genoa.Agent.Interfaces.DataModels
{
    public enum AgentDataType
    {
        Inventory
    }

    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public string PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginState { get; set; }
        public bool PluginEnabled { get; set; }
        public bool PoliciesEnforced { get; set; }
    }

    public class PluginPolicy
    {
        public int PolicyVersion { get; set; }
        public long PolicyIteration { get; set; }

        /// <summary>
        /// The policy's JSON text.
        /// </summary>
        public string Policy { get; set; }
    }
}
