/*
 * Decides whether an event log entry should be reported by combining three tests, each giving
 * True, False or Unknown: the event ID against include and exclude lists of single IDs and
 * inclusive ranges, the source name against include and exclude lists, and the description against
 * a pattern. An empty list or pattern gives Unknown, so a test that is not configured neither
 * keeps nor drops an entry by itself. The setters parse comma-separated strings into the lists and
 * replace what was there before. IsLogEntryShouldReport merges the three results under the AND or
 * OR rule. The object also holds a report limit, a running counter and an ignore-minutes value,
 * which it stores but does not act on.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using com.branovik.agent.framework;
using System.Diagnostics;
using com.branovik.agent.framework.util;

namespace com.branovik.agent.module.WinEventLogModule
{
	public class EventLogFilter
	{
		/// <summary>
		/// Single IDs go into the Id lists as boxed uint values. Ranges go into the Ra lists as
		/// NARange objects, inclusive at both ends.
		/// </summary>
		private ArrayList m_arrInIdList = null;
		private ArrayList m_arrExIdList = null;
		private ArrayList m_arrInRaList = null;
		private ArrayList m_arrExRaList = null;
		/// <summary>
		/// Source names are stored lowercased so that matching ignores case.
		/// </summary>
		private ArrayList m_arrInSrcList = null;
		private ArrayList m_arrExSrcList = null;
		private FilterRule m_enumRule = FilterRule.AND;
		private int m_iIgnoreMinute = 0;
		private string m_strRegDesc = string.Empty;
		/// <summary>
		/// The limit and the counter are only stored and incremented here; no method in this class
		/// compares them.
		/// </summary>
		private int m_iMaxReportNum = 0;
		private int m_iCurrentReportCount = 0;

		public ArrayList IncIDList
		{
			get
			{
				return this.m_arrInIdList;
			}
		}

		public ArrayList IncRangeList
		{
			get
			{
				return this.m_arrInRaList;
			}
		}

		public ArrayList IncSourceList
		{
			get
			{
				return this.m_arrInSrcList;
			}
		}

		public ArrayList ExIDList
		{
			get
			{
				return this.m_arrExIdList;
			}
		}

		public ArrayList ExRangeList
		{
			get
			{
				return this.m_arrExRaList;
			}
		}

		public ArrayList ExSourceList
		{
			get
			{
				return this.m_arrExSrcList;
			}
		}

		public FilterRule Rule
		{
			get
			{
				return this.m_enumRule;
			}
			set
			{
				this.m_enumRule = value;
			}
		}

		public int IgnoreMinute
		{
			get
			{
				return this.m_iIgnoreMinute;
			}
			set
			{
				this.m_iIgnoreMinute = value;
			}
		}

		public string RegDes
		{
			get
			{
				return this.m_strRegDesc;
			}
			set
			{
				this.m_strRegDesc = value;
			}

		}

		public int MaxReportNum
		{
			get
			{
				return this.m_iMaxReportNum;
			}
			set
			{
				this.m_iMaxReportNum = value;
			}
		}

		public int CurReportNum
		{
			get
			{
				return this.m_iCurrentReportCount;
			}
		}

		/// <summary>
		/// All six lists start empty, so the getters never return null and every test starts as
		/// Unknown.
		/// </summary>
		public EventLogFilter()
		{
			this.m_iMaxReportNum = this.m_iCurrentReportCount = 0;
			this.m_iIgnoreMinute = 0;
			this.m_enumRule = FilterRule.AND;
			this.m_strRegDesc = string.Empty;
			this.m_arrInIdList = new ArrayList();
			this.m_arrExIdList = new ArrayList();
			this.m_arrInRaList = new ArrayList();
			this.m_arrExRaList = new ArrayList();
			this.m_arrInSrcList = new ArrayList();
			this.m_arrExSrcList = new ArrayList();
		}

		/// <summary>
		/// Replaces the contents of idList and rangeList with the tokens of a comma-separated
		/// string. A token containing a dash becomes a range, and any other token becomes a single
		/// ID. For example, "4624,4700-4800" yields ID 4624 and the range 4700..4800. Both lists
		/// are cleared first, so if a bad token throws, the tokens parsed before it stay in the
		/// lists.
		/// </summary>
		private void AddSetByString(string strString, ArrayList idList, ArrayList rangeList)
		{
			idList.Clear();
			rangeList.Clear();

			string[] strList1 = strString.Split(new char[] { ',' });
			string[] strList2 = null;

			foreach (string str in strList1)
			{
				if (str.Contains("-"))
				{
					strList2 = str.Split(new char[] { '-' });
					// A token such as "1-2-3" splits into three parts and is rejected.
					if (strList2.Length != 2)
					{
						throw new Exception("Failed to parse IncludeList1" + strString);
					}
					NARange range = new NARange();
					range.m_uiMax = uint.Parse(strList2[1]);
					range.m_uiMin = uint.Parse(strList2[0]);
					// Equal ends are rejected as well, so a one-ID range such as "5-5" throws; it
					// has to be written as "5".
					if (range.m_uiMin >= range.m_uiMax)
					{
						throw new Exception("Failed to parse IncludeList1" + strString + "Min >= Max");
					}

					rangeList.Add(range);
				}
				else
				{
					try
					{
						uint ui = uint.Parse(str);
						idList.Add(ui);
					}
					catch (Exception e)
					{
						throw new Exception("Failed to parse Include/Exlude List " + strString + e.Message);
					}
				}
			}
		}

		/// <summary>
		/// Both ends are inclusive: for the range 10..20, IDs 10 and 20 match and 21 does not.
		/// </summary>
		private bool IsIdInsideRange(uint uiID, ArrayList rangeList)
		{
			foreach (NARange range in rangeList)
			{
				if (uiID >= range.m_uiMin && uiID <= range.m_uiMax)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Only ever counts upward and nothing here resets it, so a single filter instance shared
		/// by several queries counts across all of them.
		/// </summary>
		public void IncreaseReportCount()
		{
			this.m_iCurrentReportCount += 1;
		}

		/// <summary>
		/// Always returns true; parse failures come out as exceptions from AddSetByString.
		/// </summary>
		public bool SetIdIncludeList(string strInclude)
		{
			AddSetByString(strInclude, this.m_arrInIdList, this.m_arrInRaList);
			return true;
		}

		public bool SetIdExcludeList(string strExclude)
		{
			AddSetByString(strExclude, this.m_arrExIdList, this.m_arrExRaList);
			return true;
		}

		/// <summary>
		/// Tokens are lowercased but not trimmed, so "app, svc" stores " svc" with its leading
		/// space. An empty token becomes an empty entry.
		/// </summary>
		public void SetSourceIncludeFilter(string strString)
		{
			this.IncSourceList.Clear();
			string[] strList = strString.Split(new char[] { ',' });
			foreach (string str in strList)
			{
				this.IncSourceList.Add(str.ToLower());
			}

		}

		public void SetSourceExcludeFilter(string strString)
		{
			this.ExSourceList.Clear();
			string[] strList = strString.Split(new char[] { ',' });
			foreach (string str in strList)
			{
				this.ExSourceList.Add(str.ToLower());
			}

		}

		/// <summary>
		/// Under AND an entry is kept unless some test returns False, so with no filters configured
		/// every entry is kept. Under OR at least one test must return True, so with nothing
		/// configured nothing is kept. For example, under OR with only the include range 100-199,
		/// event 150 is kept and event 250 is dropped.
		/// </summary>
		public bool IsLogEntryShouldReport(EventLogEntry naLogEntry, AgentLog Logger)
		{
			TriState tsbIdKeep = IdOk(naLogEntry, this.Rule);
			TriState tsbSrcKeep = SourceOk(naLogEntry, this.Rule);
			TriState tsbRegexKeep = ContainsRegex(naLogEntry);
			bool bKeep = false;
			if (this.Rule == FilterRule.AND)
			{
				bKeep = (tsbRegexKeep == TriState.TrueState || tsbRegexKeep == TriState.UnknownState) && (tsbSrcKeep == TriState.TrueState || tsbSrcKeep == TriState.UnknownState) && (tsbIdKeep == TriState.TrueState || tsbIdKeep == TriState.UnknownState);
			}
			else
			{
				bKeep = tsbRegexKeep == TriState.TrueState || tsbSrcKeep == TriState.TrueState || tsbIdKeep == TriState.TrueState;
			}
			if (Logger.IsDebugEnabled)
			{
				Logger.DebugFormat("IsLogEntryShouldReport: IdKeep:{0},SrcKeep:{1},RegexKeep:{2}", tsbIdKeep, tsbSrcKeep, tsbRegexKeep);
				Logger.DebugFormat("IsLogEntryShouldReport: bKeep:{0}", bKeep);
			}
			return bKeep;
		}

		/// <summary>
		/// An empty pattern gives Unknown. The pattern runs with Multiline, so ^ and $ also match
		/// at line breaks inside the description. If Regex rejects the pattern with an
		/// ArgumentException, the same text is searched for as a plain case-sensitive substring
		/// instead.
		/// </summary>
		public TriState ContainsRegex(EventLogEntry naLogEntry)
		{
			TriState tsbResult = TriState.UnknownState;
			if (string.IsNullOrEmpty(this.RegDes))
			{
				tsbResult = TriState.UnknownState;
			}
			else
			{
				try
				{
					if (Regex.IsMatch(naLogEntry.Description, this.RegDes, RegexOptions.Multiline))
					{
						tsbResult = TriState.TrueState;
					}
					else
					{
						tsbResult = TriState.FalseState;
					}
				}
				catch (ArgumentException)
				{
					if (naLogEntry.Description.Contains(this.RegDes))
					{
						tsbResult = TriState.TrueState;
					}
					else
					{
						tsbResult = TriState.FalseState;
					}
				}

			}
			return tsbResult;
		}

		/// <summary>
		/// The include test gives True on a hit in the IDs or ranges and False on a miss. The
		/// exclude test gives False on a hit and True on a miss. Either test is Unknown when its
		/// lists are empty. An include hit wins unless the ID is also excluded. Otherwise OR
		/// returns True if either side is True, so an ID that is both included and excluded still
		/// comes out True. AND returns False if either side is False. Anything else stays Unknown:
		/// for example, AND with no include list and a missed exclude list gives Unknown, not True.
		/// </summary>
		public TriState IdOk(EventLogEntry naLogEntry, FilterRule Rule)
		{
			TriState tsbIdKeep = TriState.UnknownState;
			TriState tsbInclude = TriState.UnknownState;
			TriState tsbExclude = TriState.UnknownState;
			if (this.IncIDList.Count == 0 && this.IncRangeList.Count == 0)
			{
				tsbInclude = TriState.UnknownState;
			}
			else
			{
				if (this.IncIDList.Contains(naLogEntry.EventID) || IsIdInsideRange(naLogEntry.EventID, this.IncRangeList))
				{
					tsbInclude = TriState.TrueState;
				}
				else
				{
					tsbInclude = TriState.FalseState;
				}
			}

			if (this.ExIDList.Count == 0 && this.ExRangeList.Count == 0)
			{
				tsbExclude = TriState.UnknownState;
			}
			else
			{
				if (this.ExIDList.Contains(naLogEntry.EventID) || IsIdInsideRange(naLogEntry.EventID, this.ExRangeList))
				{
					tsbExclude = TriState.FalseState;
				}
				else
				{
					tsbExclude = TriState.TrueState;
				}
			}

			if (tsbInclude == TriState.TrueState && tsbExclude != TriState.FalseState)
			{
				tsbIdKeep = TriState.TrueState;
			}
			else if (Rule == FilterRule.OR)
			{
				if (tsbInclude == TriState.TrueState || tsbExclude == TriState.TrueState)
				{
					tsbIdKeep = TriState.TrueState;
				}
				else if (tsbInclude == TriState.FalseState || tsbExclude == TriState.FalseState)
				{
					tsbIdKeep = TriState.FalseState;
				}
			}
			else
			{
				if (tsbInclude == TriState.FalseState || tsbExclude == TriState.FalseState)
				{
					tsbIdKeep = TriState.FalseState;
				}
			}

			return tsbIdKeep;
		}

		/// <summary>
		/// Compares the lowercased entry source with the lowercased lists. Unlike IdOk, the first
		/// branch needs the exclude test to be exactly True, so it needs a configured exclude list.
		/// Under OR this method never returns False, only True or Unknown. Under AND it returns
		/// False when the source misses a configured include list or hits the exclude list.
		/// </summary>
		public TriState SourceOk(EventLogEntry naLogEntry, FilterRule Rule)
		{
			TriState tsbSourceKeep = TriState.UnknownState;
			TriState tsbInclude = TriState.UnknownState;
			TriState tsbExclude = TriState.UnknownState;

			if (this.IncSourceList.Count == 0)
			{
				tsbInclude = TriState.UnknownState;
			}
			else
			{
				if (this.IncSourceList.Contains(naLogEntry.Source.ToLower()))
				{
					tsbInclude = TriState.TrueState;
				}
				else
				{
					tsbInclude = TriState.FalseState;
				}
			}

			if (this.ExSourceList.Count == 0)
			{
				tsbExclude = TriState.UnknownState;
			}
			else
			{
				if (this.ExSourceList.Contains(naLogEntry.Source.ToLower()))
				{
					tsbExclude = TriState.FalseState;
				}
				else
				{
					tsbExclude = TriState.TrueState;
				}
			}

			if (tsbInclude == TriState.TrueState && tsbExclude == TriState.TrueState)
			{
				tsbSourceKeep = TriState.TrueState;
			}
			else if (Rule == FilterRule.OR)
			{
				if (tsbInclude == TriState.TrueState || tsbExclude == TriState.TrueState)
				{
					tsbSourceKeep = TriState.TrueState;
				}
			}
			else
			{
				if (tsbInclude == TriState.FalseState || tsbExclude == TriState.FalseState)
				{
					tsbSourceKeep = TriState.FalseState;
				}
			}

			return tsbSourceKeep;
		}
	}
}
