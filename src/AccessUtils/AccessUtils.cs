using System;
using System.Data;

namespace AccessUtils
{
    public class AccessUtils
    {
        public static readonly log4net.ILog LogPush = log4net.LogManager.GetLogger(typeof(AccessUtils));

        // true when one of the employee's card rows is active
        public static bool HasEmployeeActiveCard(DataTable cards)
        {
            foreach (DataRow row in cards.Rows)
            {
                if (Convert.ToBoolean(row["active"]))
                    return true;
            }
            return false;
        }
    }
}
