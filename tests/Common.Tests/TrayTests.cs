/*
 * Checks helpers on the UI side. These cover TrayState flag arithmetic through States, the icon
 * and tooltip chosen for each state, and event ids that must equal the notification classes'
 * MESSAGE_ID constants. They also cover decoding a ThreatUINotification from raw bytes, the
 * data-folder path helper, and crash reports written by CrashHandler. The byte layout is built
 * with the Put helpers from ByteOperationsTests. The crash test sets process-wide AppDomain data
 * for DataDirectory and LogsFilename, which CrashHandler uses to find its log file.
 */
using System;
using System.Drawing;
using System.IO;
using Common.Tests;
using Xunit;

namespace SentinelUI.Tests
{
    public class TrayTests
    {
        [Fact]
        public void FlagsAreSetAndClearedWithoutTouchingThePlainState()
        {
            // Starting from Online|Healthy|Quarantined, removing Online and adding Offline gives
            // Offline|Healthy|Quarantined, and the plain Quarantined state is unchanged.
            TrayState offline = States.AddFlag(States.RemoveFlag(TrayState.OnlineFlag | TrayState.HealthyFlag | TrayState.Quarantined, TrayState.OnlineFlag), TrayState.OfflineFlag);
            Assert.Equal(TrayState.OfflineFlag | TrayState.HealthyFlag | TrayState.Quarantined, offline);
            // Initial must come back unchanged from both AddFlag and RemoveFlag.
            Assert.Equal(TrayState.Initial, States.AddFlag(TrayState.Initial, TrayState.OfflineFlag));
            Assert.Equal(TrayState.Initial, States.RemoveFlag(TrayState.Initial, TrayState.OnlineFlag));
        }

        [Fact]
        public void IconAndTooltipFollowTheState()
        {
            TrayState healthy = TrayState.OnlineFlag | TrayState.HealthyFlag | TrayState.Running;
            // Same checks for identity, so the helper must hand back the shared SystemIcons
            // instances.
            Assert.Same(SystemIcons.Shield, States.GetIconForState(healthy));
            Assert.Same(SystemIcons.Error, States.GetIconForState(TrayState.OnlineFlag | TrayState.InfectedFlag | TrayState.AttentionRequired));
            Assert.Same(SystemIcons.Warning, States.GetIconForState(TrayState.Initial));

            // The tooltip joins connection, health and plain state with commas.
            Assert.Equal("online, healthy, running", States.GetUserStringForState(healthy));
            Assert.Equal("offline, infected, quarantined", States.GetUserStringForState(TrayState.OfflineFlag | TrayState.InfectedFlag | TrayState.Quarantined));
            // With no health flag set, that part is left out.
            Assert.Equal("online, attention required", States.GetUserStringForState(TrayState.OnlineFlag | TrayState.AttentionRequired));
            Assert.Equal("unknown", States.GetUserStringForState(TrayState.Unknown));
        }

        [Fact]
        public void EventIdsAreTheMessageIds()
        {
            // Each enum value cast to uint must equal the matching class constant, so ids can be
            // compared either way.
            Assert.Equal(ThreatUINotification.MESSAGE_ID, (uint)NotificationEventId.Threat);
            Assert.Equal(TrayStateChangeUINotification.MESSAGE_ID, (uint)NotificationEventId.TrayStateChange);
            Assert.Equal(ReloadUINotification.MESSAGE_ID, (uint)NotificationEventId.UpdateUINotification);
            Assert.Equal(ResetHistoryNotification.MESSAGE_ID, (uint)NotificationEventId.ResetHistory);
            Assert.Equal(ThreatHistoryUINotification.MESSAGE_ID, (uint)NotificationEventId.ThreatStart);
            Assert.Equal(DeviceControlUINotification.MESSAGE_ID, (uint)NotificationEventId.DeviceControl);
        }

        [Fact]
        public void ThreatArrivesAsTheAgentLaysItOut()
        {
            // MessageId at 0, Path at 4, DosPath at 524, Description at 1044, Hash at 1144,
            // TimeStamp at 1226: 1234 bytes.
            byte[] bytes = new byte[1234];
            // The test expects 1 to be the Threat id.
            ByteOperationsTests.Put(bytes, 0, 1, 4);
            ByteOperationsTests.Put(bytes, 4, @"C:\temp\evil.exe");
            ByteOperationsTests.Put(bytes, 524, @"\Device\HarddiskVolume2\temp\evil.exe");
            ByteOperationsTests.Put(bytes, 1044, "Trojan.Generic");
            // 40 characters fill all but the last character of the 41-character field, which stays
            // zero; the field's 82 bytes take Hash from 1144 to 1226.
            ByteOperationsTests.Put(bytes, 1144, new string('f', 40));
            ByteOperationsTests.Put(bytes, 1226, 133000000000000000L, 8);

            // Reading the same buffer as NotificationBase decodes just the header, so the id can
            // be read before the full type is picked.
            Assert.Equal((uint)NotificationEventId.Threat, Common.ByteOperations.fromBytes<NotificationBase>(bytes).MessageId);
            ThreatUINotification threat = Common.ByteOperations.fromBytes<ThreatUINotification>(bytes);
            Assert.Equal(@"C:\temp\evil.exe", threat.Path);
            Assert.Equal(@"\Device\HarddiskVolume2\temp\evil.exe", threat.DosPath);
            Assert.Equal("Trojan.Generic", threat.Description);
            Assert.Equal(new string('f', 40), threat.Hash);
            Assert.Equal(133000000000000000UL, threat.TimeStamp);

            // One byte short of the 1234-byte layout.
            Assert.Throws<ArgumentException>(() => Common.ByteOperations.fromBytes<ThreatUINotification>(new byte[1233]));
        }

        [Fact]
        public void DataFolderIsMadeInTheProgramFolder()
        {
            string folder = "data-" + Guid.NewGuid().ToString("N");
            // The helper must return BaseDirectory joined with the folder name and create that
            // folder.
            string path = Common.Constants.GetDataDirectoryPath(folder);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder), path);
            Assert.True(Directory.Exists(path));
            // A non-recursive delete is enough, because the created folder is empty.
            Directory.Delete(path);
        }

        [Fact]
        public void CrashReportLandsInTheLogFile()
        {
            string dataDirectory = Path.Combine(Path.GetTempPath(), "crash-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataDirectory);
            AppDomain.CurrentDomain.SetData("DataDirectory", dataDirectory);
            // CrashHandler writes to the file named LogsFilename inside DataDirectory.
            AppDomain.CurrentDomain.SetData("LogsFilename", "ui.log");
            // The name given here must appear in the log.
            Utilities.CrashHandler.Initialize("AgentUI");

            Exception crash;
            // Throwing gives the exception a stack trace, which puts this test method's name in
            // the log.
            try { throw new InvalidOperationException("pipe broke"); }
            catch (InvalidOperationException e) { crash = e; }
            Utilities.CrashHandler.ReportUnhandledException(this, new UnhandledExceptionEventArgs(crash, true));
            // The second report must be added to the log, not replace the first.
            Utilities.CrashHandler.ReportUnhandledException(this, new UnhandledExceptionEventArgs(new Exception("second"), true));

            string log = File.ReadAllText(Path.Combine(dataDirectory, "ui.log"));
            Assert.Contains("AgentUI", log);
            Assert.Contains("System.InvalidOperationException: pipe broke", log);
            Assert.Contains("CrashReportLandsInTheLogFile", log);
            Assert.Contains("second", log);
            Directory.Delete(dataDirectory, true);
        }
    }
}
