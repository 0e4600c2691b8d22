/*
 * Converts a Windows event log record into an immutable snapshot, substituting fixed defaults for
 * any missing fields, and derives two MD5 hex digests from it. The first digest covers category,
 * computer, user, source and event ID, so recurring events of the same kind share it; the second
 * also includes the timestamp. Entries order by record number, and a duplicate counter is raised
 * only through AddDuplicate. The parameterless constructor leaves empty strings, zero numbers and
 * empty digests until CreateMD5Signature is called.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using com.branovik.agent.framework;

namespace com.branovik.agent.module.WinEventLogModule
{
	public class EventLogEntry : IComparable<EventLogEntry>
	{
		string m_strCategory;
		string m_strType;
		string m_strLogName = string.Empty;
		string m_strComputerName;
		string m_strUserName;
		string m_strDescription;
		string m_strSource;
		uint m_iEventID;
		DateTime m_TimeStamp;
		uint m_iRecordNumber;
		int m_iDuplicateNumber;

		/// <summary>
		/// Hex digest without the timestamp, exposed as Signature.
		/// </summary>
		string m_strMD5;
		/// <summary>
		/// Hex digest including the timestamp, exposed as MD5Signature.
		/// </summary>
		string m_strMD5Sign;

		#region Properties

		public string Category
		{
			get { return m_strCategory; }
		}

		public string Type
		{
			get { return m_strType; }
		}

		public string LogName
		{
			get { return m_strLogName; }
		}

		public string ComputerName
		{
			get { return m_strComputerName; }
		}

		public string UserName
		{
			get { return m_strUserName; }
		}

		public string Description
		{
			get { return m_strDescription; }
		}

		public string Source
		{
			get { return m_strSource; }
		}

		public uint EventID
		{
			get { return m_iEventID; }
		}

		public DateTime TimeStamp
		{
			get { return m_TimeStamp; }
		}

		public uint RecordNumber
		{
			get { return m_iRecordNumber; }
		}

		public int DuplicatNum
		{
			get { return m_iDuplicateNumber; }
		}

		public string Signature
		{
			get { return m_strMD5; }
		}

		public string MD5Signature
		{
			get { return m_strMD5Sign; }
		}
		#endregion

		public EventLogEntry()
		{
			// The timestamp keeps its default DateTime value, and the log name stays empty through
			// its initializer.
			m_strMD5 = m_strCategory = m_strType = m_strComputerName = m_strUserName = m_strDescription = m_strSource = m_strMD5 = m_strMD5Sign = string.Empty;
			m_iEventID = m_iRecordNumber = 0;
			m_iDuplicateNumber = 0;
		}
		
		public EventLogEntry(System.Diagnostics.EventLogEntry entry, string logName, AgentLog logger)
		{
            if (entry.Category != null)
            {
                m_strCategory = entry.Category;
            }
            else
            {
                m_strCategory = "None";
            }

		      
			try
			{
				// An enum value with no defined name formats as its number, which is why the text
				// "0" is checked below.
				m_strType = entry.EntryType.ToString();
				//Sometimes entry.EntryType is 0. Eventvwr.exe always displays information in these cases. Matching accordingly.
                if (m_strType.Equals("0"))
				{
					if (logger.IsInfoEnabled)
						logger.Info("EventLogEntry:m_strType was zero, setting it to information");
					m_strType = "Information";
				}
			}
			catch (Exception e)
			{
				if (logger.IsWarnEnabled)
					logger.WarnFormat("EventLogEntry:entry.EntryType retrieval failed with exception:{0},setting it to information",e.Message);
				// Any failure reading the type falls back to the same value used for the zero
				// case.
				m_strType = "Information";
			}

            if (entry.MachineName != null)
            {
                m_strComputerName = entry.MachineName;
            }
            else
            {
                m_strComputerName = string.Empty;
            }
            
            if (entry.UserName != null)
			{
                m_strUserName = entry.UserName;
			}
			else
			{
				m_strUserName = "N/A";
			}

            if (entry.Message != null)
            {
                m_strDescription = entry.Message;
            }
            else
            {
                // Any entry whose message is null gets this fixed text instead.
                m_strDescription = "The description for Event cannot be found. The local computer may not have the necessary registry information or message DLL files to display messages from a remote computer. You may be able to use the /AUXSOURCE= flag to retrieve this description; see Help and Support for details.";
            }

            if (entry.Source != null)
            {
                m_strSource = entry.Source;
            }
            else
            {
                m_strSource = string.Empty;
            }
            
            //For 2k8, the visible EventID number is in InstanceId field, the low 16 bit
			try
			{
				// Only the low 16 bits are kept, so an InstanceId of 0xC0000401 yields event ID
				// 0x401, which is 1025.
				m_iEventID = (uint)entry.InstanceId & 0xFFFF;
			}
			catch (Exception)
			{
				m_iEventID = 0;
			}

            if (logName != null)
            {
                m_strLogName = logName;
            }
            else
            {
                m_strLogName = string.Empty;
            }
			
			// The signed index is reinterpreted as unsigned for ordering in CompareTo.
			m_iRecordNumber = (uint)entry.Index;
			m_TimeStamp = entry.TimeGenerated;

			// Must run after every field above has been set, because both digests read them.
			CreateMD5Signature();
		}

		/// <summary>
		/// Null sorts before any entry. Entries with equal record numbers compare as 0 even if
		/// their other fields differ.
		/// </summary>
		public int CompareTo(EventLogEntry naEntry)
		{
			if (naEntry == null)
				return 1;
			if (m_iRecordNumber < naEntry.m_iRecordNumber)
				return -1;
			else if (m_iRecordNumber == naEntry.m_iRecordNumber)
				return 0;
			return 1;
		}

		/// <summary>
		/// Maps a numeric type code to its lowercase name. Unparseable text is treated as 1, giving
		/// "error". Parsed numbers outside 1 to 5, such as "7", return an empty string.
		/// </summary>
		private string ConvertEventType(string eventType)
		{
			string eventTypeString = string.Empty;
			int eventTypeInt;
			if (!Int32.TryParse(eventType, out eventTypeInt))
				eventTypeInt = 1;//Treat as an error if unknown

			switch (eventTypeInt)
			{
				case 1:
					eventTypeString = "error";
					break;
				case 2:
					eventTypeString = "warning";
					break;
				case 3:
					eventTypeString = "information";
					break;
				case 4:
					eventTypeString = "audit success";
					break;
				case 5:
					eventTypeString = "audit failure";
					break;
			}

			return eventTypeString;
		}

		public bool CreateMD5Signature()
		{
			// The fields are concatenated without separators, and the event ID is appended as
			// decimal text.
			string str = m_strCategory + m_strComputerName + m_strUserName + m_strSource + m_iEventID;
			MD5 md5 = new MD5CryptoServiceProvider();
			Byte[] ctext = System.Text.Encoding.UTF8.GetBytes(str);
			ctext = md5.ComputeHash(ctext);
			StringBuilder sb = new StringBuilder();

			foreach (byte b in ctext)
				sb.Append(b.ToString("x2").ToLower());

			m_strMD5 = sb.ToString();

			// The timestamp is formatted with the current culture, so this digest depends on that
			// culture's date format.
			str = m_strCategory + m_strComputerName + m_strUserName + m_strSource + m_iEventID + m_TimeStamp.ToString();
			md5 = new MD5CryptoServiceProvider();
			ctext = System.Text.Encoding.UTF8.GetBytes(str);
			ctext = md5.ComputeHash(ctext);
			sb = new StringBuilder();

			foreach (byte b in ctext)
				sb.Append(b.ToString("x2").ToLower());

			m_strMD5Sign = sb.ToString();

			return true;
		}

		public void AddDuplicate()
		{
			// The counter only grows and is never reset.
			m_iDuplicateNumber++;
		}
	}
}
