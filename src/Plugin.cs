/*
 * Gives other plugin assemblies static entry points that map their chests, floors, goops, pickups,
 * shadow characters, visual assets and VFX prefabs to stable string keys. It also forwards
 * live-object updates to the running EtgMultiplayerPlugin instance, returning false when none
 * exists. The attached-VFX, persistent-visual-asset and world-point-VFX services default to
 * built-in registries that a caller can replace; passing null restores the default. The static
 * constructor links the attached-VFX resolver's external lookups to the visual-asset registry, so
 * a GameObject registered only as a visual asset can still be found by effect key or key bytes.
 * CompatAttachedVfxLocalResolver keeps parallel indexes by key, by prefab and by raw key bytes.
 * CompatAttachedVfxPlaybackRequest carries one resolved effect along with its flag bits.
 */
namespace EtgMultiplayer
{
    /// <summary>
    /// Public seam for compatibility mods living in other BepInEx plugin
    /// assemblies.
    /// </summary>
    public static class CompatApi
    {
        /// <summary>
        /// RegisterAttachedVfx and MarkAttachedVfxCoveredByExistingChannel always write to this
        /// default instance, even after SetAttachedVfxResolver installs another, so a custom
        /// resolver sees those entries only if it consults this one.
        /// </summary>
        internal static readonly CompatAttachedVfxLocalResolver DefaultAttachedVfxResolver =
            new CompatAttachedVfxLocalResolver();
        private static ICompatAttachedVfxResolver attachedVfxResolver =
            DefaultAttachedVfxResolver;

        internal static ICompatAttachedVfxResolver AttachedVfxResolver
        {
            // The fallback keeps the getter from returning null even if the field were cleared.
            get { return attachedVfxResolver ?? DefaultAttachedVfxResolver; }
        }

        /// <summary>
        /// Registers an attached-VFX prefab under an explicit stable key.
        /// </summary>
        public static bool RegisterAttachedVfx(string effectKey,
            object prefab, bool coveredByExistingChannel)
        {
            // False for a null prefab, an invalid key, a key already bound to another prefab, or a
            // prefab already bound to another key; repeating the same pair returns true and can
            // only switch the covered flag on.
            return DefaultAttachedVfxResolver.Register(
                effectKey, prefab, coveredByExistingChannel);
        }

        /// <summary>
        /// Registers a prefab for explicit stable-key lookup without marking it
        /// as covered by an existing channel.
        /// </summary>
        public static bool RegisterAttachedVfx(string effectKey,
            object prefab)
        {
            return DefaultAttachedVfxResolver.Register(effectKey, prefab, false);
        }

        /// <summary>
        /// Declares that a registered prefab's source already crosses an
        /// existing VFX channel.
        /// </summary>
        public static bool MarkAttachedVfxCoveredByExistingChannel(string effectKey)
        {
            // Acts only on keys registered locally; the external lookups are not consulted, so an
            // unregistered key returns false.
            return DefaultAttachedVfxResolver.MarkCoveredByExistingChannel(
                effectKey);
        }

        public static void SetAttachedVfxResolver(ICompatAttachedVfxResolver resolver)
        {
            // Null restores the default instead of leaving no resolver.
            attachedVfxResolver = resolver ?? DefaultAttachedVfxResolver;
        }

        static CompatApi()
        {
            // The static constructor runs before any member of CompatApi is first used, so the
            // fallback hooks are in place before any attached-VFX lookup made through this class.
            BindDefaultAttachedVfxVisualAssetFallback();
        }

        internal static void BindDefaultAttachedVfxVisualAssetFallback()
        {
            // Each hook is filled only while null, so a delegate already assigned to the default
            // resolver is kept; calling this again reinstates only the hooks that were cleared.
            if (DefaultAttachedVfxResolver.ExternalKeyLookup == null)
                DefaultAttachedVfxResolver.ExternalKeyLookup =
                    LookupVisualAssetKey;
            if (DefaultAttachedVfxResolver.ExternalPrefabLookup == null)
                DefaultAttachedVfxResolver.ExternalPrefabLookup =
                    LookupVisualAssetPrefab;
            if (DefaultAttachedVfxResolver.ExternalKeyBytesLookup == null)
                DefaultAttachedVfxResolver.ExternalKeyBytesLookup =
                    TryLookupVisualAssetByKeyBytes;
        }

