namespace melvimex
{
    internal static class Debug
    {
        public static void DebugAssert(bool condition)
        {
            System.Diagnostics.Debug.Assert(condition);
        }
    }
}
