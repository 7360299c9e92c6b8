using System;
using System.IO;
using PingView;
using Xunit;

namespace PingView.Tests
{
    public class StartTests
    {
        [Fact]
        public void CommandLineAutostartWithFile()
        {
            CmdParser clArgs = new CmdParser();
            Assert.True(clArgs.Parse(new[] { "/a", "file.xml" }, "al?h", 1));
            Assert.Equal(1, clArgs.ArgumentCount);
            Assert.Equal("file.xml", clArgs.ArgumentString(0));
            Assert.True(clArgs.OptionPresent('A'));
            Assert.False(clArgs.OptionPresent('L'));
        }
    }
}
