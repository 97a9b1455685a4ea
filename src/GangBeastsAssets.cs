/*
 * Loads a single gzip-compressed embedded pack into static meshes, skeleton data, a colour palette
 * and audio clips, and hands out shared materials copied from one URP Lit template. Until
 * EnsureLoaded succeeds, the accessors give null meshes and clips, empty lists, -1 blend indices
 * and fallback colours. Loading reads every section into locals, with ReadRawMesh for each mesh
 * record; BuildUnityMesh then turns the records into GPU-only Unity meshes, and the results are
 * published together at the end. The material helpers create and cache lazily and rebuild any
 * material whose native pointer has gone to zero. Every created asset is flagged
 * DontUnloadUnusedAsset so Unity's unused-asset sweep keeps it.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace GangBeastsAI
{
    /// <summary>
    /// One node of the reconstructed rig skeleton.
    /// </summary>
    public sealed class SkeletonNodeDef
    {
        public string Name;
        /// <summary>
        /// Index into the same SkeletonNodes list, so a node definition only makes sense together
        /// with that list's order.
        /// </summary>
        public int ParentIndex;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
        public Vector3 LocalScale;
    }

    /// <summary>
    /// Asset pack for the GangBeasts mod — skinned body/head meshes with their
    /// skeleton and bind poses, blend-shape facial animation
    /// (Angry/Happy/Shock/Blink/Squint/Nervous), cosmetic meshes and the SFX.
    /// Single binary embedded resource.
    /// </summary>
    public static partial class GangBeastsAssets
    {
        /// <summary>
        /// The name EnsureLoaded opens from the executing assembly; if no resource has this name,
        /// loading logs a warning and stays unloaded.
        /// </summary>
        public const string ResourceName = "GangBeastsAI.Resources.gangbeasts_pack.bin";

        // ── Public artifacts ──
        public static bool IsLoaded { get; private set; }
        /// <summary>
        /// Each stays null until a successful load, and also after one if the pack has no mesh of
        /// that name; StarMesh is instead built in code during the load.
        /// </summary>
        public static Mesh BodyMesh { get; private set; }
        public static Mesh HeadMesh { get; private set; }
        public static Mesh CapMesh { get; private set; }
        public static Mesh GlassesMesh { get; private set; }
        public static Mesh MustacheMesh { get; private set; }
        public static Mesh StarMesh { get; private set; }

        // Official named beast colors.
        public static List<(string Name, Color Color)> OfficialColors { get; } = new List<(string, Color)>();

        // Skeleton node index for each bone of the body mesh, in bind order.
        public static int[] BodyBoneNodeIndices { get; private set; } = new int[0];

        // entire rig skeleton — node index -> definition.
        public static List<SkeletonNodeDef> SkeletonNodes { get; } = new List<SkeletonNodeDef>();

        // blend shape indices on the head mesh
        public static int BlendAngry { get; private set; } = -1;
        /// <summary>
        /// -1 until loaded, or when no head blend shape name contains the keyword; a -1 means the
        /// expression is unavailable.
        /// </summary>
        public static int BlendHappy { get; private set; } = -1;
        public static int BlendShock { get; private set; } = -1;
        public static int BlendBlink { get; private set; } = -1;
        public static int BlendSquint { get; private set; } = -1;
        public static int BlendNervous { get; private set; } = -1;
        // bone to parent the cosmetics under
        public static int HeadBoneNodeIndex { get; private set; }
        // ── Audio source: original game SFX ──
        private static readonly Dictionary<string, AudioClip> _audioClips = new Dictionary<string, AudioClip>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Category arrays start empty, so the random pickers return null rather than throwing
        /// before a load.
        /// </summary>
        private static AudioClip[] _punchHeavyClips = new AudioClip[0];
        private static AudioClip[] _punchLightClips = new AudioClip[0];
        private static AudioClip[] _swingClips = new AudioClip[0];
        private static AudioClip[] _koClips = new AudioClip[0];
        private static AudioClip[] _voAttackClips = new AudioClip[0];
        private static AudioClip[] _voLaughClips = new AudioClip[0];
        private static AudioClip[] _voHurtClips = new AudioClip[0];

        // Index of the first blend shape whose name contains the given text (-1 if none).
        private static int FindShapeIndex(Mesh mesh, string partialName)
        {
            if (mesh == null) return -1;
            int count = mesh.blendShapeCount;
            for (int i = 0; i < count; i++)
            {
                string shapeName = mesh.GetBlendShapeName(i);
                // Matches by substring, so a shape named like "Eyes_Blink_L" satisfies "Blink";
                // the first match in mesh order wins.
                if (!string.IsNullOrEmpty(shapeName) && shapeName.IndexOf(partialName, System.StringComparison.OrdinalIgnoreCase) >= 0) return i;
            }
            return -1;
        }

        // ── Official SFX Accessors ──
        public static AudioClip GetRandomPunchClip(bool heavy) => PickRandom(heavy ? _punchHeavyClips : _punchLightClips);
        public static AudioClip GetRandomSwingClip() => PickRandom(_swingClips);
        public static AudioClip GetRandomKOClip() => PickRandom(_koClips);
        
        public static AudioClip GetRandomAttackVoice() => PickRandom(_voAttackClips);
        public static AudioClip GetRandomLaughVoice() => PickRandom(_voLaughClips);
        public static AudioClip GetRandomHurtVoice() => PickRandom(_voHurtClips);
        
        /// <summary>
        /// Returns null for an unknown name and for every name before a load.
        /// </summary>
        public static AudioClip GetNamedClip(string key)
        {
            if (_audioClips.TryGetValue(key, out AudioClip clip)) return clip;
            return null;
        }

        private static AudioClip PickRandom(AudioClip[] arr)
        {
            if (arr == null || arr.Length == 0) return null;
            // Range with int bounds excludes the maximum, so each index from 0 to Length-1 can be
            // picked.
            return arr[UnityEngine.Random.Range(0, arr.Length)];
        }

        // ══════════════════════ beast colors ══════════════════════
        // Colors come from the official named palette; a random choice rolls
        // among the loaded colors, with a saturated random hue as fallback.

        private static readonly Dictionary<uint, Material> _sharedJellyMatCache = new Dictionary<uint, Material>();

        /// <summary>
        /// Gang overrides 0 and 1 force the red and blue palette entries; any other override falls
        /// through to the choice. A named choice is upper-cased and matched as a substring of
        /// palette names, e.g. a choice named Green takes the first name containing GREEN. If
        /// nothing matches, the fallback red is returned.
        /// </summary>
        public static Color ResolveBeastColor(BeastColorChoice choice, int gangOverride = -1)
        {
            if (gangOverride == 0) return GetOfficialColor("RED", new Color(0.85f, 0.08f, 0.08f));
            if (gangOverride == 1) return GetOfficialColor("BLUE", new Color(0.05f, 0.52f, 0.88f));
            
            if (choice == BeastColorChoice.Random)
            {
                // Use the loaded official colors directly
                if (OfficialColors.Count > 0)
                {
                    // Picks uniformly among the palette entries; the HSV roll below is used only
                    // when no palette was loaded.
                    return OfficialColors[UnityEngine.Random.Range(0, OfficialColors.Count)].Color;
                }
                return UnityEngine.Color.HSVToRGB(UnityEngine.Random.value, 0.82f, 0.92f);
            }
            
            string key = choice.ToString().ToUpperInvariant();
            return GetOfficialColor(key, new Color(0.85f, 0.15f, 0.15f));
        }

        private static Color GetOfficialColor(string key, Color fallback)
        {
            foreach (var item in OfficialColors)
            {
                // The first entry containing the key wins, so "RED" can match a longer name such
                // as one containing "DARKRED" if that entry comes first.
                if (item.Name.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0) return item.Color;
            }
            return fallback;
        }

        private static Material _sharedEyeMat;
        private static Material _sharedStarMat;
        /// <summary>
        /// Creates the two glasses materials on first use and returns the same instances after
        /// that, rebuilding either one if its native object was destroyed. Both pass overrides, so
        /// the jelly cache does not hold them and these fields do.
        /// </summary>
        public static void GetSharedGlassesMaterials(out Material goldFrame, out Material darkLens)
        {
            if (_sharedGoldFrameMat == null || _sharedGoldFrameMat.Pointer == System.IntPtr.Zero)
                _sharedGoldFrameMat = CreateJellyMaterial(new Color(0.92f, 0.76f, 0.24f, 1f), 0.85f, 0.82f, null);
            if (_sharedDarkLensMat == null || _sharedDarkLensMat.Pointer == System.IntPtr.Zero)
                _sharedDarkLensMat = CreateJellyMaterial(new Color(0.06f, 0.07f, 0.1f, 1f), 0.92f, 0.35f, null);
            goldFrame = _sharedGoldFrameMat; darkLens = _sharedDarkLensMat;
        }

        private static Material _sharedGoldFrameMat;
        private static Material _sharedDarkLensMat;
        private static Material _templateOpaqueMat;
        private static Material[] _sharedHairMats;
        public static Material GetRandomSharedHairMaterial()
        {
            // The set of four is rebuilt whole when it is missing or its first entry's native
            // object is gone; the first entry alone decides.
            if (_sharedHairMats == null || _sharedHairMats.Length == 0 || _sharedHairMats[0] == null || _sharedHairMats[0].Pointer == System.IntPtr.Zero)
            {
                _sharedHairMats = new Material[]
                {
                    CreateJellyMaterial(new Color(0.24f, 0.14f, 0.07f, 1f), 0.2f, 0.02f, null),
                    CreateJellyMaterial(new Color(0.10f, 0.09f, 0.09f, 1f), 0.2f, 0.02f, null),
                    CreateJellyMaterial(new Color(0.76f, 0.60f, 0.24f, 1f), 0.2f, 0.02f, null),
                    CreateJellyMaterial(new Color(0.55f, 0.22f, 0.10f, 1f), 0.2f, 0.02f, null),
                };
            }
            // Each call returns one of the four cached instances, so all beasts draw from the same
            // four hair materials.
            return _sharedHairMats[UnityEngine.Random.Range(0, _sharedHairMats.Length)];
        }

        /// <summary>
        /// Builds a copy of the one opaque template material, stripped of textures and tinted. A
        /// negative glossOverride or roughOverride keeps the jelly default (smoothness 0.55,
        /// metallic 0). roughOverride feeds the metallic slot: 0.82 makes the gold glasses frame,
        /// 0.02 the matte hair. baseMap, when given, is put back on the base colour slot after
        /// the strip. The plain call (no overrides, no map) is the body jelly, shared per colour,
        /// so ten red beasts use one material; any override gives a new material each call.
        /// </summary>
        public static Material CreateJellyMaterial(Color color, float glossOverride = -1f, float roughOverride = -1f, Texture baseMap = null)
        {
            // Only the plain form is cached, because the key holds colour alone and cannot tell
            // overrides or maps apart.
            bool plain = glossOverride < 0f && roughOverride < 0f && baseMap == null;
            // The key packs the colour as 8-bit RGBA, e.g. pure opaque red is 0xFF0000FF.
            uint key = ((uint)(Mathf.Clamp01(color.r) * 255f + 0.5f) << 24) | ((uint)(Mathf.Clamp01(color.g) * 255f + 0.5f) << 16)
                     | ((uint)(Mathf.Clamp01(color.b) * 255f + 0.5f) << 8) | (uint)(Mathf.Clamp01(color.a) * 255f + 0.5f);
            // A cached material whose native object was destroyed is passed over; the new one
            // built below replaces it under the same key.
            if (plain && _sharedJellyMatCache.TryGetValue(key, out Material cached) && cached != null && cached.Pointer != System.IntPtr.Zero)
                return cached;

            // The template is made once from the URP Lit shader and each jelly material is copied
            // from it, so all of them share that shader.
            if (_templateOpaqueMat == null || _templateOpaqueMat.Pointer == System.IntPtr.Zero)
            {
                _templateOpaqueMat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                _templateOpaqueMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            var mat = new Material(_templateOpaqueMat);
            mat.name = "GB_Jelly";
            // Textures are cleared before baseMap is applied, so the given map is the only texture
            // left.
            ClearMaterialTextures(mat);
            if (baseMap != null) mat.SetTexture("_BaseMap", baseMap);
            // Emission is black here, so this path never turns on the emission keyword;
            // GetSharedStarMaterial adds the glow afterwards.
            ApplySolidSurfaceProps(mat, color, glossOverride >= 0f ? glossOverride : 0.55f, roughOverride >= 0f ? roughOverride : 0f, Color.black);
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Storing by key also overwrites a stale entry that the check above rejected.
            if (plain) _sharedJellyMatCache[key] = mat;
            return mat;
        }

        /// <summary>Glossy near-black eyes, one material for every beast.</summary>
        public static Material GetSharedEyeMaterial()
        {
            // The 0.9 gloss is an override, so this is a fresh material held in this field and not
            // in the jelly cache.
            if (_sharedEyeMat == null || _sharedEyeMat.Pointer == System.IntPtr.Zero)
                _sharedEyeMat = CreateJellyMaterial(new Color(0.03f, 0.03f, 0.03f, 1f), 0.9f, 0f);
            return _sharedEyeMat;
        }

        /// <summary>Yellow KO stars that glow a little (emission at 60% of the tint).</summary>
        public static Material GetSharedStarMaterial()
        {
            if (_sharedStarMat == null || _sharedStarMat.Pointer == System.IntPtr.Zero)
            {
                var yellow = new Color(1f, 0.86f, 0.15f, 1f);
                _sharedStarMat = CreateJellyMaterial(yellow, 0.5f, 0f);
                // The surface is written a second time with emission so the keyword gets enabled;
                // yellow * 0.6 has a brightest RGB channel of 0.6, well above the 0.01 cut.
                ApplySolidSurfaceProps(_sharedStarMat, yellow, 0.5f, 0f, yellow * 0.6f);
            }
            return _sharedStarMat;
        }

        // Strip every texture slot from a material so that a plain color tint
        // shows without baked textures.
        private static void ClearMaterialTextures(Material mat)
        {
            if (mat == null) return;
            string[] texProps = { "_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap",
                "_MetallicMap", "_SpecGlossMap", "_OcclusionMap", "_EmissionMap",
                "_DetailAlbedoMap", "_DetailNormalMap" };
            foreach (var tp in texProps)
            {
                // Only properties the shader declares are touched, so names it lacks are skipped
                // without error.
                if (mat.HasProperty(tp)) mat.SetTexture(tp, null);
            }
        }

        // Apply color, smoothness, metallic and emission to whichever of these properties the shader has.
        public static void ApplySolidSurfaceProps(Material mat, Color color, float smoothness,
                                                  float metallic, Color emission)
        {
            if (mat == null) return;
            // The colour goes through mat.color and then to _BaseColor and _Color where present,
            // so whichever name the shader uses receives it.
            mat.color = color;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
            // Smoothness is written under both _Smoothness and _Glossiness, whichever exists.
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", smoothness);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
            // Flatten bump/occlusion so the surface reads as clean jelly.
            if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 0f);
            if (mat.HasProperty("_OcclusionStrength")) mat.SetFloat("_OcclusionStrength", 0f);
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.SetColor("_EmissionColor", emission);
                // Enabled only for visible emission (brightest RGB channel above 0.01) and never
                // disabled here, so a material that once glowed keeps the keyword.
                if (emission.maxColorComponent > 0.01f) mat.EnableKeyword("_EMISSION");
            }
        }

        // ══════════════════════ pack reading stuff ══════════════════════

        /// <summary>
        /// Reads the embedded pack once. The resource is gzip; inside, little-endian BinaryReader
        /// values (strings are BinaryReader strings) in this order:
        ///   string "GBPK", int version (1);
        ///   int nodeCount, then per node: string name, int parentIndex (-1 for the root),
        ///     3 floats local position, 4 floats local rotation (x, y, z, w), 3 floats local scale.
        ///     A parent always comes before its children. Node 0 is the root; the physics nodes,
        ///     named as GangBeastBuilder's part keys, are its direct children;
        ///   int boneCount, boneCount ints (BodyBoneNodeIndices, the skinned meshes' bone order),
        ///     int HeadBoneNodeIndex;
        ///   int meshCount, then that many mesh records in the ReadRawMesh layout, found by name:
        ///     "body" and "head" (skinned to the body bones; the head carries the blend shapes and
        ///     a second submesh for the eyes), "cap" and "glasses" (two submeshes each), "moustache";
        ///   int colorCount, then per colour: string name, 4 floats r, g, b, a (OfficialColors);
        ///   int clipCount, then per clip: string category (punch_heavy, punch_light, swing, ko,
        ///     vo_attack, vo_laugh, vo_hurt), string clip name, int frequency, int channels,
        ///     int sampleCount, sampleCount floats.
        /// Everything is read into locals first and published at the end, so a missing or broken
        /// pack is logged and leaves every asset empty; nothing throws. A failed read is retried
        /// on the next call.
        /// </summary>
        public static void EnsureLoaded()
        {
            // Returns at once after a success; after a failure IsLoaded stays false, so the whole
            // pack is read again on the next call.
            if (IsLoaded) return;
            try
            {
                // The using block disposes the stream on every path, including the early return
                // when the resource is missing.
                using (Stream raw = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (raw == null)
                    {
                        MelonLogger.Warning($"[GangBeastsAI] Asset pack '{ResourceName}' not found; beasts cannot be built.");
                        return;
                    }
                    using (var gz = new GZipStream(raw, CompressionMode.Decompress))
                    using (var br = new BinaryReader(gz))
                    {
                        // A mismatch throws into the catch below, which logs the message,
                        // publishes nothing and leaves IsLoaded false.
                        if (br.ReadString() != "GBPK" || br.ReadInt32() != 1) throw new InvalidDataException("unknown pack header");

                        var nodes = new List<SkeletonNodeDef>();
                        int nodeCount = br.ReadInt32();
                        for (int i = 0; i < nodeCount; i++)
                        {
                            nodes.Add(new SkeletonNodeDef
                            {
                                Name = br.ReadString(),
                                ParentIndex = br.ReadInt32(),
                                LocalPosition = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()),
                                LocalRotation = new Quaternion(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle()),
                                LocalScale = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle())
                            });
                        }
                        // The array length comes straight from the pack; the ints that follow fill
                        // it in bind order.
                        int[] bones = new int[br.ReadInt32()];
                        for (int i = 0; i < bones.Length; i++) bones[i] = br.ReadInt32();
                        int headBone = br.ReadInt32();

                        // Mesh records are keyed by name ignoring case; a repeated name keeps the
                        // last record read.
                        var meshes = new Dictionary<string, RawMeshData>(System.StringComparer.OrdinalIgnoreCase);
                        int meshCount = br.ReadInt32();
                        for (int i = 0; i < meshCount; i++)
                        {
                            var rm = ReadRawMesh(br);
                            meshes[rm.Name] = rm;
                        }

                        var colors = new List<(string, Color)>();
                        int colorCount = br.ReadInt32();
                        for (int i = 0; i < colorCount; i++)
                            colors.Add((br.ReadString(), new Color(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle())));

                        var clipsByCategory = new Dictionary<string, List<AudioClip>>(System.StringComparer.OrdinalIgnoreCase);
                        var clipsByName = new List<(string, AudioClip)>();
                        int clipCount = br.ReadInt32();
                        for (int i = 0; i < clipCount; i++)
                        {
                            string category = br.ReadString();
                            string clipName = br.ReadString();
                            int frequency = br.ReadInt32();
                            int channels = br.ReadInt32();
                            int sampleCount = br.ReadInt32();
                            // The Il2Cpp array is filled one float at a time so it can go straight
                            // to SetData.
                            var samples = new Il2CppStructArray<float>(sampleCount);
                            for (int k = 0; k < sampleCount; k++) samples[k] = br.ReadSingle();
                            // Samples count every channel, so a stereo clip of 800 samples is 400
                            // frames long.
                            var clip = AudioClip.Create(clipName, sampleCount / Mathf.Max(1, channels), channels, frequency, false);
                            // Writes the samples from offset 0 into the non-streamed clip created
                            // just above.
                            clip.SetData(samples, 0);
                            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                            // A category list is created the first time its name appears; a
                            // category name the accessors never ask for forms a group no picker
                            // reads.
                            if (!clipsByCategory.TryGetValue(category, out var list)) clipsByCategory[category] = list = new List<AudioClip>();
                            list.Add(clip);
                            clipsByName.Add((clipName, clip));
                        }

                        // Publish only once the whole pack has been read.
                        SkeletonNodes.Clear(); SkeletonNodes.AddRange(nodes);
                        // The shared lists are cleared and refilled rather than replaced, so the
                        // get-only properties keep their same list instances.
                        BodyBoneNodeIndices = bones;
                        HeadBoneNodeIndex = headBone;
                        // Body and head keep their skinning and only the head gets blend shapes;
                        // cosmetics drop skin data even if their records carry it. Each of these
                        // meshes frees its CPU copy after upload.
                        BodyMesh = meshes.TryGetValue("body", out var m) ? BuildUnityMesh(m, true, false, true) : null;
                        HeadMesh = meshes.TryGetValue("head", out m) ? BuildUnityMesh(m, true, true, true) : null;
                        CapMesh = meshes.TryGetValue("cap", out m) ? BuildUnityMesh(m, false, false, true) : null;
                        GlassesMesh = meshes.TryGetValue("glasses", out m) ? BuildUnityMesh(m, false, false, true) : null;
                        MustacheMesh = meshes.TryGetValue("moustache", out m) ? BuildUnityMesh(m, false, false, true) : null;
                        // The star is generated in code and does not depend on any mesh record in
                        // the pack.
                        StarMesh = BuildStarMesh();
                        // Blend indices are looked up only after HeadMesh is set; a missing head
                        // gives -1 for all six.
                        BlendAngry = FindShapeIndex(HeadMesh, "Angry");
                        BlendHappy = FindShapeIndex(HeadMesh, "Happy");
                        BlendShock = FindShapeIndex(HeadMesh, "Shock");
                        BlendBlink = FindShapeIndex(HeadMesh, "Blink");
                        BlendSquint = FindShapeIndex(HeadMesh, "Squint");
                        BlendNervous = FindShapeIndex(HeadMesh, "Nervous");
                        OfficialColors.Clear(); OfficialColors.AddRange(colors);
                        // Each category becomes a fresh array; a missing category gives an empty
                        // one, so its picker returns null.
                        AudioClip[] Category(string key) => clipsByCategory.TryGetValue(key, out var l) ? l.ToArray() : new AudioClip[0];
                        _punchHeavyClips = Category("punch_heavy");
                        _punchLightClips = Category("punch_light");
                        _swingClips = Category("swing");
                        _koClips = Category("ko");
                        _voAttackClips = Category("vo_attack");
                        _voLaughClips = Category("vo_laugh");
                        _voHurtClips = Category("vo_hurt");
                        _audioClips.Clear();
                        foreach (var (clipName, clip) in clipsByName) _audioClips[clipName] = clip;
                        // Set last, so any exception thrown earlier leaves IsLoaded false and the
                        // next call retries.
                        IsLoaded = true;
                    }
                }
                // Logged after the using blocks close; the counts come from the published
                // collections.
                MelonLogger.Msg($"[GangBeastsAI] Asset pack loaded: {SkeletonNodes.Count} skeleton nodes, {OfficialColors.Count} colours, {_audioClips.Count} clips.");
            }
            catch (System.Exception ex)
            {
                // Only the message is logged and the exception goes no further; callers see
                // IsLoaded false.
                MelonLogger.Error($"[GangBeastsAI] Asset pack could not be read: {ex.Message}");
            }
        }


        /// <summary>
        /// CPU-side copy of one mesh record as read from the pack, kept only in EnsureLoaded's
        /// locals until BuildUnityMesh converts it.
        /// </summary>
        private sealed class RawMeshData
        {
            public string Name;
            public int VertCount;
            public Vector3[] Pos;
            public Vector3[] Norm;
            public Vector4[] Tan;
            public Vector2[] UV;
            public bool HasSkin;
            public Matrix4x4[] BindPoses;
            public BoneWeight[] Weights;
            public List<int[]> SubMeshes = new List<int[]>();
            /// <summary>
            /// Each blend shape holds one frame: its weight and full per-vertex position and normal
            /// deltas.
            /// </summary>
            public List<(string Name, float Weight, Vector3[] DV, Vector3[] DN)> BlendShapes =
                new List<(string, float, Vector3[], Vector3[])>();
        }

        /// <summary>
        /// Reads one record in a fixed order: name, vertex count, then positions, normals,
        /// four-component tangents and UVs for every vertex, a skin flag with bind poses and
        /// weights, submesh index lists, and sparse blend-shape deltas. The stream has no markers,
        /// so any change to this order breaks every value read after it.
        /// </summary>
        private static RawMeshData ReadRawMesh(BinaryReader br)
        {
            var m = new RawMeshData();
            m.Name = br.ReadString();
            m.VertCount = br.ReadInt32();
            int n = m.VertCount;
            m.Pos = new Vector3[n];
            for (int i = 0; i < n; i++) m.Pos[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            m.Norm = new Vector3[n];
            for (int i = 0; i < n; i++) m.Norm[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            m.Tan = new Vector4[n];
            for (int i = 0; i < n; i++) m.Tan[i] = new Vector4(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            m.UV = new Vector2[n];
            for (int i = 0; i < n; i++) m.UV[i] = new Vector2(br.ReadSingle(), br.ReadSingle());

            m.HasSkin = br.ReadBoolean();
            if (m.HasSkin)
            {
                // The bind pose count is read separately from the vertex count; each matrix is
                // stored row by row, m00 to m03 first.
                int nb = br.ReadInt32();
                m.BindPoses = new Matrix4x4[nb];
                for (int i = 0; i < nb; i++)
                {
                    var mm = new Matrix4x4();
                    mm.m00 = br.ReadSingle(); mm.m01 = br.ReadSingle(); mm.m02 = br.ReadSingle(); mm.m03 = br.ReadSingle();
                    mm.m10 = br.ReadSingle(); mm.m11 = br.ReadSingle(); mm.m12 = br.ReadSingle(); mm.m13 = br.ReadSingle();
                    mm.m20 = br.ReadSingle(); mm.m21 = br.ReadSingle(); mm.m22 = br.ReadSingle(); mm.m23 = br.ReadSingle();
                    mm.m30 = br.ReadSingle(); mm.m31 = br.ReadSingle(); mm.m32 = br.ReadSingle(); mm.m33 = br.ReadSingle();
                    m.BindPoses[i] = mm;
                }
                m.Weights = new BoneWeight[n];
                for (int i = 0; i < n; i++)
                {
                    // Weights are rescaled to sum to 1, e.g. 0.2, 0.2, 0, 0 becomes 0.5, 0.5, 0,
                    // 0; a vertex whose weights sum to 0.0001 or less gets full weight on its
                    // first bone index.
                    float w0 = br.ReadSingle(), w1 = br.ReadSingle(), w2 = br.ReadSingle(), w3 = br.ReadSingle();
                    int b0 = br.ReadUInt16(), b1 = br.ReadUInt16(), b2 = br.ReadUInt16(), b3 = br.ReadUInt16();
                    float sum = w0 + w1 + w2 + w3;
                    if (sum > 0.0001f) { float inv = 1f / sum; w0 *= inv; w1 *= inv; w2 *= inv; w3 *= inv; }
                    else w0 = 1f;
                    m.Weights[i] = new BoneWeight
                    {
                        weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3,
                        boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3
                    };
                }
            }

            int nsub = br.ReadInt32();
            for (int s = 0; s < nsub; s++)
            {
                // Triangle indices are stored as 16-bit unsigned values, so a record can address
                // at most 65536 vertices.
                int ntri = br.ReadInt32();
                int[] tris = new int[ntri];
                for (int i = 0; i < ntri; i++) tris[i] = br.ReadUInt16();
                m.SubMeshes.Add(tris);
            }

            // Blend shapes store only changed vertices; every other vertex keeps a zero delta, and
            // an entry whose index is n or more is dropped.
            int nbs = br.ReadInt32();
            for (int s = 0; s < nbs; s++)
            {
                string sn = br.ReadString();
                float sw = br.ReadSingle();
                int nd = br.ReadInt32();
                var DV = new Vector3[n];
                var DN = new Vector3[n];
                for (int i = 0; i < nd; i++)
                {
                    int vi = br.ReadUInt16();
                    var ddv = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    var ddn = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    if (vi >= 0 && vi < n) { DV[vi] = ddv; DN[vi] = ddn; }
                }
                m.BlendShapes.Add((sn, sw, DV, DN));
            }
            return m;
        }

        // ══════════════════════ building the unity meshes ══════════════════════

        private static Mesh BuildUnityMesh(RawMeshData raw, bool includeSkin, bool includeShapes, bool freeCpuCopy)
        {
            // Copies a raw record into Il2Cpp arrays and assigns them to a new Mesh; vertex data
            // is set before triangles and blend shapes, because both refer to vertex indices. With
            // freeCpuCopy the mesh becomes GPU-only, and its vertex data can no longer be read or
            // edited from script.
            var mesh = new Mesh();
            mesh.name = "GB_" + raw.Name;
            int n = raw.VertCount;
            var verts = new Il2CppStructArray<Vector3>(n);
            var norms = new Il2CppStructArray<Vector3>(n);
            var tans = new Il2CppStructArray<Vector4>(n);
            var uvs = new Il2CppStructArray<Vector2>(n);
            for (int i = 0; i < n; i++)
            {
                verts[i] = raw.Pos[i];
                norms[i] = raw.Norm[i];
                tans[i] = raw.Tan[i];
                uvs[i] = raw.UV[i];
            }
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.tangents = tans;
            mesh.uv = uvs;

            // Skin data is applied only when requested and present; the weights were read one per
            // vertex, so both arrays match the vertex count.
            if (includeSkin && raw.HasSkin && raw.BindPoses != null && raw.BindPoses.Length > 0)
            {
                var bp = new Il2CppStructArray<Matrix4x4>(raw.BindPoses.Length);
                for (int i = 0; i < raw.BindPoses.Length; i++) bp[i] = raw.BindPoses[i];
                mesh.bindposes = bp;
                var bw = new Il2CppStructArray<BoneWeight>(n);
                for (int i = 0; i < n; i++) bw[i] = raw.Weights[i];
                mesh.boneWeights = bw;
            }

            // The submesh count is set before SetTriangles indexes each submesh; false skips
            // bounds work per submesh, since bounds are recalculated once at the end.
            mesh.subMeshCount = raw.SubMeshes.Count;
            for (int s = 0; s < raw.SubMeshes.Count; s++)
            {
                int[] tris = raw.SubMeshes[s];
                var arr = new Il2CppStructArray<int>(tris.Length);
                for (int i = 0; i < tris.Length; i++) arr[i] = tris[i];
                mesh.SetTriangles(arr, s, false);
            }

            if (includeShapes && raw.BlendShapes.Count > 0)
            {
                // One zero tangent-delta array serves every shape, since the pack stores only
                // position and normal deltas.
                var zeroTangentDeltas = new Il2CppStructArray<Vector3>(n);
                foreach (var bs in raw.BlendShapes)
                {
                    var dv = new Il2CppStructArray<Vector3>(n);
                    var dn = new Il2CppStructArray<Vector3>(n);
                    for (int i = 0; i < n; i++)
                    {
                        dv[i] = bs.DV[i];
                        dn[i] = bs.DN[i];
                    }
                    // A frame Unity rejects is skipped so the remaining shapes and the mesh still
                    // load.
                    try { mesh.AddBlendShapeFrame(bs.Name, bs.Weight, dv, dn, zeroTangentDeltas); }
                    catch { }
                }
            }

            // Bounds are recomputed once all geometry and shapes are in place, and before the CPU
            // copy is freed.
            mesh.RecalculateBounds();
            if (freeCpuCopy) mesh.UploadMeshData(true);
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        /// <summary>
        /// Builds a flat five-pointed outline of ten rim vertices in the XZ plane, joined to one
        /// apex 0.016 above and one 0.016 below the centre, giving a double-sided star 0.032 units
        /// thick; tips sit at radius 0.055 and notches at 0.024.
        /// </summary>
        private static Mesh BuildStarMesh()
        {
            var mesh = new Mesh();
            mesh.name = "GB_KOStar";
            var vs = new Il2CppStructArray<Vector3>(12);
            vs[0] = new Vector3(0f, 0.016f, 0f);
            vs[1] = new Vector3(0f, -0.016f, 0f);
            for (int i = 0; i < 10; i++)
            {
                // Steps of 36 degrees (PI/5): even steps are tips and odd steps the notches
                // between them, e.g. i = 1 lies at 36 degrees and radius 0.024.
                float ang = i * Mathf.PI / 5f;
                float r = (i % 2 == 0) ? 0.055f : 0.024f;
                vs[2 + i] = new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
            }
            // 60 indices: ten rim edges, each giving one triangle to the top apex and one to the
            // bottom apex.
            var tris = new Il2CppStructArray<int>(60);
            int k = 0;
            for (int i = 0; i < 10; i++)
            {
                int a = 2 + i, b = 2 + (i + 1) % 10;
                // The two triangles list the rim pair in opposite orders, so the top and bottom
                // halves face opposite ways.
                tris[k++] = 0; tris[k++] = b; tris[k++] = a;
                tris[k++] = 1; tris[k++] = a; tris[k++] = b;
            }
            mesh.vertices = vs;
            mesh.triangles = tris;
            // Normals are computed from the triangles, so the shared rim vertices get shading
            // smoothed across both halves.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.UploadMeshData(true);
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }
    }
}
