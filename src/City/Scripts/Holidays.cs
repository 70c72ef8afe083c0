using System;
using System.Globalization;

namespace PelmeTec
{
    /// <summary>
    /// Which holiday it is: Local reads this machine's calendar, Current is the host's while in a
    /// session (the shift manager carries it), else Local. Changed tells decor and workers to redress.
    /// </summary>
    public static class Holidays
    {
        /// <summary>Menu names, by (int)Holiday.</summary>
        public static readonly string[] Names =
        {
            "NONE", "LUNAR NEW YEAR", "VALENTINE'S", "ST. PATRICK'S", "EASTER", "CINCO DE MAYO", "FOURTH OF JULY",
            "BIRTHDAY", "HALLOWEEN", "DAY OF THE DEAD", "CHRISTMAS",
        };

        public static event Action Changed;
        public static void RaiseChanged() => Changed?.Invoke();

        public static Holiday Current
        {
            get
            {
                var sm = ShiftManager.Instance;
                return sm && sm.IsSpawned ? sm.HolidayNow.Value : Local;
            }
        }

        // Birthday has no date on this calendar (nothing here says whose), so it never comes up locally.
        public static Holiday Local
        {
            get
            {
                var d = DateTime.Now.Date;
                int m = d.Month, day = d.Day;
                if (LunarNewYear(d)) return Holiday.ChineseNewYear;
                if (m == 2 && day == 14) return Holiday.Valentines;
                if (m == 3 && day == 17) return Holiday.StPatricks;
                if ((d - EasterSunday(d.Year)).Days is >= -2 and <= 1) return Holiday.Easter;   // Good Friday to Easter Monday
                if (m == 5 && day == 5) return Holiday.CincoDeMayo;
                if (m == 7 && day == 4) return Holiday.July4;
                if (m == 10 && day >= 25) return Holiday.Halloween;
                if (m == 11 && day <= 2) return Holiday.DayOfTheDead;
                if (m == 12 && day >= 20 && day <= 26) return Holiday.Christmas;
                return Holiday.None;
            }
        }

        // The first seven days of the first lunar month.
        static bool LunarNewYear(DateTime d)
        {
            var cal = new ChineseLunisolarCalendar();
            if (d < cal.MinSupportedDateTime || d > cal.MaxSupportedDateTime) return false;
            return cal.GetMonth(d) == 1 && cal.GetDayOfMonth(d) <= 7;
        }

        // Gregorian Easter (the anonymous Gregorian computus).
        static DateTime EasterSunday(int y)
        {
            int a = y % 19, b = y / 100, c = y % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
            int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451, month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
            return new DateTime(y, month, day);
        }
    }
}
