// Stand-in for the agent's common plugin library (inventory policy, its checks and the hand-over
// to data handlers), which this project can't get.

using System.Reflection;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy.Inventory;

namespace Torritix.Genoa.Agent.Plugin.Common.Policy
{
    public class SchemaValidator : ISchemaValidator
    {
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Policy.Inventory
{
    public class InventoryPolicy_V1
    {
        public bool Enabled { get; set; }

        /// <summary>
        /// Seconds between two uploads.
        /// </summary>
        public int UploadInterval { get; set; }

        /// <summary>
        /// Names of the data handler plugins that get the uploads.
        /// </summary>
        public List<string> AgentDataHandlers { get; set; }
    }

    public class InventoryPolicyManagement
    {
        public const int SupportedPolicyVersion = 1;

        private readonly ILog _log;

        private InventoryPolicyManagement(ILog log) => _log = log;

        public static InventoryPolicyManagement GetInstance(ILog log) => new InventoryPolicyManagement(log);

        /// <summary>
        /// The policy as an InventoryPolicy_V1, or null with the reason logged.
        /// </summary>
        public InventoryPolicy_V1 ValidateAndMigrate(PluginPolicy policy)
        {
            if (policy?.PolicyVersion != SupportedPolicyVersion)
            {
                _log?.Error("ValidateAndMigrate: unsupported policy version {0}", policy?.PolicyVersion);
                return null;
            }

            try
            {
                var inventoryPolicy = JsonConvert.DeserializeObject<InventoryPolicy_V1>(policy.Policy ?? "");
                if (inventoryPolicy == null || inventoryPolicy.UploadInterval <= 0)
                {
                    _log?.Error("ValidateAndMigrate: policy has no positive UploadInterval");
                    return null;
                }

                return inventoryPolicy;
            }
            catch (JsonException e)
            {
                _log?.Error("ValidateAndMigrate: policy is not valid JSON: {0}", e.Message);
                return null;
            }
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Extensions
{
    public static class InventoryPolicyExtensions
    {
        public static void DumpAgentDataHandlerPolicy(this InventoryPolicy_V1 policy, ILog log)
        {
            log?.Info("Agent data handlers: {0}", string.Join(", ", policy.AgentDataHandlers ?? new List<string>()));
        }

        /// <summary>
        /// True when the policy names handlers and each is among the agent's data handler plugins.
        /// </summary>
        public static bool HaveAgentDataHandlers(this InventoryPolicy_V1 policy, IAgent agent, ILog log)
        {
            var named = policy.AgentDataHandlers ?? new List<string>();
            var missing = named.Except(agent.FindPluginsByType(typeof(IAgentDataHandler)).Select(NameOf)).ToList();
            if (named.Count == 0 || missing.Count > 0)
            {
                log?.Error("HaveAgentDataHandlers: named: [{0}], not held by the agent: [{1}]", string.Join(", ", named), string.Join(", ", missing));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hands the payload to each data handler that the policy names.
        /// </summary>
        public static void ProcessData(this InventoryPolicy_V1 policy, string payload, AgentDataType dataType, IAgent agent, ILog log)
        {
            foreach (var handler in agent.FindPluginsByType(typeof(IAgentDataHandler)).Where(p => policy.AgentDataHandlers?.Contains(NameOf(p)) == true))
            {
                log?.Debug("ProcessData: {0} data to {1}", dataType, NameOf(handler));
                ((IAgentDataHandler)handler).ProcessData(payload, dataType);
            }
        }

        private static string NameOf(object plugin) => plugin.GetType().GetCustomAttribute<PluginAttribute>()?.Name;
    }
}
