/*
 * Runs the module against local Mono event logs through TestStore and checks the rows it answers
 * with and the positions it writes back into the task. Each test writes to a log name of its own,
 * so entries from one test do not reach another test's scan. Covers type filtering across two
 * logs, resuming from a saved position, folding duplicates, the row cap, the age limit on a first
 * scan, remote targets and parameter errors.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using Xunit;
using static WinEventLogModule.Tests.TestStore;

namespace WinEventLogModule.Tests
{
    public class WinEventLogTests
    {
        [Fact]
        public void LocalScanReportsTheMatchingEntriesOfEachLogAndItsLastRecord()
        {
            Write("ScanA", "ScanA1", 1, EventLogEntryType.Error, "disk failed");
            Write("ScanA", "ScanA2", 2, EventLogEntryType.Warning);
            Write("ScanA", "ScanA1", 3, EventLogEntryType.Information);
            Write("ScanB", "ScanB1", 4, EventLogEntryType.Information);
            Write("ScanB", "ScanB1", 5, EventLogEntryType.Error);
            // Log.0 takes only Error and Warning, so ScanA's information entry 3 is not reported;
            // Log.1 takes only Information, so ScanB's error entry 5 is left out.
            Hashtable task = Task("Log.Size=2", "Log.0.LogName=ScanA", "Log.0.TypeList=Error,Warning",
                "Log.1.LogName=ScanB", "Log.1.TypeList=Information");

            var rows = Rows(Execute(task));

            var events = rows.Where(row => row["WEL_DESC"] != "WEL_LASTRECORD").OrderBy(row => row["WEL_EVENTID"]).ToList();
            Assert.Equal(new[] { "1 ScanA ScanA1 error", "2 ScanA ScanA2 warning", "4 ScanB ScanB1 information" },
                events.Select(row => string.Join(" ", row["WEL_EVENTID"], row["WEL_EVENTLOG_NAME"], row["WEL_SOURCE"], row["WEL_EVENTLOG_TYPE"])));
            Assert.Equal("disk failed", events[0]["WEL_DESC"]);
            // An entry seen once still gets a duplicate count of 1.
            Assert.Equal("1", events[0]["WEL_DUPLICATE_COUNT"]);
            var lastRecords = rows.Where(row => row["WEL_DESC"] == "WEL_LASTRECORD").OrderBy(row => row["WEL_EVENTLOG_NAME"]).ToList();
            // The expected values are the positions of each log's newest reported entry: ScanA's
            // third entry is filtered out, so 2, and ScanB's only match is its first entry.
            Assert.Equal(new[] { "ScanA 2", "ScanB 1" }, lastRecords.Select(row => row["WEL_EVENTLOG_NAME"] + " " + row["WEL_LASTRECORD"]));
            // The module writes each log's position and signature back into the caller's Hashtable
            // under Log.N.LastRecord and Log.N.LastRecordSignature, which is what a later scan of
            // the same table resumes from.
            Assert.Equal("2", task["Log.0.LastRecord"]);
            Assert.Equal(lastRecords[0]["WEL_LASTRECORD_SIGNATURE"], task["Log.0.LastRecordSignature"]);
            Assert.Equal("1", task["Log.1.LastRecord"]);
        }

        [Fact]
        public void NextScanOfTheSameTaskReportsOnlyNewerEntries()
        {
            Write("Incr", "Incr1", 1, EventLogEntryType.Error);
            Hashtable task = Task("Log.0.LogName=Incr");
            Assert.Single(Events(task));

            // The same task table, now holding LastRecord 1, is scanned again, so only the new
            // entry 2 comes back.
            Write("Incr", "Incr1", 2, EventLogEntryType.Error);

            Assert.Equal("2", Assert.Single(Events(task))["WEL_EVENTID"]);
            Assert.Equal("2", task["Log.0.LastRecord"]);
        }

        [Fact]
        public void DuplicatesAreFoldedAndMaximumRecordPerScanCapsTheRows()
        {
            Write("Dup", "Dup1", 10, EventLogEntryType.Error, "first");
            Write("Dup", "Dup1", 10, EventLogEntryType.Error, "second");
            Write("Dup", "Dup1", 11, EventLogEntryType.Error);

            var events = Events(Task("Log.0.LogName=Dup")).OrderBy(row => row["WEL_EVENTID"]).ToList();

            // The two ID 10 entries fold into one row with a count of 2, even though their
            // messages differ.
            Assert.Equal(new[] { "10 2", "11 1" }, events.Select(row => row["WEL_EVENTID"] + " " + row["WEL_DUPLICATE_COUNT"]));
            // A cap of 1 leaves a single row, the one for ID 10.
            Assert.Equal("10", Assert.Single(Events(Task("Log.0.LogName=Dup", "MaximumRecordPerScan=1")))["WEL_EVENTID"]);
        }

        [Fact]
        public void FirstScanStopsAtEntriesOlderThanIgnoreMinutesBefore()
        {
            Write("Aged", "Aged1", 1, EventLogEntryType.Error);
            // Mono's local store keeps each entry as a numbered file in a folder per log. Moving
            // entry 1's write time two hours back puts it past the 60-minute limit, so the first
            // scan reports only entry 2.
            File.SetLastWriteTime(Path.Combine(Dir, "Aged", "1.log"), DateTime.Now.AddHours(-2));
            Write("Aged", "Aged1", 2, EventLogEntryType.Error);

            Assert.Equal("2", Assert.Single(Events(Task("Log.0.LogName=Aged", "IgnoreMinutesBefore=60")))["WEL_EVENTID"]);
        }

        [Fact]
        public void RemoteTargetIsScannedThroughTheRemoteRegistryService()
        {
            Write("Remote", "Remote1", 1, EventLogEntryType.Error);
            // DeployType belongs to a shared singleton, so the finally block resets it. With
            // parallel tests turned off in TestStore, no other test sees Remote.
            ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.Remote;
            try
            {
                Assert.Single(Events(Task("Log.0.LogName=Remote", "TargetURI=far-host")));
                // The stub's RemoteServiceUtil keeps running services only in memory, so this
                // checks that the scan started RemoteRegistry for far-host.
                Assert.True(RemoteServiceUtil.IsRunning("RemoteRegistry", "far-host"));
            }
            finally
            {
                ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.None;
            }
        }

        [Fact]
        public void ParameterErrorsAnswerWithTheirCodes()
        {
            Hashtable noRule = Task("Log.0.LogName=Errors");
            noRule.Remove("Rule");
            // Execute answers a parameter error through the response's Error text, which begins
            // with the code: 101 when Rule is missing, 102 for an unknown name in TypeList.
            Assert.StartsWith("101 ", Execute(noRule).Error);
            Assert.StartsWith("102 ", Execute(Task("Log.0.LogName=Errors", "Log.0.TypeList=Error,Bogus")).Error);
        }
    }
}
