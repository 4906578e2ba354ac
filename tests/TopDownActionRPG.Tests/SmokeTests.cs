using Xunit;

namespace TopDownActionRPG.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Builds() => Assert.True(true);
    }
}
