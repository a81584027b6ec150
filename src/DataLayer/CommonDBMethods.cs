using System;

namespace DataLayer
{
    public class CommonDBMethods
    {
        // a text that Convert.ToDateTime reads back
        public static string DateTimeToString(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
