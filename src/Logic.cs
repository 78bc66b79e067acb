/*
 * Pure static helpers for a keep-awake switch: they turn the on/display choice into
 * SetThreadExecutionState flags, parse typed clock times and durations into an end time, and build
 * the Japanese status and countdown text. Input is NFKC-normalized, so full-width digits and
 * colons parse too. Until falls back to NextTime when no unit is given. The only shared state is
 * the AFTER table, indexed by the after-action code.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace SolreTor
{
    /// <summary>
    /// ネコスイッチの判断だけ。
    /// </summary>
    public static class Logic
    {
        // SetThreadExecutionState に渡す値。ES_CONTINUOUS(0x80000000) が「次に変えるまで続ける」
        public const uint ES_CONTINUOUS        = 0x80000000;
        public const uint ES_SYSTEM_REQUIRED   = 0x00000001;
        public const uint ES_DISPLAY_REQUIRED  = 0x00000002;

        public static uint Flags(bool on, bool display)
        {
            // Turning off returns ES_CONTINUOUS alone, which clears the earlier requests; the
            // display flag is added only while on.
            return on ? (ES_CONTINUOUS | ES_SYSTEM_REQUIRED | (display ? ES_DISPLAY_REQUIRED : 0)) : ES_CONTINUOUS;
        }

        /// <summary>「20」「20:30」を、今以降の最初のその時刻にする</summary>
        public static DateTime? NextTime(string text, DateTime now)
        {
            var t = (text ?? "").Normalize(NormalizationForm.FormKC).Trim();
            // Accepts forms like "20", "20:30", "20時30分" and "2030"; for "730" the hour backtracks
            // to "7" so the last two digits become minutes.
            var m = Regex.Match(t, @"^(\d{1,2})(?:[:：時]\s*(\d{1,2})?分?|(\d{2}))?$");
            if (!m.Success) return null;
            int h = int.Parse(m.Groups[1].Value), mi = m.Groups[2].Success ? int.Parse(m.Groups[2].Value)
                    : m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
            if (h > 23 || mi > 59) return null;
            var d = new DateTime(now.Year, now.Month, now.Day, h, mi, 0);
            // With now at 21:00, "20" gives today 20:00, which is not later than now, so the
            // result is tomorrow 20:00.
            return d <= now ? d.AddDays(1) : d;
        }

        /// <summary>「2時間」「30分」「20」→ その長さ後。1分以上7日以下</summary>
        public static DateTime? Until(string text, DateTime now)
        {
            var t = (text ?? "").Normalize(NormalizationForm.FormKC).Replace(" ", "").Trim();
            var m = Regex.Match(t, @"^(?:(\d+(?:\.\d+)?)時間)?(?:(\d+)分)?(?:だけ|間)?$");
            // The pattern also matches an empty string, so at least one unit group must be
            // present; a bare "20" goes to NextTime.
            if (m.Success && (m.Groups[1].Success || m.Groups[2].Success))
            {
                // The invariant culture makes "1.5" parse the same everywhere, so "1.5時間30分" gives
                // 120 minutes.
                double h = m.Groups[1].Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                int mi = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
                var span = TimeSpan.FromHours(h) + TimeSpan.FromMinutes(mi);
                // An out-of-range duration returns null rather than trying NextTime.
                return span.TotalMinutes >= 1 && span.TotalDays <= 7 ? now + span : (DateTime?)null;
            }
            return NextTime(text, now); // 「20」はその時刻
        }

        public static string Label(bool on, DateTime? until, string app, DateTime now)
        {
            if (!on) return "ふつう（Windows の設定どおりスリープします）";
            if (app != null) return "「" + app + "」が終わるまで、おきてる";
            if (until == null) return "ずっと、おきてる";
            // A past end time is clamped to zero, which the Math.Max below shows as "1分"; 30.2
            // minutes rounds up to "31分".
            var left = until.Value - now; if (left.TotalSeconds < 0) left = TimeSpan.Zero;
            string rest = left.TotalHours >= 1 ? ((int)left.TotalHours) + "時間" + (left.Minutes > 0 ? left.Minutes + "分" : "")
                                               : Math.Max(1, (int)Math.Ceiling(left.TotalMinutes)) + "分";
            return until.Value.ToString("H:mm", CultureInfo.InvariantCulture) + (until.Value.Date > now.Date ? "（明日）" : "")
                   + " まで、おきてる（あと" + rest + "）";
        }

        /// <summary>バッテリー設定%を下回ったら切る。source=Battery && 現在%＜設定値 のときのみ。</summary>
        public static bool BatteryStop(bool onBattery, float percent, int limit)
        {
            // Percent is treated as a fraction: 0.19 with limit 20 gives 19 < 20, so it stops. A
            // limit of 0 or a negative percent never stops.
            return limit > 0 && onBattery && percent >= 0 && (percent * 100f) < limit;
        }

        /// <summary>終わったら動作の文言。0=何もしない、1=スリープ、2=休止状態、3=シャットダウン</summary>
        public static string AfterLabel(int a)
        {
            if (a <= 0 || a >= AFTER.Length) return "";
            return "→ 終わったら" + AFTER[a];
        }

        /// <summary>終わったら動作が効くのは、時刻かアプリで終わりがあるときだけ</summary>
        public static bool AfterApplies(int a, DateTime? until, string app)
        {
            return a > 0 && (until != null || app != null);
        }

        /// <summary>動作名と秒数から文を作る。</summary>
        public static string Countdown(int a, int sec)
        {
            return "あと " + Math.Max(0, sec) + " 秒で" + (a > 0 && a < AFTER.Length ? AFTER[a] : "") + "します";
        }

        /// <summary>終わりまでのタイマー間隔（ミリ秒）。1秒以上、int に収まる範囲</summary>
        public static int TimerMs(DateTime until, DateTime now)
        {
            double ms = (until - now).TotalMilliseconds;
            // A past end time still waits 1000 ms, and far-off times are capped just under
            // int.MaxValue.
            return (int)Math.Max(1000, Math.Min(ms, int.MaxValue - 1.0));
        }

        public static readonly string[] AFTER = new string[] { "何もしない", "スリープ", "休止状態", "シャットダウン" };
    }
}
