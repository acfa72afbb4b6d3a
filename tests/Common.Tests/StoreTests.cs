/*
 * Exercises storage of commands, behaviors, processes and threat events in the database file
 * resolved through the AppDomain DataDirectory setting. Each test builds a fresh temporary
 * directory and points DataDirectory at it, so every test starts from an empty store. Parallel
 * test runs are turned off for the assembly because DataDirectory is process-wide data that all
 * tests share. Each test follows the same pattern: save rows, list them back, update, and list
 * again. Failures are reported as false, and an empty table lists as null for commands but as an
 * empty list for behaviors, processes and threats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Agent;
using Common.Behavior;
using Common.Command;
using Common.Process;
using Common.Threat;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Common.Tests
{
    /// <summary>
    /// Each test gets senagent.sqlite in a new DataDirectory of its own.
    /// </summary>
    public class StoreTests : IDisposable
    {
        /// <summary>
        /// The unique name keeps tests apart, and the trailing separator ends the path as a
        /// directory.
        /// </summary>
        private readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public StoreTests()
        {
            Directory.CreateDirectory(dataDirectory);
            // xUnit builds a new instance for each test, so this runs once per test and retargets
            // the store for whatever runs next.
            AppDomain.CurrentDomain.SetData("DataDirectory", dataDirectory);
        }

        public void Dispose()
        {
            // Only an IOException is swallowed; the directory is then left behind without failing
            // the test.
            try { Directory.Delete(dataDirectory, true); } catch (IOException) { }
        }

        /// <summary>
        /// Every proc shares proc_id 42 and the path C:\bin\ plus its name, so tests tell rows
        /// apart by name and hash.
        /// </summary>
        private static AgentEvents.Proc Proc(string name, string hash)
        {
            return new AgentEvents.Proc { proc_id = 42, proc_name = name, proc_file_path = @"C:\bin\" + name, proc_hash = hash };
        }

        [Fact]
        public void CommandIsAddedListedAndUpdatedByHash()
        {
            // The two flags map to isBlack and include, in that order, as the asserts below
            // confirm.
            Assert.True(new CommandObject(Proc("a.exe", "h1"), true, false).AddNewCommand());

            CommandObject stored = CommandObject.GetAllCommandObjects().Single();
            Assert.Equal("a.exe", stored.proc_name);
            Assert.Equal(@"C:\bin\a.exe", stored.proc_file_path);
            Assert.Equal(42, stored.proc_id);
            Assert.True(stored.isBlack);
            Assert.False(stored.include);
            // The id is assigned by the store, so any nonzero value shows a key was set.
            Assert.NotEqual(0, stored.CommandObjectId);

            // The update finds its row by proc_hash: "h1" matches, so name and flags are replaced
            // and the id stays the same.
            Assert.True(new CommandObject(Proc("b.exe", "h1"), false, true).UpdateCommand());
            CommandObject updated = CommandObject.GetAllCommandObjects().Single();
            Assert.Equal("b.exe", updated.proc_name);
            Assert.False(updated.isBlack);
            Assert.True(updated.include);
            Assert.Equal(stored.CommandObjectId, updated.CommandObjectId);
        }
        [Fact]
        public void CommandUpdateNeedsExactlyOneRowWithTheHash()
        {
            // Unlike the other stores, an empty command table lists as null.
            Assert.Null(CommandObject.GetAllCommandObjects());
            Assert.False(new CommandObject(Proc("a.exe", "none"), true, true).UpdateCommand());

            Assert.True(new CommandObject(Proc("a.exe", "twice"), true, true).AddNewCommand());
            Assert.True(new CommandObject(Proc("b.exe", "twice"), true, true).AddNewCommand());
            // Two rows share the hash "twice", so the update refuses and writes nothing, as the
            // next line checks.
            Assert.False(new CommandObject(Proc("c.exe", "twice"), false, false).UpdateCommand());
            Assert.DoesNotContain(CommandObject.GetAllCommandObjects(), c => c.proc_name == "c.exe");
        }

        [Fact]
        public void CommandUpdateWritesNullFlagsAsFalse()
        {
            Assert.Null(CommandObject.GetAllCommandObjects());
            Assert.True(new CommandObject(Proc("a.exe", "h"), true, true).AddNewCommand());

            // The initializer leaves isBlack, include and proc_id null; the update stores both
            // flags as false and keeps proc_id null.
            Assert.True(new CommandObject { proc_hash = "h", proc_name = "a.exe" }.UpdateCommand());
            CommandObject updated = CommandObject.GetAllCommandObjects().Single();
            Assert.False(updated.isBlack);
            Assert.False(updated.include);
            Assert.Null(updated.proc_id);
        }

        [Fact]
        public void BehaviorsAreSavedListedAndMarkedProcessed()
        {
            // The time goes in as a local file time and must read back as the same local
            // wall-clock DateTime; DateTime equality ignores Kind.
            long fileTime = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local).ToFileTime();
            // The constructor arguments are the proc, name, description, behavior_id, processed
            // flag and file time; c.exe is already processed, so it must not be listed.
            Assert.True(BehaviorObject.SaveAllNotProcessed(new List<BehaviorObject>
            {
                new BehaviorObject(Proc("a.exe", "h1"), "inject", "wrote into another process", 7, false, fileTime),
                new BehaviorObject(Proc("b.exe", "h2"), "hide", "hid a file", 8, false, fileTime),
                new BehaviorObject(Proc("c.exe", "h3"), "old", "seen before", 9, true, fileTime),
            }));

            // Sorted so that the checks do not depend on the order in which rows come back.
            List<BehaviorObject> pending = BehaviorObject.GetAllNotProcessed().OrderBy(b => b.behavior_id).ToList();
            Assert.Equal(new[] { "a.exe", "b.exe" }, pending.Select(b => b.proc_name));
            Assert.Equal("inject", pending[0].behavior_name);
            Assert.Equal("wrote into another process", pending[0].behavior_desc);
            Assert.Equal("h1", pending[0].proc_hash);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), pending[0].timestamp);

            pending[0].IsProcessed = true;
            // Update writes the changed flag back to the loaded row, so that row drops out of the
            // pending list.
            Assert.True(pending[0].Update());
            Assert.Equal("b.exe", BehaviorObject.GetAllNotProcessed().Single().proc_name);

            // Marks every remaining row, so nothing stays pending.
            Assert.True(BehaviorObject.SetAllAsProcessed());
            Assert.Empty(BehaviorObject.GetAllNotProcessed());
        }

        [Fact]
        public void BehaviorStoreReportsFailures()
        {
            Assert.Empty(BehaviorObject.GetAllNotProcessed());
            // A null list is reported as false rather than thrown.
            Assert.False(BehaviorObject.SaveAllNotProcessed(null));
            // This object was never saved, so there is no row to update and Update returns false.
            Assert.False(new BehaviorObject(Proc("a.exe", "h"), "n", "d", 1, true, 0).Update());
        }

        [Fact]
        public void ProcessesAreSavedListedAndMarkedProcessed()
        {
            // Covers each constructor: a bare Proc counts as not processed, a CommandObject with
            // false stays pending, and a Proc with true is excluded.
            Assert.True(ProcessObject.SaveAllNotProcessed(new List<ProcessObject>
            {
                new ProcessObject(Proc("a.exe", "h1")),
                new ProcessObject(new CommandObject(Proc("b.exe", "h2"), false, true), false),
                new ProcessObject(Proc("c.exe", "h3"), true),
            }));

            List<ProcessObject> pending = ProcessObject.GetAllNotProcessed().OrderBy(p => p.proc_name).ToList();
            Assert.Equal(new[] { "a.exe", "b.exe" }, pending.Select(p => p.proc_name));
            // The entry built from a CommandObject keeps the path, hash and id of the proc inside
            // it.
            Assert.Equal(@"C:\bin\b.exe", pending[1].proc_file_path);
            Assert.Equal("h2", pending[1].proc_hash);
            Assert.Equal(42, pending[1].proc_id);

            pending[1].IsProcessed = true;
            Assert.True(pending[1].Update());
            Assert.Equal("a.exe", ProcessObject.GetAllNotProcessed().Single().proc_name);

            Assert.True(ProcessObject.SetAllAsProcessed());
            Assert.Empty(ProcessObject.GetAllNotProcessed());
        }

        [Fact]
        public void ProcessStoreReportsFailures()
        {
            Assert.Empty(ProcessObject.GetAllNotProcessed());
            Assert.False(ProcessObject.SaveAllNotProcessed(null));
            // A process that was never saved cannot be updated, so Update returns false.
            Assert.False(new ProcessObject(Proc("a.exe", "h"), true).Update());
        }

        /// <summary>
        /// Every field is filled, because an update with any field left null is expected to fail.
        /// </summary>
        private static ThreatEventObject Threat(string file, bool? processed)
        {
            return new ThreatEventObject
            {
                FileName = file, ThreatDesc = "trojan", SourceDesc = "scan", TimeStamp = new DateTime(2024, 1, 2, 3, 4, 5),
                FileType = 1, SourceType = 2, ThreatType = 3, AlertType = 4, IsMitigated = 0, Score = 90, IsProcessed = processed,
                ProcId = 7, ProcName = "p.exe", ProcFilePath = @"C:\p.exe", ProcHash = "ph",
            };
        }

        [Fact]
        public void ThreatsAreAddedListedAndUpdated()
        {
            Assert.True(Threat("a.exe", false).AddNewThreat());
            Assert.True(Threat("b.exe", true).AddNewThreat());
            // Only an explicit false counts as pending; both true and null stay out of the
            // not-processed list.
            Assert.True(Threat("c.exe", null).AddNewThreat());

            Assert.Equal(new[] { "a.exe", "b.exe", "c.exe" }, ThreatEventObject.GetAllThreatObjects().Select(t => t.FileName).OrderBy(f => f));
            ThreatEventObject pending = ThreatEventObject.GetAllNotProcessedThreatObjects().Single();
            Assert.Equal("a.exe", pending.FileName);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), pending.TimeStamp);
            Assert.Equal(90, pending.Score);
            Assert.Equal("ph", pending.ProcHash);

            ThreatEventObject change = Threat("a2.exe", true);
            // The update is keyed on ThreatEventID, so the change takes the stored row's id.
            change.ThreatEventID = pending.ThreatEventID;
            change.ProcName = "other.exe";
            change.Score = 10;
            Assert.True(change.UpdateThreatObject());

            Assert.Empty(ThreatEventObject.GetAllNotProcessedThreatObjects());
            ThreatEventObject updated = ThreatEventObject.GetAllThreatObjects().Single(t => t.ThreatEventID == pending.ThreatEventID);
            Assert.Equal("a2.exe", updated.FileName);
            Assert.Equal(10, updated.Score);
            // ProcName was changed to "other.exe" but still reads "p.exe", so the update does not
            // write that column.
            Assert.Equal("p.exe", updated.ProcName);
        }

        [Fact]
        public void ThreatUpdateFailsWithoutItsRowOrAField()
        {
            Assert.Empty(ThreatEventObject.GetAllThreatObjects());
            Assert.True(Threat("a.exe", false).AddNewThreat());
            ThreatEventObject stored = ThreatEventObject.GetAllThreatObjects().Single();

            ThreatEventObject missing = Threat("x.exe", true);
            // No row has this id, so the update returns false.
            missing.ThreatEventID = stored.ThreatEventID + 1;
            Assert.False(missing.UpdateThreatObject());

            ThreatEventObject partial = Threat("x.exe", true);
            partial.ThreatEventID = stored.ThreatEventID;
            // Leaving one field null makes the update fail and keeps the stored row as it was.
            partial.Score = null;
            Assert.False(partial.UpdateThreatObject());
            Assert.Equal("a.exe", ThreatEventObject.GetAllThreatObjects().Single().FileName);
        }
    }
}
