/*
 * Defines string constants naming categories of audio items, where each constant's value is
 * exactly its own identifier.
 */
namespace FenvoLio.Core
{
    /// <summary>
    /// Because these are const fields, their values are compiled into calling assemblies, so
    /// changing a value requires rebuilding those callers.
    /// </summary>
    public static class AudioTypes
    {
        public const string MUSIC = "MUSIC";
        public const string JINGLES = "JINGLES";
        public const string SPOTS = "SPOTS";
        public const string RMS = "RMS";
        public const string TIMESIGNAL = "TIMESIGNAL";
        public const string TAKES = "TAKES";
        public const string PRODUCER = "PRODUCER";
        public const string UNKWON = "UNKWON";
    }
}
