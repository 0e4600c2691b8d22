/*
 * Reads an event-log task's parameter hashtable into EventLogQuery objects and EventLogFilter
 * settings. Optional values fall back to an empty string or zero. Required ones throw
 * MissingParameterException when absent or blank and InvalidParameterException when malformed,
 * which Execute turns into 101 and 102 responses. Parse reads up to six numbered log slots, then
 * the filter settings.
 */
using System;
using System.Collections;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using com.branovik.agent.framework.exception;

namespace com.branovik.agent.module.WinEventLogModule
{
	public class EventLogParser
	{
		/// <summary>
		/// Returns the trimmed value, an empty string when the key is absent, or null when the key
		/// is present with a null value. A value that is not a string throws InvalidCastException.
		/// </summary>
		public string ParseNullableString(Hashtable parameters, string key)
		{
			string value = string.Empty;
			if (parameters.ContainsKey(key))
			{
				value = (string)parameters[key];
				if (value != null)
					return value.Trim();
				else
					return value;
			}

			return value;
		}

		/// <summary>
		/// A value made only of whitespace counts as missing, because it is trimmed first.
		/// </summary>
		public string ParseString(Hashtable parameters, string key)
		{
			string value = ParseNullableString(parameters, key);
			if (string.IsNullOrEmpty(value))
				throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_VERIT_012", 2) + ": " + key);
			return value;
		}

		/// <summary>
		/// An absent key and unparseable text both give 0, so callers cannot tell them from a real
		/// 0.
		/// </summary>
		public int ParseNullableInteger(Hashtable parameters, string key)
		{
			int value = 0;
			if (parameters.ContainsKey(key))
			{
				try
				{
					value = Convert.ToInt32((string)parameters[key]);
				}
				catch (Exception)
				{
					value = 0;
				}
			}
			return value;
		}

		/// <summary>
		/// Requires a non-empty integer. An empty IgnoreMinutesBefore value defaults to 720, but an
		/// absent key still throws MissingParameterException, as does an empty value for any other
		/// key.
		/// </summary>
		public int ParseInteger(Hashtable parameters, string key)
		{
			if (parameters.ContainsKey(key))
			{
				string value = (string)parameters[key];
				if (!string.IsNullOrEmpty(value))
				{
					try
					{
						return Convert.ToInt32(value.Trim());
					}
					catch (Exception)
					{
						throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_032", 2) + ": " + value);
					}
				}
				else if (key.Trim().ToLower() == "ignoreminutesbefore")
				{
					return 720; //12 hours
				}
			}

			throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_VERIT_012", 2) + ": " + key);
		}

