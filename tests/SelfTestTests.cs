/*
 * Runs the example three times with the self-test environment variable set. Without -savedir it
 * declines and writes no report. With only a save folder it reports zero checks. With the world
 * and knockout parts enabled, it must pass at least one check, fail none, and leave screenshots
 * and a saved world.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ElderDragons.Tests
{
    public class SelfTestTests
    {
        /// <summary>
        /// The last line of the report holds the RESULT summary.
        /// </summary>
        static string Report => File.ReadAllLines(Path.Combine(Host.Dir, "out", "report.txt")).Last();

        [Fact]
        public void TheSelfTestRunsInTheExampleAndQuits()
        {
            var (code, output) = Host.RunExample("--seconds 2", ("ELDERDRAGONS_SELFTEST", "out"));
            Assert.Equal(0, code);
            Assert.Contains("Self test needs -savedir <scratch folder>; not starting it.", output);
            Assert.False(File.Exists(Path.Combine(Host.Dir, "out", "report.txt")));

            (code, _) = Host.RunExample("-savedir save", ("ELDERDRAGONS_SELFTEST", "out"));
            Assert.Equal(0, code);
            Assert.Equal("RESULT pass 0 fail 0", Report);

            (code, _) = Host.RunExample("-savedir save", ("ELDERDRAGONS_SELFTEST", "out"),
                ("ELDERDRAGONS_SELFTEST_WORLD", "1"), ("ELDERDRAGONS_SELFTEST_KNOCKOUT", "1"));
            Assert.Equal(0, code);
            Assert.Matches(@"^RESULT pass [1-9]\d* fail 0$", Report);
            Assert.Contains("=== KNOCKOUT", File.ReadAllText(Path.Combine(Host.Dir, "out", "report.txt")));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(Host.Dir, "out"), "*.png"));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(Host.Dir, "save", "worlds")));
        }
    }
}
