using System;
using System.Linq;
using System.Runtime.InteropServices;
using Stubs;
using Xunit;

namespace GalriRa.Tests
{
    /// <summary>
    /// RTDServer against the quote server stand-in, each test on a port of its own.
    /// </summary>
    [Collection("systemCfg")]
    public class QuoteTests : IDisposable
    {
        /// <summary>
        /// Starts above the default ports 2049–2059. xUnit builds a new instance for each test, so
        /// each test takes the next port.
        /// </summary>
        static int nextPort = 2061;
        readonly QuoteServer quotes;
        readonly Sheet sheet = new Sheet();

        public QuoteTests()
        {
            int port = nextPort++;
            quotes = new QuoteServer(port);
            quotes.Start();
            sheet.Start(port);
            // Topic 1 carries the connection state that Connected reads.
            sheet.Connect(1, "STATE");
        }

        public void Dispose()
        {
            sheet.Dispose();
            quotes.Stop();
        }

        bool Connected()
        {
            // Comparing from the literal keeps a missing value, which comes back as null, from
            // throwing.
            return "Connected".Equals(sheet.Value(1));
        }

        int Count(string command)
        {
            // Counts exact matches among every command received so far.
            return quotes.Received.Count(command.Equals);
        }

        [Fact]
        public void StateTurnsConnectedOnceTheLoginIsAnswered()
        {
            Assert.Equal("Disconnected", sheet.Value(1));
            Assert.True(sheet.Until(Connected));
            // The first command must be the login.
            Assert.StartsWith("-1,20,0,0,BRADAVIA.RTDSERVER,", quotes.Received[0]);
        }

        [Fact]
        public void FieldsOfOneSymbolGoOutInOneSubscribeAndTheirValuesArrive()
        {
            Assert.True(sheet.Until(Connected));
            sheet.Connect(2, "0700.HK", "last");
            sheet.Connect(3, "0700.hk", "Name");
            // Topics differing only in the case of the symbol share one subscribe, with the symbol
            // upper-cased and the fields lower-cased.
            Assert.True(sheet.Until(() => Count("-1,1,0,2,0700.HK,last|name") == 1));
            quotes.Feed("0700.HK last=401.2 name=Tencent");
            // A numeric quote arrives as a double and a text quote as a string.
            Assert.True(sheet.Until(() => Equals(sheet.Value(2), 401.2) && Equals(sheet.Value(3), "Tencent")));
        }

        [Fact]
        public void AFieldIsRemovedWithItsLastTopicAndKeptWhenATopicTakesItAgain()
        {
            Assert.True(sheet.Until(Connected));
            sheet.Connect(2, "0700.HK", "last");
            sheet.Connect(3, "0700.HK", "last");
            // Two topics on one field send it twice in a single subscribe.
            Assert.True(sheet.Until(() => Count("-1,1,0,2,0700.HK,last|last") == 1));
            sheet.Server.DisconnectData(2);
            sheet.Server.DisconnectData(3);
            Assert.True(sheet.Until(() => quotes.Received.Any(c => c.StartsWith("-1,1,0,3,"))));
            // Exactly one remove goes out, and only after both topics have left.
            Assert.Equal(new[] { "-1,1,0,3,0700.HK,last" }, quotes.Received.Where(c => c.StartsWith("-1,1,0,3,")));
            // Removed and asked for again in one batch, the field stays subscribed.
            sheet.Connect(4, "0700.HK", "last");
            Assert.True(sheet.Until(() => Count("-1,1,0,2,0700.HK,last") == 1));
            sheet.Server.DisconnectData(4);
            sheet.Connect(5, "0700.HK", "last");
            Assert.True(sheet.Until(() => Count("-1,1,0,2,0700.HK,last") == 2));
            quotes.Feed("0700.HK last=403");
            // The value 403 reaches topic 5 as 403.0.
            Assert.True(sheet.Until(() => Equals(sheet.Value(5), 403.0)));
        }

        [Fact]
        public void ClearEmptiesTheQuotesAndStopDisconnects()
        {
            Assert.True(sheet.Until(Connected));
            sheet.Connect(2, "0700.HK", "last");
            quotes.Feed("0700.HK last=400");
            Assert.True(sheet.Until(() => Equals(sheet.Value(2), 400.0)));
            quotes.Feed("clear");
            // After CLEARDATA the quote topic holds an error value.
            Assert.True(sheet.Until(() => sheet.Value(2) is ErrorWrapper));
            quotes.Feed("stop");
            // PASSPHRASE_STOP drops the state from Connected.
            Assert.True(sheet.Until(() => !Connected()));
        }

        [Fact]
        public void AfterAReconnectTheSubscriptionsAreSentAgain()
        {
            Assert.True(sheet.Until(Connected));
            sheet.Connect(2, "0700.HK", "last");
            Assert.True(sheet.Until(() => Count("-1,1,0,2,0700.HK,last") == 1));
            quotes.Stop();
            Assert.True(sheet.Until(() => !Connected()));
            quotes.Start();
            Assert.True(sheet.Until(() => Connected() && Count("-1,1,0,2,0700.HK,last") == 2));
            quotes.Feed("0700.HK last=402");
            Assert.True(sheet.Until(() => Equals(sheet.Value(2), 402.0)));
        }
    }
}
