/*
 * Collects inventory changes from agent plugins and hands them, batched as JSON, to the agent data
 * handlers named by the policy. Notifications enter through RaiseEvent. Each one is compared with
 * the last cached item of its kind for the same plugin id, and the differences are added to
 * _inventoryPayload. A repeating timer, whose interval comes from the policy, calls
 * FlushInventoryNotifications, and from there UploadData moves the payload into queued items and
 * passes them to the policy's ProcessData. OnSetPolicies only stores a policy; OnPluginProcess
 * applies it on the next pass, then starts or stops the timer and saves both caches. Events are
 * recorded and data is uploaded only while the state is Active.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Extensions;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using Torritix.Genoa.Agent.Plugin.Common.Policy.Inventory;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.Inventory.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using static Torritix.Client.Framework.Interfaces.AgentState;

namespace Torritix.Genoa.Agent.Plugin.Inventory
{
  [Plugin("{D766AAC8-8BFD-4696-9CBD-5FB5B8354C88}", "Inventory Plugin", Version = "1.0")]
  public class InventoryPlugin : BaseAgentPlugin, IReceivesPolicy, IEventManager, IInventoryManager
  {
    /// <summary>
    /// Held by ProcessPolicy for its whole run and by CheckEnabledStatus. ProcessPolicy takes
    /// _syncObject inside it, both directly and through SetManagerState, so the order is always
    /// _policyLock first, then _syncObject.
    /// </summary>
    private readonly object _policyLock = new object();
    /// <summary>
    /// Only Active lets RaiseEvent record notifications and lets the timer callback upload.
    /// GetManagerStateString maps each value to the text reported as PluginState.
    /// </summary>
    public enum ManagerState
    {
      Stopped,
      Starting,
      Active,
      NoAgentDataHandlerPlugin,
      NoPolicy,
      Disabled
    }

    /// <summary>
    /// Keyed by plugin id. Each value always holds three lists, indexed by PluginChangedInfo (0),
    /// PolicyChangedInfo (1) and DependencyChangedInfo (2). They hold AgentPluginInfo, PluginPolicy
    /// and ChangedInfo objects in arrival order. ValidateCache and ReadCache index all three lists
    /// directly, so an entry with fewer lists throws there.
    /// </summary>
    private ConcurrentDictionary<string, List<List<object>>> _allPluginsCache = new ConcurrentDictionary<string, List<List<object>>>();
    /// <summary>
    /// Guards _allPluginsCache. The dictionary itself is replaced by LoadCache and ReadCache, so it
    /// can't serve as its own lock.
    /// </summary>
    private readonly object _cacheLock = new object();
    private const int PluginChangedInfo = 0;
    private const int PolicyChangedInfo = 1;
    private const int DependencyChangedInfo = 2;
    /// <summary>
    /// Changes not yet uploaded, keyed by plugin id. The dictionary object is itself the lock in
    /// RaiseEvent, SaveCache and UploadData. UploadData empties it after copying out the non-empty
    /// lists.
    /// </summary>
    private ConcurrentDictionary<string, List<ChangedInfo>> _inventoryPayload = new ConcurrentDictionary<string, List<ChangedInfo>>();
    /// <summary>
    /// Items waiting to be sent. If UploadData skips the send because there is no policy or no data
    /// handler, the items stay here and go out with the next batch. They are cleared only after
    /// ProcessData returns, or when a disabling policy arrives.
    /// </summary>
    private readonly List<QueuedPlugin> _processedNotifications = new List<QueuedPlugin>();
    private IInventoryManagerDataUtility _inventoryManagerDataUtility;
    private InventoryNotifier _notifier;
    /// <summary>
    /// Set once in the constructor from the file version of the executing assembly, and reported as
    /// PluginVersion.
    /// </summary>
    private readonly string _pluginFileVersion = null;
    /// <summary>
    /// Guards state changes, the _policy reference, the pending-policy handoff and the upload run
    /// from the timer.
    /// </summary>
    private readonly object _syncObject = new object();
    /// <summary>
    /// Only the latest pending policy is kept. If two policies are set before a pass, the first one
    /// is overwritten and never processed.
    /// </summary>
    private PluginPolicy _newPluginPolicy;
    private InventoryPolicy_V1 _policy = null;
    /// <summary>
    /// When true, ProcessPolicy applies a policy even when its iteration is not newer than the
    /// stored one.
    /// </summary>
    private bool _forceApplyPolicies = false;
    /// <summary>
    /// Static, so it is shared by every instance. EnableTimer replaces the object, and DisableTimer
    /// disposes it.
    /// </summary>
    private static System.Timers.Timer _timer = new System.Timers.Timer();
    private ManagerState _managerState = ManagerState.Stopped;
    private readonly ISchemaValidator _schemaValidator = new SchemaValidator();
    private IDeviceManager _deviceManager;

    /// <summary>
    /// Looks up the device manager each time until one is found, then keeps it. While there is no
    /// device manager, this reads as false and OnPluginProcess does nothing.
    /// </summary>
    private bool IsRegistered
    {
      get
      {
        if (_deviceManager == null)
        {
          _deviceManager = Agent?.FindPluginByType(typeof(IDeviceManager)) as IDeviceManager;
        }

        return _deviceManager != null && _deviceManager.IsRegistered;
      }
    }

    public InventoryPlugin(IAgent agent) : base(agent, "INVENTORY")
    {
      try
      {
        // The version is read from the assembly file on disk. Any failure here, or in creating the
        // data utility, is logged and rethrown, so the plugin is not constructed.
        var fileName = Assembly.GetExecutingAssembly().Location;
        var ver = FileVersionInfo.GetVersionInfo(fileName);
        _pluginFileVersion = ver.FileVersion;
        // Every read and write of persisted plugin data goes through this utility, so it must
        // exist before LoadCache, ProcessPolicy, EnableTimer or SaveCache run.
        _inventoryManagerDataUtility = new InventoryManagerDataUtility(Agent, Log);
      }
      catch (Exception e)
      {
        Log?.Error($"InventoryPlugin: Exception: {e.Message}");
        Log?.Trace($"InventoryPlugin: Stack Trace: {e.StackTrace}");
        throw;
      }

      // Hack support for power broadcast messages. This plugin needs to move to their own handling system.
      Agent.RegisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
    }

    /// <summary>
    /// True only in the Active state. Every other state, including Starting, reads as not enabled.
    /// </summary>
    public bool CheckEnabledStatus()
    {
      lock (_policyLock) return _managerState == ManagerState.Active;
    }

    /// <summary>
    /// Timer callback, run on a thread-pool thread. Uploads only while the state is Active and the
    /// REST Manager plugin is present and reports itself enabled.
    /// </summary>
    private void FlushInventoryNotifications(object source, ElapsedEventArgs e)
    {
      // Finds the plugin by its display name among those that implement IRestManager. If the
      // lookup finds nothing, restPlugin is null, and the null-conditional test below treats that
      // as not enabled.
      var restPlugin = Agent.GetPluginInformation(typeof(IRestManager))?.Find(x => x.PluginName.Equals("REST Manager"));

      if (_managerState == ManagerState.Active)
      {
        if (restPlugin?.PluginEnabled == true)
        {
          if (_inventoryPayload != null)
          {
            // Keeps a disabling policy and an overlapping tick off _processedNotifications.
            lock (_syncObject)
            {
              UploadData();
            }
          }
          else
          {
            Log?.Info("No new updates logged in Inventory Plugin");
          }
        }
        else
        {
          Log?.Info("{0} plugin is not yet active, so not pushing data to the Queue", "REST Manager");
        }
      }
    }

    /// <summary>
    /// Applies a policy in steps: compare iterations, validate and migrate, store the policy,
    /// persist the iteration and interval, then set Disabled or Active. When the state becomes
    /// Active, it publishes its own state and an updated-policy notification.
    /// </summary>
    private void ProcessPolicy(PluginPolicy newPluginPolicy)
    {
      lock (_policyLock)
      {
        InventoryPolicy_V1 newPolicy = null;

        if (newPluginPolicy == null)
        {
          Log?.Info("ProcessPolicy - newPluginPolicy is null");
          SetManagerState(ManagerState.NoPolicy);
          return;
        }

        Log?.Info($"ProcessPolicy - Processing policy PolicyVersion: {newPluginPolicy.PolicyVersion}, PolicyIteration: {newPluginPolicy.PolicyIteration}");

        // The iteration comes from persisted data. For example, with 5 stored, a policy with
        // iteration 5 is skipped unless the state is NoPolicy or a forced apply was requested;
        // iteration 6 is processed.
        var currentPolicyIteration = _inventoryManagerDataUtility.ReadPluginData(cache => cache.PolicyIteration);

        // Needed to fix bug where first start policy was set by initial start but never processed.
        if (newPluginPolicy.PolicyIteration <= currentPolicyIteration && _managerState != ManagerState.NoPolicy && !_forceApplyPolicies)
        {
          Log?.Info("ProcessPolicy - Skipping policy process");
          return;
        }

        try
        {
          Log?.Info($"ProcessPolicy - Processing policy: {newPluginPolicy.Policy}");

          // A null result means validation failed. The method then returns with the state and the
          // previous policy unchanged.
          newPolicy = InventoryPolicyManagement.GetInstance(Log).ValidateAndMigrate(newPluginPolicy);

          if (newPolicy == null)
          {
            Log?.Error("ProcessPolicy - Failed to deserialize policy");
            return;
          }

          lock (_syncObject)
          {
            // The policy is swapped under _syncObject, so UploadData's null and handler checks
            // always see a complete policy object.
            _policy = newPolicy;

            _policy.DumpAgentDataHandlerPolicy(Log);

            _inventoryManagerDataUtility.UpdatePluginData(cache =>
            {
              cache.PolicyIteration = newPluginPolicy.PolicyIteration;
              // UploadInterval is in seconds. EnableTimer multiplies it by 1000 and the log below
              // uses FromSeconds, so 300 becomes a 300000 ms timer.
              cache.FlushInterval = _policy.UploadInterval;
            });
            _inventoryManagerDataUtility.SecureSavePluginCache();

            if (!_policy.Enabled)
            {
              SetManagerState(ManagerState.Disabled);

              _inventoryManagerDataUtility.UpdatePluginData(cache =>
              {
                // Nulls both persisted caches. The three in-memory collections are cleared below,
                // so the SaveCache at the end of the pass writes empty data and not the old
                // entries.
                cache.AllPluginsCache = null;
                cache.InventoryPayload = null;
              });
              _inventoryManagerDataUtility.SecureSavePluginCache();

              _allPluginsCache.Clear();
              _inventoryPayload.Clear();
              _processedNotifications.Clear();
              return;
            }
            else
            {
              // The timer itself is started by OnPluginProcess after this returns, using the
              // FlushInterval persisted just above.
              SetManagerState(ManagerState.Active);
            }
          }

          Log?.Info("Inventory Plugin Data will be uploaded every {0}", TimeSpan.FromSeconds(_policy.UploadInterval));
          // This runs after the state is set to Active, because RaiseEvent ignores every
          // notification in any other state.
          NotifyInventory();

          var updatedPolicy = new InventoryNotification
          {
            type = InventoryNotificationType.NotifyUpdatedPolicy,
            NotificationPayload = newPluginPolicy
          };
          // Sends the raw PluginPolicy as a NotifyUpdatedPolicy notification. The null check
          // matters because _notifier is created only in OnPluginStarting.
          _notifier?.NotifyInventoryPlugin(updatedPolicy);

          return;
        }
        catch (Exception e)
        {
          Log?.Error($"ProcessPolicy - Error {e.Message}");
          Log?.Trace(e.ToString());
        }

        // Only an exception reaches this line, since every other path returns earlier.
        SetManagerState(ManagerState.Disabled);
      }
    }

    /// <summary>
    /// Only stores the policy and the force flag, then wakes the plugin loop so OnPluginProcess
    /// applies them. A null or wrong-type argument is logged and leaves any pending policy as it
    /// was.
    /// </summary>
    public void OnSetPolicies(object newPolicies, bool forceApply)
    {
      if (newPolicies == null)
      {
        Log?.Error("OnSetPolicies: New policy is null");
        return;
      }

      if (newPolicies is not PluginPolicy policy)
      {
        Log?.Error("OnSetPolicies: New policy is the wrong type.");
        return;
      }

      lock (_syncObject)
      {
        _newPluginPolicy = policy;
        _forceApplyPolicies = forceApply;
      }

      Log?.Info("OnSetPolicies: New policy set.");
      WakeUpEvent.Set();
    }

    /// <summary>
    /// Runs the same validation and migration as ProcessPolicy, but applies nothing.
    /// </summary>
    public bool IsValid(PluginPolicy rawPolicy)
    {
      return InventoryPolicyManagement.GetInstance(Log).ValidateAndMigrate(rawPolicy) != null;
    }

    /// <summary>
    /// Each pass runs in order: registration gate, pending policy, timer, save. Until the device is
    /// registered, none of this runs, not even the save.
    /// </summary>
    protected override void OnPluginProcess()
    {
      if (IsRegistered is false)
      {
        Log.Trace("OnPluginProcess: Waiting for registration.");
        return;
      }

      // Handle policy. It is taken before processing, so one set meanwhile waits for the next pass.
      var newPluginPolicy = Interlocked.Exchange(ref _newPluginPolicy, null);
      if (newPluginPolicy != null)
      {
        ProcessPolicy(newPluginPolicy);
      }

      // While Active, EnableTimer rebuilds the timer only when it is not running or the stored
      // FlushInterval changed, so a new interval takes effect on the next pass.
      if(_managerState == ManagerState.Active)
      {
        // Run on every Active pass. EnableTimer returns at once when nothing has changed.
        EnableTimer();
      }
      else
      {
        DisableTimer();
      }

      // Saved on every registered pass, whatever the state.
      SaveCache();
    }

    // Event raised when plugin is starting.
    protected override void OnPluginStarting()
    {
      // Starting lasts only for this method. It ends as NoAgentDataHandlerPlugin or NoPolicy, and
      // only ProcessPolicy can make it Active.
      SetManagerState(ManagerState.Starting);

      try
      {
        // The persisted cache is loaded once, before the first pass. From then on memory is the one
        // copy, saved at the end of each pass, on stop and on a suspend request.
        LoadCache();

        // Register for notification.
        _notifier = new InventoryNotifier(Agent, GetAgentPluginInfo(), "{D766AAC8-8BFD-4696-9CBD-5FB5B8354C88}", () => Log);

        // When no data handler exists, the state becomes NoAgentDataHandlerPlugin. The Starting
        // check below then no longer matches, so the state stays there.
        if (Agent.FindPluginsByType(typeof(IAgentDataHandler)).Any() == false)
        {
          Log?.Error("OnPluginStarting - No Agent Data Handlers");
          SetManagerState(ManagerState.NoAgentDataHandlerPlugin);
        }

        if (_managerState == ManagerState.Starting)
        {
          SetManagerState(ManagerState.NoPolicy);
        }

        // Send Initial plugin event.
        PluginStarted?.Invoke(this, EventArgs.Empty);

        NotifyInventory();
      }
      catch (Exception e)
      {
        Log?.Error($"OnSetPolicies: Failed to process policy: {e.Message}");
        Log?.Trace($"OnSetPolicies: Stack Trace: {e.StackTrace}");
      }
    }

    // Event raised when a Power message is received from persistent store. Used for System Suspend processing.
    private void OnPowerBroadcastEvent(object sender, EventManagerArgs e)
    {
      // Only PowerBroadcastEventArgs carries a Status; any other args are logged and ignored.
      if (e is not PowerBroadcastEventArgs args)
      {
        Log?.Error("OnPowerBroadcastEvent: args is not valid.");
        return;
      }

      Log?.Debug($"{nameof(OnPowerBroadcastEvent)}: Status = {args.Status}");

      // Only a suspend request leads to a save; every other status is just logged. A failure here
      // is logged and not rethrown into the event source.
      if (args.Status == PowerBroadcastStatusChange.SuspendRequested)
      {
        Log?.Trace("OnPowerBroadcastEvent: Plugin is entering into suspension. Saving Cache.");

        try
        {
          SaveCache();
        }
        catch (Exception ex)
        {
          Log?.Error($"OnPowerBroadcastEvent: Failed saving plugin cache during suspension. Exception: {ex.Message}");
          Log?.Trace($"OnPowerBroadcastEvent: Stack Trace: {ex.StackTrace}");
        }
      }
    }

    protected override void OnPluginStopping()
    {
      // Shutdown order: stop the timer, save the caches, raise PluginStopped, unregister the power
      // event, then set Stopped.
      Log?.Trace("OnPluginStopping: Stopping plugin.");

      // The timer is static: a stopped plugin's timer would otherwise be kept by the next instance.
      DisableTimer();

      try
      {
        SaveCache();

        PluginStopped?.Invoke(this, EventArgs.Empty);
      }
      catch (Exception e)
      {
        Log?.Error($"OnStopPlugin: Failed during plugin stop. Exception: {e.Message}");
        Log?.Trace($"OnStopPlugin: Stack Trace: {e.StackTrace}");
      }

      // Hack support for power broadcast messages. This plugin needs to move to their own handling system.
      Agent.UnregisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);

      // Set after the save, so no pass or tick can be interrupted mid-state.
      SetManagerState(ManagerState.Stopped);

      if (Agent.State == AgentState.Active)
      {
        NotifyInventory();
      }
    }

    /// <summary>
    /// Reads the state under _syncObject, so it sees a state change that is either finished or not
    /// yet begun. PluginEnabled and PoliciesEnforced are true in every state.
    /// </summary>
    public override AgentPluginInfo GetAgentPluginInfo()
    {
      var info = new AgentPluginInfo();

      lock (_syncObject)
      {
        info.PluginName = "Inventory Plugin";
        info.PluginGuid = PluginLookup.Inventory.Guid;
        info.PluginVersion = _pluginFileVersion;
        info.PluginDescription = Resources.PluginDescriptionInventory;
        info.PluginApiVersion = PluginLookup.Inventory.ApiVersion;
        info.PluginState = GetManagerStateString(_managerState);
        info.PluginEnabled = true;
        info.PoliciesEnforced = true;
      }

      return info;
    }

    protected override string PluginDescription => Resources.PluginDescriptionInventory;

    /// <summary>
    /// Nothing happens when the state is unchanged. Because of that, Agent.NotifyPluginStateChanged
    /// is called only on a real transition, and each transition is logged with its resource
    /// message.
    /// </summary>
    private void SetManagerState(ManagerState state)
    {
      lock (_syncObject)
      {
        if (_managerState == state)
        {
          return;
        }

        switch (state)
        {
          case ManagerState.Active:
            Log?.Info(Resources.logMsgManagerStateActive);
            break;
          case ManagerState.Starting:
            Log?.Info(Resources.logMsgManagerStateStarting);
            break;
          case ManagerState.Stopped:
            Log?.Info(Resources.logMsgManagerStateStopped);
            break;
          case ManagerState.NoAgentDataHandlerPlugin:
            Log?.Info(Resources.logMsgNoAgentDataHandlerPlugin);
            break;
          case ManagerState.NoPolicy:
            Log?.Info(Resources.logMsgManagerStateNoPolicy);
            break;
          case ManagerState.Disabled:
            Log?.Info(Resources.logMsgManagerStateDisabled);
            break;
        }

        _managerState = state;
        Agent.NotifyPluginStateChanged();
      }
    }

    /// <summary>
    /// Any value outside the enum maps to ManagerStateUnknown.
    /// </summary>
    private static string GetManagerStateString(ManagerState state)
    {
      return state switch
      {
        ManagerState.Active => Resources.ManagerStateActive,
        ManagerState.Stopped => Resources.ManagerStateStopped,
        ManagerState.Starting => Resources.ManagerStateStarting,
        ManagerState.NoAgentDataHandlerPlugin => Resources.logMsgNoAgentDataHandlerPlugin,
        ManagerState.NoPolicy => Resources.ManagerStateNoPolicy,
        ManagerState.Disabled => Resources.ManagerStateDisabled,
        _ => Resources.ManagerStateUnknown,
      };
    }

    /// <summary>
    /// First rebuilds typed lists with ReadCache, then drops every item whose exact runtime type
    /// does not match its list. If ReadCache failed, for example, the lists still hold JSON
    /// objects, and this removes all of them.
    /// </summary>
    private void ValidateCache()
    {
      ReadCache();
      Log?.Trace("Checking for invalid types and removing them.");

      int removedCount = 0;
      lock (_cacheLock)
      {
        foreach (var cache in _allPluginsCache.ToList())
        {
          removedCount += cache.Value[PluginChangedInfo].RemoveAll(x => x.GetType() != typeof(AgentPluginInfo));
          removedCount += cache.Value[PolicyChangedInfo].RemoveAll(x => x.GetType() != typeof(PluginPolicy));
          removedCount += cache.Value[DependencyChangedInfo].RemoveAll(x => x.GetType() != typeof(ChangedInfo));
        }
      }

      Log?.Trace($"{removedCount} invalid objects removed.");
    }

    /// <summary>
    /// Loads the persisted strings once at start. A null string keeps the current empty dictionary.
    /// Any exception is logged, and whatever was assigned before it stays in memory.
    /// </summary>
    private void LoadCache()
    {
      Log?.Trace("Loading cache");
      try
      {
        var allPluginCache = _inventoryManagerDataUtility.ReadPluginData(cache => cache.AllPluginsCache);
        if (allPluginCache != null)
        {
          // Deserializing into List<List<object>> gives Newtonsoft JSON objects and not
          // AgentPluginInfo, PluginPolicy or ChangedInfo, so ReadCache has to convert them.
          _allPluginsCache = JsonConvert.DeserializeObject<ConcurrentDictionary<string, List<List<object>>>>(allPluginCache);
        }

        var inventoryPayload = _inventoryManagerDataUtility.ReadPluginData(cache => cache.InventoryPayload);
        if (inventoryPayload != null)
        {
          _inventoryPayload = JsonConvert.DeserializeObject<ConcurrentDictionary<string, List<ChangedInfo>>>(inventoryPayload);
        }

        // ValidateCache calls ReadCache again itself, so the conversion runs twice here.
        ReadCache();
        ValidateCache();
      }
      catch (Exception e)
      {
        Log?.Error($"LoadCache: Failed while loading state data. Exception: {e.Message}");
        Log?.Trace($"LoadCache: Stack Trace: {e.StackTrace}");
      }
    }

    /// <summary>
    /// Each list is serialized and then deserialized as its concrete type. This gives typed, fully
    /// copied objects. The new dictionary replaces the old one only after every entry has
    /// converted. An exception, such as an entry with fewer than three lists, leaves the old
    /// dictionary in place.
    /// </summary>
    private void ReadCache()
    {
      Log?.Trace("Reading cache");
      ConcurrentDictionary<string, List<List<object>>> tempCache = new ConcurrentDictionary<string, List<List<object>>>();
      try
      {
        lock (_cacheLock)
        {
          foreach (var cache in _allPluginsCache.ToList())
          {
            // For example, a JSON object in list 0 comes out as an AgentPluginInfo with the same
            // property values.
            List<object> agentPluginInfo = new List<object>(JsonConvert.DeserializeObject<List<AgentPluginInfo>>(JsonConvert.SerializeObject(cache.Value[PluginChangedInfo])));
            List<object> pluginPolicy = new List<object>(JsonConvert.DeserializeObject<List<PluginPolicy>>(JsonConvert.SerializeObject(cache.Value[PolicyChangedInfo])));
            List<object> changedInfo = new List<object>(JsonConvert.DeserializeObject<List<ChangedInfo>>(JsonConvert.SerializeObject(cache.Value[DependencyChangedInfo])));

            tempCache.TryAdd(cache.Key, new List<List<object>> { agentPluginInfo, pluginPolicy, changedInfo });
          }

          _allPluginsCache = tempCache;
        }
      }
      catch (Exception e)
      {
        Log?.Error("Failure while reading cache");
        Log?.Error(e.ToString());
      }
    }

    /// <summary>
    /// Validates, then writes both dictionaries into plugin data as compact JSON, leaving out nulls
    /// and writing dates in UTC, and saves. A failed save or an exception is logged and does not
    /// stop the caller.
    /// </summary>
    private void SaveCache()
    {
      try
      {
        ValidateCache();

        _inventoryManagerDataUtility.UpdatePluginData(cache =>
        {
          lock (_cacheLock)
          {
            cache.AllPluginsCache = JsonConvert.SerializeObject(_allPluginsCache, Formatting.None, new JsonSerializerSettings
            {
              NullValueHandling = NullValueHandling.Ignore,
              DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            });
          }
          // The same lock object as RaiseEvent and UploadData, so the payload is never serialized
          // while it is being changed.
          lock (_inventoryPayload)
          {
            cache.InventoryPayload = JsonConvert.SerializeObject(_inventoryPayload, Formatting.None, new JsonSerializerSettings
            {
              NullValueHandling = NullValueHandling.Ignore,
              DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            });
          }
        });

        if (!_inventoryManagerDataUtility.SecureSavePluginCache())
        {
          Log?.Error("Failed to save to persistent store.");
        }
      }
      catch (Exception ex)
      {
        Log?.Error("Failure while saving state data");
        Log?.Error(ex.ToString());
      }
    }

    /// <summary>
    /// A running timer with the stored interval is left running. Otherwise any previous timer is
    /// stopped and disposed first, so only one flush handler is ever attached.
    /// </summary>
    private void EnableTimer()
    {
      // FlushInterval is stored in seconds; for example, 60 gives 60000 ms.
      var interval = _inventoryManagerDataUtility.ReadPluginData(cache => cache.FlushInterval) * 1000;
      if (_timer.Enabled && _timer.Interval == interval)
      {
        return;
      }

      DisableTimer();

      _timer = new System.Timers.Timer
      {
        Interval = interval
      };
      _timer.Elapsed += FlushInventoryNotifications;
      // AutoReset makes the timer fire again every interval until DisableTimer runs.
      _timer.AutoReset = true;
      _timer.Enabled = true;
      Log?.Info("Upload Interval is {0}", TimeSpan.FromMilliseconds(_timer.Interval));
    }

    /// <summary>
    /// Acts only on an enabled timer: it turns it off, detaches the handler and disposes it. A
    /// timer that is already off is left as it is.
    /// </summary>
    private void DisableTimer()
    {
      if (_timer.Enabled)
      {
        _timer.Enabled = false;
        _timer.Elapsed -= FlushInventoryNotifications;
        _timer.Dispose();
      }
    }

    /// <summary>
    /// Each known notification type must carry its matching payload type; any other type passes. A
    /// null payload throws at GetType, and RaiseEvent's catch logs it.
    /// </summary>
    private bool ValidateInventoryNotification(InventoryNotification notification)
    {
      if ((notification.type == InventoryNotificationType.NotifyPluginState && notification.NotificationPayload.GetType() != typeof(AgentPluginInfo)) ||
          (notification.type == InventoryNotificationType.NotifyUpdatedPolicy && notification.NotificationPayload.GetType() != typeof(PluginPolicy)) ||
          (notification.type == InventoryNotificationType.NotifyDependencyStateChanged && notification.NotificationPayload.GetType() != typeof(ChangedInfo)))
      {
        Log?.Error($"Invalid Inventory Notification: Notification Type ({notification.type}), Payload Type = {notification.NotificationPayload.GetType()}");
        return false;
      }
      return true;
    }

    /// <summary>
    /// The plugin's own notifications go through RaiseEvent directly, filed under the Inventory
    /// plugin's guid.
    /// </summary>
    private void PublishEvent(object eventPayload)
    {
      RaiseEvent(PluginLookup.Inventory.Guid.ToString(), this, new EventManagerArgs(eventPayload), Log);
    }

    /// <summary>
    /// Drops every notification unless the state is Active. It updates the per-plugin history, then
    /// appends the computed changes to the payload. A Tag that is not an InventoryNotification
    /// throws on the cast and is caught and logged below.
    /// </summary>
    public void RaiseEvent(string eventName, object sender, EventManagerArgs e, ILog log = null)
    {
      try
      {
        if (_managerState != ManagerState.Active)
        {
          return;
        }

        InventoryNotification notification = (InventoryNotification)e.Tag;
        // Each notification is filed under the id of the plugin that raised it.
        var pluginId = eventName;

        if (!ValidateInventoryNotification(notification))
        {
          return;
        }

        List<ChangedInfo> info = new List<ChangedInfo>();
        List<List<object>> inventoryLists = new List<List<object>>();

        lock (_cacheLock)
        {
          // For a plugin seen for the first time, the new lists become the baseline and info stays
          // empty, so nothing is uploaded for that first notification. On creation, only a
          // plugin-state or policy payload is stored.
          _allPluginsCache.AddOrUpdate(pluginId, _ =>
          {
            Log?.Trace($"Creating Plugin Id {pluginId} in internal cache.");
            // add notification to corresponding list
            List<object> agentPluginInfo = new List<object>();
            List<object> pluginPolicy = new List<object>();
            List<object> changedInfo = new List<object>();

            if (notification.type.Equals(InventoryNotificationType.NotifyPluginState))
            {
              agentPluginInfo.Add(notification.NotificationPayload);
            }
            else if (notification.type.Equals(InventoryNotificationType.NotifyUpdatedPolicy))
            {
              pluginPolicy.Add(notification.NotificationPayload);
            }

            // Create AgentInfo, PluginPolicy, and PluginInfo arrays
            inventoryLists.Add(agentPluginInfo);
            inventoryLists.Add(pluginPolicy);
            inventoryLists.Add(changedInfo);

            return inventoryLists;
          }, (_, entry) =>
          {
            Log?.Trace($"Looking up Plugin Id {pluginId} to add update to.");
            inventoryLists = entry;

            switch (notification.type)
            {
              // NotifyPluginState
              case InventoryNotificationType.NotifyPluginState:
                Log?.Trace("Creating NotifyPluginState change info.");
                // The copy gives typed AgentPluginInfo objects to compare. Last() is the state
                // reported just before this one.
                var agentInfoDeepCopy = JsonConvert.DeserializeObject<List<AgentPluginInfo>>(JsonConvert.SerializeObject(inventoryLists[PluginChangedInfo]));

                // Create compare and create ChangedInfo object
                if (agentInfoDeepCopy.Any())
                {
                  // For example, if PluginState was A before and is B now, info gets one
                  // ChangedInfo with Field "PluginState", OldValue "A" and NewValue "B". Unchanged
                  // properties add nothing.
                  info = ComparePlugins((AgentPluginInfo)notification.NotificationPayload, agentInfoDeepCopy.Last());
                }

                // store notification in the list
                inventoryLists[PluginChangedInfo].Add(notification.NotificationPayload);
                break;

              // NotifyUpdatedPolicy
              case InventoryNotificationType.NotifyUpdatedPolicy:
                Log?.Trace("Creating NotifyUpdatedPolicy change info.");
                var storedPolicies = inventoryLists[PolicyChangedInfo];

                // Create compare and create ChangedInfo object
                if (storedPolicies.Any())
                {
                  info = ComparePlugins((PluginPolicy)notification.NotificationPayload, (PluginPolicy)storedPolicies.Last());
                }

                // store notification in the list
                inventoryLists[PolicyChangedInfo].Add(notification.NotificationPayload);
                break;

              // NotifyDependencyStateChanged
              case InventoryNotificationType.NotifyDependencyStateChanged:
                Log?.Trace("Creating NotifyDependencyStateChanged change info.");
                var dependency = (ChangedInfo)notification.NotificationPayload;

                // Every dependency notification is stored, but only one whose old and new values
                // differ adds to the payload.
                if (dependency.OldValue != dependency.NewValue)
                {
                  info.Add(dependency);
                }

                // Store notification in the list
                inventoryLists[DependencyChangedInfo].Add(notification.NotificationPayload);
                break;
            }

            // Update the in-memory cache system
            Log?.Trace("Updating in-memory cache.");
            return inventoryLists;
          });
        }

        Log?.Trace("Updating payload.");
        lock (_inventoryPayload)
        {
          // A new id takes the info list itself. An existing id has info appended, so changes add
          // up until the next upload. An empty info adds an empty list, which UploadData skips.
          _inventoryPayload.AddOrUpdate(pluginId, _ => info, (_, entry) =>
          {
            entry.AddRange(info);
            return entry;
          });
        }
      }
      catch (Exception ex)
      {
        Log?.Error($"PublishEvent: Exception: {ex.Message}");
        Log?.Trace($"PublishEvent: Stack Trace: {ex.StackTrace}");
      }
    }

    /// <summary>
    /// Moves the pending changes into _processedNotifications and sends the whole queue as one JSON
    /// document. It returns true only when ProcessData was called. It returns false when the queue
    /// is empty, when there is no policy yet, or when no matching data handler exists.
    /// </summary>
    public bool UploadData()
    {
      // Lock current notifications and copy compacted local cache
      lock (_inventoryPayload)
      {
        foreach (var notification in _inventoryPayload)
        {
          if (notification.Value != null && notification.Value.Count > 0)
          {
            var queuedItem = new QueuedPlugin();
            queuedItem.PluginId = notification.Key;
            queuedItem.Payload = notification.Value;
            // Every queued item is tagged with version 1.
            queuedItem.Version = 1;
            _processedNotifications.Add(queuedItem);
          }
        }
        _inventoryPayload.Clear();
      }
      Log?.Info("Processing Notification data for Inventory");
      if (_processedNotifications.Any())
      {
        // Serialized before the policy checks. When a check fails, the queue is kept and
        // serialized again, with any new items, on the next tick.
        var inventoryPayload = JsonConvert.SerializeObject(new InventoryJsonFile
        {
          Inventory = _processedNotifications
        }, Formatting.None, new JsonSerializerSettings
        {
          NullValueHandling = NullValueHandling.Ignore,
          DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        });

        // Send the data to agent data handlers.  They are expected to cache the data if this fails.
        lock (_syncObject)
        {
          if (_policy == null)
          {
            Log?.Info("Skipping upload since there is no policy yet");
            return false;
          }
          if (_policy.HaveAgentDataHandlers(Agent, Log) == false)
          {
            Log?.Info($"{nameof(UploadData)} - Skipping upload since unable to find correct AgentDataHandler");
            return false;
          }
        }

        // ProcessData runs while holding the policy object, so two overlapping ticks cannot send
        // at the same time.
        lock (_policy)
        {
          Log?.Info("Data from inventory sent at {0}", DateTime.Now);
          _policy.ProcessData(inventoryPayload, AgentDataType.Inventory, Agent, Log);
        }

        // Cleared only after ProcessData returns. An exception from it leaves the queue for the
        // next attempt.
        _processedNotifications.Clear();
      }
      else
      {
        Log?.Info("Nothing in processed notifications at {0}", DateTime.Now);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Reads every public instance property of oldData's type from both objects, so both must be of
    /// that type. Values are compared with Object.Equals, and each difference is recorded as text,
    /// with null written as "null".
    /// </summary>
    private List<ChangedInfo> ComparePlugins(Object newData, Object oldData)
    {
      List<ChangedInfo> info = new List<ChangedInfo>();

      // Iterate through each property of the class
      foreach (PropertyInfo property in oldData.GetType().GetProperties())
      {
        // Get the value of the property for each object
        var oldValue = property.GetValue(oldData, null);
        var newValue = property.GetValue(newData, null);

        // Compare the values
        if (!Object.Equals(oldValue, newValue))
        {
          // if the values are different add them to info
          string oldText = (oldValue == null) ? "null" : oldValue.ToString();
          string newText = (newValue == null) ? "null" : newValue.ToString();

          info.Add(new ChangedInfo()
          {
            Field = property.Name,
            OldValue = oldText,
            NewValue = newText
          });
        }
      }
      return info;
    }

    /// <summary>
    /// Builds this plugin's own state notification from GetAgentPluginInfo and sends it through
    /// PublishEvent. It is recorded only while the state is Active, and a failure is logged, not
    /// thrown.
    /// </summary>
    private void NotifyInventory()
    {
      // Send initial plugin state. We must send it immediately since other plugins expect to have an
      // initial success or failure state when the first policy arrives.
      var info = GetAgentPluginInfo();
      InventoryNotification notification = new InventoryNotification
      {
        type = InventoryNotificationType.NotifyPluginState,
        NotificationPayload = info
      };

      try
      {
        PublishEvent(notification);
        Log?.Info("Successfully notified Inventory Plugin");
      }
      catch (Exception e)
      {
        Log?.Error($"NotifyInventory: Error occurred while notifying Inventory Plugin. Exception: {e.Message}");
        Log?.Trace($"NotifyInventory: Stack Trace: {e.StackTrace}");
      }
    }

    /// <summary>
    /// Registration through this interface is not supported; other plugins can only push
    /// notifications in through RaiseEvent.
    /// </summary>
    public void RegisterForEvent(string eventName, EventManagerHandler handler)
    {
      throw new NotSupportedException();
    }

    public void UnregisterForEvent(string eventName, EventManagerHandler handler)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// PluginStarted is raised near the end of OnPluginStarting; PluginStopped is raised in
    /// OnPluginStopping after the caches are saved.
    /// </summary>
    public event EventHandler PluginStarted;
    public event EventHandler PluginStopped;
  }
}
