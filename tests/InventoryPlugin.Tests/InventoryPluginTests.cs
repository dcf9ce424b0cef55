using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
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

            host.Agent.Start();
            Assert.Equal("NoPolicy", host.State);
            Assert.True(started);

            host.Stop();
            Assert.Equal("Stopped", host.State);
            Assert.True(stopped);
        }

        [Fact]
        public void StartWithoutDataHandlerReportsIt()
        {
            using var host = new Host(withRest: false);
            host.Agent.Start();
            Assert.Equal("No agent data handler plugin", host.State);
        }
    }

    public class PolicyTests
    {
        private const string Disabled = "{\"Enabled\":false,\"UploadInterval\":3600}";

        [Fact]
        public void ValidPolicyActivatesAndIsPersisted()
        {
            using var host = new Host().StartActive();
            Assert.True(host.Plugin.CheckEnabledStatus());

            var stored = new InventoryManagerDataUtility(host.Agent, null);
            Assert.Equal(1, stored.ReadPluginData(cache => cache.PolicyIteration));
            Assert.Equal(3600, stored.ReadPluginData(cache => cache.FlushInterval));
        }

        [Fact]
        public void PolicyOfStoredIterationIsSkipped()
        {
            using var host = new Host().StartActive();
            host.SetPolicy(1, Disabled);
            Thread.Sleep(500);
            Assert.Equal("Active", host.State);
        }

        [Fact]
        public void DisabledPolicyDisables()
        {
            using var host = new Host().StartActive();
            host.SetPolicy(2, Disabled);
            Host.WaitFor(() => host.State == "Disabled");
            Assert.False(host.Plugin.CheckEnabledStatus());
        }

        [Fact]
        public void BrokenPolicyIsInvalid()
        {
            using var host = new Host();
            Assert.True(host.Plugin.IsValid(new PluginPolicy { PolicyVersion = 1, Policy = Host.Policy }));
            Assert.False(host.Plugin.IsValid(new PluginPolicy { PolicyVersion = 1, Policy = "{\"Enabled\":true,\"UploadInterval\":" }));
        }

        [Fact]
        public void NothingIsProcessedUntilRegistered()
        {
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

    public class UploadTests
    {
        [Fact]
        public void UploadSendsRecordsToNamedHandlerOnce()
        {
            using var host = new Host().StartActive();
            host.SetPolicy(2);
            Host.WaitFor(host.Plugin.UploadData);

            var queued = Assert.Single(host.LastUpload());
            Assert.Equal(PluginLookup.Inventory.Guid, queued.PluginId);
            var change = Assert.Single(queued.Payload);
            Assert.Equal(("PolicyIteration", "1", "2"), (change.Field, change.OldValue, change.NewValue));
            Assert.False(host.Plugin.UploadData());
        }

        [Fact]
        public void UploadWithoutNamedHandlerKeepsRecords()
        {
            const string otherHandler = "{\"Enabled\":true,\"UploadInterval\":3600,\"AgentDataHandlers\":[\"Other\"]}";
            using var host = new Host().StartActive(otherHandler);
            host.SetPolicy(2, otherHandler);
            Thread.Sleep(500);
            Assert.False(host.Plugin.UploadData());
            Assert.Null(host.Rest.LastPayload);

            host.SetPolicy(3);
            Host.WaitFor(host.Plugin.UploadData);
            Assert.Contains(host.LastUpload().SelectMany(q => q.Payload), c => c.Field == "PolicyIteration" && c.OldValue == "1" && c.NewValue == "2");
        }
    }
}
