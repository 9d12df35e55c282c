/*
 * Checks DelayerSender's intake rules directly, without sockets: which lines ReceiveData holds in
 * the public DelayArray and which it drops, and how a day change and a delay that is not a number
 * are handled.
 */
using System;
using System.Reflection;
using Xunit;

namespace Delayer.Tests
{
    public class DelayerSenderTests
    {
        [Fact]
        public void MissingOrNullKeyAndNonJsonAreNotHeldAndReceivingGoesOn()
        {
            var delayer = new DelayerSender("false", "", "", "0");
            // Lines without a usable UniqueKey, or that are not JSON, are skipped while
            // ReceiveData still returns true, which keeps the socket's reader thread going.
            Assert.True(delayer.ReceiveData("{\"Other\":1}", null));
            Assert.True(delayer.ReceiveData("{\"UniqueKey\":null}", null));
            Assert.True(delayer.ReceiveData("not json", null));
            Assert.Empty(delayer.DelayArray);
            // The same delayer still holds a keyed line after those rejects.
            delayer.ReceiveData("{\"UniqueKey\":\"K.1\"}", null);
            Assert.Single(delayer.DelayArray);
        }

        [Fact]
        public void BlacklistsDropByPrefixAndByKeyWithoutItsTime()
        {
            var delayer = new DelayerSender("false", "TickReloj,DescartadoBIVA,PP", "K.B.C", "0");
            // Dropped because its key starts with PP from the prefix list; the next line is
            // dropped because, with its trailing time left off, it equals the listed key K.B.C.
            delayer.ReceiveData("{\"UniqueKey\":\"PP.B.C.10:00\"}", null);
            delayer.ReceiveData("{\"UniqueKey\":\"K.B.C.10:00\"}", null);
            Assert.Empty(delayer.DelayArray);
        }

        [Fact]
        public void DayChangeKeepsHeldMessages()
        {
            var delayer = new DelayerSender("false", "", "", "20");
            delayer.ReceiveData("{\"UniqueKey\":\"K.1\"}", null);
            // As if the process had started the day before.
            typeof(DelayerSender).GetField("startOfDayDateTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.Now.AddDays(-1));
            // With the start of day moved back, this call sees a new day, and K.1 must still be
            // held afterwards.
            delayer.ReceiveData("{\"UniqueKey\":\"K.2\"}", null);
            Assert.Equal(2, delayer.DelayArray.Count);
        }

        [Fact]
        public void DelayThatIsNotANumberStaysOneMinuteAndHoldsFreshMessages()
        {
            var delayer = new DelayerSender("false", "", "", "soon");
            Assert.Equal(1, delayer.iDelayContention);
            delayer.ReceiveData("{\"UniqueKey\":\"K.1\"}", null);
            // A message just received is not yet due, so SendData leaves it held.
            delayer.SendData();
            Assert.Single(delayer.DelayArray);
        }
    }
}
