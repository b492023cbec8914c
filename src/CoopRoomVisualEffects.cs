/*
 * Declares a lobby board row and the seams between replicated visuals and local assets. Each
 * resolver maps between a string key and a local asset in both directions. The persistent visual
 * host attaches, updates, detaches and clears visuals per slot and instance id.
 */
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public struct LobbyBoardEntry
    {
        public bool Present;
        public string Name;
        public bool Host;
        public bool Self;
        public bool Reconnecting;
        public PeerTransportOrigin Origin;
    }

    public interface ICompatWorldPointVfxResolver
    {
        bool TryResolvePrefab(string stableKey, out GameObject prefab);
        bool TryGetStableKey(GameObject prefab, out string stableKey);
    }

    public interface ICompatAttachedVfxResolver
    {
        bool TryResolveEffectKey(object prefab, out string effectKey);
        bool TryResolvePrefab(string effectKey, out object prefab);
        bool TryResolveKeyBytes(byte[] buffer, int offset, int length, out string effectKey, out object prefab);
        bool IsCoveredByExistingChannel(object prefab, string effectKey);
    }

    public interface ICompatPersistentVisualHost
    {
        /// <summary>
        /// The record goes by ref, so the host can change the caller's copy.
        /// </summary>
        bool AttachOrUpdateVisual(byte slot, uint instanceId, object localAsset, ref CompatPersistentVisualRecord record);
        void DetachVisual(byte slot, uint instanceId);
        void ClearSlotVisuals(byte slot);
        void ClearAllVisuals();
    }

    public interface ICompatVisualAssetResolver
    {
        bool TryResolve(string key, out object asset);
        bool TryGetKey(object asset, out string key);
    }
}
