using System.Reflection;
using Storm.Types.Plugin.Test;
using Xunit;

namespace Storm.Tests.StormTypesPluginTest
{
    public class StormTestAttributeTests
    {
        [StormTest(TypeOfTest.Load, "quote load")]
        private static TestResult LoadTest() { return new TestResult(false, "timed out"); }

        [Fact]
        public void PluginTestIsFoundByItsAttributeAndReportsItsResult()
        {
            MethodInfo m = typeof(StormTestAttributeTests).GetMethod("LoadTest", BindingFlags.NonPublic | BindingFlags.Static);
            StormTestAttribute a = m.GetCustomAttribute<StormTestAttribute>();
            TestResult r = (TestResult)m.Invoke(null, null);

            Assert.Equal(TypeOfTest.Load, a.TestingType);
            Assert.Equal("quote load", a.Description);
            Assert.False(r.Result);
            Assert.Equal("timed out", r.Message);
        }
    }
}
