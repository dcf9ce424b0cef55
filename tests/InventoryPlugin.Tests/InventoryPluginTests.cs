/*
 * xUnit tests that drive the inventory plugin through Host. They cover the states at start and
 * stop, how policies are applied and in what order, reports from other plugins, uploads to the
 * named data handler, and records that outlive a restart or a suspend. Most tests reach Active
 * through StartActive, then set policies or report. Because changes are applied on the plugin's
 * thread, they then wait on the plugin's state, a log line, the REST Manager's last payload or the
 * stored file.
 */
using Newtonsoft.Json;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy.Inventory;
using Torritix.Genoa.Agent.Plugin.Inventory.Utilities;
using Xunit;

namespace InventoryPluginTests
{
    public class StartTests
    {
        [Fact]
        public void StartGoesToNoPolicyAndStopToStopped()
        {
            using var host = new Host();
            bool started = false, stopped = false;
            host.Plugin.PluginStarted += (_, _) => started = true;
            host.Plugin.PluginStopped += (_, _) => stopped = true;

            // OnPluginStarting runs inside Start, so the state and PluginStarted can be checked as
            // soon as Start returns. With no policy yet, the state is NoPolicy.
            host.Agent.Start();
            Assert.Equal("NoPolicy", host.State);
            Assert.True(started);

            // Stop joins the plugin thread before OnPluginStopping, so Stopped is already set when
            // Stop returns.
            host.Agent.Stop();
            Assert.Equal("Stopped", host.State);
            Assert.True(stopped);
        }

        [Fact]
        public void StartWithoutDataHandlerReportsIt()
        {
            // With no IAgentDataHandler plugin present, the state names the missing handler right
            // after Start.
            using var host = new Host(withRest: false);
            host.Agent.Start();
            Assert.Equal("No agent data handler plugin", host.State);
        }
    }

    public class PolicyTests
    {
        /// <summary>
        /// This policy names no handlers, yet it still validates, since validation asks only for a
        /// positive UploadInterval.
        /// </summary>
        private const string Disabled = "{\"Enabled\":false,\"UploadInterval\":3600}";

        [Fact]
        public void ValidPolicyActivatesAndIsPersisted()
        {
            using var host = new Host().StartActive();
            Assert.True(host.Plugin.CheckEnabledStatus());

            // A fresh utility over the same agent reads the stored cache. FlushInterval carries
            // the policy's UploadInterval of 3600.
            var stored = new InventoryManagerDataUtility(host.Agent, null);
            Assert.Equal(1, stored.ReadPluginData(cache => cache.PolicyIteration));
            Assert.Equal(3600, stored.ReadPluginData(cache => cache.FlushInterval));
        }

        [Fact]
        public void PolicyOfStoredIterationIsSkipped()
        {
            using var host = new Host().StartActive();
            // Iteration 1 is already stored, so the disabling policy is ignored. The sleep gives a
            // pass time to act before the test checks that nothing changed.
            host.SetPolicy(1, Disabled);
            Thread.Sleep(500);
            Assert.Equal("Active", host.State);
        }

        [Fact]
        public void DisabledPolicyDisables()
        {
            using var host = new Host().StartActive();
            // A higher iteration is applied even though it turns the plugin off.
            host.SetPolicy(2, Disabled);
            Host.WaitFor(() => host.State == "Disabled");
            Assert.False(host.Plugin.CheckEnabledStatus());
        }

        [Fact]
        public void PolicySetWhileOneIsAppliedIsAppliedNext()
        {
            using var log = new LogWatch();
            using var host = new Host();
            // The handler runs when the plugin logs that policy 1 made it active, so policy 2
            // arrives during that apply. The test passes only if policy 2 is applied afterwards
            // and not lost.
            log.OnLine = line =>
            {
                if (line.EndsWith("Inventory Plugin is active."))
                {
                    host.SetPolicy(2, Disabled);
                }
            };
            host.Agent.Start();
            host.SetPolicy(1);
            Host.WaitFor(() => host.State == "Disabled");
        }

