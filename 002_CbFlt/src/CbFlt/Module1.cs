using System;
using System.Runtime.InteropServices;

namespace CbFlt
{
    /// <summary>
    /// One rule on a rule list. Links comes first, so a list link is also a pointer to its rule.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct CBFLT_RULE
    {
        public _LIST_ENTRY Links;
        public int RuleKind;
        public char* Mask;
        public char* EaName;
        public uint AccessFlags;
        public uint CallbackFlags;
    }

    /// <summary>
    /// The component's native helpers: unmanaged memory and the rule cache. A cache is a circular
    /// list of CBFLT_RULE entries, one per rule kind (1 filter, 2 pass-through) and mask, kept in
    /// the order in which the masks were first added. Each entry owns copies of its strings.
    /// </summary>
    internal static unsafe partial class Module1
    {
        internal static void* @new(uint size)
        {
            return Marshal.AllocHGlobal((int)size).ToPointer();
        }

        internal static void delete(void* block)
        {
            Marshal.FreeHGlobal((IntPtr)block);
        }

        private static char* CopyString(char* text)
        {
            return (char*)Marshal.StringToHGlobalUni(new string(text)).ToPointer();
        }

        private static CBFLT_RULE* FindRuleInCache(_LIST_ENTRY* list, char* mask, int ruleKind)
        {
            string wanted = new string(mask);
            for (_LIST_ENTRY* link = list->Flink; link != list; link = link->Flink)
            {
                CBFLT_RULE* rule = (CBFLT_RULE*)link;
                if (rule->RuleKind == ruleKind && string.Equals(new string(rule->Mask), wanted, StringComparison.OrdinalIgnoreCase))
                    return rule;
            }
            return null;
        }

        private static void FreeRule(CBFLT_RULE* rule)
        {
            rule->Links.Blink->Flink = rule->Links.Flink;
            rule->Links.Flink->Blink = rule->Links.Blink;
            delete(rule->Mask);
            delete(rule->EaName);
            delete(rule);
        }

        /// <summary>
        /// Adds a rule, or ORs the flags into the rule of that kind and mask. The EA name, UTF-16
        /// text, replaces the rule's own only when one is given.
        /// </summary>
        internal static int CbFltAcceptRuleToCache(_LIST_ENTRY* list, char* mask, sbyte* eaName, uint accessFlags, uint callbackFlags, int ruleKind)
        {
            CBFLT_RULE* rule = FindRuleInCache(list, mask, ruleKind);
            if (rule == null)
            {
                rule = (CBFLT_RULE*)@new((uint)sizeof(CBFLT_RULE));
                *rule = new CBFLT_RULE();
                rule->RuleKind = ruleKind;
                rule->Mask = CopyString(mask);
                rule->Links.Flink = list;
                rule->Links.Blink = list->Blink;
                list->Blink->Flink = &rule->Links;
                list->Blink = &rule->Links;
            }
            rule->AccessFlags |= accessFlags;
            rule->CallbackFlags |= callbackFlags;
            if (eaName != null)
            {
                delete(rule->EaName);
                rule->EaName = CopyString((char*)eaName);
            }
            return 1;
        }

        /// <summary>
        /// Clears the given flags of the rule of that kind and mask, and drops the rule once it has
        /// no flag left. 0 when there is no such rule.
        /// </summary>
        internal static int CbFltRemoveRuleByMaskFromCache(_LIST_ENTRY* list, char* mask, uint accessFlags, uint callbackFlags, int ruleKind)
        {
            CBFLT_RULE* rule = FindRuleInCache(list, mask, ruleKind);
            if (rule == null)
                return 0;
            rule->AccessFlags &= ~accessFlags;
            rule->CallbackFlags &= ~callbackFlags;
            if (rule->AccessFlags == 0 && rule->CallbackFlags == 0)
                FreeRule(rule);
            return 1;
        }

        internal static int CbFltDeclineAllRulesFromCache(_LIST_ENTRY* list, int ruleKind)
        {
            _LIST_ENTRY* link = list->Flink;
            while (link != list)
            {
                _LIST_ENTRY* next = link->Flink;
                if (((CBFLT_RULE*)link)->RuleKind == ruleKind)
                    FreeRule((CBFLT_RULE*)link);
                link = next;
            }
            return 1;
        }

        /// <summary>
        /// Reads the Index-th rule of a kind. The strings stay owned by the cache entry.
        /// 0 when there is no such rule.
        /// </summary>
        internal static int CbFltGetRuleFromCache(_LIST_ENTRY* list, int index, char** mask, sbyte** eaName, uint* accessFlags, uint* callbackFlags, int ruleKind)
        {
            for (_LIST_ENTRY* link = list->Flink; link != list; link = link->Flink)
            {
                CBFLT_RULE* rule = (CBFLT_RULE*)link;
                if (rule->RuleKind != ruleKind || index-- != 0)
                    continue;
                *mask = rule->Mask;
                *eaName = (sbyte*)rule->EaName;
                *accessFlags = rule->AccessFlags;
                *callbackFlags = rule->CallbackFlags;
                return 1;
            }
            return 0;
        }
    }
}
