/*
 * Declares the nested state types that the plugin uses to track remote players' guns, gun visuals
 * and VFX, weapon charge levels, reload scenes, life orbs, enemy poses and catalog assembly. Most
 * are plain field bags that other parts of the partial class fill and read. Two hold logic of
 * their own. ShadowShotPulse turns local firing notices into a short run of flagged samples tied
 * to an operation id. WikiSettlementPortraits decodes embedded image data into textures on the
 * first request for each key and caches the result.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Describes one weapon snapshot for a remote player. A second block of secondary fields
        /// repeats the gun id, sprite, hash, anchor and clip fields, so two guns travel in one
        /// descriptor. Only the primary block has a variant, tick, owner and session identity; the
        /// secondary block adds one flags byte. receivedAt is a long, while the operation record
        /// below keeps its times as floats.
        /// </summary>
        internal sealed class RemoteWeaponDescriptor
        {
            public bool present;
            public byte kind;
            public ushort equipmentRevision;
            public ushort gunId;
            public ushort baseSpriteId;
            public ushort collectionHash;
            public ushort contentHash;
            public Vector2 handAnchor;
            public Vector2 muzzleAnchor;
            public byte clipCount;
            public byte variant;
            public uint sourceTick;
            public long receivedAt;
            public object owner;
            public Guid wireSession;
            public uint epoch;
            public uint originBinding;
            public int floor;
            public byte[] sample;
            public ushort secondaryGunId;
            public ushort secondaryBaseSpriteId;
            public ushort secondaryCollectionHash;
            public ushort secondaryContentHash;
            public Vector2 secondaryHandAnchor;
            public Vector2 secondaryMuzzleAnchor;
            public byte secondaryClipCount;
            public byte secondaryFlags;
        }
        /// <summary>
        /// Tracks one in-flight gun operation for a remote owner and slot. It holds reload and fire
        /// timing windows alongside running counters for guarded empties, stale drops, segments and
        /// reloads. The counters are plain ints that nothing in this type resets.
        /// </summary>
        private sealed class RemoteGunOperation
        {
            public Peer owner;
            public Guid wireSession;
            public uint epoch;
            public uint originBinding;
            public int slot;
            public byte phase;
            public ushort operationId;
            public byte flags;
            public float ingestedAt;
            public float reloadStartedAt;
            public float reloadDuration;
            public float reloadEndedAt;
            public float fireStartedAt;
            public float fireDeadline;
            public bool firePending;
            public int emptyGuarded;
            public int staleDrops;
            public int segments;
            public int reloads;
        }
        /// <summary>
        /// Groups what is needed to draw a gun: a sprite source, a native gun, the sprite
        /// collection and sprite id, and flags for hash-based lookup and outline suppression.
        /// </summary>
        private sealed class GunVisualResource
        {
            public Gun spriteSource;
            public Gun nativeGun;
            public tk2dSpriteCollectionData collection;
            public int spriteId;
            public bool fromHash;
            public bool preventOutlines;
        }
        /// <summary>
        /// Dictionary key with value equality over slot, gun id and charge level. Implementing
        /// IEquatable lets generic collections compare keys without boxing.
        /// </summary>
        private struct ChargePoolKey : IEquatable<ChargePoolKey>
        {
            public int slot;
            public ushort gunId;
            public int level;
            public ChargePoolKey(int slot, ushort gunId, int level)
            {
                this.slot = slot; this.gunId = gunId; this.level = level;
            }
            public bool Equals(ChargePoolKey other)
            {
                return slot == other.slot && gunId == other.gunId && level == other.level;
            }
            public override bool Equals(object obj)
            {
                // The is-test returns false for null or any other type before the unboxing cast
                // runs, so the cast cannot throw.
                return obj is ChargePoolKey && Equals((ChargePoolKey)obj);
            }
            public override int GetHashCode()
            {
                // Multiplication binds tighter than XOR, so this is (slot*397) ^ (gunId*31) ^
                // level. For slot 1, gunId 2 and level 3: 397 ^ 62 = 435, and 435 ^ 3 = 432. Equal
                // keys always hash equally because both use the same three fields. Different keys
                // can still collide, and Equals then tells them apart.
                return slot * 397 ^ gunId * 31 ^ level;
            }
        }
        /// <summary>
        /// Pairs a charge level number with the VFX pool clone created for it.
        /// </summary>
        private sealed class RemoteChargeLevel
        {
            public int level;
            public VFXPool clone;
        }
        /// <summary>
        /// Per-slot charge effect state for a remote gun. Nothing here limits how many entries the
        /// levels list holds.
        /// </summary>
        private sealed class RemoteChargeState
        {
            public int slot;
            public ushort gunId;
            public ushort operationId;
            public float elapsed;
            /// <summary>
            /// Starts at -1 instead of the int default of 0, so a fresh state does not read as
            /// level 0.
            /// </summary>
            public int level = -1;
            /// <summary>
            /// The readonly list reference is fixed for the object's life, but its contents can
            /// still be added and cleared.
            /// </summary>
            public readonly List<RemoteChargeLevel> levels = new List<RemoteChargeLevel>();
            public GameObject anchor;
            public bool lastMirrored;
            public bool unresolvedCounted;
            public Vector2 anchorOffset;
        }
        /// <summary>
        /// Mutable struct: Note and Sample change its fields, so it must live in a field or
        /// variable and be called there. Calling them on a copy, such as a value read back from a
        /// property, would change only that copy.
        /// </summary>
        private struct ShadowShotPulse
        {
            private Gun gun; private int copies; private int pending;
            private int lastFrame; private ushort sentId;
            /// <summary>
            /// Records that a gun fired this frame. A second notice for the same gun in the same
            /// frame is ignored. A different gun clears the pending count first. Semi-automatic
            /// default modules add one pulse per frame; any other gun sets pending to 1. For
            /// example, a semi-automatic gun noted on frames 10 and 11 with no Sample in between
            /// leaves pending at 2, while an automatic gun stays at 1.
            /// </summary>
            public void Note(Gun fired)
            {
                if (gun == fired && lastFrame == Time.frameCount) return;
                if (gun != fired) pending = 0;
                gun = fired; lastFrame = Time.frameCount;
                pending = fired.DefaultModule != null &&
                          fired.DefaultModule.shootStyle == ProjectileModule.ShootStyle.SemiAutomatic
                    ? pending + 1 : 1;
            }
            /// <summary>
            /// Called per outgoing sample. It returns 128 while a pulse is being sent and 0
            /// otherwise, and may advance operationId through the ref. For a pulse to survive, the
            /// noted gun must be the one in hand, and the phase must be 0, 1 or 7, or phase 2 while
            /// a pulse is pending or still repeating for the id already sent. Otherwise the whole
            /// struct resets to default.
            /// </summary>
            public byte Sample(Gun inHand, byte phase, ref ushort operationId, ushort before)
            {
                if (gun == null) return 0;
                // Phase 2 counts only while a pulse is still owed. Either one is pending, or
                // copies remain and the caller's id still matches the one already sent.
                bool released = phase == 2 && (pending > 0 || (copies > 0 && operationId == sentId));
                if (gun != inHand || (phase != 1 && phase != 0 && phase != 7 && !released))
                { this = default(ShadowShotPulse); return 0; }
                if (pending > 0)
                {
                    pending--;
                    // The id is bumped only when the caller has not already changed it from its
                    // earlier value, so one shot never advances it twice. The unchecked add wraps,
                    // and 0 is skipped: 65535 becomes 0 and then 1.
                    if (before == operationId)
                    {
                        operationId = unchecked((ushort)(operationId + 1));
                        if (operationId == 0) operationId = 1;
                    }
                    // Each pending shot is repeated on three samples. For example, with pending 1
                    // and id 7 unchanged, the id becomes 8 and this call plus the next two return
                    // 128. The fourth returns 0.
                    sentId = operationId; copies = 3;
                }
                // If the caller has moved operationId to another value, the remaining copies are
                // withheld without being decremented. A new pending pulse later resets copies to
                // 3.
                if (copies == 0 || operationId != sentId) return 0;
                copies--;
                return 128;
            }
        }
        /// <summary>
        /// Per-remote-gun VFX binding: the spawned root object, its anchors, the last fire and
        /// reload operations it handled, and every object it has spawned.
        /// </summary>
        private sealed class RemoteGunVfxLease
        {
            public GameObject go;
            public Transform muzzleAnchor;
            public Transform reloadAnchor;
            public ushort lastFireOperationId;
            public byte lastFireFlags;
            public uint lastFireOverrideAddress;
            public ushort lastReloadOperationId;
            /// <summary>
            /// These nullable sequences tell "nothing recorded" apart from a recorded sequence of
            /// 0.
            /// </summary>
            public uint? lastReloadSceneSpawnPoseSequence;
            public uint? lastReloadSceneDigPoseSequence;
            public ushort lastReloadScenePlacedOperationId;
            public Transform barrelAnchor;
            public readonly List<GameObject> spawned = new List<GameObject>();
        }
        /// <summary>
        /// Pairs a slot with the VFX pool for a spawn.
        /// </summary>
        private sealed class GunVfxSpawnScope
        {
            public int slot; public VFXPool pool;
        }
        /// <summary>
        /// One reload-scene object for a remote slot. It carries holder, prefab and ghost objects,
        /// animation clip names, and the session, epoch, binding and floor identity it was created
        /// under.
        /// </summary>
        private sealed class RemoteReloadSceneEntry
        {
            public int slot;
            public bool placed;
            public bool shield;
            public bool pooled;
            public GameObject holder, prefab, ghost;
            public ushort gunId;
            public Guid wireSession;
            public uint epoch, originBinding;
            public int floor;
            public string introClip, idleClip;
        }
        /// <summary>
        /// Overhead life-orb display for a remote player, with long counters for samples, shown,
        /// released, retired and missed events.
        /// </summary>
        private sealed class RemoteLifeOrbState
        {
            public bool level;
            public GameObject overhead;
            public tk2dBaseSprite overheadSprite;
            public Transform barrelAnchor;
            public long samples, shown, released, retired, missed;
        }
        /// <summary>
        /// Lazy texture cache keyed by an int character index. Keys 0, 1, 2 and 5 through 10 have
        /// data, so any other key, including 3 and 4, returns false.
        /// </summary>
        private static class WikiSettlementPortraits
        {
            private static readonly Dictionary<int, string> data;
            private static readonly Dictionary<int, Texture2D> cache;

            /// <summary>
            /// Looks in the cache first. Unity's overloaded null check makes a destroyed texture
            /// fail the cached != null test, so that key is decoded again. On a miss it decodes the
            /// stored Base64 text and loads the bytes into a new texture. It caches only successes,
            /// so a key whose data fails to load is retried on every call.
            /// </summary>
            public static bool TryGet(int character, out Texture texture)
            {
                texture = null;
                Texture2D cached;
                if (cache.TryGetValue(character, out cached) && cached != null)
                { texture = cached; return true; }
                string bytes;
                if (!data.TryGetValue(character, out bytes)) return false;
                try
                {
                    // LoadImage replaces the 2x2 placeholder size with the image's own size.
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // The third argument, false, keeps the texture readable from script. On a load
                    // failure the new texture is destroyed here, because a Texture2D is a native
                    // object that is not freed just by dropping the reference.
                    if (!ImageConversion.LoadImage(t, Convert.FromBase64String(bytes), false))
                    { UnityEngine.Object.Destroy(t); return false; }
                    // Point filtering samples each texel without blending its neighbours, and
                    // Clamp stops edge pixels from wrapping.
                    t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp;
                    t.name = "EtgmWikiPortrait_" + character;
                    cache[character] = t; texture = t; return true;
                }
                catch (Exception) { return false; }
            }

            /// <summary>
            /// The runtime runs this once before TryGet first touches data or cache. The dictionary
            /// is filled in a local and assigned at the end, together with a fresh cache.
            /// </summary>
            static WikiSettlementPortraits()
            {
                Dictionary<int, string> d = new Dictionary<int, string>();
                d[0] = "iVBORw0KGgoAAAANSUhEUgAAAGYAAABmCAMAAAAOARRQAAAAAXNSR0IArs4c6QAAAC1QTFRF/////+WY8bVP/2Ug/yEEa2UnzisZSUIPfAkAWwoAIR4DQgMALQIAFwEAAAAASvnuFQAAAWFJREFUeNrt2tGOgyAQhWHsyIoL+v6Pu8kYOLMOkuIlw3/ZCF8TKNpEN3tX5Hbup9auiqrExVqDMgiSKqKKYZVB1eXpMAwwZ+529f5QqkWi2wxDM5Ck12Yo98kR0Y7GZlDkMLIju8y1Ki8Nrqxo5EwwuTKyl2HCEHNtZUiK0bY+ESIywRDRwqWcZojThmXGcUWqLwwAGDojjMstHBGpPQ1gEdlksDCcenBB0pDfaTI4OsGgDOBK55wxBq25MjUMkUNgtGGBadxa2lLDSCkNyeycZAjVmVVEtYoxMsOVGdW2biWnvhnEDcnov7VSesOwMTiTA9OZ+uXjOTKEMJmyclqSgOTtMNWTcUWaQfLD4zgGZdDDYPRR0VNsmGD6I1UIYTK9xiE6z3MyLYAzxPTfcrQxmX4AScMAA6lzdvTLncgKoyUNtJlt27z3NhhIXYBmvPcbZ4BB/n/h6y5jXGa+mveuP7Ih44nkm0djAAAAAElFTkSuQmCC";
                d[1] = "iVBORw0KGgoAAAANSUhEUgAAAGYAAABlCAMAAACIlWb+AAAAAXNSR0IArs4c6QAAAEVQTFRF/////+as/9ap8NwW8MIW4aVi7Y8p54EA4WKd7WEe/zVWv2MJz1Uc/zU1qVgJvzoANkrnsSsA2wkJcx8Ech8EMA8EAAAA1Z+I4AAAAeBJREFUeNrt2ttuwjAQRVHALqY1CS00+f9P7WhGPhpxlIv6OM5+QFFke0k1JDTidPS/SiullHNOWq31w1Vd4zj6KQdjjCwEwMdS0jpkfjSbg9hgDJLVFfN8Po2R450MS8zknAMzMnoYBpHo87+RjWRJ8heUsIyGXdnZ5XKhHaKCMrfbrWrMTNOEFdnADrFE7+loDEaDYYkZBMaCgcIzOWc5nufZM9I6Yx0MImZDSlp4BjeYpIFBtkPrDOIbT0imlGIS7tAzJQykTUzGG2ab3Q9zau2UbKLNleMeGPw1MWeWFPvWvKQrkqGvU8tvT3ymNWu8SUvMm2EFZuTITvn5+Dz7aosZGLKRsmZsxk69NFwOELwlAGFLYKDYTEpJJMy8Xq/0n8ZitJHBmVfLrgj0zI5IArxUta4Ye9AJaU+DZgyCUUqJzSSNtmeXYYGBEZX51DzD0jRN5/M5aXLwbDFsABh5jc1AGjVcK5mx5OTKBRRSVAaSrG63HJMwf2h9URiD5wI9MPf73UtFkzmQECRmsOhMRWW8hK99JC32eDzwpbkrBhKWJmmVQf0xll93bK0YB/MmVc1LbMh4m94VwxK/rREbxsixvPbHbO+Q9auBgWT1wGCEzGFp6ZHKuhSXCfdLuz8sLVBVo011AgAAAABJRU5ErkJggg==";
                d[2] = "iVBORw0KGgoAAAANSUhEUgAAAGYAAABmAgMAAABEsQzxAAAAAXNSR0IArs4c6QAAAAxQTFRF////9exRIV9dID8/7BFOogAAAFFJREFUeNpjoDpg/o8d/CFb6tcqrGDFqNSo1KjUqBT1paaGIcTAXAqlloYiSYG4ZErR0oWhUXBxCJcSKYQVoaFwNaRKjabDUalRqeElRf32JgAp4RuLSj8T8gAAAABJRU5ErkJggg==";
                d[5] = "iVBORw0KGgoAAAANSUhEUgAAAGYAAABmCAMAAAAOARRQAAAAAXNSR0IArs4c6QAAAE5QTFRF////4rtJ0qYMi4qKqXUG4EkjqWIGSXCKjkgDR0dHuhkAPTs7MTlhgxoAGyRPIyMjJhoAPgwAPQwAGRkZEBUxAQUNAgIXAgQLAQEXAAAASLJ4SQAAAaNJREFUeNrt2t1ugkAQhuGqBVtogSpIe/832sl8YfNlJ8uPns3ue0Rklsdkk1UT30rP1VHXF+q0P5NvhivMIYY7ZBSG22+MWmG4TSMfZky3CbORLfPQDnkw8mRgNBqk/Vj0RgMwao4ZGCctYChBGkBrNB5zyXSaTMBgjHusFg0DQC6ZaGOqqmpejj+fXDKRgYBF5IlqTDwPwz0TjGhNlS6MMZAtY/cmwXAs+WdwClSSYVYMOxMxknsGozRtjH0YDM43g+wj7BP5FpcRg8wO2U7pmPnVfDMdBUwywHZYiC+CkNwz1yXGDjHRDxJIcuGe4cKCn6Xv1WDwQmD5MIwxc0skt3hJkM7ns1cGbTOrWUYM3wyyhmVuJmaGYZBHT9q75pIJx1xnMkwyLIdR1/U8z5fLxTcDyWL790bGGPjU2rbt+94lQ5+pG4GJgiF7UGv3+73XYBQGjVp0PgqDvZmmCRKSa5fMl7YijSFzXgDgRBqGQbBZy4QZqS4dgFnDiclS2CS5657hp+80Gk0uAiN3sUPyYmEYQACY+ViSV1rNF1P+mvdc/2vbzxsAQdPbAAAAAElFTkSuQmCC";
                d[6] = "iVBORw0KGgoAAAANSUhEUgAAAGYAAABmCAMAAAAOARRQAAAAAXNSR0IArs4c6QAAAC1QTFRF////zW0wmkAHWTB8gyY8Zw8AMhZPTw0CExJYDw5JDAw+BwcrBgYbBgYaAAAA6elcQQAAAZNJREFUeNrt2tFugzAMheEumReM077/464yypEbF8ayXcX8V10H+SpgXot6uxpLXqu1iuvLlLXnA3ltXVcRebimZLBubYkIM+ecuQXMMtis8yIw67pCyiYA1BJTKSVpRITXhDP0bG4GhgW8kVIChmcg2V0iMDCYuWOwlu3tk9GY7pQsy7JtnU4Hftsd3sQMvytpA9LGoFkZ/AIPMBYHwjrTM/YqdMbgZT03w+i/GBSAccYgU0qZnlm0ixk+N9t/GmoNMEWrtT60+RktpSSt8x61pDU9U2vFxwy/D5mwwZ5B2vyMhhXlXJYxq6P5GdxM2Q76eQBJ61Obnsk51xYO8U37NDnJMbpXEAYGpkDRuvtNe2P0Q/OTdG5GkBmdvoQcQ0T2xwgMa4b5Xf5FXEx30PeKxvi/9uHVcX2LSEzmGDsYE0EYZv5R8sDNFI1h5u7WAGnHjM8aAZkxCe8LozBqgHHSqeIwmAJg/iIR0cVAOond7/cojIYpgOnppeO50BkRGH9uIOGe73OhPQwGM0/NXF/NG+sbt4DhvjVVLzUAAAAASUVORK5CYII=";
                d[7] = "iVBORw0KGgoAAAANSUhEUgAAAGwAAABsCAMAAAC4uKf/AAAAAXNSR0IArs4c6QAAABVQTFRF////7q4A3kH4pSq7pCq7MAU4AAAA8b/LCgAAAQ1JREFUeNrt2sFqxDAMhOGm8uj9H7kgsLB3HFycbVnQ/Mco0XcJIQd/qXfl/5KwrEXfq4QdM1xrTdgZY3MtEsaSmW0Z9oS9SBvs3hOWUnYnITJKWErjoq209IpjNgRgxGzO3dETlrUIQxYx5tTSK4uh55H1WFp6wvI9dsoiljhhI8aRtMHSE8YJW2PUQwyAMMJOEibsc7BkhF1DftM1R1hUEgOQmEdLjEfChP0VdhpjAIQ9xAAIG7tWCdtiHEvClliM4acx5u7CDso9+SGuiZnZQ4//CcphvWPP5nJVEaxRiHJqc1spQ1QBQ88ovo4h+10VsLuHtxuR7W4rhXG8lONemMqYHURGDUwHjd/VDxA8xSnu/Hh5AAAAAElFTkSuQmCC";
                d[8] = "iVBORw0KGgoAAAANSUhEUgAAAGwAAABsBAMAAAB9SEr+AAAAAXNSR0IArs4c6QAAABVQTFRF/////9R5/80A32QAszcAISMmAAAAuxuMxQAAAJhJREFUeNrt2DsOgzAQRdGkSOo4O4iRNxCzg1ipEej1FMj7XwIGxMcCRAeDeLcc6VQeuZjbOXp6Xzkb+uqmj1Kvdn5X6q2jEmtT50MlGRkZGRkZGRkZ2SpDtsQMhDD0xayfF8ey7QcAoBMpDEDEDAYpkT3QJo8ZhKarjFzvyvhzkZGRiWQh1/WzC6Vu7O/JZozLdT12jmN0DZuBnqcXILkfAAAAAElFTkSuQmCC";
                d[9] = "iVBORw0KGgoAAAANSUhEUgAAAGIAAABiCAYAAACrpQYOAAAN/0lEQVR4nO1dyXHkvA7+xvVHIx4Ry6TQOT2n4FhwlNLxO2CnqN4X2T2osqWWKIoiiB0k/wD4xi8AAoAGYCYQGGgEzAAaAzOBweAjz566R3doo9UzetfHfV6xE5j1MxuBZ/lcxvFOtjLUXaNhudHdvlQtm585htQ/1PDN80ZLfxjQ6ldFQR6RW0dgTQUMpbIMDUJxIKU6LdsIpIPAyqzfs27bB8/XUMQ+qWjd7QC0C3lYZg1jxKSnmn77bPcZeSDTbCyQ9Dop2yRHwgqpAEAN38DP+6ON80uepe58fJ++0fQ4uBd1UDlu399sL535AeeWew0yLkdCdGzfyev7fcfSN7XUwQ2b14EeIRvtvuZj9oEk+1C6DiFt3dnDUdu6e91v6o7b1/FNjVbvib+2v5F+/qjG9yXtj46sHU7d/eG72qBz+45tcR+oFNK/c9W++1DEixDS1izlYkRu1BPn/SjOlJgRk8tRQVwvNxxJ9Z0/jyJGnXorEq3DxgipHe6/m52TUkNFTunw9L6QHVH3B7VTCt0+wXX8ln+d9wwAYO7MuAZkDZ+KIcZyp0HO9J08pxpMhU3tIbMxQMDMflWe818ArrYjXg+mq4shdd5g4u6cwOCmxznr+dDr+kxTZFgHmpHWtK6W6nWE6Nvm9N6WzblqpfxYihC4re0MqB8qGXJNkTFzZ7xRQoyW106nbNAZctIAt2uYGVyoRVpBAP5AeOFbQrWigwUJpZB0cOse8muOFkFUM4T0Do10TR2Q4RKJOj6CFz4T9sEO3RWhv1xCNAKBXBYAdiSlkv5aUIU7+VpClFNEPib5gbemiOgo8/44RRjrmQi0aPEJwLL2nQp743ACNjgLIi8RCI6yCVEAPqjtY3Q+GyxmQY1csPr/5DHFBNCkz0wHQcikfTZFbQY8Z52LgzIMCa5goGhYH+a3fzfglpkyIRhOHakhWoUFHYxlTQCMWpIb3Ad2Ulv96EjR5yxwhbMo4hqK2T+VZSvB+Xwj1Zog7GUJHk+NQUUoD77RYxRYC/WeIhwZby4jqBFoyjQR7OjzSyIYDOCg5SiFXnkOS4AXVBkBhHYEoCIBVT6k6y/Sml4PzvfzNdWKVlzCBHAT28HtgsVkDSrfnzfYExDqK+IZBvDfdkj9t4OK04XBs9gNBxfKcl+ENYWdkBRd+FmWKWYnQDrfEYKiUQVFsCc7vK3WJKqouC1cBQXg4vmvsqR0NcpCBPWUw57VEncKaKnjV5Siz+GdtaZZ+Dv7KFcZMatTb1btqFX5ASs9sSIT0fFzYlVAlRXZQi82hPua3pMiGIw8CE3vZ2cjqpI6S4kn3aK2JzPbMqEOrOVBS3V4vwtzu4EiLkPg8dJ7GQxhC3vHJQHtHt/FSoktLjJEWZprR4aARE9JaHM+x00UcRkCj5d+NHs89xu5OPryIC3dNkWdBBRhbHGLEMhayv1KrBSUXSxX2hHV9nzsU48GglrDk1jN3AD+Uk0KZm+EPwoLi/2xMHgiMfpU6GbRTdA4xZwQ0B3D4wv8oUbf7yqwgUCEj9CJwMtnaEipnJ1RA2giMeZM3GdZkjUlpxApWyzsVO6HWdb3p6pwd1v9xpLWFtahHQBwQgJQENHpVhhQRPhlM2X8OMv6OBKulnaufgqbIY059PUJizrIvQnAlOIPuQUuqBNiFNmUvbEIT+3Hb7Ksr/sSVTu100x9FQfgwdHh/N9c3wvUxYHEdvRe9iVBx7wbdVIbzz1F7MSOeFUrzJADgE+w+5QwJWefggeJIEEjoQiItuT2gxmIVIT42nYITepGO+K+cEkrLkXa6fJhX1dHR1fKo3SKFEPMDI9Xs2VqNKuPQoXNHlh9TkqdLSMu+fTHS51tpI3ffB6Sk8+oe8KUzM+vT3zOLK4RsyUmRDpNC0bmT2aHn7E3d6Mr0nC2jLhkvL5S6lz65jXijOfzEgjJX6RRCBluk1CGaF4hS8xgoxa/jRry3AgzBhnAf5SmOb0frL/bXYDJgzpWmlnY0xSj2rnBIloVuzsEMaevsx/Y3OD7Q8I+lAc4j9+icHINyoT4wY7ddacyqykZi2ZZ79CO2MnAsGwMdW+Yv3UtBaBxCQJPSj2L3pkqNdV0BZSrZ8mIvaHqKdAZXJRCqDQhWdYQvxM42NCU3OJIyLC0HXMq6v+X+Jr26fobAeF/f40ORl4nsw6qEGYIS+Ipnvt0x6CXQM+cnigjkq//B4ClW4a74yBCGARaFBnJpmAIlRCgLEooxK8BKEhogTrCU2XEdSgYt+45be4UTc/wc1mgMW2epDNpShRhMsKuua2h9c41KfMGX9OzO+P01TFcaYd3oU2zHxgMWjRWsdhvi1Vo8UnbmCgiJ56ZuM99fxcZ8XP4/iVAOGjACIm9uM6kVMAL3LAzSsEi992HtQCYP1FCR10i8g+LR2zDvQcDAZpeGY46R0MDDhOBFwJN4vIobCmpsa4ZWe6rZ4pzEdtvH6G7BiwNM4N1vCWnuRtxicBRDQqVJ/doWe8HjkoXs5oz21K3hiUv86Jxjtn8U7CSSelV1kSg79cHhx4rZe5Zu9UV6fniTzLWZJNZPM1Gn8sMqaclsSNejoTqkXwE3LN271ibI4F0hFLEHFkgYjMkMzBNTrGgktgRD54fcc7Tl8YXdgEzg7/iZ0km6OZ+sweAGDnJgACfa/FrtKZXAHkGeZILqaO5sWpdnLpezyyZABah20nM+j7w5G+xaJ3aEsZq4j5g4dPs4CHNq40YBp3WmvaGpuPtea68Y4hWxFPyvML0owgWWXTO9SbLNE+OwJO+pteL8gr3ac/9hlf4lnLtoRvVtQaCQQEoMe5/MuJGqMHUQIE4+ijNJo1yNKkHd2LgC0C7ccbQ3tjWNXDrNzgltDT6bSHFbl61Rftg/imQ+5xumh9x+ZP7Q90trC5YTF3dpqw80NQ3pUJZXOOkUT3Rsrjx7/M1vcoTXFyDKePbwqzixQ1vbhHw8059TcfpZn/KhVECax5Tng3kycdKDQDEhb7k1Q5emMVx7K3HO3N/A8fdeHlOhLo2JHYRIl3iFfaUADV6na9pf915G6y/R2Pdf9P8i9bL1fj1MMt6f2L5UrjkC0JCRJIAK5XonZR26QhIBt2O7IhHiNnb6xzVsF1ryndVH9ShhdPPEbVkNAuyHkQR19T5CGZ1e52RfbR9jdKSQzSFvXAo6QGGBLU1fB0oYVc7oojHwr1ow/7HkowQWyEJZKMMhri5I2yKSMPU2amsK+GcSRH74/iXtuh6JJgtoB2vS49C13aiv5JI4FSRZgVZSk52cBgSLPWftW1vQxFjOI9ORoOVJqi/KLnxuum9vnZsttV0/Y9Pny9xRTxif3RxK5xJJ6nTwhbI4pZ97Q7OSLBZqlZwgeQ7pWvWgjeniNNg7OZg6ZboBmSXQpNTkwnQSY5c0mpyxM7kxw7nR1wDz/uGA+BTe+3NwufNgsh6EtQBaGk1tUQu+2TL+rZEhG143DdEqjCcv7vq6Tmwcm5HsxUAXaBxCSStVF893s2OOE/3uiYs+2pnCIdFrB5U0XxEZZV8pkoNtHBZwcY0o7iS850EbvS+FvvwJJwq8+ouH4EtuAhAV6YxJFjiQO+uCFd378rIkewebpQRe+y6PDz6b7vR4teADiaALdSJvhdyIkF6nxl4G3321lrTOX4kShqTZXqj5DAhVqssC2gpzIzPkrExtl1+TF7TI1o5GpurazPH/Igp5lYzICFSi0M01Y5Kp5ubI7s//lHExVBsiIQMLBprzsEd/V8XdhixrjHsyI54XDuurdnsAF8jFgx8VS3Ijp+o0YhL5ec/ijgC2ZPq49soodn5qRr4yO+AB3pf90Jp10MZ3ym4Ywu2Z2Mvf21c4+Hv9RP/KOIkOFWgeJAKRfQy4XSNI61pOHKPj+Z9jPVntSK8STkWgaQJsS6gklu1PoY434Ld7Jb43L/zdqQkxGavB9QjpTLbdffvofF1evGmsbci7RFIp+58hQTb+bcNttNsawTRJuLLtdch4Sf8FYrojmOKyPudHuv8eu/HWNavAlNZTVJI6DPuEyhtkRkrC3CJbWeJ0VsgAp33tSLlNIoerdY+ZpCcp7BntwTW29f4YomysHtZWNd3daQOcTm+V1vRaU0rP+IJuMb7ev4zj5r2e6zWiBekmT6eds8e+rQ8V2rr+sQ1oj+mfsnrLYo4q1mvgevQcFr1Xo12vxd3M8uO/SMUCbbeX14wceZBtgdFxK4wt3VbT8iIfcYbjsPxNpvXaGxWhb3g8xvyfkDp3Hb49ZSZlavb4hWkS1xD5UVGRo5Z73B+xKOgN67W9wh5A1iy3VSAuhWBG3Dk8Qey3bYAT7uUlBvusv62LOsROT0IXsPoqIy/fk3uFVLyjoppW0ufkgv4ObvfiZEnpJSFFrOTpCWEl+OQIrYoZNyNW2NrBNu0d39NKnF4RwBZK+ZABhp7JwEiG3hOM0PNw9rgGXu+27tH5KKzWTMAGShrdOiby0LuhTWdH48Yq7ljPjuCe8mi88quh5d1vLIL8xX5Bn7kHWwI8jabOurP63liRyIToBE8vZKXJEX2S40o4ohrdrvzTnvhjz9Dg7PRlUvtmnXpxBgEbP+GhuDd1sKWVM3cyWWTV60v2RIEUpmgX6kIqFlMSXCXawKdjBizqUulSB9APFbiGEXVrZP6ssdpmQadYLvz5uUXfDlR32dI+b9SgWtFVnGxom2VS6S50/q7tJDhxl+D5Mf6uwV+YTwirwGDNGpTZmrW+TMfz0s55J3Yy+ZNCPaGNEvCduACsB5e5KmXxp7yvAkA+D/q9zZlvPDEtAAAAABJRU5ErkJggg==";
                d[10] = "iVBORw0KGgoAAAANSUhEUgAAACYAAAAmCAMAAACf4xmcAAAAOVBMVEUAAAD///9NJQx5PBtsNxs2GQg1GQifk2FuZ1AzPE4qMUBDTWFDTWCVklIrOyNZU1EoOjw6TTAoOj140S+7AAAA4klEQVR42rXU2w7CIBBF0VqpZQ4owv9/rAPTcglYXnQnnZKwEhIeWH7dbZqwddxj2zbF3WdMJTVhSlRmSo2RqMKkRmRV2F0NEtGwWCd61vVHts7ZGsvXO9gvLZl9TYBMIp3bOVkBWLiW7VViBww6k0sGTUS74TRnjLUkqmEE/mxUUdg0r5nl0p8GjDpmiMbMxJA6GFoGsqIADcQhpxrUDCCKRwGgIwDWiKoZl1GRi+tZn3MhVExfsFAzfFNcZk4PmX+H1Mm8A3r48v6AJ/PoHYT5OeOC9zUrDg17sjvZtF8/vB8v6hpTJX6sZQAAAABJRU5ErkJggg==";
                data = d; cache = new Dictionary<int, Texture2D>();
            }
        }
        /// <summary>
        /// Collects DevolverHit entries for one actor. The previous reference lets scopes chain to
        /// an enclosing scope of the same type.
        /// </summary>
        private sealed class WolfHitScope
        {
            public AIActor actor;
            public WolfHitScope previous;
            public readonly List<DevolverHit> hits = new List<DevolverHit>();
        }
        /// <summary>
        /// Pairs an enemy state with a float deadline.
        /// </summary>
        private sealed class PendingCorpseGrace
        {
            public EnemyState state;
            public float deadline;
        }
        /// <summary>
        /// Buffered enemy pose sample with position, animation clip and frame, visibility and
        /// engagement flags, gun pose, and a sequence number.
        /// </summary>
        private sealed class PendingEnemyPose
        {
            public bool beamHoldActive;
            public Vector3 position;
            public float receivedAt;
            public bool flip;
            public byte clip;
            public byte frame;
            public bool hittable, visible, gone, inactive, engaged;
            public float height, clipFps;
            public EnemyGunPose gunPose;
            public bool gunHidden, handHidden;
            /// <summary>
            /// Unlike the other fields, shadowSprite starts at byte.MaxValue rather than 0.
            /// </summary>
            public byte shadowSprite = byte.MaxValue;
            public uint seq;
            /// <summary>
            /// rootTimeScale starts at 1 rather than the float default of 0.
            /// </summary>
            public float rootTimeScale = 1f;
        }
        /// <summary>
        /// Accumulates multi-part projectile descriptor catalog data under a fingerprint and floor.
        /// The chunks dictionary holds one list per int key, next to the expected part and entry
        /// totals.
        /// </summary>
        private sealed class CatalogAssembly
        {
            public uint fingerprint;
            public ushort floor;
            public int parts;
            public int totalEntries;
            public readonly Dictionary<int, List<ProjectileDescriptorWire2>> chunks =
                new Dictionary<int, List<ProjectileDescriptorWire2>>();
        }
    }
}
