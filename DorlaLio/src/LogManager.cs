namespace DorlaLio
{
    public static class LogManager
    {
        /// <summary>
        /// The note given with key 0.002, the tool name shown in upgrade-only mode.
        /// </summary>
        public static readonly string RecordKeyAddr009 = null;
    }
}
