/*
 * Checks the number and unit that Fmt.Speed and Fmt.LinkSpeed produce.
 */
using Xunit;

namespace NetWidget.Tests {
    public class FmtTests {
        /// <summary>
        /// Bytes count in 1024s here (1572864 gives 1,5 МБ/с), and bits are the rate times 8 in
        /// 1000s (200000 gives 1,6 Мбит/с; 100 gives 800 bit/s, shown as 1 Кбит/с).
        /// </summary>
        [Theory]
        [InlineData(1572864, true, "1,5", "МБ/с")]
        [InlineData(51200, true, "50", "КБ/с")]
        [InlineData(200000, false, "1,6", "Мбит/с")]
        [InlineData(20000000, false, "160", "Мбит/с")]
        [InlineData(100, false, "1", "Кбит/с")]
        public void SpeedPicksUnitAndDecimals(double bps, bool bytes, string number, string unit) {
            Assert.Equal(new[] { number, unit }, Fmt.Speed(bps, bytes));
        }

        [Theory]
        [InlineData(2500000000L, "2,5 Гбит/с")]
        [InlineData(1000000000L, "1 Гбит/с")]
        [InlineData(100000000L, "100 Мбит/с")]
        public void LinkSpeedSwitchesToGigabits(long bits, string text) {
            Assert.Equal(text, Fmt.LinkSpeed(bits));
        }
    }
}
