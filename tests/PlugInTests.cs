/*
 * Checks plug-in load and shutdown: the panel and both commands must register without errors, and
 * while idle the bridge writes its heartbeat and config.
 */
using System.IO;
using Xunit;

namespace NORTAZA.Tests
{
    public class PlugInTests
    {
        [Fact]
        public void LoadStartsTheBridgeOnIdleAndExitReleasesIt()
        {
            using (var run = new HostRun())
            {
                var host = run.Start();
                HostRun.Type(host, "sleep 3");
                // Read while the host still runs, since the heartbeat must hold the host's Id and
                // must be gone after exit.
                string heartbeat = File.ReadAllText(Path.Combine(run.Data, "heartbeat", "rhino"));
                string output = run.Finish(host);

                Assert.Contains("Panel registered: NORTAZA Bridge (icon 32x32)", output);
                Assert.Contains("Loaded CalvaNia", output);
                Assert.Contains("Loaded NORTAZAFileImport", output);
                Assert.DoesNotContain("error", output.ToLowerInvariant());
                Assert.Equal(host.Id.ToString(), heartbeat);
                Assert.Equal("{\"asset_dir\": \"\"}", File.ReadAllText(Path.Combine(run.Data, "config", "rhino.json")));
                Assert.False(File.Exists(Path.Combine(run.Data, "heartbeat", "rhino")));
            }
        }
    }
}
