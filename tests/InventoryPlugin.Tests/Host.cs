/*
 * Test fixture around the Stubs agent. Host wires the device manager, the inventory plugin and,
 * unless withRest is false, the REST Manager into an agent over one data folder. It feeds policies
 * and reports to the plugin, reads back what was stored and uploaded, and stops the agent on
 * Dispose. Giving a Host an earlier Host's folder lets it load the records saved there. LogWatch
 * replaces standard error so that a test can react to log lines, and it puts the old writer back
 * on Dispose.
 */
using Newtonsoft.Json;
using Stubs;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy.Inventory;
using Torritix.Genoa.Agent.Plugin.Inventory;
using Xunit;

// InventoryPlugin keeps its flush timer in a static field.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InventoryPluginTests
{
    /// <summary>
    /// The stand-in agent with the device manager, the REST Manager and the inventory plugin.
    /// </summary>
    sealed class Host : IDisposable
    {
        /// <summary>
        /// The data handler name must match the name in RestManager's Plugin attribute, because
        /// handlers are looked up by that name.
        /// </summary>
        public const string Policy = "{\"Enabled\":true,\"UploadInterval\":3600,\"AgentDataHandlers\":[\"REST Manager\"]}";
        /// <summary>
        /// Plugin id under which a second plugin's reports are filed.
        /// </summary>
        public const string Other = "{AAAA-1111}";

        public readonly string Folder;
        public readonly Agent Agent;
        public readonly DeviceManager Device;
        public readonly RestManager Rest;
        public readonly InventoryPlugin Plugin;

        /// <summary>
        /// passSeconds becomes the plugin's Period. The one-hour default leaves only the first pass
        /// at Start, plus passes the plugin is woken for.
        /// </summary>
        public Host(string folder = null, bool withRest = true, double passSeconds = 3600)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory("inventory-tests").FullName;
            Agent = new Agent(Folder);
            Device = new DeviceManager(Agent);
            Rest = new RestManager(Agent);
            Plugin = new InventoryPlugin(Agent) { Period = TimeSpan.FromSeconds(passSeconds) };
            // Agent.Start and Stop go through plugins in the order they were added, so the device
            // manager comes before the inventory plugin.
            Agent.Add(Device, Plugin);
            if (withRest)
            {
                Agent.Add(Rest);
            }
        }

        public string State => Plugin.GetAgentPluginInfo().PluginState;

        /// <summary>
        /// The cache file is the plugin's cache identifier plus .json in the data folder.
        /// </summary>
        public string Stored => File.ReadAllText(Path.Combine(Folder, "Inventory Plugin.json"));

        public void SetPolicy(long iteration, string json = Policy) =>
            Plugin.OnSetPolicies(new PluginPolicy { PolicyVersion = InventoryPolicyManagement.SupportedPolicyVersion, PolicyIteration = iteration, Policy = json }, false);

        /// <summary>
        /// Starts the agent and applies policy 1.
        /// </summary>
        public Host StartActive(string json = Policy)
        {
            Agent.Start();
            SetPolicy(1, json);
            // The state can change after SetPolicy returns, so this polls for it.
            WaitFor(() => State == "Active");
            return this;
        }

        /// <summary>
        /// The notifier drops the report unless the inventory plugin says it is enabled.
        /// </summary>
        public void Report(string pluginId, InventoryNotificationType type, object payload) =>
            new InventoryNotifier(Agent, null, pluginId, () => null).NotifyInventoryPlugin(new InventoryNotification { type = type, NotificationPayload = payload });

        /// <summary>
        /// Another plugin's state going from Active to Disabled.
        /// </summary>
        public void ReportStateChange()
        {
            Report(Other, InventoryNotificationType.NotifyPluginState, new AgentPluginInfo { PluginName = "Foo", PluginState = "Active" });
            Report(Other, InventoryNotificationType.NotifyPluginState, new AgentPluginInfo { PluginName = "Foo", PluginState = "Disabled" });
        }

        public List<QueuedPlugin> Upload()
        {
            Assert.True(Plugin.UploadData());
            return LastUpload();
        }

        /// <summary>
        /// Throws when nothing has reached the REST Manager, since LastPayload is then null.
        /// </summary>
        public List<QueuedPlugin> LastUpload() => JsonConvert.DeserializeObject<InventoryJsonFile>(Rest.LastPayload).Inventory;

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to 10 seconds. The condition may have effects, as
            // UploadData does when passed here.
            var until = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The folder is not deleted, which lets a second Host reuse it.
        /// </summary>
        public void Dispose() => Agent.Stop();
    }

    /// <summary>
    /// Takes the place of standard error, where the plugin logs, and hands each line to OnLine.
    /// </summary>
    sealed class LogWatch : TextWriter
    {
        /// <summary>
        /// Kept before the constructor swaps standard error, so that Dispose can restore it.
        /// </summary>
        private readonly TextWriter _standardError = Console.Error;

        public Action<string> OnLine = _ => { };

        public LogWatch() => Console.SetError(this);

        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

        /// <summary>
        /// StandardErrorLog writes each line with one WriteLine(string) call, which lands here on
        /// the logging thread, often the plugin's own.
        /// </summary>
        public override void WriteLine(string value) => OnLine(value);

        protected override void Dispose(bool disposing)
        {
            Console.SetError(_standardError);
            base.Dispose(disposing);
        }
    }
}
