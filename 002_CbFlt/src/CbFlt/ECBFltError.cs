using System;

namespace CbFlt
{
    /// <summary>
    /// Thrown when a call does not fit the filter's state, or the driver refuses the filter.
    /// </summary>
    public class ECBFltError : Exception
    {
        public ECBFltError(string Message) : base(Message)
        {
        }
    }
}
