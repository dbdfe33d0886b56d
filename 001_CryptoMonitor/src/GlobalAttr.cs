/*
 * Holds the settings for a filter connection: thread count, timeout, filter type, a registration
 * value, lists of included and excluded process ids, and a list of file filter rules. The
 * constructor seeds the rule list with one entry, and AddFilterRule appends further rules only
 * when their filter mask is new.
 */
using System;
using System.Collections.Generic;
using EaseFilter;
using System.Diagnostics;


namespace CryptoMonitor
{
	public class GlobalAttr
	{
		private uint filterConnectionThreads_ = 1;
		private uint connectionTimeOut_ = 3600;
		private EaseFilter.FilterType filterType_ = EaseFilter.FilterType.FILE_SYSTEM_CONTROL;
		public List<FilterRule> filterList_ = new List<FilterRule>();
		private List<UInt32> excludedPid_ = new List<UInt32>();
		private List<UInt32> includedPid_ = new List<UInt32>();
		private bool enableFilterTest_ = false;

		private UInt32 requestRegistration_ = 0x00115400;

		/// <summary>
		/// Every new instance starts with one rule for c:\test\*, so a later AddFilterRule call
		/// with that mask, in any letter case, returns false.
		/// </summary>
		public GlobalAttr()
		{

			{ // add a test entry
				FilterRule aRule = new FilterRule();
				aRule.AccessFlag = (AccessFlag)0x7FFF0;
				aRule.FilterMask = @"c:\test\*";
				aRule.ReparseMask = @"c:\test\*";
				this.filterList_.Add(aRule);
			}

			UInt32 aProcessId = Convert.ToUInt32(Process.GetCurrentProcess().Id);
		}

		public Boolean EnableFilterTest
		{
			get { return enableFilterTest_; }
			set { enableFilterTest_ = value; }
		}

		public uint FilterConnectionThreads
		{
			get { return filterConnectionThreads_; }
			set { filterConnectionThreads_ = value; }
		}


		public uint RequestRegistration
		{
			get { return requestRegistration_; }
			set { requestRegistration_ = value; }
		}


		/// <summary>
		/// The setter replaces the list reference, so code still holding the old list no longer
		/// affects this instance.
		/// </summary>
		public List<UInt32> ExcludedPid
		{
			get { return excludedPid_; }
			set { excludedPid_ = value; }
		}

		public List<UInt32> IncludedPid
		{
			get { return includedPid_; }
			set { includedPid_ = value; }
		}

		public EaseFilter.FilterType FilterType
		{
			get { return filterType_; }
			set { filterType_ = value; }
		}

		public uint ConnectionTimeOut
		{
			get { return connectionTimeOut_; }
			set { connectionTimeOut_ = value; }
		}


		/// <summary>
		/// Scans every existing rule before adding, so cost grows with the list; returns true and
		/// the new rule through Newrule on success.
		/// </summary>
		public Boolean AddFilterRule(AccessFlag accessFlag, string filterMask, string reparseMask, out Object Newrule)
		{
			for (int i = 0; i < filterList_.Count; i++)
			{
				// Only FilterMask decides a duplicate, compared ignoring case as Windows file masks
				// are, so masks differing only in letter case are one rule. The reparse mask is
				// ignored. On a duplicate nothing is added and Newrule is null.
				if (String.Compare(filterList_[i].FilterMask, filterMask, StringComparison.OrdinalIgnoreCase) == 0)
				{
					Newrule = null;
					return false;
				}
			}

			FilterRule aRule = new FilterRule();
			aRule.AccessFlag = accessFlag;
			aRule.FilterMask = filterMask;
			aRule.ReparseMask = reparseMask;

			this.filterList_.Add(aRule);
			// FilterRule is a struct, so Newrule holds a boxed copy; changing it leaves the list
			// entry unchanged.
			Newrule = (Object)aRule;

			return true;
		}


		/// <summary>
		/// Returns the same list as the public filterList_ field, so adding through either one
		/// skips the duplicate check.
		/// </summary>
		public List<FilterRule> FilterList
		{
			get { return this.filterList_; }
		}

		/// <summary>
		/// A value type: reading a rule out of the list yields a copy, so edits must be written
		/// back by index.
		/// </summary>
		public struct FilterRule
		{
			public AccessFlag AccessFlag;
			public string FilterMask;
			public string ReparseMask;
		}
	}
}
