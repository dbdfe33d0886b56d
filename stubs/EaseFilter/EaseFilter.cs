// Stand-in for the types of the EaseFilter file-filter SDK, which no package registry serves.
// It holds only the members that GlobalAttr uses; it filters nothing.
using System;

namespace EaseFilter
{
    public enum FilterType
    {
        FILE_SYSTEM_CONTROL = 1
    }

    [Flags]
    public enum AccessFlag : uint
    {
    }
}