        [Fact]
        public void BrokenPolicyIsInvalid()
        {
            using var host = new Host();
            // Both policies carry the supported version, so only the JSON text decides the result:
            // the truncated one fails to parse.
            Assert.True(host.Plugin.IsValid(new PluginPolicy { PolicyVersion = InventoryPolicyManagement.SupportedPolicyVersion, Policy = Host.Policy }));
            Assert.False(host.Plugin.IsValid(new PluginPolicy { PolicyVersion = InventoryPolicyManagement.SupportedPolicyVersion, Policy = "{\"Enabled\":true,\"UploadInterval\":" }));
        }

        [Fact]
        public void NothingIsProcessedUntilRegistered()
        {
            // Passes every 0.1 s. While the device manager is unregistered, the set policy has no
            // effect; once registration is turned on, it is applied.
            using var host = new Host(passSeconds: 0.1);
            host.Device.IsRegistered = false;
            host.Agent.Start();
            host.SetPolicy(1);
            Thread.Sleep(500);
            Assert.Equal("NoPolicy", host.State);

            host.Device.IsRegistered = true;
            Host.WaitFor(() => host.State == "Active");
        }
    }

    public class NotificationTests
    {
        [Fact]
        public void StateReportsAreFiledUnderTheReportingPlugin()
        {
            using var host = new Host().StartActive();
            // The Active-then-Disabled pair becomes one record of PluginState with its old and new
            // values, filed under Other's id.
            host.ReportStateChange();

            var queued = Assert.Single(host.Upload());
            Assert.Equal(Host.Other, queued.PluginId);
            var change = Assert.Single(queued.Payload);
            Assert.Equal(("PluginState", "Active", "Disabled"), (change.Field, change.OldValue, change.NewValue));
        }

        [Fact]
        public void OnlyChangedDependenciesOfTheRightTypeAreRecorded()
        {
            using var host = new Host().StartActive();
            // Only the last report is recorded. The first AgentPluginInfo gives no record on its
            // own, the second has equal values, and the third sends a ChangedInfo under the
            // plugin-state type.
            host.Report(Host.Other, InventoryNotificationType.NotifyPluginState, new AgentPluginInfo { PluginName = "Foo" });
            host.Report(Host.Other, InventoryNotificationType.NotifyDependencyStateChanged, new ChangedInfo { Field = "Same", OldValue = "1", NewValue = "1" });
            host.Report(Host.Other, InventoryNotificationType.NotifyPluginState, new ChangedInfo { Field = "WrongType", OldValue = "1", NewValue = "2" });
            host.Report(Host.Other, InventoryNotificationType.NotifyDependencyStateChanged, new ChangedInfo { Field = "Driver", OldValue = "1", NewValue = "2" });

            var change = Assert.Single(Assert.Single(host.Upload()).Payload);
            Assert.Equal("Driver", change.Field);
        }

        [Fact]
        public void ReportsDuringSavesAreAllKept()
        {
            // Each pass saves, and so rereads, the cache while the reports arrive.
            using var host = new Host(passSeconds: 0.001).StartActive();
            // 500 reports arrive in parallel.
            Parallel.For(0, 500, i => host.Report(Host.Other, InventoryNotificationType.NotifyPluginState, new AgentPluginInfo { PluginState = "S" + i }));
            // Stop joins the plugin thread, so the stored file is read after the last pass.
            host.Agent.Stop();

            var stored = new InventoryManagerDataUtility(host.Agent, null).ReadPluginData(cache => cache.AllPluginsCache);
            // AllPluginsCache is JSON text mapping plugin ids to lists of lists, and Other's first
            // list must hold all 500 states.
            Assert.Equal(500, JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(stored)[Host.Other][0].Count);
        }
    }

    public class UploadTests
    {
        [Fact]
        public void UploadSendsRecordsToNamedHandlerOnce()
        {
            using var host = new Host().StartActive();
            // Going from iteration 1 to 2 records the plugin's own PolicyIteration change under
            // the inventory plugin's Guid. UploadData is retried until that record exists.
            host.SetPolicy(2);
            Host.WaitFor(host.Plugin.UploadData);

            var queued = Assert.Single(host.LastUpload());
            Assert.Equal(PluginLookup.Inventory.Guid, queued.PluginId);
            var change = Assert.Single(queued.Payload);
            Assert.Equal(("PolicyIteration", "1", "2"), (change.Field, change.OldValue, change.NewValue));
            // The records went out with the first upload, so a second call sends nothing.
            Assert.False(host.Plugin.UploadData());
        }

