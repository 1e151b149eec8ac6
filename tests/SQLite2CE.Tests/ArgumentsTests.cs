/*
 * Checks how Arguments reads command-line options: the prefixes -, -- and /, a value after = or in
 * the next argument, surrounding quotes stripped, and "true" for a flag given without a value.
 */
using SQLite2CECmd;
using Xunit;

// Converter runs share the temp folder that ViewCodeGeneratorController empties.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SQLite2CE.Tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void ReadsEachFormOfOption()
        {
            var arguments = new Arguments(new[] { "-i=/data/shop.sqlite", "--v", "/sd", "-o", "\"/out/my shop.sdf\"", "-r=\"report one.txt\"", "-i=/data/other.sqlite", "--f" });

            // The later -i=/data/other.sqlite does not replace this value, so the first value of a
            // repeated option is kept.
            Assert.Equal("/data/shop.sqlite", arguments["i"]);
            Assert.Equal("true", arguments["v"]);
            Assert.Equal("true", arguments["sd"]);
            Assert.Equal("/out/my shop.sdf", arguments["o"]);
            Assert.Equal("report one.txt", arguments["r"]);
            Assert.Equal("true", arguments["f"]);
            // An option that was never given reads as null rather than throwing.
            Assert.Null(arguments["s"]);
        }
    }
}
