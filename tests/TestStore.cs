using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using com.branovik.agent.framework;
using com.branovik.agent.module.WinEventLogModule;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinEventLogModule.Tests
{
    // Mono keeps every event log of this test run in one new folder; the agent's part is played as it calls the module.
    static class TestStore
    {
        /// <summary>
        /// A new folder for each run, so logs and sources from earlier runs never show up in a
        /// scan.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "wel-tests-" + Guid.NewGuid().ToString("N"));

        static TestStore()
        {
            // Points Mono's event log at files under Dir before any EventLog call in Write. Each
            // log gets a folder and each entry a file named by its record number, as the Aged test
            // relies on.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Dir);
        }

        public static void Write(string log, string source, int id, EventLogEntryType type, string message = "message")
        {
            // A source belongs to the first log it is created for, so each log in the tests uses
            // its own source names.
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, log);
            EventLog.WriteEntry(source, message, type, id);
        }

        // A scan task of one log, changed by the given KEY=VALUE pairs.
        public static Hashtable Task(params string[] pairs)
        {
            Hashtable task = new Hashtable
            {
                { "TaskID", "1" }, { "TargetURI", "localhost" }, { "Log.Size", "1" },
                { "Log.0.TypeList", "Error,Warning,Information" }, { "Rule", "And" },
                { "MaximumRecordPerScan", "50" }, { "IgnoreMinutesBefore", "720" }
            };
            foreach (string pair in pairs)
            {
                int eq = pair.IndexOf('=');
                // Splits at the first '=', so a value may hold '='. A pair without '=' throws.
                task[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            // The module writes each log's LastRecord back into this table, so scanning the same
            // table again reads only newer entries.
            return task;
        }

        public static DTOResponse Execute(Hashtable task)
        {
            return new WinEventLog().Execute(new DTORequest(task));
        }

        public static List<Dictionary<string, string>> Rows(DTOResponse response)
        {
            // Checked first, so an error answer fails here with its message rather than later on a
            // null Data.
            Assert.Null(response.Error);
            // ToDictionary throws if a row repeats a ScanDetail.
            return response.Data.Select(row => row.Cooked.ToDictionary(c => c.ScanDetail, c => c.CookedData)).ToList();
        }

        // The event rows of a scan, leaving out each log's WEL_LASTRECORD row.
        public static List<Dictionary<string, string>> Events(Hashtable task)
        {
            return Rows(Execute(task)).Where(row => row["WEL_DESC"] != "WEL_LASTRECORD").ToList();
        }
    }
}
