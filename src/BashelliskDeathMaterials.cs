/*
 * Captures the material settings of tk2d sprites into a flat, fixed-size State and checks it
 * against per-kind rules. It converts that State to and from a BashelliskDeathWire.MaterialState,
 * and writes it back onto a private copy of the authored material. Catalog indexes admitted sprite
 * collections by a uint key made from the collection name. For each material slot whose instance
 * uses one of the two accepted shaders, it builds a SpriteBinding. Each SpriteBinding wraps one
 * BashelliskDeathMaterials and rechecks, before every capture or apply, that the collection's
 * tables and sprite definition still reference the materials seen at construction. Every entry
 * point returns false or null once its object is disposed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Wraps one authored material and the shaders each kind may switch to. The owned copy is
    /// created lazily; Dispose destroys it, and after that Capture and Apply return false.
    /// </summary>
    public sealed class BashelliskDeathMaterials : IDisposable
    {
        /// <summary>
        /// Kind codes index both the shaders table and FloatNames, from Lit at 0 to Phantom at 4.
        /// Valid rejects any kind above Phantom.
        /// </summary>
        public const byte Lit = 0;
        public const byte SingleOutline = 1;
        public const byte CutoutOutline = 2;
        public const byte VfxCutout = 3;
        public const string VfxCutoutShaderName = "Brave/LitTk2dCustomFalloffTiltedCutout";
        public const byte Phantom = 4;
        public const string PhantomShaderName = "Brave/LitCutoutUberPhantom";
        /// <summary>
        /// Equals the longest FloatNames row, the Lit row of ten names. Shorter rows leave their
        /// trailing State.Floats slots at zero, and Valid enforces that.
        /// </summary>
        public const int FloatCount = 10;
        public const int ColorCount = 3;
        /// <summary>
        /// One row per kind: position i in a row names the property stored in State.Floats[i]. The
        /// VfxCutout row is empty, so that kind captures and applies no floats.
        /// </summary>
        private static readonly string[][] FloatNames = new string[][]
        {
            new string[] { "_Perpendicular", "_Cutoff", "_EmissivePower", "_EmissiveColorPower", "_EmissiveGlowToggle", "_ValueMaximum", "_ValueMinimum", "_BurnAmount", "_RectangleAmount", "_CircleAmount" },
            new string[] { "_Perpendicular", "_LuminanceCutoff", "_MaterialSourceIsSinglePassOutline", "_InteriorToggle" },
            new string[] { "_Perpendicular", "_LuminanceCutoff" },
            new string[0],
            new string[] { "_Perpendicular", "_PhantomGradientScale", "_PhantomContrastPower", "_ApplyFade" }
        };
        /// <summary>
        /// Lit reads and writes all three colors; every other kind uses only index 0,
        /// _OverrideColor, and keeps indexes 1 and 2 at zero.
        /// </summary>
        private static readonly string[] ColorNames = new string[] { "_OverrideColor", "_OutlineColor", "_EmissiveColor" };
        /// <summary>
        /// Bit i of State.Keywords means KeywordNames[i] is enabled; for example EMISSIVE_ON at
        /// index 3 is bit value 8. Names form OFF/ON pairs at even and odd indexes, and Valid
        /// rejects a mask with both halves of a pair set.
        /// </summary>
        private static readonly string[] KeywordNames = new string[]
        {
            "BRIGHTNESS_CLAMP_OFF", "BRIGHTNESS_CLAMP_ON", "EMISSIVE_OFF", "EMISSIVE_ON", "PALETTE_OFF", "PALETTE_ON", "TINTING_OFF", "TINTING_ON", "OUTLINE_OFF", "OUTLINE_ON"
        };
        private readonly Material authored;
        private readonly Shader[] shaders;
        private readonly Texture main;
        private readonly Texture palette;
        /// <summary>
        /// Records whether the authored material had a palette texture at construction, so
        /// BindingsValid requires one to still be present.
        /// </summary>
        private readonly bool paletteRequired;
        /// <summary>
        /// Created by EnsureOwned on the first Apply or PrepareViewMaterial, and destroyed and
        /// cleared by Dispose.
        /// </summary>
        private Material owned;
        private bool disposed;
        /// <summary>
        /// True when the authored shader is the VFX cutout shader. In that case the Lit slot of
        /// shaders is null, and Capture recognises only the VfxCutout and two outline kinds.
        /// </summary>
        private readonly bool vfxSchema;
        private readonly Shader singleOutlineShader;
        private readonly Shader cutoutOutlineShader;
        public Material Owned { get { return owned; } }

        /// <summary>
        /// Fields a kind does not use must stay zero, so one layout serves every kind for
        /// validation and the wire format.
        /// </summary>
        public sealed class State
        {
            public byte Kind;
            public ushort Keywords;
            public int Queue;
            public Vector2 MainScale;
            public Vector2 MainOffset;
            public Vector2 PaletteScale;
            public Vector2 PaletteOffset;
            public Vector4 Atlas;
            public readonly float[] Floats = new float[FloatCount];
            public readonly Color[] Colors = new Color[ColorCount];
        }

        /// <summary>
        /// Throws unless the authored shader is one of the two accepted names and has a main
        /// texture, and both outline shaders are non-null with their exact expected names.
        /// </summary>
        public BashelliskDeathMaterials(Material authored, Shader singleOutline, Shader cutoutOutline)
        {
            if (authored == null || authored.shader == null || (authored.shader.name != "Brave/LitCutoutUber" && authored.shader.name != VfxCutoutShaderName) ||
                authored.mainTexture == null || singleOutline == null || singleOutline.name != "Brave/Internal/SinglePassOutline" || cutoutOutline == null || cutoutOutline.name != "tk2d/SpriteOutlineCutout")
                throw new InvalidOperationException("Bashellisk material schema unavailable");
            this.authored = authored;
            vfxSchema = authored.shader.name == VfxCutoutShaderName;
            singleOutlineShader = singleOutline;
            cutoutOutlineShader = cutoutOutline;
            // The table is indexed by kind. In the VFX schema the authored shader sits at slot 3
            // and slot 0 is null; otherwise it sits at slot 0 and slot 3 is null. Slot 4 is filled
            // below in both cases.
            shaders = vfxSchema ? new Shader[] { null, singleOutline, cutoutOutline, authored.shader, null }
                : new Shader[] { authored.shader, singleOutline, cutoutOutline, null, null };
            if (vfxSchema)
            {
                // In the VFX schema, slot 3 is replaced with the shader ShaderCache returns for
                // the same name. Construction throws if that lookup gives nothing or a shader with
                // another name.
                Shader vfx = ShaderCache.Acquire(VfxCutoutShaderName);
                if (vfx == null || vfx.name != VfxCutoutShaderName) throw new InvalidOperationException("Bashellisk VFX material schema unavailable");
                shaders[3] = vfx;
            }
            // The Phantom slot takes whatever ShaderCache returns for the phantom shader name.
            shaders[4] = ShaderCache.Acquire(PhantomShaderName);
            main = authored.mainTexture;
            palette = authored.GetTexture("_PaletteTex");
            paletteRequired = palette != null;
        }

        /// <summary>
        /// Capture fills and validates this scratch state before copying, so the caller's
        /// destination is left untouched whenever Capture returns false.
        /// </summary>
        private readonly State scratch = new State();
        /// <summary>
        /// Neither -1 value can equal a ushort mask or a byte kind, so the first successful Apply
        /// always writes the keywords.
        /// </summary>
        private int appliedKeywords = -1;
        private int appliedKind = -1;

        /// <summary>
        /// Returns false when the wrapper is disposed or its bindings have drifted, the shader is
        /// not recognised, the textures differ, a keyword is unknown or repeated, or the captured
        /// state fails Valid.
        /// </summary>
        public bool Capture(Material source, State destination)
        {
            if (disposed || !BindingsValid() || source == null || destination == null) return false;
            // The kind is chosen by shader reference. The VFX schema compares its three shaders
            // explicitly. Otherwise the position in shaders is the kind itself: the authored lit
            // shader at 0 gives Lit, and the phantom shader at 4 gives Phantom.
            int kind = vfxSchema
                ? (source.shader == shaders[3] ? VfxCutout : source.shader == singleOutlineShader ? SingleOutline : source.shader == cutoutOutlineShader ? CutoutOutline : -1)
                : Array.IndexOf(shaders, source.shader);
            // The main texture, and for Lit also the palette, must be the very objects bound at
            // construction.
            if (kind < 0 || source.mainTexture != main || (kind == Lit && source.GetTexture("_PaletteTex") != palette)) return false;
            ushort keywords = 0;
            foreach (string keyword in source.shaderKeywords)
            {
                int index = Array.IndexOf(KeywordNames, keyword);
                // An unlisted keyword, or the same keyword twice, rejects the capture instead of
                // losing information.
                if (index < 0 || (keywords & (1 << index)) != 0) return false;
                keywords |= (ushort)(1 << index);
            }
            scratch.Kind = (byte)kind;
            scratch.Keywords = keywords;
            scratch.Queue = source.renderQueue;
            scratch.MainScale = source.GetTextureScale("_MainTex");
            scratch.MainOffset = source.GetTextureOffset("_MainTex");
            // Palette transforms are read only for Lit and the atlas vector only for
            // SingleOutline; other kinds get zeros, which Valid requires.
            scratch.PaletteScale = kind == Lit ? source.GetTextureScale("_PaletteTex") : new Vector2();
            scratch.PaletteOffset = kind == Lit ? source.GetTextureOffset("_PaletteTex") : new Vector2();
            scratch.Atlas = kind == SingleOutline ? source.GetVector("_AtlasData") : new Vector4();
            // Slot i reads FloatNames[kind][i] and later slots are zeroed. For CutoutOutline,
            // _Perpendicular and _LuminanceCutoff land in slots 0 and 1, and slots 2 to 9 are 0.
            for (int i = 0; i < FloatCount; i++) scratch.Floats[i] = i < FloatNames[kind].Length ? source.GetFloat(FloatNames[kind][i]) : 0f;
            // Lit reads all three colors; other kinds read only index 0 and zero the rest.
            for (int i = 0; i < ColorCount; i++) scratch.Colors[i] = kind == Lit || i == 0 ? source.GetColor(ColorNames[i]) : new Color();
            if (!Valid(scratch)) return false;
            Copy(scratch, destination);
            return true;
        }

        /// <summary>
        /// Copies the authored material once. Later calls reuse the same copy until Dispose clears
        /// it.
        /// </summary>
        private void EnsureOwned()
        {
            if (owned == null) owned = new Material(authored);
        }

        /// <summary>
        /// Returns false without touching the owned copy if the wrapper is disposed, the bindings
        /// have drifted, or the state fails Valid. Otherwise it writes only the properties the
        /// state's kind uses.
        /// </summary>
        public bool Apply(State state)
        {
            if (disposed || !BindingsValid() || !Valid(state)) return false;
            // Any exception during the writes destroys the owned copy and marks the wrapper
            // disposed before rethrowing, so every later Capture or Apply returns false.
            try
            {
                EnsureOwned();
                // The shader is assigned only when it differs from the one already set.
                if (owned.shader != shaders[state.Kind]) owned.shader = shaders[state.Kind];
                owned.mainTexture = main;
                owned.SetTextureScale("_MainTex", state.MainScale);
                owned.SetTextureOffset("_MainTex", state.MainOffset);
                if (state.Kind == Lit)
                {
                    owned.SetTexture("_PaletteTex", palette);
                    owned.SetTextureScale("_PaletteTex", state.PaletteScale);
                    owned.SetTextureOffset("_PaletteTex", state.PaletteOffset);
                }
                if (state.Kind == SingleOutline) owned.SetVector("_AtlasData", state.Atlas);
                // Only the named floats for the kind are written; the trailing zero slots have no
                // property to go to.
                for (int i = 0; i < FloatNames[state.Kind].Length; i++) owned.SetFloat(FloatNames[state.Kind][i], state.Floats[i]);
                for (int i = 0; i < (state.Kind == Lit ? ColorCount : 1); i++) owned.SetColor(ColorNames[i], state.Colors[i]);
                // The keyword array is rebuilt only when the mask or the kind has changed since
                // the last write. Set bits are counted first to size the array, which is then
                // filled in KeywordNames order. For example, Lit mask 0x0A (bits 1 and 3) gives
                // BRIGHTNESS_CLAMP_ON and EMISSIVE_ON.
                if (appliedKeywords != state.Keywords || appliedKind != state.Kind)
                {
                    int count = 0;
                    for (int i = 0; i < KeywordNames.Length; i++) if ((state.Keywords & (1 << i)) != 0) count++;
                    string[] keywords = new string[count];
                    for (int i = 0, next = 0; i < KeywordNames.Length; i++) if ((state.Keywords & (1 << i)) != 0) keywords[next++] = KeywordNames[i];
                    owned.shaderKeywords = keywords;
                    appliedKeywords = state.Keywords;
                    appliedKind = state.Kind;
                }
                owned.renderQueue = state.Queue;
                return true;
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Rechecks the construction-time bindings: the needed shaders exist, and the authored
        /// material still uses the expected shader, main texture and palette. Capture, Apply and
        /// SpriteBinding.IsValid fail once the authored material has been changed.
        /// </summary>
        private bool BindingsValid()
        {
            return authored != null && main != null && shaders[SingleOutline] != null && shaders[CutoutOutline] != null &&
                (vfxSchema ? shaders[VfxCutout] != null : shaders[Lit] != null) && (!paletteRequired || palette != null) &&
                authored.shader == (vfxSchema ? shaders[VfxCutout] : shaders[Lit]) && authored.mainTexture == main && authored.GetTexture("_PaletteTex") == palette;
        }

        /// <summary>
        /// Checks that the render queue is -1 to 5000 and that no keyword bit is above bit 9. Lit
        /// and Phantom may set only bits 0 to 7 (0xff). SingleOutline may set only bits 8 and 9
        /// (0x300), and CutoutOutline and VfxCutout may set none.
        /// </summary>
        public static bool Valid(State state)
        {
            if (state == null || state.Kind > Phantom || state.Queue < -1 || state.Queue > 5000 || (state.Keywords & ~(int)((1 << KeywordNames.Length) - 1)) != 0) return false;
            int allowed = state.Kind == Lit || state.Kind == Phantom ? 0xff : state.Kind == SingleOutline ? 0x300 : 0;
            if ((state.Keywords & ~allowed) != 0) return false;
            // Checks each OFF/ON pair as a two-bit mask at positions 0, 2, 4, 6 and 8. A mask with
            // both bits of any pair set is rejected; for example Lit mask 0x03 fails.
            for (int i = 0; i < FloatCount; i += 2) if ((state.Keywords & (3 << i)) == (3 << i)) return false;
            if (!Finite(state.MainScale) || !Finite(state.MainOffset) || !Finite(state.PaletteScale) || !Finite(state.PaletteOffset) || !Finite(state.Atlas)) return false;
            // Fields a kind never captures must be exactly zero, so a state with stray values is
            // rejected rather than partly applied.
            if (state.Kind != Lit && (state.PaletteScale.x != 0f || state.PaletteScale.y != 0f || state.PaletteOffset.x != 0f || state.PaletteOffset.y != 0f)) return false;
            if (state.Kind != SingleOutline && (state.Atlas.x != 0f || state.Atlas.y != 0f || state.Atlas.z != 0f || state.Atlas.w != 0f)) return false;
            // Each float must be finite, and slots past the kind's name count must be zero.
            for (int i = 0; i < FloatCount; i++) if (!Finite(state.Floats[i]) || (i >= FloatNames[state.Kind].Length && state.Floats[i] != 0f)) return false;
            for (int i = 0; i < ColorCount; i++)
            {
                Color color = state.Colors[i];
                if (!Finite(color.r) || !Finite(color.g) || !Finite(color.b) || !Finite(color.a)) return false;
                // Non-Lit kinds carry only color 0, so colors 1 and 2 must be all zero.
                if (state.Kind != Lit && i > 0 && (color.r != 0f || color.g != 0f || color.b != 0f || color.a != 0f)) return false;
            }
            return true;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Returns null if the state is invalid, the layer is outside 0 to 31 (so the byte cast is
        /// exact), or BashelliskDeathWire.ValidMaterial rejects the result.
        /// </summary>
        public static BashelliskDeathWire.MaterialState ToWire(State state, ushort materialId, int layer, int sortingLayer, int sortingOrder, bool ignoreTilt)
        {
            if (!Valid(state) || layer < 0 || layer > 31) return null;
            BashelliskDeathWire.MaterialState material = new BashelliskDeathWire.MaterialState
            {
                MaterialId = materialId, Kind = state.Kind, Keywords = state.Keywords, Queue = state.Queue, Layer = (byte)layer,
                SortingLayer = sortingLayer, SortingOrder = sortingOrder, IgnoreTilt = ignoreTilt
            };
            // Values layout: 0–3 hold main scale and offset, 4–7 palette scale and offset, 8–11
            // the atlas, 12–21 the floats, and 22–33 three RGBA colors of four values each. For
            // example, color 2's alpha goes to 25 + 2*4 = 33.
            float[] values = material.Values;
            values[0] = state.MainScale.x; values[1] = state.MainScale.y; values[2] = state.MainOffset.x; values[3] = state.MainOffset.y;
            values[4] = state.PaletteScale.x; values[5] = state.PaletteScale.y; values[6] = state.PaletteOffset.x; values[7] = state.PaletteOffset.y;
            values[8] = state.Atlas.x; values[9] = state.Atlas.y; values[10] = state.Atlas.z; values[11] = state.Atlas.w;
            Array.Copy(state.Floats, 0, values, 12, FloatCount);
            for (int i = 0; i < ColorCount; i++) { Color color = state.Colors[i]; values[22 + i * 4] = color.r; values[23 + i * 4] = color.g; values[24 + i * 4] = color.b; values[25 + i * 4] = color.a; }
            return BashelliskDeathWire.ValidMaterial(material) ? material : null;
        }

        /// <summary>
        /// Unpacks the same layout ToWire writes after BashelliskDeathWire.ValidMaterial accepts
        /// the source. It does not run Valid on the result; Apply does that before using it.
        /// </summary>
        public static bool FromWire(BashelliskDeathWire.MaterialState source, State destination)
        {
            if (destination == null || !BashelliskDeathWire.ValidMaterial(source)) return false;
            float[] v = source.Values;
            destination.Kind = source.Kind; destination.Keywords = source.Keywords; destination.Queue = source.Queue;
            destination.MainScale = new Vector2(v[0], v[1]); destination.MainOffset = new Vector2(v[2], v[3]);
            destination.PaletteScale = new Vector2(v[4], v[5]); destination.PaletteOffset = new Vector2(v[6], v[7]);
            destination.Atlas = new Vector4(v[8], v[9], v[10], v[11]); Array.Copy(v, 12, destination.Floats, 0, FloatCount);
            for (int i = 0; i < ColorCount; i++) destination.Colors[i] = new Color(v[22 + i * 4], v[23 + i * 4], v[24 + i * 4], v[25 + i * 4]);
            return true;
        }
        private static bool Finite(Vector2 value) { return Finite(value.x) && Finite(value.y); }
        private static bool Finite(Vector4 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w); }
        /// <summary>
        /// Copies element by element into the target's own arrays, because Floats and Colors are
        /// readonly and cannot be reassigned.
        /// </summary>
        private static void Copy(State source, State target)
        {
            target.Kind = source.Kind; target.Keywords = source.Keywords; target.Queue = source.Queue;
            target.MainScale = source.MainScale; target.MainOffset = source.MainOffset;
            target.PaletteScale = source.PaletteScale; target.PaletteOffset = source.PaletteOffset; target.Atlas = source.Atlas;
            Array.Copy(source.Floats, target.Floats, FloatCount); Array.Copy(source.Colors, target.Colors, ColorCount);
        }

        public void Dispose()
        {
            if (owned != null) UnityEngine.Object.Destroy(owned);
            owned = null; disposed = true;
        }

        /// <summary>
        /// Admits a set of sprite collections once, snapshots their material tables, and serves
        /// lookups by wire key or by collection reference. Lookups fail when a live table no longer
        /// matches its snapshot.
        /// </summary>
        public sealed class Catalog : IDisposable
        {
            /// <summary>
            /// The binding limit caps the total number of material slots across all admitted
            /// collections, not slots per collection.
            /// </summary>
            public const int MaxCollections = 1024;
            public const int MaxBindings = 4096;
            private readonly Shader singleOutline;
            private readonly Shader cutoutOutline;
            private bool disposed;
            /// <summary>
            /// Both dictionaries point to the same Entry: one is keyed by the wire key, the other
            /// by the collection reference.
            /// </summary>
            private readonly Dictionary<uint, Entry> entries = new Dictionary<uint, Entry>();
            private readonly Dictionary<tk2dSpriteCollectionData, Entry> sources = new Dictionary<tk2dSpriteCollectionData, Entry>();
            private readonly State scratch = new State();

            /// <summary>
            /// If any collection is rejected, the bindings already built are disposed before the
            /// exception is rethrown.
            /// </summary>
            public Catalog(IEnumerable<tk2dSpriteCollectionData> admitted, Shader singleOutline, Shader cutoutOutline)
            {
                if (admitted == null) throw new ArgumentNullException("admitted");
                this.singleOutline = singleOutline; this.cutoutOutline = cutoutOutline;
                int bindings = 0;
                try
                {
                    foreach (tk2dSpriteCollectionData source in admitted)
                    {
                        if (source == null || string.IsNullOrEmpty(source.name)) throw new InvalidOperationException("Bashellisk catalog collection missing");
                        // A zero key is rejected. Admitting the same collection twice is skipped,
                        // but two different collections that share a key make construction throw.
                        uint key = BossChildrenWire.Key(source.name);
                        if (key == 0) throw new InvalidOperationException("Bashellisk catalog key invalid");
                        Entry existing;
                        if (entries.TryGetValue(key, out existing))
                        {
                            if (!object.ReferenceEquals(existing.Source, source)) throw new InvalidOperationException("Bashellisk catalog collection identity ambiguous");
                            continue;
                        }
                        if (entries.Count >= MaxCollections) throw new InvalidOperationException("Bashellisk catalog collection capacity");
                        tk2dSpriteCollectionData platform = source.inst;
                        // Each table needs a non-zero length, matching material and instance
                        // lengths, and room in the remaining slot budget. For example, after 4000
                        // slots a collection with 100 materials is rejected, since 100 > 96.
                        if (platform == null || platform.materials == null || platform.materialInsts == null || platform.materials.Length == 0 ||
                            platform.materials.Length != platform.materialInsts.Length || platform.materials.Length > MaxBindings - bindings)
                            throw new InvalidOperationException("Bashellisk catalog material table unavailable");
                        // The tables are cloned so TableValid can later detect a slot whose
                        // material was replaced.
                        Entry entry = new Entry { Key = key, Source = source, Platform = platform,
                            Authored = (Material[])platform.materials.Clone(), Instances = (Material[])platform.materialInsts.Clone(),
                            Bindings = new SpriteBinding[platform.materials.Length], Vacant = new bool[platform.materials.Length] };
                        entries.Add(key, entry); sources.Add(source, entry); bindings += entry.Bindings.Length;
                        for (int i = 0; i < entry.Bindings.Length; i++)
                        {
                            Material instance = entry.Instances[i];
                            // A slot is vacant only if both entries are null by reference, not
                            // merely destroyed Unity objects that compare equal to null, and no
                            // sprite definition uses its id.
                            if (object.ReferenceEquals(entry.Authored[i], null) && object.ReferenceEquals(instance, null) && SlotUnused(platform, i)) { entry.Vacant[i] = true; continue; }
                            if (entry.Authored[i] == null || instance == null || instance.shader == null) throw new InvalidOperationException("Bashellisk catalog material entry unavailable: " + source.name + " slot " + i);
                            // Only slots whose instance uses one of the two accepted shaders get a
                            // binding. Other slots stay null, so Valid returns false and
                            // HasDescriptor returns false for them.
                            if (instance.shader.name == "Brave/LitCutoutUber" || instance.shader.name == VfxCutoutShaderName) entry.Bindings[i] = new SpriteBinding(source, i, singleOutline, cutoutOutline);
                        }
                    }
                }
                catch { Dispose(); throw; }
            }

            /// <summary>
            /// Returns false when the definitions array is missing, so such a slot is never treated
            /// as vacant.
            /// </summary>
            private static bool SlotUnused(tk2dSpriteCollectionData platform, int materialId)
            {
                if (platform.spriteDefinitions == null) return false;
                foreach (tk2dSpriteDefinition definition in platform.spriteDefinitions)
                    if (definition != null && definition.materialId == materialId) return false;
                return true;
            }

            /// <summary>
            /// Checks that the collection still points to the same platform instance, the table
            /// lengths are unchanged, and each slot holds the snapshotted material references.
            /// Vacant slots must still be true nulls.
            /// </summary>
            private bool TableValid(Entry entry)
            {
                if (entry.Source == null || entry.Platform == null || entry.Source.inst != entry.Platform || entry.Platform.materials == null || entry.Platform.materialInsts == null ||
                    entry.Platform.materials.Length != entry.Authored.Length || entry.Platform.materialInsts.Length != entry.Instances.Length) return false;
                for (int i = 0; i < entry.Authored.Length; i++)
                {
                    if (entry.Vacant[i])
                    {
                        if (!object.ReferenceEquals(entry.Platform.materials[i], null) || !object.ReferenceEquals(entry.Platform.materialInsts[i], null)) return false;
                    }
                    else if (entry.Authored[i] == null || entry.Instances[i] == null || entry.Platform.materials[i] != entry.Authored[i] || entry.Platform.materialInsts[i] != entry.Instances[i]) return false;
                }
                return true;
            }

            public bool Valid(uint key, int spriteId, ushort materialId)
            {
                Entry entry;
                return !disposed && entries.TryGetValue(key, out entry) && TableValid(entry) && materialId < entry.Bindings.Length && entry.Bindings[materialId] != null && entry.Bindings[materialId].IsValid(spriteId);
            }

            /// <summary>
            /// Throws rather than returning false when the table or the sprite's definition no
            /// longer matches the snapshot. It returns false only for a slot that has no binding.
            /// </summary>
            public bool HasDescriptor(uint key, int spriteId)
            {
                Entry entry;
                if (disposed || !entries.TryGetValue(key, out entry) || !TableValid(entry) || entry.Platform.spriteDefinitions == null || spriteId < 0 || spriteId >= entry.Platform.spriteDefinitions.Length)
                    throw new InvalidOperationException("Bashellisk catalog definition unavailable");
                tk2dSpriteDefinition definition = entry.Platform.spriteDefinitions[spriteId];
                if (definition == null || definition.materialId < 0 || definition.materialId >= entry.Authored.Length || entry.Vacant[definition.materialId] || definition.material != entry.Authored[definition.materialId] || definition.materialInst != entry.Instances[definition.materialId])
                    throw new InvalidOperationException("Bashellisk catalog definition binding changed");
                return entry.Bindings[definition.materialId] != null;
            }

            /// <summary>
            /// key and materialId are zero whenever this returns false. The capture goes through
            /// scratch, so destination changes only on success.
            /// </summary>
            public bool Capture(tk2dBaseSprite sprite, State destination, out uint key, out ushort materialId)
            {
                key = 0; materialId = 0;
                if (disposed || sprite == null || sprite.Collection == null || destination == null) return false;
                Entry entry;
                if (!sources.TryGetValue(sprite.Collection, out entry) || !object.ReferenceEquals(entry.Source, sprite.Collection) || !TableValid(entry) || entry.Platform.spriteDefinitions == null || sprite.spriteId < 0 || sprite.spriteId >= entry.Platform.spriteDefinitions.Length) return false;
                tk2dSpriteDefinition definition = entry.Platform.spriteDefinitions[sprite.spriteId];
                if (definition == null || definition.materialId < 0 || definition.materialId >= entry.Bindings.Length) return false;
                SpriteBinding binding = entry.Bindings[definition.materialId];
                if (binding == null || !binding.Capture(sprite, scratch)) return false;
                // The checked cast cannot fail, since the slot count of a table is at most 4096.
                Copy(scratch, destination); key = entry.Key; materialId = checked((ushort)definition.materialId); return true;
            }

            /// <summary>
            /// Each call builds a new binding with its own owned material, separate from the
            /// catalog's binding for the same slot.
            /// </summary>
            public SpriteBinding CreateBinding(uint key, int spriteId, ushort materialId)
            {
                if (!Valid(key, spriteId, materialId)) throw new InvalidOperationException("Bashellisk catalog binding unavailable");
                return new SpriteBinding(entries[key].Source, materialId, singleOutline, cutoutOutline);
            }

            /// <summary>
            /// Repeat calls return early. Each binding is disposed once, and then both indexes are
            /// emptied.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return; disposed = true;
                foreach (Entry entry in entries.Values) foreach (SpriteBinding binding in entry.Bindings) if (binding != null) binding.Dispose();
                entries.Clear(); sources.Clear();
            }

            private sealed class Entry
            {
                public uint Key; public tk2dSpriteCollectionData Source; public tk2dSpriteCollectionData Platform;
                public Material[] Authored; public Material[] Instances; public SpriteBinding[] Bindings; public bool[] Vacant;
            }
        }

        /// <summary>
        /// Ties one material slot of an admitted collection to a BashelliskDeathMaterials built on
        /// that slot's instance material.
        /// </summary>
        public sealed class SpriteBinding : IDisposable
        {
            private readonly tk2dSpriteCollectionData source;
            private readonly tk2dSpriteCollectionData collection;
            private readonly Material authored;
            private readonly Material instance;
            private readonly int materialId;
            /// <summary>
            /// The table length at construction, compared later to detect a resized material table.
            /// </summary>
            private readonly int tableLength;
            private readonly BashelliskDeathMaterials material;
            private bool disposed;
            public int MaterialId { get { return materialId; } }
            public tk2dSpriteCollectionData Collection { get { return collection; } }
            public Material Owned { get { return material.Owned; } }
            /// <summary>
            /// Creates the owned copy without applying any state, so Owned is non-null before the
            /// first Apply.
            /// </summary>
            internal void PrepareViewMaterial() { material.EnsureOwned(); }
            public bool IsValid(int spriteId) { return !disposed && DefinitionValid(spriteId) && material.BindingsValid(); }

            public SpriteBinding(tk2dSpriteCollectionData admitted, int materialId, Shader singleOutline, Shader cutoutOutline)
            {
                if (admitted == null || materialId < 0 || materialId > ushort.MaxValue)
                    throw new InvalidOperationException("Bashellisk collection material unavailable");
                source = admitted; collection = admitted.inst; this.materialId = materialId;
                // Capping the length at ushort.MaxValue + 1 keeps every valid slot id within a
                // ushort.
                if (collection == null || collection.materials == null || collection.materialInsts == null ||
                    collection.materials.Length == 0 || collection.materials.Length > ushort.MaxValue + 1 ||
                    collection.materials.Length != collection.materialInsts.Length || materialId >= collection.materials.Length)
                    throw new InvalidOperationException("Bashellisk collection material table unavailable");
                tableLength = collection.materials.Length;
                authored = collection.materials[materialId]; instance = collection.materialInsts[materialId];
                if (authored == null || instance == null)
                    throw new InvalidOperationException("Bashellisk collection material entry unavailable");
                // Wraps the instance material rather than the authored one. The constructor throws
                // if its shader or textures do not match the accepted schema.
                material = new BashelliskDeathMaterials(instance, singleOutline, cutoutOutline);
            }

            /// <summary>
            /// Reads the renderer's shared material, and only for sprites whose Collection is the
            /// admitted source object.
            /// </summary>
            public bool Capture(tk2dBaseSprite sprite, State destination)
            {
                return !disposed && sprite != null && sprite.renderer != null && sprite.Collection == source && DefinitionValid(sprite.spriteId) &&
                    material.Capture(sprite.renderer.sharedMaterial, destination);
            }

            public bool Apply(int spriteId, State state)
            {
                return !disposed && DefinitionValid(spriteId) && material.Apply(state);
            }

            /// <summary>
            /// Requires unchanged table references and lengths, a sprite id in range, and a
            /// definition that uses this slot's authored and instance materials. A definition with
            /// a Physics2D box collider is rejected.
            /// </summary>
            private bool DefinitionValid(int spriteId)
            {
                if (source == null || collection == null || source.inst != collection || authored == null || instance == null ||
                    collection.materials == null || collection.materialInsts == null || collection.materials.Length != tableLength || collection.materialInsts.Length != tableLength ||
                    collection.materials[materialId] != authored || collection.materialInsts[materialId] != instance || collection.spriteDefinitions == null ||
                    spriteId < 0 || spriteId >= collection.spriteDefinitions.Length) return false;
                tk2dSpriteDefinition definition = collection.spriteDefinitions[spriteId];
                return definition != null && definition.materialId == materialId && definition.material == authored && definition.materialInst == instance &&
                    (definition.physicsEngine != tk2dSpriteDefinition.PhysicsEngine.Physics2D || definition.colliderType != tk2dSpriteDefinition.ColliderType.Box);
            }

            /// <summary>
            /// Destroys the owned material and marks this binding disposed, so IsValid, Capture and
            /// Apply return false afterwards.
            /// </summary>
            public void Dispose() { material.Dispose(); disposed = true; }
        }
    }
}
