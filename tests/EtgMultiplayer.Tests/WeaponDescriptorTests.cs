using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Job 13, teammates' guns: in a started run each end sends the gun its player holds (the weapon descriptor, message
    // 24) and draws the teammate's gun from it, with the game's own gun behind it for its shots (the shadow player).
    [Collection("InProcessGame")]
    public class WeaponDescriptorTests {
        private readonly InProcessGame game;
        public WeaponDescriptorTests(InProcessGame game) { this.game = game; }

        [Fact]
        public void TheClientsGunReachesTheHostAndIsDrawnOnItsPlayer() {
            game.StartRun();
            EtgMultiplayerPlugin.RemoteWeaponDescriptor descriptor = null;
            Assert.True(game.RunUntil(() => (descriptor = game.Plugin.DescriptorFor(1)) != null, 30000), game.LogText);
            // The client's player holds the host program's gun (id 0): a gun, not "no gun".
            Assert.Equal(0, descriptor.kind);
            Assert.Equal(0, descriptor.gunId);
            Assert.True(game.RunUntil(() => GameObject.Find("EtgmRemoteGun_1") != null, 15000), game.LogText);
            // The teammate's gun takes the shadow-player route: its id names the game's own gun, as the pickup database
            // held it when first loaded.
            object visual = game.Call("ResolveGunVisual", (ushort)0);
            Assert.Same(PickupObjectDatabase.GetById(0), visual.GetType().GetField("nativeGun").GetValue(visual));
            // Once the run has started, the host's own descriptor goes out without being refused.
            game.RunFrames(150);
            string log = game.LogText;
            string afterStart = log.Substring(log.LastIndexOf("Session START.", StringComparison.Ordinal));
            Assert.DoesNotContain("WEAPON: descriptor failed", afterStart);
        }
    }
}