        private static string LookupVisualAssetKey(object prefab)
        {
            // Returns early when no visual assets are registered, and yields null for anything
            // that is not a GameObject or has no registered key.
            if (VisualAssets.Count == 0)
                return null;
            UnityEngine.GameObject gameObject = prefab as UnityEngine.GameObject;
            if (gameObject == null)
                return null;
            string key;
            return TryGetVisualAssetKey(gameObject, out key) ? key : null;
        }

        private static object LookupVisualAssetPrefab(string effectKey)
        {
            // Only GameObject assets resolve here; a key bound to another Unity object type yields
            // null.
            if (VisualAssets.Count == 0 || string.IsNullOrEmpty(effectKey))
                return null;
            UnityEngine.GameObject gameObject;
            return TryResolveVisualAsset(effectKey, out gameObject) ? gameObject : null;
        }

        private static bool TryLookupVisualAssetByKeyBytes(
            byte[] buffer, int offset, int length, out string effectKey, out object prefab)
        {
            effectKey = null;
            prefab = null;
            // Slices of 3–64 bytes are accepted, and testing offset against buffer.Length - length
            // bounds the slice without computing offset + length, which could overflow.
            if (VisualAssets.Count == 0 || buffer == null || offset < 0 ||
                length < 3 || length > 64 || offset > buffer.Length - length)
                return false;

            // A 64-bit FNV-1a hash over the slice, with ASCII A–Z folded to lowercase before each
            // byte is mixed in; the result is used as a digest for TryResolveVisualAssetDigest.
            ulong value = 14695981039346656037UL;
            for (int i = 0; i < length; i++)
            {
                byte character = buffer[offset + i];
                if (character >= 65 && character <= 90) character += 32;
                value ^= character;
                value *= 1099511628211UL;
            }
            UnityEngine.GameObject asset;
            // The digest only finds a candidate, and assets that are not GameObjects are rejected.
            if (!TryResolveVisualAssetDigest(value, out asset) ||
                asset == null)
                return false;
            string registeredKey;
            // The candidate's registered key is then checked byte by byte against the lowercased
            // slice, so a digest collision fails. Example: the slice "Spark" is compared as
            // "spark", so it matches a registered "spark", but a registered key with uppercase
            // letters never matches.
            if (!TryGetVisualAssetKey(asset, out registeredKey) ||
                registeredKey == null || registeredKey.Length != length)
                return false;
            for (int i = 0; i < length; i++)
            {
                byte expected = buffer[offset + i];
                if (expected >= 65 && expected <= 90) expected += 32;
                if ((byte)registeredKey[i] != expected) return false;
            }
            effectKey = registeredKey;
            prefab = asset;
            return true;
        }
        /// <summary>
        /// These registries are created once with the class and shared by every caller in the
        /// process.
        /// </summary>
        internal static readonly CompatChestReconnectVisualRegistry ChestReconnectVisuals =
            new CompatChestReconnectVisualRegistry();
        internal static readonly CompatCustomChestVisualCatalog CustomChestVisuals =
            new CompatCustomChestVisualCatalog();
        internal static readonly CompatCustomFloorCatalog CustomFloors =
            new CompatCustomFloorCatalog();
        internal static readonly CompatCustomGoopRegistry CustomGoops =
            new CompatCustomGoopRegistry();
        internal static readonly CompatPersistentVisualAssetRegistry DefaultVisualAssets =
            new CompatPersistentVisualAssetRegistry();
        /// <summary>
        /// Null means ActiveVisualAssetResolver falls back to DefaultVisualAssets.
        /// </summary>
        private static ICompatVisualAssetResolver customVisualAssetResolver;
        internal static readonly CompatPickupCatalog Pickups = new CompatPickupCatalog();
        /// <summary>
        /// Filled by RegisterShadowSafeGun only while InstalledPickups is unset.
        /// </summary>
        internal static readonly System.Collections.Generic.HashSet<int> ShadowSafeGunIds =
            new System.Collections.Generic.HashSet<int>();
        internal static readonly CompatShadowCharacterRegistry ShadowCharacters =
            new CompatShadowCharacterRegistry();
        internal static readonly CompatVisualAssetRegistry VisualAssets =
            new CompatVisualAssetRegistry();
        private static readonly CompatWorldPointVfxRegistry defaultWorldPointVfxRegistry =
            new CompatWorldPointVfxRegistry();
        /// <summary>
        /// Null means WorldPointVfxResolver returns the default registry.
        /// </summary>
        private static ICompatWorldPointVfxResolver activeWorldPointVfxResolver;

