/*
 * Stores log entries in SQLite and adds display helpers that are not saved: a formatted time, and
 * a shortened message and stack trace with flags that tell whether shortening happened.
 */
using SQLite;
using System;



namespace RalsaVel.Models
{
    [Table("logger")]
    public class logger
    {
        [PrimaryKeyAttribute]
        [Unique]
        [AutoIncrement]
        public long id { get; set; }

        public DateTime dt { get; set; }
        public string message { get; set; }
        public string section { get; set; }
        public string stacktrace { get; set; }
        [Ignore]
        public string DateTimeString
        {
            get
            {
                // h gives the hour without a leading zero, and tt gives the current culture's
                // AM/PM text.
                return dt.ToString("M/d/yyyy h:mm tt");
            } // end of get

        }// end of DateTimeString

        [Ignore]
        public string ShortMessage
        {
            get
            {
                if (string.IsNullOrEmpty(message))
                {
                    return null;
                }
                else
                {
                    if (message.Length <= 200)
                    {
                        return message;
                    }
                    else
                    {
                        // A 250-character message returns its first 200 characters plus one
                        // ellipsis character, 201 in all. A message of exactly 200 characters is
                        // returned unchanged.
                        return message.Substring(0, 200) + "…";
                    }
                }
            } // end of get

        } // end of ShortMessage

        [Ignore]
        public bool HasLongMessage
        {
            get
            {
                if (string.IsNullOrEmpty(message))
                {
                    return false;
                }
                else
                {
                    // Uses the same 200-character limit as ShortMessage, so it is true exactly
                    // when ShortMessage truncates. A null or empty message gives false here and
                    // null there.
                    return message.Length > 200;
                }
            } // end of get

        } // end of HasLongMessage

        [Ignore]
        public string ShortStackTrace
        {
            get
            {
                if (string.IsNullOrEmpty(stacktrace))
                {
                    return null;
                }
                else
                {
                    if (stacktrace.Length <= 200)
                    {
                        return stacktrace;
                    }
                    else
                    {
                        // Applies the same 200-character rule as ShortMessage to stacktrace.
                        return stacktrace.Substring(0, 200) + "…";
                    }
                }
            } // end of get

        } // end of ShortStackTrace

        [Ignore]
        public bool HasLongStackTrace
        {
            get
            {
                if (string.IsNullOrEmpty(stacktrace))
                {
                    return false;
                }
                else
                {
                    // This is true exactly when ShortStackTrace adds the ellipsis.
                    return stacktrace.Length > 200;
                }
            } // end of get

        } // end of HasLongStackTrace


    }// end of class logger
}// end of namespace RalsaVel.Models
