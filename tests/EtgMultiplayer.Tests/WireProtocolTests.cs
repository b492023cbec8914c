/*
 * Unit tests for three wire-protocol rules: which scope a payload type may be sent in, how numeric
 * origin bindings are issued and released, and how 32-bit source ticks are unwrapped into a 64-bit
 * counter. Each test builds its own state, so they share nothing and can run in any order.
 */
using System;
using EtgMultiplayer;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Job 4: world envelopes are accepted only for the scope their inner type belongs to.
    public class WireProtocolTests {
        [Theory]
        [InlineData(9, WireProtocol.ScopeControl, true)]   // hello: control scoped
        [InlineData(9, WireProtocol.ScopeFloor, false)]
        [InlineData(108, WireProtocol.ScopeRun, true)]     // run scoped
        [InlineData(108, WireProtocol.ScopeFloor, false)]
        [InlineData(1, WireProtocol.ScopeFloor, true)]     // in neither table: floor scoped
        [InlineData(1, WireProtocol.ScopeRun, false)]
        [InlineData(15, WireProtocol.ScopeControl, false)] // the envelope itself is legal nowhere
        [InlineData(1, 3, false)]                          // unknown scope byte
        public void PayloadIsLegalOnlyInItsOwnScope(byte type, byte scope, bool legal) {
            Assert.Equal(legal, WireProtocol.IsPayloadLegalInScope(type, scope));
        }

        [Fact]
        public void OriginBindingsAreStableAndNotReissuedAfterRelease() {
            var table = new OriginBindingTable();
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), incarnation = Guid.NewGuid();
            uint first = table.Bind(a, incarnation);
            Assert.Equal(1u, first);
            // Binding the same id and incarnation again returns the existing number, 1, rather
            // than issuing a new one.
            Assert.Equal(first, table.Bind(a, incarnation));
            Assert.True(table.Release(first));
            Assert.False(table.TryResolve(first, out _, out _));
            // Numbers are not reused after release: once 1 is released, the next binding gets 2.
            Assert.Equal(2u, table.Bind(b, incarnation));
            Assert.Equal(0u, table.Bind(Guid.Empty, incarnation));
        }

        [Fact]
        public void SourceTicksUnwrapAcrossTheThirtyTwoBitEdge() {
            ulong unwrapped = 0;
            bool has = false;
            Assert.True(SourceTickCodec.Advance(ref unwrapped, ref has, 0xFFFFFFF0u));
            // Going from 0xFFFFFFF0 to 0x10 counts as moving forward by 0x20 across the wrap, so
            // the counter becomes 0x1_0000_0010.
            Assert.True(SourceTickCodec.Advance(ref unwrapped, ref has, 0x10u));
            Assert.Equal(0x1_0000_0010UL, unwrapped);
            // 0x08 is behind 0x10 in the current epoch, so the call is rejected and the counter
            // stays as it was.
            Assert.False(SourceTickCodec.Advance(ref unwrapped, ref has, 0x08u));
            Assert.Equal(0x1_0000_0010UL, unwrapped);
        }
    }
}
