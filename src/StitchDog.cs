/*
 * Loads replacement textures and skinned meshes from the plugin's folder at startup, then patches
 * MouthDogAI.Start with a postfix that re-skins each dog once it has started. ApplyTo swaps the
 * stock body LOD meshes for the loaded ones where the bone names match, and gives every dog the
 * same lazily built body, detail and tooth materials, which are cached in plugin fields. It also
 * attaches optional detail renderers and adds them to the dog's LOD groups, and marks the dog so
 * it is not processed again. StitchDetails parses and validates a binary skinned-mesh format and
 * creates child renderers that share the dog's bones, and StitchDetailVisibility makes each one
 * follow its body renderer every frame. ReloadForPreview loads every file again, and only once all
 * have loaded does it destroy the old assets and clear the cached materials so the next dog
 * rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

// Direct skin for the unchanged MouthDogAI eyeless dog. We replace only the visual
// LOD renderers' materials, retaining its bones, animator, audio, kill box, blinding
// collider and network animation calls.
[BepInPlugin(Id, "Stitch Eyeless Dog", "1.1.0")]
public sealed class StitchDog : BaseUnityPlugin {
    /// <summary>
    /// Used both as the plugin GUID and as the Harmony instance id.
    /// </summary>
    private const string Id = "local.stitcheyelessdog";
    /// <summary>
    /// Cached property id, used both to set the base color map and, in ApplyTo, to skip materials
    /// whose shader lacks that property.
    /// </summary>
    private static readonly int BaseMap = Shader.PropertyToID("_BaseColorMap");
    /// <summary>
    /// Set only after every required asset has loaded in Awake, so if loading fails ApplyTo returns
    /// at once and dogs keep their stock look.
    /// </summary>
    private static StitchDog instance;
    private Texture2D skin;
    /// <summary>
    /// Can stay set even when details is null, if a later optional detail file failed to load;
    /// ApplyTo tests details, not these textures.
    /// </summary>
    private Texture2D detailsTexture, detailsMask;
    private StitchDetails details;
    private Material detailsMaterial;
    /// <summary>
    /// Makes the summary line in ApplyTo appear once per session rather than once per dog.
    /// </summary>
    private bool reported;
    private string directory;
    private bool useDetails;
    private Texture2D fallback, bodyMask;
    private StitchDetails body0, body1;
    /// <summary>
    /// Built from the first matching dog's own material and then shared by all later dogs until a
    /// reload clears bodyMaterial.
    /// </summary>
    private Material bodyMaterial, toothMaterial;
    private bool correctNormals;
    /// <summary>
    /// Throws at the first file that fails, leaving the fields before it assigned; ReloadForPreview
    /// relies on that to find which new assets it must destroy. The new names differ from the stock
    /// mesh names, so ApplyTo's name filter never treats a swapped mesh as a stock body.
    /// </summary>
    private void LoadBodyAssets() {
        fallback = LoadPng(Path.Combine(directory, "StitchFallback.png"));
        bodyMask = LoadPng(Path.Combine(directory, "StitchMask.png"));
        body0 = StitchDetails.Load(Path.Combine(directory, "StitchBody0.mesh"));
        body1 = StitchDetails.Load(Path.Combine(directory, "StitchBody1.mesh"));
        body0.Mesh.name = "Stitch_Body_LOD0";
        body1.Mesh.name = "Stitch_Body_LOD1";
    }

    /// <summary>
    /// The skin and body files are required and any failure among them aborts the whole setup,
    /// while the detail files are optional and have their own catch. The Harmony patch is applied
    /// last, so a failed load leaves the game unpatched.
    /// </summary>
    private void Awake() {
        directory = Path.GetDirectoryName(typeof(StitchDog).Assembly.Location);
        try {
            skin = LoadPng(Path.Combine(directory, "Stitch.png"));
            correctNormals = Config.Bind(
                "Appearance",
                "CorrectSkinnedNormals",
                true,
                "Keep lighting normals aligned with the visible deformed mesh; does not change its geometry or animation.").Value;
            LoadBodyAssets();
            useDetails = Config.Bind("Appearance", "UseTerrierDetails", true,
                "Add small cosmetic folded ears and eye caps to the original dog rig.").Value;
            if(useDetails) {
                try {
                    detailsTexture = LoadPng(Path.Combine(directory, "StitchDetails.png"));
                    detailsMask = LoadPng(Path.Combine(directory, "StitchDetailsMask.png"));
                    details = StitchDetails.Load(Path.Combine(directory, "Stitch.details"));
                } catch(Exception e) when(e is IOException || e is InvalidDataException || e is UnauthorizedAccessException
                    || e is ArgumentException) {
                    // Any detail texture loaded before the failure stays assigned but unused,
                    // because details stays null.
                    Logger.LogWarning("Using the fur texture without optional terrier details: " + e.Message);
                }
            }
            // Assigned before patching so that the postfix, which reads instance, sees it as soon
            // as a dog starts.
            instance = this;
            // Targets the parameterless Start declared on MouthDogAI itself, not one it inherits.
            new Harmony(Id).Patch(AccessTools.DeclaredMethod(typeof(MouthDogAI), "Start", Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(StitchDog), nameof(AfterDogStart)));
            Logger.LogInfo("Loaded Stitch.png; original AI, audio, animation controller and colliders are retained.");
        } catch(Exception e) when(e is IOException || e is InvalidDataException || e is UnauthorizedAccessException
            || e is ArgumentException) {
            Logger.LogError("Could not load the Stitch skin. The original dog will be used. " + e.Message);
        }
    }

    /// <summary>
    /// Checks the file before Unity decodes it: size, the PNG signature, and that the first chunk
    /// is a 13-byte IHDR whose width and height are each between 1 and 4096.
    /// </summary>
    private static Texture2D LoadPng(string path) {
        byte[] data;
        using(FileStream stream = File.OpenRead(path)) {
            // 33 bytes is the smallest file that holds the 8-byte signature plus a whole IHDR
            // chunk (4 length, 4 type, 13 data, 4 CRC); 32L << 20 is 32 MiB, which also keeps the
            // int cast below in range.
            if(stream.Length < 33 || stream.Length > 32L << 20) throw new InvalidDataException("PNG file size is invalid: " + Path.GetFileName(path));
            using(BinaryReader reader = new BinaryReader(stream)) data = reader.ReadBytes((int)stream.Length);
        }
        // The standard eight-byte PNG signature.
        byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        for(int i = 0; i < signature.Length; i++) if(data[i] != signature[i]) throw new InvalidDataException("Invalid PNG signature.");
        // In a PNG the IHDR width and height sit at bytes 16 and 20, right after the chunk length
        // at 8 and the chunk type at 12.
        uint width = BigEndianUInt(data, 16), height = BigEndianUInt(data, 20);
        if(BigEndianUInt(data, 8) != 13 || BigEndianUInt(data, 12) != 0x49484452
            || width == 0 || height == 0 || width > 4096 || height > 4096) {
            throw new InvalidDataException("Use a PNG with dimensions up to 4096 x 4096.");
        }
        // The 2 x 2 size is replaced by LoadImage; mipmaps are on and linear is false, so the
        // texture is sampled as sRGB color.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
        // The second argument makes the texture non-readable after upload, so its CPU copy is
        // freed.
        if(!texture.LoadImage(data, true)) {
            // Destroyed here because the texture would otherwise leak when the exception leaves.
            UnityEngine.Object.Destroy(texture);
            throw new InvalidDataException("Unity could not decode the PNG.");
        }
        texture.name = Path.GetFileNameWithoutExtension(path);
        texture.filterMode = FilterMode.Trilinear;
        // Clamp keeps UVs at the edges from sampling the opposite side of the image.
        texture.wrapMode = TextureWrapMode.Clamp;
        return texture;
    }

    /// <summary>
    /// Reads four bytes as a big-endian unsigned int, the byte order PNG uses; for example the
    /// bytes 00 00 01 00 give 256.
    /// </summary>
    private static uint BigEndianUInt(byte[] data, int offset) => ((uint)data[offset] << 24)
        | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];

    /// <summary>
    /// This runs only when no dog exists and no peer is connected. Every new file loads before any
    /// old asset is destroyed. If one fails, the partial new assets are destroyed and the
    /// exception rethrown, leaving the current assets in place.
    /// </summary>
    public static void ReloadForPreview() {
        if(UnityEngine.Object.FindObjectsOfType<MouthDogAI>().Length != 0
            || (StartOfRound.Instance != null && StartOfRound.Instance.connectedPlayersAmount != 0)) {
            throw new InvalidOperationException("Preview reload requires no live dogs and no connected peers.");
        }
        StitchDog plugin = instance;
        // Loaded outside the try, since if it fails nothing has changed yet and the exception can
        // simply escape.
        Texture2D newSkin = LoadPng(Path.Combine(plugin.directory, "Stitch.png"));
        Texture2D newDetailsTexture = null, newDetailsMask = null;
        StitchDetails newDetails = null;
        // The current body assets are set aside, so LoadBodyAssets loads the new ones before any is destroyed.
        Texture2D oldFallback = plugin.fallback, oldBodyMask = plugin.bodyMask;
        StitchDetails oldBody0 = plugin.body0, oldBody1 = plugin.body1;
        // Cleared so LoadBodyAssets fills empty fields, letting the catch tell new partial loads
        // apart from the saved current ones.
        plugin.fallback = plugin.bodyMask = null;
        plugin.body0 = plugin.body1 = null;
        try {
            plugin.LoadBodyAssets();
            // Uses the setting read in Awake; unlike Awake, a detail file failing here aborts the
            // whole reload.
            if(plugin.useDetails) {
                newDetailsTexture = LoadPng(Path.Combine(plugin.directory, "StitchDetails.png"));
                newDetailsMask = LoadPng(Path.Combine(plugin.directory, "StitchDetailsMask.png"));
                newDetails = StitchDetails.Load(Path.Combine(plugin.directory, "Stitch.details"));
            }
        } catch {
            UnityEngine.Object.Destroy(newSkin);
            if(newDetailsTexture != null) UnityEngine.Object.Destroy(newDetailsTexture);
            if(newDetailsMask != null) UnityEngine.Object.Destroy(newDetailsMask);
            // The body assets that did load go too, and the current ones are put back.
            if(plugin.fallback != null) UnityEngine.Object.Destroy(plugin.fallback);
            if(plugin.bodyMask != null) UnityEngine.Object.Destroy(plugin.bodyMask);
            if(plugin.body0 != null) plugin.body0.Release();
            if(plugin.body1 != null) plugin.body1.Release();
            plugin.fallback = oldFallback; plugin.bodyMask = oldBodyMask;
            plugin.body0 = oldBody0; plugin.body1 = oldBody1;
            throw;
        }
        // Reached only when every file loaded, so the old assets can now go. No dog exists at this
        // point, so no renderer still uses the materials destroyed here.
        UnityEngine.Object.Destroy(plugin.skin);
        if(plugin.detailsTexture != null) UnityEngine.Object.Destroy(plugin.detailsTexture);
        if(plugin.detailsMask != null) UnityEngine.Object.Destroy(plugin.detailsMask);
        if(plugin.detailsMaterial != null) UnityEngine.Object.Destroy(plugin.detailsMaterial);
        if(plugin.details != null) plugin.details.Release();
        if(oldBody0 != null) oldBody0.Release();
        if(oldBody1 != null) oldBody1.Release();
        if(oldFallback != null) UnityEngine.Object.Destroy(oldFallback);
        if(oldBodyMask != null) UnityEngine.Object.Destroy(oldBodyMask);
        if(plugin.bodyMaterial != null) UnityEngine.Object.Destroy(plugin.bodyMaterial);
        plugin.skin = newSkin;
        plugin.detailsTexture = newDetailsTexture;
        plugin.detailsMask = newDetailsMask;
        plugin.details = newDetails;
        // Cleared so that the next ApplyTo rebuilds both materials from the new textures.
        plugin.detailsMaterial = null;
        plugin.bodyMaterial = null;
    }

    /// <summary>
    /// Harmony passes the patched dog as __instance. Any exception is caught and logged so a failed
    /// re-skin never escapes into the dog's Start.
    /// </summary>
    private static void AfterDogStart(MouthDogAI __instance) {
        try { ApplyTo(__instance.gameObject); }
        catch(Exception e) { instance.Logger.LogWarning("Stitch appearance could not be applied: " + e); }
    }

    /// <summary>
    /// Public, so it can also be called directly on any dog root; the StitchDogApplied marker makes
    /// a second call on the same root do nothing.
    /// </summary>
    public static void ApplyTo(GameObject root) {
        StitchDog plugin = instance;
        if(plugin == null || plugin.skin == null
            || root.GetComponent<StitchDogApplied>() != null) return;
        int replaced = 0;
        // Maps each body renderer to the detail renderer attached to it, for the LOD step below.
        Dictionary<Renderer, Renderer> cosmeticMap = new Dictionary<Renderer, Renderer>();
        // Replace only the dog's visible body materials, matched by mesh name.
        foreach(SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            Mesh mesh = renderer.sharedMesh;
            if(mesh == null || (mesh.name != "ToothDogBody" && mesh.name != "ToothDogBodyLOD1")) continue;
            Material source = renderer.sharedMaterial;
            if(source == null || !source.HasProperty(BaseMap)) continue;
            // The LOD0 stock mesh gets the first loaded body and the LOD1 stock mesh the second.
            StitchDetails shapedBody = mesh.name == "ToothDogBody" ? plugin.body0 : plugin.body1;
            // A loaded body is used only if its bone names match the renderer's bones in order;
            // otherwise the renderer keeps its current mesh and material.
            bool matchingShape = shapedBody != null && shapedBody.Matches(renderer);
            if(matchingShape) {
                renderer.sharedMesh = shapedBody.Mesh;
                // The shared fur material is copied from the first source material seen, so its
                // shader and other settings carry over.
                if(plugin.bodyMaterial == null) {
                    Material rebuilt = new Material(source) { name = "Stitch_OriginalShapeFur" };
                    rebuilt.SetTexture(BaseMap, plugin.skin);
                    rebuilt.SetTexture("_MainTex", plugin.skin);
                    rebuilt.SetTexture("_MaskMap", plugin.bodyMask);
                    rebuilt.SetColor("_BaseColor", Color.white);
                    rebuilt.SetFloat("_Metallic", 0f);
                    rebuilt.SetFloat("_MetallicRemapMin", 0f);
                    rebuilt.SetFloat("_MetallicRemapMax", 0f);
                    rebuilt.SetFloat("_SmoothnessRemapMin", 0f);
                    rebuilt.SetFloat("_SmoothnessRemapMax", 1f);
                    // The keyword is enabled along with the mask map texture, and ValidateMaterial
                    // then lets HDRP update the material's state after these property edits.
                    rebuilt.EnableKeyword("_MASKMAP");
                    HDMaterial.ValidateMaterial(rebuilt);
                    plugin.bodyMaterial = rebuilt;
                }
                renderer.sharedMaterial = plugin.bodyMaterial;
                // Only added when the CorrectSkinnedNormals setting is on, and only to renderers
                // whose mesh was swapped.
                if(plugin.correctNormals) renderer.gameObject.AddComponent<StitchNormals>().Initialize(renderer);
            }
            // If an incompatible mod has already supplied a new mesh, safely retain its shape.
            MaterialPropertyBlock properties = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(properties);
            properties.SetTexture(BaseMap, matchingShape ? plugin.skin : plugin.fallback);
            properties.SetTexture("_MainTex", matchingShape ? plugin.skin : plugin.fallback);
            renderer.SetPropertyBlock(properties);
            // Counts every stock body renderer with a suitable material, whether its shape matched
            // or not.
            replaced++;
            // Details are attached only to renderers whose bones carry the names stored in the
            // detail file, since the detail mesh is weighted to those bones.
            if(plugin.details != null && plugin.details.Matches(renderer)) {
                if(plugin.detailsMaterial == null) {
                    Material rebuilt = new Material(source) { name = "Stitch_TerrierDetails" };
                    rebuilt.SetTexture(BaseMap, plugin.detailsTexture);
                    rebuilt.SetTexture("_MainTex", plugin.detailsTexture);
                    rebuilt.SetTexture("_MaskMap", plugin.detailsMask);
                    rebuilt.SetColor("_BaseColor", Color.white);
                    rebuilt.SetColor("_EmissiveColor", Color.black);
                    rebuilt.SetFloat("_Metallic", 0f);
                    rebuilt.SetFloat("_MetallicRemapMin", 0f);
                    rebuilt.SetFloat("_MetallicRemapMax", 0f);
                    rebuilt.SetFloat("_SmoothnessRemapMin", 0f);
                    rebuilt.SetFloat("_SmoothnessRemapMax", 1f);
                    rebuilt.EnableKeyword("_MASKMAP");
                    HDMaterial.ValidateMaterial(rebuilt);
                    plugin.detailsMaterial = rebuilt;
                }
                cosmeticMap.Add(renderer, plugin.details.Attach(renderer, plugin.detailsMaterial));
            }
        }
        // With no stock body found, the teeth, LOD groups and marker are left alone, so a later
        // call on the same root can still apply.
        if(replaced == 0) return;
        foreach(MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true)) {
            // Teeth are found by GameObject name; the shared tooth material is copied from the
            // first one found.
            if(renderer.name != "TeethTop" && renderer.name != "TeethBottom") continue;
            if(plugin.toothMaterial == null) {
                Material rebuilt = new Material(renderer.sharedMaterial) { name = "Stitch_CleanIvoryTeeth" };
                // A white texture under a fixed base color gives the teeth one flat tint.
                rebuilt.SetTexture(BaseMap, Texture2D.whiteTexture);
                rebuilt.SetTexture("_MainTex", Texture2D.whiteTexture);
                rebuilt.SetColor("_BaseColor", new Color(0.80f, 0.76f, 0.64f, 1f));
                rebuilt.SetFloat("_Smoothness", 0.24f);
                rebuilt.SetFloat("_Metallic", 0f);
                HDMaterial.ValidateMaterial(rebuilt);
                plugin.toothMaterial = rebuilt;
            }
            renderer.sharedMaterial = plugin.toothMaterial;
        }
        // Add each cosmetic detail renderer to the same LOD levels as the body it follows.
        foreach(LODGroup group in root.GetComponentsInChildren<LODGroup>(true)) {
            // LOD is a struct and GetLODs returns a copy, so the edited levels only take effect
            // through SetLODs.
            LOD[] levels = group.GetLODs();
            for(int i = 0; i < levels.Length; i++) {
                List<Renderer> retained = new List<Renderer>(levels[i].renderers);
                foreach(Renderer listed in levels[i].renderers) {
                    if(listed != null && cosmeticMap.TryGetValue(listed, out Renderer detail)) retained.Add(detail);
                }
                levels[i].renderers = retained.ToArray();
            }
            group.SetLODs(levels);
        }
        // Added only after all steps above, marking the dog as done.
        root.AddComponent<StitchDogApplied>();
        if(!plugin.reported) {
            plugin.reported = true;
            plugin.Logger.LogInfo("Applied Stitch to " + replaced + " stock LOD(s), with "
                + cosmeticMap.Count + " matching cosmetic detail renderer(s).");
        }
    }
}

// A per-dog marker so the appearance is applied only once.
public sealed class StitchDogApplied : MonoBehaviour {}

// A validated skinned mesh bound to the original dog's bone names.
internal sealed class StitchDetails {
    /// <summary>
    /// Bone names in file order; a renderer matches only if its bones carry these names in this
    /// order.
    /// </summary>
    private string[] names;
    private Mesh mesh;
    internal Mesh Mesh => mesh;
    /// <summary>
    /// Destroys the mesh; the instance must not be attached after this.
    /// </summary>
    internal void Release() => UnityEngine.Object.Destroy(mesh);
    /// <summary>
    /// Rejects NaN and infinities so no bad value reaches the mesh, bind poses or weights.
    /// </summary>
    private static float Finite(BinaryReader reader) {
        float value = reader.ReadSingle();
        if(float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Non-finite detail coordinate.");
        return value;
    }
    /// <summary>
    /// Reads, in order and little-endian: the 8-byte STITCH01 tag, bone, vertex and index counts,
    /// length-prefixed UTF-8 bone names, 16 floats per bind pose, then per-vertex positions,
    /// normals, UVs, four weights and four bone indices, and finally the triangle indices. The file
    /// must end exactly there; for example 3 vertices and 3 indices take 20 header bytes, the
    /// names, 1408 pose bytes, 192 vertex bytes and 12 index bytes.
    /// </summary>
    internal static StitchDetails Load(string path) {
        using(FileStream stream = File.OpenRead(path))
        using(BinaryReader reader = new BinaryReader(stream)) {
            // Files over 16 MiB are rejected before any data is read.
            if(stream.Length > 16L << 20 || Encoding.ASCII.GetString(reader.ReadBytes(8)) != "STITCH01")
                throw new InvalidDataException("Invalid Stitch detail header.");
            int boneCount = reader.ReadInt32(), vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
            // The bone count must be exactly 22. The vertex limit stays below 65536, the most a
            // mesh's default 16-bit index format can address, and the index count must be whole
            // triangles.
            if(boneCount != 22 || vertexCount < 1 || vertexCount > 60000 || indexCount < 3
                || indexCount > 300000 || indexCount % 3 != 0) throw new InvalidDataException("Invalid Stitch detail counts.");
            StitchDetails result = new StitchDetails { names = new string[boneCount] };
            for(int i = 0; i < boneCount; i++) {
                int length = reader.ReadInt32();
                if(length < 1 || length > 96) throw new InvalidDataException("Invalid bone name.");
                byte[] name = reader.ReadBytes(length);
                // ReadBytes returns fewer bytes at the end of the stream, so a short read means
                // the file is cut off.
                if(name.Length != length) throw new EndOfStreamException();
                result.names[i] = Encoding.UTF8.GetString(name);
            }
            Matrix4x4[] poses = new Matrix4x4[boneCount];
            for(int i = 0; i < boneCount; i++) for(int r = 0; r < 4; r++) for(int c = 0; c < 4; c++)
                poses[i][r, c] = Finite(reader);
            Vector3[] verts = new Vector3[vertexCount], normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            for(int i = 0; i < vertexCount; i++) verts[i] = new Vector3(Finite(reader), Finite(reader), Finite(reader));
            for(int i = 0; i < vertexCount; i++) normals[i] = new Vector3(Finite(reader), Finite(reader), Finite(reader));
            for(int i = 0; i < vertexCount; i++) uvs[i] = new Vector2(Finite(reader), Finite(reader));
            BoneWeight[] weights = new BoneWeight[vertexCount];
            for(int i = 0; i < vertexCount; i++) {
                weights[i].weight0 = Finite(reader); weights[i].weight1 = Finite(reader);
                weights[i].weight2 = Finite(reader); weights[i].weight3 = Finite(reader);
                // Weights must be non-negative and sum to 1 within 0.002; for example 0.5, 0.3,
                // 0.2, 0 passes, while 0.5, 0.5, 0.01, 0 sums to 1.01 and fails.
                float total = weights[i].weight0 + weights[i].weight1 + weights[i].weight2 + weights[i].weight3;
                if(weights[i].weight0 < 0 || weights[i].weight1 < 0 || weights[i].weight2 < 0
                    || weights[i].weight3 < 0 || Mathf.Abs(total - 1) > 0.002f) throw new InvalidDataException("Invalid skin weights.");
            }
            for(int i = 0; i < vertexCount; i++) {
                int a = reader.ReadInt32(), b = reader.ReadInt32(), c = reader.ReadInt32(), d = reader.ReadInt32();
                // Each index must fall within the bone list, since it selects a position in the
                // renderer's bones array.
                if(a < 0 || a >= boneCount || b < 0 || b >= boneCount || c < 0 || c >= boneCount
                    || d < 0 || d >= boneCount) throw new InvalidDataException("Invalid bone index.");
                weights[i].boneIndex0 = a; weights[i].boneIndex1 = b;
                weights[i].boneIndex2 = c; weights[i].boneIndex3 = d;
            }
            int[] triangles = new int[indexCount];
            for(int i = 0; i < indexCount; i++) {
                triangles[i] = reader.ReadInt32();
                if(triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Invalid triangle index.");
            }
            // Trailing data counts as a malformed file, not as extra content to ignore.
            if(stream.Position != stream.Length) throw new InvalidDataException("Unexpected detail bytes.");
            result.mesh = new Mesh { name = "Stitch_TerrierDetails" };
            result.mesh.vertices = verts; result.mesh.normals = normals; result.mesh.uv = uvs;
            result.mesh.bindposes = poses; result.mesh.boneWeights = weights; result.mesh.triangles = triangles;
            // Bounds are computed from the vertices and later merged in Attach; tangents are built
            // from the normals and UVs already set.
            result.mesh.RecalculateBounds(); result.mesh.RecalculateTangents();
            return result;
        }
    }
    /// <summary>
    /// Checks count and order as well as names, because weights refer to bones by position; a null
    /// bone fails the match.
    /// </summary>
    internal bool Matches(SkinnedMeshRenderer renderer) {
        if(renderer.bones.Length != names.Length) return false;
        for(int i = 0; i < names.Length; i++) if(renderer.bones[i] == null || renderer.bones[i].name != names[i]) return false;
        return true;
    }
    /// <summary>
    /// Creates a child of the body renderer that keeps the child's local pose at identity and
    /// shares the same bones and root bone, so the detail deforms with the body.
    /// </summary>
    internal SkinnedMeshRenderer Attach(SkinnedMeshRenderer source, Material material) {
        GameObject copy = new GameObject("Stitch_TerrierDetails");
        copy.layer = source.gameObject.layer;
        copy.transform.SetParent(source.transform, false);
        SkinnedMeshRenderer result = copy.AddComponent<SkinnedMeshRenderer>();
        result.sharedMesh = mesh; result.sharedMaterial = material;
        result.bones = source.bones; result.rootBone = source.rootBone;
        // Bone4 uses all four weights stored per vertex.
        result.quality = SkinQuality.Bone4;
        result.shadowCastingMode = source.shadowCastingMode; result.receiveShadows = source.receiveShadows;
        // The bounds are the union of the body's bounds and the detail mesh's, so the detail is
        // not culled while any part of it could be visible.
        Bounds bounds = source.localBounds; bounds.Encapsulate(mesh.bounds); result.localBounds = bounds;
        copy.AddComponent<StitchDetailVisibility>().Source = source;
        return result;
    }
}

/// <summary>
/// Each LateUpdate copies the body renderer's enabled state, forced-off flag and layer onto the
/// detail renderer, and hides the detail for good once the body renderer is destroyed.
/// </summary>
public sealed class StitchDetailVisibility : MonoBehaviour {
    public SkinnedMeshRenderer Source;
    private SkinnedMeshRenderer own;
    private void Awake() { own = GetComponent<SkinnedMeshRenderer>(); }
    private void LateUpdate() {
        if(Source == null) { own.enabled = false; return; }
        own.enabled = Source.enabled; own.forceRenderingOff = Source.forceRenderingOff;
        gameObject.layer = Source.gameObject.layer;
    }
}
