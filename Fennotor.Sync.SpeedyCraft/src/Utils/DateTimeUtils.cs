/*
 * Treats null and any date at or before 1999-01-01 00:00 as unset, and MakeSqlDateValid replaces
 * such a date with that floor.
 */
using System;

namespace Fennotor.Sync.SpeedyCraft.Utils
{
    public static class DateTimeUtils
    {
        private static readonly System.DateTime MinSqlDateTime = new System.DateTime(1999, 1, 1, 0, 0, 0, 0);

        public static bool IsDateSqlValid(DateTime? sqlDate)
        {
            // The comparison is strict, so exactly 1999-01-01 00:00 is invalid. Null becomes
            // DateTime.MinValue and is invalid too.
            return (sqlDate ?? DateTime.MinValue) > MinSqlDateTime;
        }

        public static DateTime MakeSqlDateValid(DateTime? sqlDate)
        {
            return (!IsDateSqlValid(sqlDate) ? MinSqlDateTime : sqlDate.Value);
        }
    }
}
