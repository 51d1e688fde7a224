/*
 * Tests the bridge, which works through files under the run's data folder: job files in
 * inbox/rhino, a status/rhino.json read on each Tick, a heartbeat/rhino file naming the process
 * that holds the bridge, and config/rhino.json. Two tests drive real host processes through
 * HostRun and match what they print. The rest run NORTAZABridge inside this process through
 * StartHere, step it with Tick and check State and QueueRemaining. NORTAZABridge is static, so
 * each of these tests stops it at the end, and StartHere stops any earlier instance first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace NORTAZA.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// The host takes its jobs from this folder; the job helper and every inbox assertion go
        /// through it.
        /// </summary>
        private static string Inbox(HostRun run) { return Path.Combine(run.Data, "inbox", "rhino"); }

        private static void Job(HostRun run, string name, string file, string asset)
        {
            Directory.CreateDirectory(Inbox(run));
            // A job is a JSON object naming the file to import and the asset name. Both values go
            // through NORTAZAJson.Quote, and the rest is literal text.
            File.WriteAllText(Path.Combine(Inbox(run), name), "{\"file\": " + NORTAZAJson.Quote(file) + ", \"name\": " + NORTAZAJson.Quote(asset) + "}");
        }

        private static void Status(HostRun run, string stage, string name, int percent, int queue, double age = 0)
        {
            // ts is Unix seconds, pushed back by age to fake an older file; age 12 makes the
            // status twelve seconds old. Invariant culture keeps the decimal point a dot in any
            // locale.
            double ts = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds - age;
            File.WriteAllText(Path.Combine(run.Data, "status", "rhino.json"), "{\"ts\": " + ts.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ", \"stage\": \"" + stage + "\", \"name\": \"" + name + "\", \"percent\": " + percent + ", \"queue_remaining\": " + queue + "}");
        }

        /// <summary>Starts the bridge in this process on the run's data folder, with no bridge program beside it.</summary>
        private static void StartHere(HostRun run)
        {
            // Stopping first ends a bridge left running by an earlier test. XDG_DATA_HOME is set
            // before Initialize, so the bridge's files land in run.Data, which is
            // Dir/data/NORTAZA.
            NORTAZABridge.Stop();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(run.Dir, "data"));
            NORTAZABridge.Initialize(Path.Combine(run.Dir, "plugin"));
            NORTAZABridge.Start();
            // Gives State a known idle baseline that the following Ticks are compared against.
            NORTAZABridge.SetState("idle", "", "");
        }

        private static string Heartbeat(HostRun run) { return File.ReadAllText(Path.Combine(run.Data, "heartbeat", "rhino")); }

        [Fact]
        public void BridgeIsLaunchedGoesOnlineAndHandsOverDownloads()
        {
            using (var run = new HostRun())
            {
                string assets = Path.Combine(run.Dir, "assets");
                // The zip is made outside the asset folder and copied in only after the folder has
                // been set through CalvaNia's prompt, so it shows up as a new download.
                string zip = Assets.Zip(Assets.TextureSet(Path.Combine(run.Dir, "made")));
                var host = run.Start();
                HostRun.Type(host, "CalvaNia", "Click Set asset folder...", assets, "sleep 1");
                Directory.CreateDirectory(assets);
                File.Copy(zip, Path.Combine(assets, Path.GetFileName(zip)));
                Assets.TextureSet(assets, "_07_nortaza_Stone_01_");
                // The 16-second wait lets both assets finish. The regex needs Fabric's whole run
                // (downloading with one item queued, unzipping, imported) before Stone's, and the
                // bridge going from offline to online.
                string output = run.Finish(host, "sleep 16");

                Assert.Contains("Bridge: offline", output);
                Assert.Matches("Status: downloading - Fabric at .*\nQueue: 1\n(.|\n)*Status: unzipping - Fabric at (.|\n)*Status: imported - Fabric at "
                    + "(.|\n)*Status: downloading - Stone at (.|\n)*Status: imported - Stone at (.|\n)*Bridge: online", output);
                // Unzipping leaves an extracted folder inside a folder named after the archive
                // without its .zip.
                Assert.True(Directory.Exists(Path.Combine(assets, "_01_nortaza_Fabric_01_", "extracted")));
            }
        }

        [Fact]
        public void InboxJobsWaitForACommandAndMissingFilesEndAsErrors()
        {
            using (var run = new HostRun())
            {
                string texture = Assets.TextureSet(Path.Combine(run.Dir, "assets"));
                var host = run.Start();
                // The jobs are written while NORTAZAImportFromDisk has its prompt open. The check
                // after 2.5 seconds shows that 1.job is still waiting while the command runs.
                HostRun.Type(host, "CalvaNia", "NORTAZAImportFromDisk", "sleep 1");
                Job(run, "1.job", texture, "Fabric");
                Job(run, "2.job", "/nowhere/asset.zip", "");
                HostRun.Type(host, "sleep 2.5");
                bool waited = File.Exists(Path.Combine(Inbox(run), "1.job"));
                // The empty line ends the open prompt (printed as Cancel). Both jobs then run in
                // name order: the good one imports, the missing file ends as an error named after
                // its file, and the inbox is left empty.
                string output = run.Finish(host, "", "sleep 3");

                Assert.True(waited);
                Assert.Matches("Cancel(.|\n)*Status: imported - Fabric at (.|\n)*Status: error - asset.zip at (.|\n)*File missing: /nowhere/asset.zip", output);
                Assert.Empty(Directory.GetFiles(Inbox(run)));
            }
        }

        [Fact]
        public void StaleStatusIsIgnored()
        {
            using (var run = new HostRun())
            {
                StartHere(run);
                // The status is twelve seconds old, so Tick must leave State idle and must not
                // count its queue of 4.
                Status(run, "downloading", "Old", 10, 4, 12);
                NORTAZABridge.Tick();
                Assert.Equal("idle", NORTAZABridge.State.Status);
                Assert.Equal(0, NORTAZABridge.QueueRemaining());
                NORTAZABridge.Stop();
            }
        }

        [Fact]
        public void StatusChangesOnANewStageNameOrTensOfPercent()
        {
            using (var run = new HostRun())
            {
                StartHere(run);
                // 41 percent sets downloading Oak. After a manual reset to idle, 49 is in the same
                // tens band (4) and changes nothing, while 50 starts band 5 and does.
                Status(run, "downloading", "Oak", 41, 0);
                NORTAZABridge.Tick();
                Assert.Equal("downloading Oak", NORTAZABridge.State.Status + " " + NORTAZABridge.State.Asset);
                NORTAZABridge.SetState("idle", "", "");
                Status(run, "downloading", "Oak", 49, 0);
                NORTAZABridge.Tick();
                Assert.Equal("idle", NORTAZABridge.State.Status);
                Status(run, "downloading", "Oak", 50, 0);
                NORTAZABridge.Tick();
                Assert.Equal("downloading", NORTAZABridge.State.Status);
                // The extracting stage is shown as unzipping.
                Status(run, "extracting", "Oak", 50, 0);
                NORTAZABridge.Tick();
                Assert.Equal("unzipping", NORTAZABridge.State.Status);
                // A done stage for another asset is not shown; the last shown stage and asset stay
                // as they were.
                Status(run, "done", "Elm", 100, 0);
                NORTAZABridge.Tick();
                Assert.Equal("unzipping Oak", NORTAZABridge.State.Status + " " + NORTAZABridge.State.Asset);
                NORTAZABridge.Stop();
            }
        }

        [Fact]
        public void JobsRunInNameOrderOneATickAndClaimedOnesAreLeft()
        {
            using (var run = new HostRun())
            {
                StartHere(run);
                // b.job is written before a.job, so name order decides and write order does not.
                // 0.job.claimed sorts first, but its suffix keeps it from being taken.
                Job(run, "b.job", Assets.TextureSet(Path.Combine(run.Dir, "b")), "Second");
                Job(run, "a.job", Assets.TextureSet(Path.Combine(run.Dir, "a")), "First");
                Job(run, "0.job.claimed", "/nowhere", "Other");
                // One Tick handles only a.job and removes it.
                NORTAZABridge.Tick();
                Assert.Equal("imported First", NORTAZABridge.State.Status + " " + NORTAZABridge.State.Asset);
                Assert.Equal(new[] { "0.job.claimed", "b.job" }, Directory.GetFiles(Inbox(run)).Select(Path.GetFileName).OrderBy(n => n));
                // b.job is handled within these two Ticks, leaving only the claimed file.
                NORTAZABridge.Tick();
                NORTAZABridge.Tick();
                Assert.Equal("imported Second", NORTAZABridge.State.Status + " " + NORTAZABridge.State.Asset);
                Assert.Single(Directory.GetFiles(Inbox(run)));
                NORTAZABridge.Stop();
            }
        }

        [Fact]
        public void QueueCountsWaitingInboxJobsPlusTheBridgeQueue()
        {
            using (var run = new HostRun())
            {
                StartHere(run);
                // With no inbox jobs and no status file, the count is 0 even while State is
                // importing.
                NORTAZABridge.SetState("importing", "", "A");
                Assert.Equal(0, NORTAZABridge.QueueRemaining());
                Job(run, "1.job", "/x", "");
                Job(run, "2.job", "/y", "");
                // Two waiting jobs plus queue_remaining 3 from a fresh status give 5. The same 5
                // after going idle shows that State plays no part in the sum.
                Status(run, "downloading", "C", 0, 3);
                Assert.Equal(5, NORTAZABridge.QueueRemaining());
                NORTAZABridge.SetState("idle", "", "");
                Assert.Equal(5, NORTAZABridge.QueueRemaining());
                NORTAZABridge.Stop();
            }
        }

        [Fact]
        public void HeartbeatIsTakenUnlessALiveRhinoHoldsIt()
        {
            using (var run = new HostRun())
            {
                StartHere(run);
                // Holds what this process wrote to the heartbeat file, which each case below must
                // put back.
                string mine = Heartbeat(run);
                // ended supplies the id of a process that has already exited, and other a live
                // process that is not a host. Neither counts as a holder.
                var ended = Process.Start("true");
                ended.WaitForExit();
                var other = Process.Start("sleep", "30");
                // rhino is a live host process. When the heartbeat names it, Tick turns this
                // bridge passive and leaves the file alone.
                var rhino = run.Start("NORTAZAFileImport.dll");
                try
                {
                    // The file is missing, empty, not a number, negative, or names an exited or
                    // non-host process; in each case Tick takes the heartbeat back.
                    foreach (string holder in new[] { null, "", "junk", "-4", ended.Id.ToString(), other.Id.ToString() })
                    {
                        if (holder == null) File.Delete(Path.Combine(run.Data, "heartbeat", "rhino"));
                        else File.WriteAllText(Path.Combine(run.Data, "heartbeat", "rhino"), holder);
                        NORTAZABridge.Tick();
                        Assert.True(NORTAZABridge.State.Active, "taken from " + holder);
                        Assert.Equal(mine, Heartbeat(run));
                    }
                    File.WriteAllText(Path.Combine(run.Data, "heartbeat", "rhino"), rhino.Id.ToString());
                    NORTAZABridge.Tick();
                    Assert.False(NORTAZABridge.State.Active);
                    Assert.Equal(rhino.Id.ToString(), Heartbeat(run));
                }
                finally
                {
                    // other runs a 30-second sleep, so it is killed here. Host processes are
                    // killed by HostRun.Dispose.
                    other.Kill();
                    NORTAZABridge.Stop();
                }
            }
        }

        [Fact]
        public void ASecondRhinoTakesOverAndHandsBackOnExit()
        {
            using (var run = new HostRun())
            {
                // The sleeps let each host settle. The second host takes the heartbeat from the
                // first and so gets the job. Once the second host exits, the first takes the
                // heartbeat back within 2.5 seconds.
                var first = run.Start();
                HostRun.Type(first, "CalvaNia", "sleep 2");
                var second = run.Start();
                HostRun.Type(second, "CalvaNia", "sleep 3");
                string secondHeld = Heartbeat(run);
                Job(run, "1.job", Assets.TextureSet(Path.Combine(run.Dir, "assets")), "Fabric");
                string secondOutput = run.Finish(second, "sleep 2");
                HostRun.Type(first, "sleep 2.5");
                string firstHeld = Heartbeat(run);
                string firstOutput = run.Finish(first);

                Assert.Equal(second.Id.ToString(), secondHeld);
                Assert.Equal(first.Id.ToString(), firstHeld);
                Assert.Contains("Status: imported - Fabric", secondOutput);
                Assert.DoesNotContain("imported", firstOutput);
                // The first host prints active, passive, then active again, and never imports the
                // job.
                Assert.Matches("This Rhino: active(.|\n)*This Rhino: passive(.|\n)*This Rhino: active", firstOutput);
            }
        }

        [Fact]
        public void StartRewritesTheConfigWithATrimmedAssetFolder()
        {
            using (var run = new HostRun())
            {
                string config = Path.Combine(run.Data, "config", "rhino.json");
                Directory.CreateDirectory(Path.GetDirectoryName(config));
                // Start rewrites the file with asset_dir alone, trimmed of spaces and tab, and
                // drops the other keys. A file that does not parse is left as it was written.
                File.WriteAllText(config, "{\"asset_dir\": \"  /x/y \\t\", \"other\": 1}");
                StartHere(run);
                Assert.Equal("{\"asset_dir\": \"/x/y\"}", File.ReadAllText(config));
                File.WriteAllText(config, "{\"asset_dir\": \"/x/");
                StartHere(run);
                Assert.Equal("{\"asset_dir\": \"/x/", File.ReadAllText(config));
                NORTAZABridge.Stop();
            }
        }
    }
}
