namespace DorlaLio
{
    public static class LogManager
    {
        /// <summary>
        /// Only passed as the ignored note of Translate.GetText; deliberately left null.
        /// </summary>
        public static readonly string RecordKeyAddr009 = null;
    }
}
