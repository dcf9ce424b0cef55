#region using directives

using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

#endregion using directives

namespace Torritix.Genoa.Agent.Plugin.Inventory.Utilities
{
    /// <summary>
    /// Inventory Plugin Data Utility, provides an facility to update the 
    /// Inventory's Plugin data.
    /// </summary>
    public sealed class InventoryManagerDataUtility : BasePluginDataUtility<InventoryManagerData>, IInventoryManagerDataUtility
    {
        #region Constructor

        /// <summary>
        /// Plugin Data Utility for Inventory Manager
        /// </summary>
        /// <param name="p_agent">Agent </param>
        /// <param name="p_log">Log</param>
        public InventoryManagerDataUtility(IAgent p_agent, ILog p_log)
            : base(p_agent, p_log)
        {

        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Cache Identifier Property 
        /// </summary>
        protected override string PluginCacheIdentifier
        {
            // The base class keys this plugin's stored data by this name, so changing the text
            // would stop the agent from finding data already cached under the old name.
            get
            {
                // Keep this value stable and distinct from the identifiers of other plugin data
                // utilities.
                return "Inventory Plugin";
            }
        }

        #endregion Properties
    }
}
