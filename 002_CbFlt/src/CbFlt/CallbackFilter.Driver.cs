using System;
using System.Runtime.InteropServices;

namespace CbFlt
{
        public partial class CallbackFilter
        {
                /// <summary>
                /// Through this handle the driver reaches the component while it is attached
                /// </summary>
                private GCHandle mContext;

                /// <summary>
                /// Filter active
                /// </summary>
                [return: MarshalAs(UnmanagedType.U1)]
                bool GetActive()
                {
                        return mFilterActive;
                }

                /// <summary>
                /// Attach the callback filter to the driver. The options set while detached and the
                /// cached rules of both kinds are handed to the driver; the cache keeps its rules.
                /// </summary>
                /// <param name="Timeout">time the driver waits for a handler to answer a request</param>
                public unsafe void AttachFilter(UInt32 Timeout)
                {
                        // Throws ECBFltError when the filter is already attached.
                        CheckInactive();
                        // Allocated before the driver call because its pointer is the context
                        // handed to the driver.
                        mContext = GCHandle.Alloc(this);
                        uint filterId;
                        if (Module1.CbFltAttachFilter(Timeout, mMinWorkerThreadCount, mMaxWorkerThreadCount,
                                mResolveNtDeviceName ? 1 : 0, mProcessCachedCallbacks ? 1 : 0, mProcessFailedRequests ? 1 : 0,
                                mWriteBufferExtraSize, GCHandle.ToIntPtr(mContext).ToPointer(), &filterId) == 0)
                        {
                                // Freed before throwing, so a refused attach leaks no handle and
                                // the filter stays inactive.
                                mContext.Free();
                                throw new ECBFltError("The driver refused to attach the filter");
                        }
                        // Marked active before the rules are handed over, so DetachFilterInternal
                        // really detaches when a rule is refused.
                        mFilterId = filterId;
                        mFilterActive = true;

                        char* mask;
                        sbyte* eaName;
                        uint accessFlags, callbackFlags;
                        // Filter rules (kind 1) go first, then pass-through rules (kind 2). Only
                        // reads are made on the cache.
                        for (int ruleKind = 1; ruleKind <= 2; ruleKind++)
                        {
                                for (int index = 0; Module1.CbFltGetRuleFromCache(mListHead, index, &mask, &eaName, &accessFlags, &callbackFlags, ruleKind) != 0; index++)
                                {
                                        // Only rules that already have callback flags gain the
                                        // post flags. The driver's copy carries them, but the
                                        // cache never does.
                                        if (callbackFlags != 0 && mOnPostReadFileC != null)
                                                callbackFlags |= (uint)CbFltCallbackFlags.PostReadCallback;
                                        if (callbackFlags != 0 && mOnPostWriteFileC != null)
                                                callbackFlags |= (uint)CbFltCallbackFlags.PostWriteCallback;
                                        if (Module1.CbFltAcceptRuleEx(mFilterId, ruleKind, mask, eaName, accessFlags, callbackFlags) == 0)
                                        {
                                                // Undoes the attach and frees the context handle
                                                // before the refusal is reported.
                                                DetachFilterInternal(false);
                                                throw new ECBFltError("The driver refused a rule");
                                        }
                                }
                        }
                }

                void DetachFilterInternal([MarshalAs(UnmanagedType.U1)] bool WaitForCompletion)
                {
                        // Does nothing when detached, so repeated detach or dispose calls have no
                        // effect.
                        if (!mFilterActive)
                                return;
                        Module1.CbFltDetachFilter(mFilterId, WaitForCompletion ? 1 : 0);
                        mContext.Free();
                        mFilterActive = false;
                        mFilterId = 0xffffffff;
                }

                /// <summary>
                /// Reads the Index-th rule of a kind (1 filter, 2 pass-through): from the driver while
                /// attached, else from the cache.
                /// </summary>
                [return: MarshalAs(UnmanagedType.U1)]
                unsafe bool GetFilterRuleExInt(int Index, int RuleKind, out string Mask, out string EaName, out CbFltAccessFlags AccessFlags, out CbFltCallbackFlags CallbackFlags)
                {
                        char* mask;
                        sbyte* eaName;
                        uint accessFlags, callbackFlags;
                        // While attached, the driver's list is read. It includes the post flags
                        // added at attach and any rules added since.
                        int found = mFilterActive
                                ? Module1.CbFltGetRule(mFilterId, RuleKind, Index, &mask, &eaName, &accessFlags, &callbackFlags)
                                : Module1.CbFltGetRuleFromCache(mListHead, Index, &mask, &eaName, &accessFlags, &callbackFlags, RuleKind);
                        // Every out value is cleared on failure, so callers never see stale data.
                        if (found == 0)
                        {
                                Mask = null;
                                EaName = null;
                                AccessFlags = 0;
                                CallbackFlags = 0;
                                return false;
                        }
                        // The strings are copied into managed ones, and the native pointers stay
                        // with their owner.
                        Mask = new string(mask);
                        // A null EA name pointer gives a null string.
                        EaName = Marshal.PtrToStringUni((IntPtr)eaName);
                        AccessFlags = (CbFltAccessFlags)accessFlags;
                        CallbackFlags = (CbFltCallbackFlags)callbackFlags;
                        return true;
                }
        }
}
