/*
 * Checks how a scan filters the entries of one log, "Filters". The static constructor writes that
 * log once for the whole class: error entries with IDs 1, 2, 5, 7 and 20 from sources SrcA, SrcB
 * and SrcC, each with its own message. Each test runs TestStore's default task with the given
 * pairs and compares the sorted event IDs that come back.
 */
using System.Diagnostics;
using System.Linq;
using Xunit;
using static WinEventLogModule.Tests.TestStore;

namespace WinEventLogModule.Tests
{
    public class EventLogFilterTests
    {
        static EventLogFilterTests()
        {
            Write("Filters", "SrcA", 1, EventLogEntryType.Error, "disk 3 failed");
            Write("Filters", "SrcB", 2, EventLogEntryType.Error, "disk ok");
            Write("Filters", "SrcC", 5, EventLogEntryType.Error, "bad disk [x]");
            Write("Filters", "SrcA", 7, EventLogEntryType.Error, "fan stopped");
            Write("Filters", "SrcB", 20, EventLogEntryType.Error, "nothing");
        }

        /// <summary>
        /// The IDs are sorted because the tests check only which entries pass, not the order of the
        /// rows.
        /// </summary>
        static int[] ReportedIds(params string[] filter)
        {
            return Events(Task(filter.Concat(new[] { "Log.0.LogName=Filters" }).ToArray()))
                .Select(row => int.Parse(row["WEL_EVENTID"])).OrderBy(id => id).ToArray();
        }

        [Fact]
        public void IdIncludeAndExcludeListsTakeRanges()
        {
            // IncludeList 1,4-8 picks 1, 5 and 7, and ExcludeList then drops 7.
            Assert.Equal(new[] { 1, 5 }, ReportedIds("IncludeList=1,4-8", "ExcludeList=7"));
        }

        [Fact]
        public void SourceIncludeAndExcludeFiltersIgnoreCase()
        {
            // srca,SRCB matches entries 1, 2, 7 and 20 whatever the case, and excluding SrcB
            // leaves 1 and 7.
            Assert.Equal(new[] { 1, 7 }, ReportedIds("SourceIncludeFilter=srca,SRCB", "SourceExcludeFilter=SrcB"));
        }

        [Fact]
        public void DescriptionIsMatchedByRegexOrAsPlainTextWhenNoRegex()
        {
            Assert.Equal(new[] { 1 }, ReportedIds(@"RegDescription=disk \d+ failed"));
            // "disk [" is not a valid regex, so it is matched as plain text and only "bad disk
            // [x]" (ID 5) passes.
            Assert.Equal(new[] { 5 }, ReportedIds("RegDescription=disk ["));
        }

        [Fact]
        public void AndRuleNeedsEveryFilterWhileOrNeedsOne()
        {
            // ID 1 comes from SrcA, not SrcC, so no entry passes both filters; with Or, ID 1
            // passes by ID and ID 5 by source.
            Assert.Empty(ReportedIds("IncludeList=1", "SourceIncludeFilter=SrcC", "Rule=And"));
            Assert.Equal(new[] { 1, 5 }, ReportedIds("IncludeList=1", "SourceIncludeFilter=SrcC", "Rule=Or"));
        }
    }
}
