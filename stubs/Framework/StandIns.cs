// Stand-in for the agent and the two plugins that the inventory plugin looks for: the device
// manager and the "REST Manager" data handler. The host program and the tests share them.

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;

namespace Stubs
{
    /// <summary>
    /// Holds the agent's plugins, the handlers of its events, its state and its data folder.
    /// </summary>
    public class Agent : IAgent, IEventManager
    {
        private readonly List<BaseAgentPlugin> _plugins = new List<BaseAgentPlugin>();
        private readonly Dictionary<string, EventManagerHandler> _handlers = new Dictionary<string, EventManagerHandler>();

        public Agent(string dataFolder) => DataFolder = dataFolder;

        public AgentState State { get; set; } = AgentState.Active;
        public string DataFolder { get; }

        public void Add(params BaseAgentPlugin[] plugins) => _plugins.AddRange(plugins);

        public object FindPluginByType(Type type) => FindPluginsByType(type).FirstOrDefault();

        public IEnumerable<object> FindPluginsByType(Type type) => _plugins.Where(type.IsInstanceOfType).ToList();

        public List<AgentPluginInfo> GetPluginInformation(Type type) =>
            FindPluginsByType(type).Cast<BaseAgentPlugin>().Select(p => p.GetAgentPluginInfo()).ToList();

        public void RegisterForEvent(string eventName, EventManagerHandler handler)
        {
            lock (_handlers) _handlers[eventName] = _handlers.GetValueOrDefault(eventName) + handler;
        }

        public void UnregisterForEvent(string eventName, EventManagerHandler handler)
        {
            lock (_handlers) _handlers[eventName] = _handlers.GetValueOrDefault(eventName) - handler;
        }

        public void RaiseEvent(string eventName, object sender, EventManagerArgs e, ILog log = null)
        {
            EventManagerHandler handler;
            lock (_handlers) handler = _handlers.GetValueOrDefault(eventName);
            handler?.Invoke(sender, e);
        }

        // The stand-in has no server to report plugin states to.
        public void NotifyPluginStateChanged()
        {
        }

        public void Start() => _plugins.ForEach(p => p.Start());

        /// <summary>
        /// Shuts the agent down: its state becomes ShuttingDown and its plugins stop, once.
        /// </summary>
        public void Stop()
        {
            if (State != AgentState.ShuttingDown)
            {
                State = AgentState.ShuttingDown;
                _plugins.ForEach(p => p.Stop());
            }
        }
    }

    [Plugin("{5B0E2C61-7D43-4F0A-9C1E-2A8F6D3B4E71}", "Device Manager", Version = "1.0")]
    public class DeviceManager : BaseAgentPlugin, IDeviceManager
    {
        public DeviceManager(IAgent agent) : base(agent, "DEVICE") { }

        public bool IsRegistered { get; set; } = true;

        public override AgentPluginInfo GetAgentPluginInfo() => new AgentPluginInfo
        {
            PluginName = "Device Manager",
            PluginState = IsRegistered ? "Registered" : "NotRegistered",
            PluginEnabled = true
        };

        protected override string PluginDescription => "Device manager stand-in";
        protected override void OnPluginStarting() { }
        protected override void OnPluginProcess() { }
        protected override void OnPluginStopping() { }
    }

    /// <summary>
    /// Writes each payload it receives as one line to standard output and keeps the last one.
    /// </summary>
    [Plugin("{9E4A7F12-3C58-4B6D-8A90-1F2E3D4C5B6A}", "REST Manager", Version = "1.0")]
    public class RestManager : BaseAgentPlugin, IRestManager, IAgentDataHandler
    {
        public RestManager(IAgent agent) : base(agent, "REST") { }

        public string LastPayload { get; private set; }

        public void ProcessData(string payload, AgentDataType dataType)
        {
            LastPayload = payload;
            Console.Out.WriteLine(payload);
        }

        public override AgentPluginInfo GetAgentPluginInfo() => new AgentPluginInfo
        {
            PluginName = "REST Manager",
            PluginState = "Active",
            PluginEnabled = true
        };

        protected override string PluginDescription => "REST Manager stand-in";
        protected override void OnPluginStarting() { }
        protected override void OnPluginProcess() { }
        protected override void OnPluginStopping() { }
    }
}
