/*
 * Reads new entries from one Windows event log, filters and deduplicates them, and turns them into
 * report rows. GetEvents walks the log from newest to oldest until it reaches the remembered last
 * record. It then replays the kept entries oldest first, advancing LastRecord and LastRecordSign
 * and storing chosen entries in a table keyed by their Signature. ReportData reads that table, so
 * it must run after GetEvents, and each GetEvents call clears and refills it. LastRecord and
 * LastRecordSign are public so a scan's starting position can be set beforehand and read back
 * afterwards.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;

using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework;

namespace com.branovik.agent.module.WinEventLogModule
{
    public class EventLogQuery
    {
        string m_strLogName = string.Empty;
        /// <summary>
        /// Custom type codes (1 to 5, from GetCustomType) that an entry's type must map to for the
        /// entry to be collected; while the list is empty, no entry is collected.
        /// </summary>
        ArrayList m_arrEventType;
        string m_strWQL = string.Empty;
        /// <summary>
        /// Record number of the newest entry processed; 0 means no position yet, which triggers the
        /// 100-entry rewind in GetEvents.
        /// </summary>
        uint m_iLastRecord;
        /// <summary>
        /// MD5 signature of that last record; while it is empty, the backward scan stops at the
        /// first stopping candidate it meets.
        /// </summary>
        string m_strLastRecordSignature="";
        /// <summary>
        /// Entries chosen for reporting by the latest GetEvents call, keyed by entry Signature so
        /// that repeats collapse into one entry with a duplicate count.
        /// </summary>
        Hashtable m_Table;
        int m_index;
        protected AgentLog Logger;

        public string LogName
        {
            get { return m_strLogName; }
            set { m_strLogName = value; }
        }  

        public uint LastRecord
        {
            get { return m_iLastRecord; }
            set { m_iLastRecord = value; }
        }

        public string LastRecordSign
        {
            get { return m_strLastRecordSignature; }
            set { m_strLastRecordSignature = value; }
        }

        public int LogIndex
        {
            get { return m_index; }
            set { m_index = value; }
        }

        public EventLogQuery()
        {
            m_arrEventType = new ArrayList();
            m_arrEventType.Clear();
            m_Table = new Hashtable();

            m_strWQL = m_strLogName = string.Empty;
            m_iLastRecord = 0;
            m_strLastRecordSignature= string.Empty;

            // GetType returns the runtime type, so a subclass logs under its own logger name.
            Type t = GetType();
            Logger = new AgentLog(log4net.LogManager.GetLogger(t));
        }

        public void AddEventType(int iType)
        {
            m_arrEventType.Add(iType);
        }

        private bool IsTypeMatched(EventLogEntryType EntryType)
        {
            // Boxed ints compare by value in ArrayList.Contains, so the code from GetCustomType
            // matches codes that were added as ints.
            if (m_arrEventType.Contains(this.GetCustomType(EntryType)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps an entry type to the codes used by AddEventType: Error 1, Warning 2, Information 3,
        /// SuccessAudit 4, FailureAudit 5; any other value counts as Information (3), so the
        /// initial 100 is always replaced.
        /// </summary>
        private int GetCustomType(EventLogEntryType EntryType)
        {
            int iType = 100;
            switch (EntryType)
            {
                case EventLogEntryType.Error:
                    iType = 1;
                    break;
                case EventLogEntryType.Warning:
                    iType = 2;
                    break;
                case EventLogEntryType.Information:
                    iType = 3;
                    break;
                case EventLogEntryType.SuccessAudit:
                    iType = 4;
                    break;
                case EventLogEntryType.FailureAudit:
                    iType = 5;
                    break;
                default:
                    iType = 3;
                    break;
            }
            return iType;
        }

        /// <summary>
        /// Turns an entry type name into the lower-case label sent in WEL_EVENTLOG_TYPE; names that
        /// are not listed fall back to "information".
        /// </summary>
        private string GetCustomType(string EntryType)
        {
            string strEvtType = "information";
            switch (EntryType)
            {
                case "Error":
                    strEvtType = "error";
                    break;
                case "Warning":
                    strEvtType = "warning";
                    break;
                case "Information":
                    strEvtType = "information";
                    break;
                case "SuccessAudit":
                    strEvtType = "audit success";
                    break;
                case "FailureAudit":
                    strEvtType = "audit failure";
                    break;
                default:
                    break;
            }
            return strEvtType;
        }

        public void GetEvents(EventLogFilter naFilter, EventLogParser parser, string targetURI, bool isLocal)
        {
            // The cap is checked before the log is opened, so a filter that is already at its cap
            // costs no log read.
            if (naFilter.CurReportNum >= naFilter.MaxReportNum)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Maximum number of entries to report reached. Skipping {0} log.", this.m_strLogName);
                }
                return;
            }
            EventLog eventLog = null;
            EventLogEntryCollection logEvents;
            ArrayList filteredLogEvents = new ArrayList();
            m_Table.Clear();
            try
            {               
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("GetEvents: Accessing {0} log...", m_strLogName);
                }

                if (isLocal)
                {
                    eventLog = new EventLog(m_strLogName);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Eventlog for Local machine");
                    }
                }
                else
                {
                    eventLog = new EventLog(m_strLogName, targetURI);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Eventlog for Remote/Local machine");
                    }
                }

                logEvents = eventLog.Entries;
                eventLog.Close();
                // Setting eventLog to null after Close means the finally block only closes it when
                // an exception happened before this point.
                eventLog = null;

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Last record number: {0}", m_iLastRecord);
                }

                long iFoundCount = 0;
                // With no stored position and more than 100 entries, the start is set 100 from the
                // end; for example, 250 entries give a last record of 150. With 100 or fewer
                // entries the value stays 0.
                if(m_iLastRecord == 0 && logEvents.Count > 100)
                {
                    m_iLastRecord = (uint)(logEvents.Count - 100);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Could not find last record, will rewind 100 records to " + (m_iLastRecord - 1));
                    }
                }

                //collecting logs until find the last record
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Reading through records and adding new entries.");
                }
                // Walks from newest to oldest, collecting entries until the stopping point, so the
                // collected list runs newest first.
                for (int i = logEvents.Count - 1; i >= 0; i--)
                {
                    System.Diagnostics.EventLogEntry EntryObj = logEvents[i];
                    // An entry is a stopping candidate if its Index equals the last record or it
                    // was written more than IgnoreMinute minutes ago; for example, with
                    // IgnoreMinute 10, an entry written 15 minutes ago is checked. A candidate
                    // ends the scan only if its MD5 signature equals the stored one or no
                    // signature is stored, and the entry that ends the scan is not collected.
                    if (EntryObj.Index == m_iLastRecord || EntryObj.TimeWritten < DateTime.Now.Subtract(new TimeSpan(0, naFilter.IgnoreMinute, 0)))
                    {
                        EventLogEntry tempEntry = new EventLogEntry(EntryObj, m_strLogName, Logger);                                               
                        if(tempEntry.MD5Signature.Equals(m_strLastRecordSignature) || string.IsNullOrEmpty(m_strLastRecordSignature))
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("Found last record.");
                            }
                            break;                           
                        }
                    }
                    // Candidates whose signature does not match fall through to here and are still
                    // collected, so the scan goes on past them.
                    if (IsTypeMatched(EntryObj.EntryType))
                    {                        
                        filteredLogEvents.Add(EntryObj);                        
                    }
                    // Sleep(0) yields the thread between entries of a local log.
                    if (isLocal)
                        Thread.Sleep(0);
                }

                if (Logger.IsInfoEnabled)
                {
                    Logger.InfoFormat("Processing {0} raw events...", filteredLogEvents.Count);
                }
                
                // Processes the collected entries from the end of the list, that is oldest first,
                // so LastRecord advances in time order and the cap keeps the oldest new events.
                for (int i = filteredLogEvents.Count - 1; i >= 0; i--)
                {                    
                    if (naFilter.CurReportNum >= naFilter.MaxReportNum)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Maximum number({0}) of entries to report reached.", naFilter.MaxReportNum);
                        }
                        break;
                    }

                    EventLogEntry entry = new EventLogEntry((System.Diagnostics.EventLogEntry)filteredLogEvents[i], m_strLogName,Logger);
                    // An entry numbered below the last record only resets the position when it is
                    // at index 0, the newest collected entry, which is handled last; for example,
                    // a last record of 5000 and a newest entry numbered 12 sets the position to
                    // 12.
                    if(entry.RecordNumber < m_iLastRecord)
                    {
                        //check if eventlog file rollover
                        if(i == 0)
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.Debug("Eventlog file rollover detected.");
                            }
                            m_iLastRecord = entry.RecordNumber;
                            m_strLastRecordSignature = entry.MD5Signature;
                        }
                    }
                    else if (entry.RecordNumber > m_iLastRecord)
                    {                        
                            // A higher record number moves the position forward together with its
                            // signature; an equal number leaves both unchanged.
                            m_iLastRecord = entry.RecordNumber;
                            m_strLastRecordSignature = entry.MD5Signature;                   
                    }

                    // The position is updated before the report check, so entries that the filter
                    // rejects still move it.
                    if(naFilter.IsLogEntryShouldReport(entry, Logger))
                    {
                        iFoundCount++;

                        // A repeat of a Signature that is already chosen only raises the stored
                        // entry's duplicate count and does not use up the report cap.
                        if (m_Table.ContainsKey(entry.Signature))
                        {
                            EventLogEntry existEntry = (EventLogEntry)m_Table[entry.Signature];
                            existEntry.AddDuplicate();
                        }
                        else
                        {
                            // A first occurrence gets its own AddDuplicate call and then counts
                            // once toward the cap.
                            entry.AddDuplicate();
                            m_Table.Add(entry.Signature, entry);
                            naFilter.IncreaseReportCount();
                        }
                    }
                    Thread.Sleep(0);
                }
                if (Logger.IsDebugEnabled)
                {
                    // iFoundCount minus the table size gives the number of repeats folded into
                    // existing entries.
                    Logger.DebugFormat("{0} events found, {1} duplicates found, {2} events reported.", iFoundCount, iFoundCount - m_Table.Count, m_Table.Count);
                }

            }
            catch(Exception e)
            {
                // Any failure is only logged; the table keeps whatever was added before it, and
                // the position keeps any advance already made.
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("Exception: {0}", e);
                }
            }
            finally
            {
                if (eventLog != null)
                {
                    eventLog.Close();
                }
            }
        }

        public void ReportData(ArrayList groupDataList, string taskId, string scanTime)
        {
            // Hashtable enumeration order is unspecified, so the event rows do not come out in
            // time order.
            IDictionaryEnumerator eventEnumerator = m_Table.GetEnumerator();
            while (eventEnumerator.MoveNext())
            {

                EventLogEntry entry = (EventLogEntry)eventEnumerator.Value;
                T_Data data = new T_Data();
                data.TaskID = Convert.ToInt32(taskId);
                data.LocalScanTime = scanTime;
                // Each event row has 13 fields; its position fields hold placeholders ("0" and
                // empty), and the real position is sent only in the final row.
                data.Cooked = new T_Cooked[13];
                for (int i = 0; i < 13; i++)
                {
                    data.Cooked[i] = new T_Cooked();
                }

                SetCookData(data.Cooked[0], "WEL_LASTRECORD", "0");
                SetCookData(data.Cooked[1], "WEL_STATUS", "0");
                SetCookData(data.Cooked[2], "WEL_LASTRECORD_SIGNATURE", "");
                SetCookData(data.Cooked[3], "WEL_DUPLICATE_COUNT", entry.DuplicatNum.ToString());
                SetCookData(data.Cooked[4], "WEL_SOURCE", entry.Source);
                SetCookData(data.Cooked[5], "WEL_CATEGORY", entry.Category);
                SetCookData(data.Cooked[6], "WEL_EVENTID", entry.EventID.ToString());
                SetCookData(data.Cooked[7], "WEL_USER", entry.UserName);
                SetCookData(data.Cooked[8], "WEL_COMPUTER", entry.ComputerName);
                SetCookData(data.Cooked[9], "WEL_DESC", entry.Description);
                SetCookData(data.Cooked[10], "WEL_EVENTLOG_NAME", entry.LogName);
                // entry.Type goes through the string overload, which gives labels such as "audit
                // failure".
                SetCookData(data.Cooked[11], "WEL_EVENTLOG_TYPE", this.GetCustomType(entry.Type));
                string dtStr = entry.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss");
                SetCookData(data.Cooked[12], "WEL_EVENTLOG_DATETIME", dtStr);
                // LocalScanTime is overwritten with the event's own timestamp, replacing the
                // scanTime set above.
                data.LocalScanTime = dtStr;
                groupDataList.Add(data);
            }

            // Always report record number
            T_Data recordGroup = new T_Data();
            // This row carries LastRecord, its signature and the log name; WEL_DESC holds the text
            // WEL_LASTRECORD and there is no date field, so it has only 12 fields.
            recordGroup.TaskID = Convert.ToInt32(taskId);
            recordGroup.LocalScanTime = scanTime;
            recordGroup.Cooked = new T_Cooked[12];
            for (int i = 0; i < 12; i++)
            {
                recordGroup.Cooked[i] = new T_Cooked();
            }
            SetCookData(recordGroup.Cooked[0], "WEL_LASTRECORD", this.m_iLastRecord.ToString());
            SetCookData(recordGroup.Cooked[1], "WEL_STATUS", "0");
            SetCookData(recordGroup.Cooked[2], "WEL_LASTRECORD_SIGNATURE", this.m_strLastRecordSignature);
            SetCookData(recordGroup.Cooked[3], "WEL_DUPLICATE_COUNT", "0");
            SetCookData(recordGroup.Cooked[4], "WEL_SOURCE", "");
            SetCookData(recordGroup.Cooked[5], "WEL_CATEGORY", "");
            SetCookData(recordGroup.Cooked[6], "WEL_EVENTID", "");
            SetCookData(recordGroup.Cooked[7], "WEL_USER", "");
            SetCookData(recordGroup.Cooked[8], "WEL_COMPUTER", "");
            SetCookData(recordGroup.Cooked[9], "WEL_DESC", "WEL_LASTRECORD");
            SetCookData(recordGroup.Cooked[10], "WEL_EVENTLOG_NAME", m_strLogName);
            SetCookData(recordGroup.Cooked[11], "WEL_EVENTLOG_TYPE", "");

            groupDataList.Add(recordGroup);
        }

        private void SetCookData(T_Cooked tCook, string scanDetail, string strVal)
        {
            tCook.ScanDetail = scanDetail;
            tCook.CookedData = strVal;
        }
    }
}
