/*
 * Checks small core rules, each without a scene: the simulation clock's tick cap and remainder,
 * the round trip of wire values, which message types may travel unreliably, and a character's
 * movement mode and upper-body action surviving quantisation.
 */
using Squall.Characters;
using Squall.Core;
using Squall.Net;
using Squall.Online;
using Xunit;

namespace Squall.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void ClockKeepsTheSubTickRemainderUnderTheFrameCap()
        {
            // 30 ticks a second, with at most 5 run by one Accumulate call.
            var clock = new SimulationClock(30, 5);
            // 1 s plus half a tick is 30.5 ticks: 5 run, 25 are dropped, and the half tick left
            // over makes Alpha about 0.5.
            int ticks = clock.Accumulate(1f + 0.5f / 30f);
            Assert.Equal(5, ticks);
            Assert.Equal(25, clock.DroppedTicks);
            Assert.InRange(clock.Alpha, 0.45f, 0.55f);
        }

        [Fact]
        public void WireValuesRoundTripAndAShortMessageFails()
        {
            var writer = new NetWriter();
            // 300 is above 127, so its variable-length form takes more than one byte.
            writer.WriteVarUInt(300);
            writer.WriteVarInt(-7);
            writer.WriteString("Squall");
            writer.WriteDouble(2.5);
            var reader = new NetReader(writer.ToArray());
            Assert.Equal(300u, reader.ReadVarUInt());
            Assert.Equal(-7, reader.ReadVarInt());
            Assert.Equal("Squall", reader.ReadString(64));
            Assert.Equal(2.5, reader.ReadDouble());
            Assert.False(reader.Failed);
            // Reading past the end sets Failed instead of throwing.
            reader.ReadByte();
            Assert.True(reader.Failed);
        }

        [Fact]
        public void PingAndPongMayTravelUnreliably()
        {
            Assert.True(MessageTypes.AllowedOn(MessageType.Ping, Channel.Unreliable));
            Assert.True(MessageTypes.AllowedOn(MessageType.Pong, Channel.Unreliable));
            // Join is kept off the unreliable channel.
            Assert.False(MessageTypes.AllowedOn(MessageType.Join, Channel.Unreliable));
        }

        [Fact]
        public void ARidersModeAndActionCrossTheWireAsTheyWere()
        {
            foreach (var (mode, action) in new[] { (MoveMode.Hanging, UpperBodyAction.None), (MoveMode.Seated, UpperBodyAction.Reload) })
            {
                var state = new CharacterState { NetId = 7, Snapshot = new CharacterSnapshot { Alive = true, Mode = mode, UpperBody = action } };
                var wire = OnlineMessages.Quantise(state);
                // The state is quantised for the wire and read back, and the mode and action must
                // come back unchanged.
                CharacterSnapshot back = OnlineMessages.StateOf(wire, 1).Snapshot;
                Assert.Equal(mode, back.Mode);
                Assert.Equal(action, back.UpperBody);
            }
        }
    }
}
