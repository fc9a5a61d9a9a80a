/*
 * Checks that MatchBrowser.ListUrl turns a ws signal address into an http /matches address on the
 * same host and port, trimming the query and leaving q out when it is empty.
 */
using Squall.Net;
using Xunit;

namespace Squall.Tests
{
    public class MatchListTests
    {
        [Fact]
        public void TheListIsAskedOfTheSignalServersHost()
        {
            Assert.Equal("http://127.0.0.1:8080/matches?q=duo", MatchBrowser.ListUrl("ws://127.0.0.1:8080/signal", " duo "));
            Assert.Equal("http://127.0.0.1:8080/matches", MatchBrowser.ListUrl("ws://127.0.0.1:8080", ""));
        }
    }
}