        [Fact]
        public void UploadWithoutNamedHandlerKeepsRecords()
        {
            // The policy names a handler the agent lacks, so the upload fails and the records stay
            // in the cache. The stored check looks for escaped quotes because the cache holds JSON
            // as a string.
            const string otherHandler = "{\"Enabled\":true,\"UploadInterval\":3600,\"AgentDataHandlers\":[\"Other\"]}";
            using var host = new Host().StartActive(otherHandler);
            host.SetPolicy(2, otherHandler);
            // The pass that applied policy 2 has saved its records.
            Host.WaitFor(() => host.Stored.Contains("\\\"PolicyIteration\\\":2"));
            Assert.False(host.Plugin.UploadData());
            Assert.Null(host.Rest.LastPayload);

            // Policy 3 names the REST Manager again, and the next upload also carries the record
            // kept from the move from 1 to 2.
            host.SetPolicy(3);
            Host.WaitFor(host.Plugin.UploadData);
            Assert.Contains(host.LastUpload().SelectMany(q => q.Payload), c => c.Field == "PolicyIteration" && c.OldValue == "1" && c.NewValue == "2");
        }

        [Fact]
        public void RecordsRaisedBetweenPassesAreUploadedOnce()
        {
            using var host = new Host(passSeconds: 0.1).StartActive();
            host.ReportStateChange();
            // Several 0.1 s passes run before the upload. Another 500 ms of passes add nothing
            // new, so UploadData then returns false.
            Thread.Sleep(500);
            Assert.Contains(host.Upload(), q => q.PluginId == Host.Other);

            Thread.Sleep(500);
            Assert.False(host.Plugin.UploadData());
        }

        [Fact]
        public void TimerUploadsWhenIntervalIsLongerThanPassPeriod()
        {
            // A 1 s interval with 0.2 s passes: the flush timer, not a test call, makes the
            // upload, seen once LastPayload is set.
            using var host = new Host(passSeconds: 0.2).StartActive("{\"Enabled\":true,\"UploadInterval\":1,\"AgentDataHandlers\":[\"REST Manager\"]}");
            host.ReportStateChange();
            Host.WaitFor(() => host.Rest.LastPayload != null);
            Assert.Contains(host.LastUpload(), q => q.PluginId == Host.Other);
        }

        [Fact]
        public void TimerWaitsForMissingRestManager()
        {
            var waiting = false;
            // With no REST Manager, the flush timer logs that it is waiting for one, and the test
            // watches only for that line.
            using var log = new LogWatch { OnLine = line => waiting |= line.EndsWith("REST Manager plugin is not yet active, so not pushing data to the Queue") };
            using var host = new Host(withRest: false).StartActive("{\"Enabled\":true,\"UploadInterval\":1}");
            Host.WaitFor(() => waiting);
        }
    }

    public class RestartAndSuspendTests
    {
        [Fact]
        public void RecordsNotUploadedSurviveRestart()
        {
            string folder;
            // Disposing the first Host stops its agent before the second one starts on the same
            // folder and uploads what the first recorded.
            using (var first = new Host().StartActive())
            {
                first.ReportStateChange();
                folder = first.Folder;
            }

            using var second = new Host(folder).StartActive();
            Assert.Contains(second.Upload(), q => q.PluginId == Host.Other);
        }

        [Fact]
        public void SuspendRequestSavesRecords()
        {
            using var host = new Host().StartActive();
            // The pass that applied the policy has saved the cache once it holds the policy.
            Host.WaitFor(() => host.Stored.Contains("PolicyVersion"));
            host.ReportStateChange();
            // The report is still held only in memory at this point.
            Assert.DoesNotContain(Host.Other, host.Stored);

            // Agent.RaiseEvent calls the handlers synchronously, so the stored file already holds
            // Other when the call returns.
            host.Agent.RaiseEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", host.Agent, new PowerBroadcastEventArgs(PowerBroadcastStatusChange.SuspendRequested));
            Assert.Contains(Host.Other, host.Stored);
        }
    }
}
