// Stand-in for the agent program: loads the inventory plugin beside the device manager and
// REST Manager stand-ins, and plays the agent's part from commands on standard input.

using Newtonsoft.Json;
using Stubs;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy.Inventory;
using Torritix.Genoa.Agent.Plugin.Inventory;

const string Usage = "commands: policy <iteration> <policy JSON> | state <plugin id> <AgentPluginInfo JSON> | dependency <plugin id> <ChangedInfo JSON> | suspend | info | quit";

var agent = new Agent(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "inventory-agent"));
var log = new StandardErrorLog("AGENT");
agent.Add(new DeviceManager(agent), new RestManager(agent), new InventoryPlugin(agent));
agent.Start();

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Trim().Split(' ', 3);
    try
    {
        switch (words[0])
        {
            case "policy" when words.Length == 3:
                var policy = new PluginPolicy { PolicyVersion = InventoryPolicyManagement.SupportedPolicyVersion, PolicyIteration = long.Parse(words[1]), Policy = words[2] };
                var receiver = (IReceivesPolicy)agent.FindPluginByType(typeof(IReceivesPolicy));
                if (receiver.IsValid(policy))
                {
                    receiver.OnSetPolicies(policy, false);
                }
                else
                {
                    Console.WriteLine("policy is invalid");
                }
                break;
            case "state" when words.Length == 3:
                Notify(words[1], InventoryNotificationType.NotifyPluginState, JsonConvert.DeserializeObject<AgentPluginInfo>(words[2]));
                break;
            case "dependency" when words.Length == 3:
                Notify(words[1], InventoryNotificationType.NotifyDependencyStateChanged, JsonConvert.DeserializeObject<ChangedInfo>(words[2]));
                break;
            case "suspend":
                agent.RaiseEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", agent, new PowerBroadcastEventArgs(PowerBroadcastStatusChange.SuspendRequested));
                break;
            case "info":
                agent.GetPluginInformation(typeof(BaseAgentPlugin)).ForEach(info => Console.WriteLine(JsonConvert.SerializeObject(info)));
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
    catch (Exception e) when (e is JsonException || e is FormatException)
    {
        Console.WriteLine($"{words[0]}: {e.Message}");
    }
}

agent.Stop();

void Notify(string pluginId, InventoryNotificationType type, object payload) =>
    new InventoryNotifier(agent, payload as AgentPluginInfo, pluginId, () => log).NotifyInventoryPlugin(new InventoryNotification { type = type, NotificationPayload = payload });
