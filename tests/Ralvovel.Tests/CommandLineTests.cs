/*
 * Checks how arguments split: dash-prefixed ones become options, with any value after an equals
 * sign, and the others become files.
 */
using Ralvovel.Utilities;
using Xunit;

namespace Ralvovel.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void OptionsWithAndWithoutValuesAndFiles()
        {
            CommandLine commandLine = new CommandLine("-fopen=pair", "/tmp/a b", "-hide", "-action=echo \"x y\"", "c", "-");
            Assert.Equal("pair", commandLine.Options["fopen"]);
            Assert.Equal("", commandLine.Options["hide"]);
            Assert.Equal("echo \"x y\"", commandLine.Options["action"]);
            // A lone dash counts as a file, relative names come back as full paths, and the rooted
            // path stays as given.
            Assert.Equal(new[] { "/tmp/a b", System.IO.Path.GetFullPath("c"), System.IO.Path.GetFullPath("-") }, commandLine.Files);
        }
    }
}
