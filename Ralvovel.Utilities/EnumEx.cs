using System;

namespace Ralvovel.Utilities
{
    public static class EnumEx
    {
        /// <summary>Whether any of the flags is wholly set in the value.</summary>
        public static bool IsSet<T>(T value, params T[] flags) where T : struct
        {
            ulong v = Convert.ToUInt64(value);
            foreach (T flag in flags)
            {
                ulong f = Convert.ToUInt64(flag);
                // A zero flag always counts as set; other flags only when all their bits are in
                // the value.
                if ((v & f) == f)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
