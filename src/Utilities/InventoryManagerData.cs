#region using directives

using Torritix.Genoa.Agent.Plugin.Common.Utilities;

#endregion using directives

namespace Torritix.Genoa.Agent.Plugin.Inventory.Utilities
{
    /// <summary>
    /// Inventory Manager Plugin Data
    /// </summary>
    public sealed class InventoryManagerData : IPolicyReceiverPluginData
    {
        #region Plugin Data

        /// <summary>
        /// Cache for storing all the Inventory Plugins output data, 
        /// which is fetched as Inventory Payload to the Common Portlet.
        /// </summary>
        public string AllPluginsCache { get; set; }

        /// <summary>
        /// Cache for storing all the Inventory Payload,
        /// which is fetched as Inventory Payload to the Common Portlet.
        /// </summary>
        public string InventoryPayload { get; set; }

        /// <summary>
        /// Flag to indicate the latest state of the policy.
        /// (e.g. UUID of inventory policy in case for inventory plugin)
        /// When Executor and Receiver updates the plugin data the 
        /// PolicyIteration is comapred
        /// with the policy data and then the data is updated accordingly.
        /// </summary>
        public long PolicyIteration { get; set; }

        #endregion Plugin Data

        /// <summary>
        /// The payload flush interval of which payload will be discarded from cache
        /// </summary>
        public double FlushInterval;
    }
}