		public void Parse(DTORequest taskParameter, ArrayList arrQueryList, EventLogFilter naFilter)
		{
			// Key names for log slots 0 to 5; Log.Size sets how many of these rows are read, in
			// order.
			string[,] strKeyPair = new string[6, 4]
			{
				{"Log.0.LogName","Log.0.TypeList","Log.0.LastRecord","Log.0.LastRecordSignature"},
				{"Log.1.LogName","Log.1.TypeList","Log.1.LastRecord","Log.1.LastRecordSignature"},
				{"Log.2.LogName","Log.2.TypeList","Log.2.LastRecord","Log.2.LastRecordSignature"},
				{"Log.3.LogName","Log.3.TypeList","Log.3.LastRecord","Log.3.LastRecordSignature"},
				{"Log.4.LogName","Log.4.TypeList","Log.4.LastRecord","Log.4.LastRecordSignature"},
				{"Log.5.LogName","Log.5.TypeList","Log.5.LastRecord","Log.5.LastRecordSignature"}
			};

			Hashtable parameters = taskParameter.getTaskParameter();

			string strBuf = string.Empty;

			int iSize = ParseInteger(parameters, "Log.Size");

			EventLogQuery naQuery;

			for (int i = 0; i < iSize; i++)
			{
				naQuery = new EventLogQuery();

				strBuf = ParseNullableString(parameters, strKeyPair[i, 0]);

				// A slot with no log name or no type list is skipped and produces no query, but
				// later slots are still read.
				if (string.IsNullOrEmpty(strBuf))
					continue;

				naQuery.LogName = strBuf.Trim();
				naQuery.LogIndex = i;//The index of this log in the parameters passed in with the DTORequest

				strBuf = ParseNullableString(parameters, strKeyPair[i, 1]);

				if (string.IsNullOrEmpty(strBuf))
					continue;

				// Type names are matched after trimming and without regard to case, so "error,
				// Warning" adds 1 and then 2. An unknown name, including the empty token left by a
				// trailing comma, fails the whole parse.
				foreach (string str in strBuf.Split(new char[] { ',' }))
				{
					string evtTypeString = str.Trim();

					if (evtTypeString.Equals("Error", StringComparison.OrdinalIgnoreCase))
						naQuery.AddEventType(1);
					else if (evtTypeString.Equals("Warning", StringComparison.OrdinalIgnoreCase))
						naQuery.AddEventType(2);
					else if (evtTypeString.Equals("Information", StringComparison.OrdinalIgnoreCase))
						naQuery.AddEventType(3);
					else if (evtTypeString.Equals("Success", StringComparison.OrdinalIgnoreCase))
						naQuery.AddEventType(4);
					else if (evtTypeString.Equals("Failure", StringComparison.OrdinalIgnoreCase))
						naQuery.AddEventType(5);
					else
						throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_EVLOG_005", 2));
				}

				// A missing or unparseable LastRecord gives 0. A negative value wraps to a large
				// uint through the cast in an unchecked context.
				naQuery.LastRecord = (uint)ParseNullableInteger(parameters, strKeyPair[i, 2]);
				naQuery.LastRecordSign = ParseNullableString(parameters, strKeyPair[i, 3]);
				arrQueryList.Add(naQuery);

			}

			// The ID and source filters are applied only when non-empty; otherwise the filter
			// keeps its empty lists and those tests stay Unknown.
			strBuf = ParseNullableString(parameters, "IncludeList");

			if (!string.IsNullOrEmpty(strBuf))
				naFilter.SetIdIncludeList(strBuf);

			strBuf = ParseNullableString(parameters, "ExcludeList");

			if (!string.IsNullOrEmpty(strBuf))
				naFilter.SetIdExcludeList(strBuf);

			strBuf = ParseNullableString(parameters, "SourceIncludeFilter");

			if (!string.IsNullOrEmpty(strBuf))
				naFilter.SetSourceIncludeFilter(strBuf);

			strBuf = ParseNullableString(parameters, "SourceExcludeFilter");

			if (!string.IsNullOrEmpty(strBuf))
				naFilter.SetSourceExcludeFilter(strBuf);

			//This is a required field
			strBuf = ParseString(parameters, "Rule");

			// Only "And" or "Or" are accepted, in any letter case.
			if (strBuf.Equals("And", StringComparison.OrdinalIgnoreCase))
				naFilter.Rule = FilterRule.AND;
			else if (strBuf.Equals("Or", StringComparison.OrdinalIgnoreCase))
				naFilter.Rule = FilterRule.OR;
			else
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_CMN_002", 2) + ": Filter Rule");

			naFilter.RegDes = ParseNullableString(parameters, "RegDescription");

			// Both counts must be positive; zero or a negative value is rejected after parsing.
			naFilter.MaxReportNum = ParseInteger(parameters, "MaximumRecordPerScan");

			if (naFilter.MaxReportNum <= 0)
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_EVLOG_001", 2));

			naFilter.IgnoreMinute = ParseInteger(parameters, "IgnoreMinutesBefore");

			if (naFilter.IgnoreMinute <= 0)
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_EVLOG_002", 2));
		}

	}
}
