/*
 * xUnit checks for Version: text round-trips through ToString, IsDifferentThan turns true when any
 * one of the three dotted parts changes, and short or unparsable text falls back to zeros.
 */
using Xunit;

namespace TelreVex
{
    // The rule that CheckForUpdates rests on: online text vs Version.txt, written back with ToString().
    public class VersionTests
    {
        [Fact]
        public void TextIsReadBackAsWritten()
        {
            Assert.Equal("1.2.3", new Version("1.2.3").ToString());
        }

        [Fact]
        public void DifferentOnlyWhenAPartChanges()
        {
            var current = new Version("1.2.3");
            Assert.False(new Version("1.2.3").IsDifferentThan(current));
            Assert.True(new Version("2.2.3").IsDifferentThan(current));
            Assert.True(new Version("1.3.3").IsDifferentThan(current));
            Assert.True(new Version("1.2.4").IsDifferentThan(current));
        }

        [Fact]
        public void ShortOrMalformedTextFallsBackToZero()
        {
            // A single part "2" has its two missing parts filled with zero.
            Assert.Equal("2.0.0", new Version("2").ToString());
            // Non-numeric parts are expected to give 0.0.0 rather than throw.
            Assert.Equal("0.0.0", new Version("x.y").ToString());
        }
    }
}
