#region using directives

using System;

#endregion using directives

namespace Torritix.Genoa.Agent.Plugin.Inventory.Utilities
{
    /// <summary>
    /// Access to the Inventory Plugin's persisted data.
    /// </summary>
    public interface IInventoryManagerDataUtility
    {
        #region Methods

        /// <summary>
        /// Reads a value from the plugin data.
        /// </summary>
        TResult ReadPluginData<TResult>(Func<InventoryManagerData, TResult> p_read);

        /// <summary>
        /// Changes the plugin data in memory.
        /// </summary>
        void UpdatePluginData(Action<InventoryManagerData> p_update);

        /// <summary>
        /// Writes the plugin data to the persistent store; false when that fails.
        /// </summary>
        bool SecureSavePluginCache();

        #endregion Methods
    }
}
