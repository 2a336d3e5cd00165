// Stand-in for java.util.TimeZone (Mono.Android's Java.Util.TimeZone): the phone's zone is the machine's.
namespace Java.Util
{
    public class TimeZone
    {
        TimeZone(string id)
        {
            ID = id;
        }

        /// <summary>The zone id, e.g. "America/Chicago".</summary>
        public string ID { get; }

        public static TimeZone Default => new TimeZone(System.TimeZoneInfo.Local.Id);
    }
}
