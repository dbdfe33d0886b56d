// Stand-in for the file-system filter driver (a kernel device) and its user-mode library, which
// can't be had here. It keeps the attached filters, their rules and flags, and the default rules
// in this process, and delivers the requests that CbFltDriver.SendRequest plays. The calls that
// take the registration key always refuse: no key is valid for this stand-in.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace CbFlt
{
    internal static unsafe partial class Module1
    {
        internal sealed class AttachedFilter
        {
            public uint FilterId;
            public uint Timeout;
            public uint MinWorkerThreadCount;
            public uint MaxWorkerThreadCount;
            public bool ResolveNtDeviceNameToDriveLetter;
            public bool ProcessCachedReadWriteCallbacks;
            public bool ProcessFailedRequests;
            public ushort WriteBufferExtraSize;
            public bool FlushFilesOnClose;
            public bool ForceSectionCloseOnFileOpen;
            public bool OwnProcessFiltered;
            public bool ReadWriteFileInPreCreateCallback;
            public IntPtr Context;
            public _LIST_ENTRY* Rules;

            public CallbackFilter Component
            {
                get { return (CallbackFilter)GCHandle.FromIntPtr(Context).Target; }
            }

            /// <summary>
            /// Whether a filter rule's mask matches the name and no pass-through rule's does; the
            /// flags are those of the matching filter rules.
            /// </summary>
            public bool Matches(string FileName, out uint AccessFlags, out uint CallbackFlags)
            {
                uint passAccessFlags, passCallbackFlags;
                return MatchRules(1, FileName, out AccessFlags, out CallbackFlags)
                        && !MatchRules(2, FileName, out passAccessFlags, out passCallbackFlags);
            }

            private bool MatchRules(int RuleKind, string FileName, out uint AccessFlags, out uint CallbackFlags)
            {
                bool matched = false;
                AccessFlags = CallbackFlags = 0;
                for (_LIST_ENTRY* link = Rules->Flink; link != Rules; link = link->Flink)
                {
                    CBFLT_RULE* rule = (CBFLT_RULE*)link;
                    // A rule with an EA name applies only to requests that carry that EA, and the
                    // requests played here carry none.
                    if (rule->RuleKind != RuleKind || rule->EaName != null || !MaskMatches(new string(rule->Mask), FileName))
                        continue;
                    matched = true;
                    AccessFlags |= rule->AccessFlags;
                    CallbackFlags |= rule->CallbackFlags;
                }
                return matched;
            }

            private static bool MaskMatches(string Mask, string FileName)
            {
                string pattern = "^" + Regex.Escape(Mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                return Regex.IsMatch(FileName, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
        }

        internal static readonly Dictionary<uint, AttachedFilter> AttachedFilters = new Dictionary<uint, AttachedFilter>();
        private static uint lastFilterId;
        private static readonly Dictionary<string, List<KeyValuePair<string, uint>>> DefaultRules =
                new Dictionary<string, List<KeyValuePair<string, uint>>>(StringComparer.OrdinalIgnoreCase);

        internal static int CbFltAttachFilter(uint Timeout, uint MinWorkerThreadCount, uint MaxWorkerThreadCount, int ResolveNtDeviceNameToDriveLetter,
                int ProcessCachedReadWriteCallbacks, int ProcessFailedRequests, ushort WriteBufferExtraSize, void* Context, uint* FilterId)
        {
            AttachedFilter filter = new AttachedFilter
            {
                FilterId = ++lastFilterId,
                Timeout = Timeout,
                MinWorkerThreadCount = MinWorkerThreadCount,
                MaxWorkerThreadCount = MaxWorkerThreadCount,
                ResolveNtDeviceNameToDriveLetter = ResolveNtDeviceNameToDriveLetter != 0,
                ProcessCachedReadWriteCallbacks = ProcessCachedReadWriteCallbacks != 0,
                ProcessFailedRequests = ProcessFailedRequests != 0,
                WriteBufferExtraSize = WriteBufferExtraSize,
                Context = (IntPtr)Context,
                Rules = (_LIST_ENTRY*)@new((uint)sizeof(_LIST_ENTRY))
            };
            filter.Rules->Flink = filter.Rules;
            filter.Rules->Blink = filter.Rules;
            AttachedFilters.Add(filter.FilterId, filter);
            *FilterId = filter.FilterId;

            CallbackFilter component = filter.Component;
            component.OnFilterAttach?.Invoke(component);
            foreach (string volume in Environment.GetLogicalDrives())
                component.OnFilterAttachToFsVolume?.Invoke(component, volume);
            return 1;
        }

        internal static int CbFltDetachFilter(uint FilterId, int WaitForCompletion)
        {
            AttachedFilter filter;
            if (!AttachedFilters.TryGetValue(FilterId, out filter))
                return 0;
            CallbackFilter component = filter.Component;
            foreach (string volume in Environment.GetLogicalDrives())
                component.OnFilterDetachFromFsVolume?.Invoke(component, volume);
            component.OnFilterDetach?.Invoke(component);

            AttachedFilters.Remove(FilterId);
            CbFltDeclineAllRulesFromCache(filter.Rules, 1);
            CbFltDeclineAllRulesFromCache(filter.Rules, 2);
            delete(filter.Rules);
            return 1;
        }

        private static _LIST_ENTRY* RulesOf(uint FilterId)
        {
            AttachedFilter filter;
            return AttachedFilters.TryGetValue(FilterId, out filter) ? filter.Rules : null;
        }

        internal static int CbFltAcceptRule(uint FilterId, char* Mask, uint AccessFlags, uint CallbackFlags)
        {
            return CbFltAcceptRuleEx(FilterId, 1, Mask, null, AccessFlags, CallbackFlags);
        }

        internal static int CbFltAcceptRuleEx(uint FilterId, int RuleKind, char* Mask, sbyte* EaName, uint AccessFlags, uint CallbackFlags)
        {
            _LIST_ENTRY* rules = RulesOf(FilterId);
            return rules == null ? 0 : CbFltAcceptRuleToCache(rules, Mask, EaName, AccessFlags, CallbackFlags, RuleKind);
        }

        internal static int CbFltRemoveRuleByMask(uint FilterId, int RuleKind, char* Mask, uint AccessFlags, uint CallbackFlags)
        {
            _LIST_ENTRY* rules = RulesOf(FilterId);
            return rules == null ? 0 : CbFltRemoveRuleByMaskFromCache(rules, Mask, AccessFlags, CallbackFlags, RuleKind);
        }

        internal static int CbFltDeclineAllRules(uint FilterId, int RuleKind)
        {
            _LIST_ENTRY* rules = RulesOf(FilterId);
            return rules == null ? 0 : CbFltDeclineAllRulesFromCache(rules, RuleKind);
        }

        internal static int CbFltGetRule(uint FilterId, int RuleKind, int Index, char** Mask, sbyte** EaName, uint* AccessFlags, uint* CallbackFlags)
        {
            _LIST_ENTRY* rules = RulesOf(FilterId);
            return rules == null ? 0 : CbFltGetRuleFromCache(rules, Index, Mask, EaName, AccessFlags, CallbackFlags, RuleKind);
        }

        private static int SetFlag(uint FilterId, Action<AttachedFilter> Set)
        {
            AttachedFilter filter;
            if (!AttachedFilters.TryGetValue(FilterId, out filter))
                return 0;
            Set(filter);
            return 1;
        }

        private static int GetFlag(uint FilterId, Func<AttachedFilter, bool> Get)
        {
            AttachedFilter filter;
            return AttachedFilters.TryGetValue(FilterId, out filter) && Get(filter) ? 1 : 0;
        }

        internal static int CbFltFlushFilesOnClose(uint FilterId, int Flush)
        {
            return SetFlag(FilterId, filter => filter.FlushFilesOnClose = Flush != 0);
        }

        internal static int CbFltIsFlushFilesOnClose(uint FilterId)
        {
            return GetFlag(FilterId, filter => filter.FlushFilesOnClose);
        }

        internal static int CbFltForceSectionCloseOnFileOpen(uint FilterId, int Force)
        {
            return SetFlag(FilterId, filter => filter.ForceSectionCloseOnFileOpen = Force != 0);
        }

        internal static int CbFltIsForceSectionCloseOnFileOpen(uint FilterId)
        {
            return GetFlag(FilterId, filter => filter.ForceSectionCloseOnFileOpen);
        }

        internal static int CbFltSetOwnProcessFiltered(uint FilterId, int Filtered)
        {
            return SetFlag(FilterId, filter => filter.OwnProcessFiltered = Filtered != 0);
        }

        internal static int CbFltIsOwnProcessFiltered(uint FilterId)
        {
            return GetFlag(FilterId, filter => filter.OwnProcessFiltered);
        }

        internal static int CbFltReadWriteFileInPreCreateCallback(uint FilterId, int Allow)
        {
            return SetFlag(FilterId, filter => filter.ReadWriteFileInPreCreateCallback = Allow != 0);
        }

        internal static int CbFltIsReadWriteFileInPreCreateCallback(uint FilterId)
        {
            return GetFlag(FilterId, filter => filter.ReadWriteFileInPreCreateCallback);
        }

        internal static int CbFltProcessFailedRequests(uint FilterId, int Process)
        {
            return SetFlag(FilterId, filter => filter.ProcessFailedRequests = Process != 0);
        }

        internal static int CbFltExtendWriteBufferLength(uint FilterId, ushort ExtraBytes)
        {
            return SetFlag(FilterId, filter => filter.WriteBufferExtraSize = ExtraBytes);
        }

        /// <summary>
        /// Requests are delivered at once, so no queue is ever left to wait for.
        /// </summary>
        internal static int CbFltWaitForNotificationQueueComplete(uint FilterId)
        {
            return RulesOf(FilterId) == null ? 0 : 1;
        }

        internal static int CbFltResetTimeout(CBFLT_VCB* Vcb, uint Timeout)
        {
            return Vcb == null ? 0 : 1;
        }

        /// <summary>
        /// There is no originator token here.
        /// </summary>
        internal static void* CbFltGetOriginatorToken(CBFLT_VCB* Vcb)
        {
            return null;
        }

        internal static int CbFltGetWin32ErrorFromNtStatus(int Status)
        {
            switch ((uint)Status)
            {
                case 0x00000000: return 0;
                case 0xC0000022: return 5;
                case 0xC0000034: return 2;
            }
            // Facility 7 wraps a Win32 error code in its low 16 bits.
            if (((Status >> 16) & 0x0FFF) == 7)
                return Status & 0xFFFF;
            return Status;
        }

        internal static int CbFltAddDefaultRule(char* Mask, uint AccessFlags, sbyte* ProductName)
        {
            string product = new string(ProductName);
            List<KeyValuePair<string, uint>> rules;
            if (!DefaultRules.TryGetValue(product, out rules))
                DefaultRules.Add(product, rules = new List<KeyValuePair<string, uint>>());
            rules.Add(new KeyValuePair<string, uint>(new string(Mask), AccessFlags));
            return 1;
        }

        internal static int CbFltDeleteDefaultRule(char* Mask, uint AccessFlags, sbyte* ProductName)
        {
            string product = new string(ProductName);
            string mask = new string(Mask);
            List<KeyValuePair<string, uint>> rules;
            if (!DefaultRules.TryGetValue(product, out rules)
                    || rules.RemoveAll(rule => rule.Value == AccessFlags && string.Equals(rule.Key, mask, StringComparison.OrdinalIgnoreCase)) == 0)
                return 0;
            if (rules.Count == 0)
                DefaultRules.Remove(product);
            return 1;
        }

        internal static int CbFltGetDefaultRulesCount(sbyte* ProductName)
        {
            List<KeyValuePair<string, uint>> rules;
            return DefaultRules.TryGetValue(new string(ProductName), out rules) ? rules.Count : 0;
        }

        internal static int CbFltDisableDefaultRules(sbyte* ProductName)
        {
            return DefaultRules.Remove(new string(ProductName)) ? 1 : 0;
        }

        // The calls below take the registration key, a licence check that no key passes here.

        internal static int CbFltAddReparsePointRule(char* Mask, char* ReparseMask, sbyte* ProductName, sbyte* Key)
        {
            return 0;
        }

        internal static int CbFltDeleteReparsePoint(char* Mask, sbyte* ProductName, sbyte* Key)
        {
            return 0;
        }

        internal static int CbFltDeleteAllReparsePoints(sbyte* ProductName, sbyte* Key)
        {
            return 0;
        }

        internal static void* CbFltCreateNonCbFile(char* FileName, int Reserved, uint DesiredAccess, uint CreationDisposition, uint FlagsAndAttributes, sbyte* Key)
        {
            return (void*)(-1);
        }

        internal static void* CbFltOpenFileHandle(char* FileName, sbyte* Key)
        {
            return (void*)(-1);
        }

        internal static void* CbFltCreateVirtualFile(uint FilterId, char* FileName, uint DesiredAccess, uint ShareMode, _SECURITY_ATTRIBUTES* SecurityAttributes,
                uint CreationDisposition, uint FlagsAndAttributes, void* TemplateFile, sbyte* Key)
        {
            return (void*)(-1);
        }
    }
}