        public static bool RegisterChestReconnectVisual(string key, Chest shellPrefab,
            string closedAnimName = null, string openAnimName = null)
        {
            return ChestReconnectVisuals.Register(key, shellPrefab,
                closedAnimName, openAnimName);
        }

        public static bool TrackHostChestForReconnect(Chest hostChest, string key)
        {
            // False while no plugin instance exists; the plugin decides whether the chest and key
            // are accepted.
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            return plugin != null && plugin.TrackHostCompatChestForReconnect(hostChest, key);
        }

        public static bool RegisterCustomChestVisual(string key, Chest shellPrefab,
            string closedAnimName = null, string openAnimName = null)
        {
            return CustomChestVisuals.Register(key, shellPrefab,
                closedAnimName, openAnimName);
        }

        public static bool BindCustomChestVisual(Chest hostChest, string key)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            return plugin != null && plugin.BindHostCustomChestVisual(hostChest, key);
        }

        /// <summary>Replicates a compatibility chest's open state.</summary>
        public static bool SetCustomChestOpenState(Chest hostChest, bool isOpen)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            return plugin != null && plugin.SetHostCustomChestOpenState(hostChest, isOpen);
        }

        /// <summary>Resolves either a tracked instance or a registered prefab.</summary>
        public static bool TryGetCustomChestVisualKey(Chest chest, out string key)
        {
            key = null;
            if (chest == null) return false;
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            // A key bound to this live chest takes priority; otherwise the chest object itself is
            // looked up in the prefab registry.
            if (plugin != null && plugin.TryGetBoundCustomChestVisualKey(chest, out key))
                return true;
            return CustomChestVisuals.TryGetKeyForPrefab(chest, out key);
        }


        /// <summary>
        /// Registers a floor scene under a stable key.
        /// </summary>
        public static bool RegisterCustomFloor(string key, string localSceneName)
        {
            return CustomFloors.Register(key, localSceneName);
        }

        public static bool TryGetCustomFloorKey(string localSceneName, out string key)
        {
            // Maps a local scene name to its key; TryResolveCustomFloorScene maps back the other
            // way.
            return CustomFloors.TryGetKey(localSceneName, out key);
        }

        public static bool TryResolveCustomFloorScene(string key, out string localSceneName)
        {
            return CustomFloors.TryResolveKey(key, out localSceneName);
        }

        public static bool RegisterGoop(string key, GoopDefinition definition)
        {
            return CustomGoops.Register(key, definition);
        }

        public static bool TryGetGoopKey(GoopDefinition definition, out string key)
        {
            // The goop registry answers both directions: definition to key here, key to definition
            // in TryResolveGoop.
            return CustomGoops.TryGetKey(definition, out key);
        }

        public static bool TryResolveGoop(string key, out GoopDefinition definition)
        {
            return CustomGoops.TryResolve(key, out definition);
        }

        internal static ICompatVisualAssetResolver ActiveVisualAssetResolver
        {
            get { return customVisualAssetResolver ?? DefaultVisualAssets; }
        }

        public static void SetVisualAssetResolver(ICompatVisualAssetResolver resolver)
        {
            // Null is allowed, since ActiveVisualAssetResolver then returns DefaultVisualAssets.
            customVisualAssetResolver = resolver;
        }

        public static bool RegisterPersistentVisualAsset(string key, object asset)
        {
            // Always writes to DefaultVisualAssets, whereas resolution and key lookup go through
            // the active resolver, which may be a custom one.
            return DefaultVisualAssets.Register(key, asset);
        }

        public static bool TryResolvePersistentVisualAsset(string key, out object asset)
        {
            return ActiveVisualAssetResolver.TryResolve(key, out asset);
        }

        public static bool TryGetPersistentVisualAssetKey(object asset, out string key)
        {
            return ActiveVisualAssetResolver.TryGetKey(asset, out key);
        }

        public static bool PublishLocalPersistentVisualAttach(
            uint instanceId,
            string assetKey,
            UnityEngine.Vector3 localOffset,
            UnityEngine.Vector3 localScale,
            UnityEngine.Color32 tint,
            bool visible,
            bool flipX,
            bool flipY,
            bool attachToBody,
            short sortingOrder)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            // Every attach field is forwarded unchanged; the plugin's own result decides success.
            return plugin != null && plugin.PublishCompatPersistentVisualAttach(
                instanceId, assetKey, localOffset, localScale, tint,
                visible, flipX, flipY, attachToBody, sortingOrder);
        }

        public static bool PublishLocalPersistentVisualDetach(uint instanceId)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            return plugin != null &&
                plugin.PublishCompatPersistentVisualDetach(instanceId);
        }
        /// <summary>
        /// Once set, RegisterPickup and RegisterShadowSafeGun stop adding entries and only confirm
        /// existing ones, and TryGetPickupKey answers only from this catalog.
        /// </summary>
        internal static CompatPickupCatalog InstalledPickups { get; set; }

        /// <summary>
        /// Registers a foreign pickup under an explicit key and maps it
        /// to a local pickup id.
        /// </summary>
        public static bool RegisterPickup(string key, int localId)
        {
            if (InstalledPickups != null)
            {
                string existing;
                // After installation, returns true only when Pickups already maps localId to
                // exactly this key, so repeating an earlier registration succeeds and a new one
                // fails.
                return Pickups.TryGetKey(localId, out existing) && existing == key;
            }
            // Before installation, null keys and keys starting with "journal:" (ordinal
            // comparison) are rejected; any other conflict is decided by Pickups.Register.
            return key != null &&
                !key.StartsWith("journal:", System.StringComparison.Ordinal) &&
                Pickups.Register(key, localId);
        }

        /// <summary>
        /// Registers a foreign gun pickup and marks its id as shadow-safe.
        /// </summary>
        public static bool RegisterShadowSafeGun(string key, int localId)
        {
            // The pickup registration must succeed first; after installation, the result only
            // reports whether the id was already marked shadow-safe.
            if (!RegisterPickup(key, localId)) return false;
            if (InstalledPickups != null) return ShadowSafeGunIds.Contains(localId);
            // A HashSet, so registering the same id twice leaves a single entry.
            ShadowSafeGunIds.Add(localId);
            return true;
        }

        public static bool TryGetPickupKey(int localId, out string key)
        {
            key = null;
            // False until InstalledPickups is set, even for keys already registered through
            // RegisterPickup.
            return InstalledPickups != null && InstalledPickups.TryGetKey(localId, out key);
        }

        /// <summary>
        /// Registers a shadow-local prefab under a character identity.
        /// </summary>
        public static bool RegisterShadowCharacterPrefab(
            int characterIdentity, UnityEngine.GameObject prefab)
        {
            return ShadowCharacters.Register(characterIdentity, prefab);
        }

        public static bool TryGetShadowCharacterPrefab(
            int characterIdentity, out UnityEngine.GameObject prefab)
        {
            return ShadowCharacters.TryGet(characterIdentity, out prefab);
        }


        /// <summary>
        /// Registers a Unity object from another mod under a stable external key.
        /// </summary>
        public static bool RegisterVisualAsset(string key, UnityEngine.Object asset)
        {
            return VisualAssets.Register(key, asset);
        }

        public static bool TryResolveVisualAsset(string key, out UnityEngine.Object asset)
        {
            return VisualAssets.TryResolve(key, out asset);
        }

        public static bool TryResolveVisualAsset<T>(string key, out T asset)
            where T : UnityEngine.Object
        {
            return VisualAssets.TryResolve(key, out asset);
        }

        public static bool TryGetVisualAssetKey(UnityEngine.Object asset, out string key)
        {
            return VisualAssets.TryGetKey(asset, out key);
        }

        public static bool TryGetVisualAssetDigest(string key, out ulong digest)
        {
            // The digest answered here is the value TryResolveVisualAssetDigest accepts.
            return VisualAssets.TryGetDigest(key, out digest);
        }

        public static bool TryResolveVisualAssetDigest(
            ulong digest, out UnityEngine.Object asset)
        {
            return VisualAssets.TryResolveDigest(digest, out asset);
        }

        public static bool TryResolveVisualAssetDigest<T>(
            ulong digest, out T asset) where T : UnityEngine.Object
        {
            return VisualAssets.TryResolveDigest(digest, out asset);
        }

        public static bool TryNormalizeVisualAssetKey(
            string key, out string normalized)
        {
            // A static helper that does not touch the registry's entries.
            return CompatVisualAssetRegistry.TryNormalizeKey(key, out normalized);
        }


        /// <summary>World-anchored VFX resolver used by wire/core code.</summary>
        internal static ICompatWorldPointVfxResolver WorldPointVfxResolver
        {
            get
            {
                // Reading the field once into a local means a concurrent
                // SetWorldPointVfxResolver(null) cannot make a passed null check return null.
                ICompatWorldPointVfxResolver resolver = activeWorldPointVfxResolver;
                return resolver != null ? resolver : defaultWorldPointVfxRegistry;
            }
        }

        internal static CompatWorldPointVfxRegistry DefaultWorldPointVfxRegistry
        {
            get { return defaultWorldPointVfxRegistry; }
        }

        /// <summary>Registers one prefab under a stable key.</summary>
        public static bool RegisterWorldPointVfx(string stableKey, UnityEngine.GameObject prefab)
        {
            // Always registers in the default registry; an installed custom resolver sees it only
            // through DefaultWorldPointVfxRegistry.
            return defaultWorldPointVfxRegistry.Register(stableKey, prefab);
        }

        /// <summary>
        /// Replaces the world-point VFX resolver; pass null to restore the
        /// default registry.
        /// </summary>
        public static void SetWorldPointVfxResolver(ICompatWorldPointVfxResolver resolver)
        {
            // Null is stored as is, and the WorldPointVfxResolver getter then returns the default
            // registry.
            activeWorldPointVfxResolver = resolver;
        }
    }

    /// <summary>Local prefab index for attached-VFX keys.</summary>
    public sealed class CompatAttachedVfxLocalResolver : ICompatAttachedVfxResolver
    {
        /// <summary>
        /// KeyBytes holds the key's chars narrowed to one byte each, computed once for
        /// TryResolveKeyBytes; CoveredByExistingChannel can be switched on but nothing here
        /// switches it off.
        /// </summary>
        private sealed class Entry
        {
            public string Key;
            public byte[] KeyBytes;
            public object Prefab;
            public bool CoveredByExistingChannel;
        }

        /// <summary>
        /// The list keeps registration order for the byte scan, while the two dictionaries give
        /// direct lookups. Register adds an entry to all three or to none, and Clear empties all
        /// three together.
        /// </summary>
        private readonly System.Collections.Generic.List<Entry> entries =
            new System.Collections.Generic.List<Entry>();
        /// <summary>
        /// Ordinal comparison makes key lookups case-sensitive.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Entry> byKey =
            new System.Collections.Generic.Dictionary<string, Entry>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.Dictionary<object, Entry> byPrefab =
            new System.Collections.Generic.Dictionary<object, Entry>();

        /// <summary>
        /// The external hooks are tried only after local entries miss, and their answers are not
        /// stored locally.
        /// </summary>
        public System.Func<object, string> ExternalKeyLookup;
        public System.Func<string, object> ExternalPrefabLookup;
        public ExternalKeyBytesLookupHandler ExternalKeyBytesLookup;
        public System.Func<object, string, bool> ExternalCoveredCheck;

        public bool Register(string effectKey, object prefab, bool coveredByExistingChannel)
        {
            if (prefab == null || !CompatAttachedVfxWire.IsValidEffectKey(effectKey))
                return false;
            Entry existing;
            if (byKey.TryGetValue(effectKey, out existing))
            {
                // Same key and same prefab is a repeat and succeeds, but the covered flag is only
                // ever raised; the same key with a different prefab fails.
                if (!object.ReferenceEquals(existing.Prefab, prefab))
                    return false;
                if (coveredByExistingChannel) existing.CoveredByExistingChannel = true;
                return true;
            }
            // A prefab may hold only one key, so byPrefab yields a single entry per prefab.
            if (byPrefab.ContainsKey(prefab)) return false;
            byte[] keyBytes = new byte[effectKey.Length];
            for (int i = 0; i < effectKey.Length; i++) keyBytes[i] = (byte)effectKey[i];
            Entry entry = new Entry {
                Key = effectKey,
                KeyBytes = keyBytes,
                Prefab = prefab,
                CoveredByExistingChannel = coveredByExistingChannel
            };
            entries.Add(entry);
            byKey.Add(effectKey, entry);
            byPrefab.Add(prefab, entry);
            return true;
        }

        public bool Register(string effectKey, object prefab)
        {
            return Register(effectKey, prefab, false);
        }

        public bool MarkCoveredByExistingChannel(string effectKey)
        {
            if (string.IsNullOrEmpty(effectKey)) return false;
            Entry entry;
            if (!byKey.TryGetValue(effectKey, out entry)) return false;
            entry.CoveredByExistingChannel = true;
            return true;
        }

        public bool MarkCoveredByExistingChannel(object prefab)
        {
            if (prefab == null) return false;
            Entry entry;
            if (!byPrefab.TryGetValue(prefab, out entry)) return false;
            entry.CoveredByExistingChannel = true;
            return true;
        }

        public void Clear()
        {
            entries.Clear();
            byKey.Clear();
            byPrefab.Clear();
        }

        /// <summary>
        /// Local entries come first; a key from ExternalKeyLookup is used only if IsValidEffectKey
        /// accepts it.
        /// </summary>
        public bool TryResolveEffectKey(object prefab, out string effectKey)
        {
            effectKey = null;
            if (prefab == null) return false;
            Entry entry;
            if (byPrefab.TryGetValue(prefab, out entry))
            {
                effectKey = entry.Key;
                return true;
            }
            System.Func<object, string> externalKeyLookup = ExternalKeyLookup;
            if (externalKeyLookup != null)
            {
                string externalKey = externalKeyLookup(prefab);
                if (CompatAttachedVfxWire.IsValidEffectKey(externalKey))
                {
                    effectKey = externalKey;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A local entry wins; the external fallback's prefab is returned without checking the
        /// key's validity.
        /// </summary>
        public bool TryResolvePrefab(string effectKey, out object prefab)
        {
            prefab = null;
            if (string.IsNullOrEmpty(effectKey)) return false;
            Entry entry;
            if (byKey.TryGetValue(effectKey, out entry))
            {
                prefab = entry.Prefab;
                return prefab != null;
            }
            System.Func<string, object> externalPrefabLookup = ExternalPrefabLookup;
            if (externalPrefabLookup != null)
            {
                object externalPrefab = externalPrefabLookup(effectKey);
                if (externalPrefab != null)
                {
                    prefab = externalPrefab;
                    return true;
                }
            }
            return false;
        }

        public bool TryResolveKeyBytes(
            byte[] buffer, int offset, int length,
            out string effectKey, out object prefab)
        {
            effectKey = null;
            prefab = null;
            // Same 3–64 byte slice bounds as the visual-asset byte lookup, checked without
            // computing offset + length.
            if (buffer == null || offset < 0 || length < 3 || length > 64 ||
                offset > buffer.Length - length)
                return false;
            // Linear scan in registration order with exact byte comparison, so unlike CompatApi's
            // fallback it is case-sensitive; the first equal entry wins.
            for (int idx = 0; idx < entries.Count; idx++)
            {
                Entry entry = entries[idx];
                byte[] expected = entry.KeyBytes;
                if (expected.Length != length) continue;
                bool matches = true;
                for (int j = 0; j < length; j++)
                {
                    if (expected[j] != buffer[offset + j]) { matches = false; break; }
                }
                if (matches)
                {
                    effectKey = entry.Key;
                    prefab = entry.Prefab;
                    return prefab != null;
                }
            }
            // When a byte hook is set its answer is final, and a rejection returns false without
            // trying ExternalPrefabLookup. CompatApi's binding sets this hook, so the string
            // fallback below runs only once it has been set back to null.
            ExternalKeyBytesLookupHandler externalBytesLookup = ExternalKeyBytesLookup;
            if (externalBytesLookup != null)
            {
                string externalKey;
                object externalPrefab;
                if (externalBytesLookup(
                        buffer, offset, length, out externalKey, out externalPrefab) &&
                    externalPrefab != null &&
                    CompatAttachedVfxWire.IsValidEffectKey(externalKey))
                {
                    effectKey = externalKey;
                    prefab = externalPrefab;
                    return true;
                }
                return false;
            }
            System.Func<string, object> externalPrefabLookupFallback = ExternalPrefabLookup;
            if (externalPrefabLookupFallback != null)
            {
                // Each byte is widened back to a char to rebuild the key, which must pass
                // validation before the prefab hook is called; bytes 's','p','a','r','k' become
                // "spark".
                char[] chars = new char[length];
                for (int i = 0; i < length; i++) chars[i] = (char)buffer[offset + i];
                string key = new string(chars);
                if (CompatAttachedVfxWire.IsValidEffectKey(key))
                {
                    object externalPrefab = externalPrefabLookupFallback(key);
                    if (externalPrefab != null)
                    {
                        effectKey = key;
                        prefab = externalPrefab;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Covered if the prefab's entry or the key's entry is flagged, otherwise whatever
        /// ExternalCoveredCheck says; a null prefab or empty key skips its local lookup.
        /// </summary>
        public bool IsCoveredByExistingChannel(object prefab, string effectKey)
        {
            Entry entry;
            if (prefab != null && byPrefab.TryGetValue(prefab, out entry) &&
                entry.CoveredByExistingChannel)
                return true;
            if (!string.IsNullOrEmpty(effectKey) && byKey.TryGetValue(effectKey, out entry) &&
                entry.CoveredByExistingChannel)
                return true;
            System.Func<object, string, bool> externalCoveredCheck = ExternalCoveredCheck;
            return externalCoveredCheck != null && externalCoveredCheck(prefab, effectKey);
        }

        /// <summary>
        /// Has the same shape as TryResolveKeyBytes, so CompatApi.TryLookupVisualAssetByKeyBytes
        /// can serve as this hook.
        /// </summary>
        public delegate bool ExternalKeyBytesLookupHandler(
            byte[] buffer, int offset, int length,
            out string effectKey, out object prefab);
    }

    /// <summary>
    /// One attached-VFX playback request.
    /// </summary>
    public struct CompatAttachedVfxPlaybackRequest
    {
        public byte OwnerSlot;
        public ushort SourceWireItemId;
        public uint EventSeq;
        public string EffectKey;
        public object Prefab;
        public float OffsetX, OffsetY, OffsetZ;
        public float RotationZ;
        /// <summary>
        /// Bit 0x01 drives AlreadyMiddleCenter, 0x02 UseHitbox, 0x04 FlipX and 0x08 FlipY; no
        /// property here reads the other bits. Example: Flags 0x05 gives AlreadyMiddleCenter and
        /// FlipX true.
        /// </summary>
        public byte Flags;

        public bool AlreadyMiddleCenter
        {
            get { return (Flags & 0x01) != 0; }
        }
        public bool UseHitbox
        {
            get { return (Flags & 0x02) != 0; }
        }
        public bool FlipX
        {
            get { return (Flags & 0x04) != 0; }
        }
        public bool FlipY
        {
            get { return (Flags & 0x08) != 0; }
        }
    }
}
