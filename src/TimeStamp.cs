using System;

namespace Library
{
    /// <summary>
    /// A time written as MySQL's DATETIME text.
    /// </summary>
    public class TimeStamp
    {
        private readonly DateTime _time;

        public TimeStamp(DateTime time)
        {
            _time = time;
        }

        public override string ToString()
        {
            return _time.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
