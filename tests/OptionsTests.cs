using Xunit;

namespace BatteryAnalyzer.Tests {
    public class OptionsTests {
        [Fact]
        public void WatchTakesOptionalSeconds() {
            Options o; string error;
            Assert.True(Options.TryParse(new[] { "--watch", "--no-color" }, out o, out error));
            Assert.Equal(5, o.WatchSeconds);
            Assert.False(Options.TryParse(new[] { "--watch", "abc" }, out o, out error));
        }
    }
}
