/*
 * Tests Logic's pure functions against a fixed clock of 20:15: text parsing into end times,
 * labels, execution flags, the battery rule, the after-action rules, and countdown and timer
 * bounds.
 */
using System;
using Xunit;

namespace SolreTor.Tests
{
    public class LogicTests
    {
        /// <summary>
        /// A 20:15 evening time lets clock inputs before or at it roll over to the next day and
        /// lets a 5-hour end cross midnight.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 12, 10, 20, 15, 0);

        [Fact]
        public void UntilReadsDurationsAndClockTimes()
        {
            Assert.Equal(Now.AddMinutes(25), Logic.Until("25分", Now));
            Assert.Equal(Now.AddMinutes(90), Logic.Until("1時間30分", Now));
            Assert.Equal(Now.AddMinutes(90), Logic.Until("1.5時間だけ", Now));
            // Full-width digits and spaces are accepted.
            Assert.Equal(Now.AddMinutes(30), Logic.Until("３０ 分", Now)); // 全角・空白
            Assert.Equal(Now.Date.AddHours(23), Logic.Until("23時", Now));
            Assert.Equal(Now.Date.AddHours(20).AddMinutes(30), Logic.Until("20:30", Now));
            Assert.Equal(Now.Date.AddHours(20).AddMinutes(30), Logic.Until("２０：３０", Now));
            // A clock time already past, or equal to now as in 20:15, means that time tomorrow.
            Assert.Equal(Now.Date.AddDays(1).AddHours(18).AddMinutes(30), Logic.Until("18:30", Now)); // 過ぎたら明日
            Assert.Equal(Now.Date.AddDays(1).AddHours(20).AddMinutes(15), Logic.Until("20:15", Now)); // 今ちょうども明日
            // Three bare digits read as hour and minutes, here 9:30, which is past and so
            // tomorrow.
            Assert.Equal(Now.Date.AddDays(1).AddHours(9).AddMinutes(30), Logic.Until("930", Now));
        }

        [Fact]
        public void UntilRefusesWhatItCannotRead()
        {
            // Rejected: empty or null input, zero length, more than 168 hours, hour 24, minute 60,
            // and "25", which is neither a duration nor a valid clock time.
            foreach (string t in new[] { null, "", "あした", "0分", "169時間", "24:00", "12:60", "25" })
                Assert.Null(Logic.Until(t, Now));
            // 168 hours, seven days, is the longest span accepted.
            Assert.Equal(Now.AddDays(7), Logic.Until("168時間", Now));
        }

        [Fact]
        public void LabelSaysStateAndWhatIsLeft()
        {
            // When not awake, the end and the program name are ignored.
            Assert.Equal("ふつう（Windows の設定どおりスリープします）", Logic.Label(false, Now.AddHours(1), "x", Now));
            Assert.Equal("「メモ帳」が終わるまで、おきてる", Logic.Label(true, null, "メモ帳", Now));
            Assert.Equal("ずっと、おきてる", Logic.Label(true, null, null, Now));
            Assert.Equal("21:45 まで、おきてる（あと1時間30分）", Logic.Label(true, Now.AddMinutes(90), null, Now));
            Assert.Equal("22:15 まで、おきてる（あと2時間）", Logic.Label(true, Now.AddHours(2), null, Now));
            // 24.5 minutes left is shown as 25; the end 20:39:30 is shown as 20:39.
            Assert.Equal("20:39 まで、おきてる（あと25分）", Logic.Label(true, Now.AddMinutes(24.5), null, Now));
            // An end equal to now still shows one minute left.
            Assert.Equal("20:15 まで、おきてる（あと1分）", Logic.Label(true, Now, null, Now));
            // An end past midnight gets "（明日）", and the hour has no leading zero.
            Assert.Equal("1:15（明日） まで、おきてる（あと5時間）", Logic.Label(true, Now.AddHours(5), null, Now));
        }

        [Fact]
        public void FlagsKeepSystemAndDisplay()
        {
            // The display bit (0x2) is added only when awake.
            Assert.Equal(0x80000000u, Logic.Flags(false, true));
            Assert.Equal(0x80000001u, Logic.Flags(true, false));
            Assert.Equal(0x80000003u, Logic.Flags(true, true));
        }

        [Fact]
        public void BatteryStopsOnlyOnBatteryUnderTheLimit()
        {
            // Stops only when the first argument is true, the limit is above zero, and the
            // fraction is a valid value strictly below limit/100; 0.20 against 20 does not stop,
            // and -1 never does.
            Assert.True(Logic.BatteryStop(true, 0.19f, 20));
            Assert.False(Logic.BatteryStop(true, 0.20f, 20));
            Assert.False(Logic.BatteryStop(false, 0.05f, 20));
            Assert.False(Logic.BatteryStop(true, 0.05f, 0));
            Assert.False(Logic.BatteryStop(true, -1f, 20));
        }

        [Fact]
        public void AfterAppliesOnlyWithAnEnd()
        {
            // Choices 0 and 4 have no label; an after-action applies only with a nonzero choice
            // and either an end time or a watched program.
            Assert.Equal("", Logic.AfterLabel(0));
            Assert.Equal("→ 終わったらシャットダウン", Logic.AfterLabel(3));
            Assert.Equal("", Logic.AfterLabel(4));
            Assert.True(Logic.AfterApplies(1, Now, null));
            Assert.True(Logic.AfterApplies(2, null, "メモ帳"));
            Assert.False(Logic.AfterApplies(3, null, null));
            Assert.False(Logic.AfterApplies(0, Now, null));
        }

        [Fact]
        public void CountdownAndTimerStayInBounds()
        {
            Assert.Equal("あと 60 秒でスリープします", Logic.Countdown(1, 60));
            // Negative seconds show as 0, and choice 2 uses different wording from choice 1.
            Assert.Equal("あと 0 秒で休止状態します", Logic.Countdown(2, -3));
            // The timer interval is at least 1000 ms, even for an end in the past, and is capped
            // at int.MaxValue - 1 for far ends such as 30 days.
            Assert.Equal(1000, Logic.TimerMs(Now.AddMilliseconds(10), Now));
            Assert.Equal(1000, Logic.TimerMs(Now.AddMinutes(-5), Now));
            Assert.Equal(90000, Logic.TimerMs(Now.AddSeconds(90), Now));
            Assert.Equal(int.MaxValue - 1, Logic.TimerMs(Now.AddDays(30), Now));
        }
    }
}
