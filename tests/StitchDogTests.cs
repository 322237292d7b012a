/*
 * Drives the StitchDog plug-in through the stub engine: each test loads it by adding its
 * component, spawns dogs, runs frames, and then checks meshes, materials, LOD groups, the log and
 * the Harmony postfix on MouthDogAI.Start. Asset files beside the test assembly are swapped
 * through Replace, and Dispose writes back the first copy it kept of each one. Dispose also
 * deletes the config file whether or not the test wrote it. The constructor sends console output
 * into log, so the plug-in's messages are matched as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in's instance, its patch and the scene are static, so the tests in this one class run one at
// a time, each from an empty scene with no patch, and put back every file they change.
public sealed class StitchDogTests : IDisposable {
    private const string Id = "local.stitcheyelessdog";
    /// <summary>
    /// Relative to the working directory, so the tests write the config where the plug-in is
    /// expected to read it, under the process's current folder.
    /// </summary>
    private static readonly string Config = Path.Combine("BepInEx", "config", Id + ".cfg");
    private static readonly string Dir = Path.GetDirectoryName(typeof(StitchDog).Assembly.Location);
    private readonly Dictionary<string, byte[]> originals = new Dictionary<string, byte[]>();
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    /// <summary>
    /// Every GameObject has a Transform from its constructor, so destroying the owner of each
    /// Transform empties the scene. Destroying a root also takes its children, which are then
    /// skipped because a destroyed object compares equal to null.
    /// </summary>
    public StitchDogTests() {
        new Harmony(Id).UnpatchAll(Id);
        foreach(Transform part in Object.FindObjectsOfType<Transform>()) Object.Destroy(part.gameObject);
        Console.SetOut(log);
    }

    public void Dispose() {
        Console.SetOut(console);
        // Each file goes back to its content from before the test, even after several
        // replacements, because Replace stores only the first read.
        foreach(KeyValuePair<string, byte[]> file in originals) File.WriteAllBytes(file.Key, file.Value);
        if(File.Exists(Config)) File.Delete(Config);
    }

    private byte[] Asset(string file) => File.ReadAllBytes(Path.Combine(Dir, file));

    // data null removes the file.
    private void Replace(string file, byte[] data) {
        string path = Path.Combine(Dir, file);
        // Only the first replacement of a path keeps a copy, so a later call in the same test
        // can't overwrite the true original with a test's own bytes.
        if(!originals.ContainsKey(path)) originals[path] = File.ReadAllBytes(path);
        if(data == null) File.Delete(path);
        else File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// No frame runs here, so anything a test checks right after Load comes from Awake, which the
    /// stub's AddComponent calls.
    /// </summary>
    private static void Load() => new GameObject("BepInEx_Manager").AddComponent<StitchDog>();

    /// <summary>
    /// The frame runs Start on the new behaviours and then LateUpdate, so the dog has passed
    /// through the patched Start by the time this returns.
    /// </summary>
    private static GameObject Spawn() {
        GameObject dog = MouthDogAI.Spawn().gameObject;
        Engine.RunFrame();
        return dog;
    }

    private static SkinnedMeshRenderer[] Bodies(GameObject dog) =>
        dog.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name.StartsWith("ToothDogBody")).ToArray();

    private static SkinnedMeshRenderer[] Details(GameObject dog) =>
        dog.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name == "Stitch_TerrierDetails").ToArray();

    private static Texture2D BaseTexture(Renderer renderer) {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        return block.GetTexture("_BaseColorMap");
    }

    /// <summary>
    /// GetPatchInfo gives null for a method that was never patched, which counts as 0 here.
    /// </summary>
    private static int Postfixes() =>
        Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(MouthDogAI), "Start"))?.Postfixes.Count(p => p.owner == Id) ?? 0;

    // Where a STITCH01 file's vertex positions start: after the counts, the names and 22 bind poses.
    private static int Positions(byte[] data) {
        // The names start after a 20-byte header, and each one is a 4-byte length followed by that
        // many bytes. For example, 22 names of 10 bytes each end at 20 + 22 × 14 = 328, and the 22
        // bind poses of 16 floats then end at 328 + 1408 = 1736.
        int at = 20;
        for(int i = 0; i < 22; i++) at += 4 + BitConverter.ToInt32(data, at);
        return at + 22 * 64;
    }

    /// <summary>
    /// The patch goes onto a clone, so the asset bytes read once can feed several cases.
    /// </summary>
    private static byte[] With(byte[] data, int at, params byte[] bytes) {
        byte[] copy = (byte[])data.Clone();
        bytes.CopyTo(copy, at);
        return copy;
    }

    [Fact]
    public void LoadPatchesDogStart() {
        Load();
        Assert.Contains("Loaded Stitch.png", log.ToString());
        Assert.Equal(1, Postfixes());
    }

    [Fact]
    public void MissingSkinLogsErrorAndLeavesStockDog() {
        Replace("Stitch.png", null);
        Load();
        Assert.Contains("[Error  :Stitch Eyeless Dog] Could not load the Stitch skin.", log.ToString());
        // No postfix means spawned dogs keep their stock mesh and material, which the rest of the
        // test checks.
        Assert.Equal(0, Postfixes());
        SkinnedMeshRenderer body = Bodies(Spawn())[0];
        Assert.Equal("ToothDogBody", body.sharedMesh.name);
        Assert.Equal("DogBody", body.sharedMaterial.name);
    }

    [Fact]
    public void MissingOrBadDetailsGiveFurOnly() {
        var cases = new (string file, byte[] data, string error)[] {
            ("Stitch.details", With(Asset("Stitch.details"), 0, (byte)'X'), "Invalid Stitch detail header."),
            ("StitchDetails.png", null, "Could not find file"),
        };
        // The bad file stays for the second case: the missing PNG, read first, is what fails there.
        foreach(var (file, data, error) in cases) {
            Replace(file, data);
            Load();
            Assert.Contains("[Warning:Stitch Eyeless Dog] Using the fur texture without optional terrier details: " + error, log.ToString());
            GameObject dog = Spawn();
            Assert.Equal("Stitch_OriginalShapeFur", Bodies(dog)[0].sharedMaterial.name);
            Assert.Empty(Details(dog));
        }
    }

    /// <summary>
    /// The config is written before Load so that the plug-in finds it when it loads.
    /// </summary>
    [Fact]
    public void ConfigTurnsOffDetailsAndNormals() {
        Directory.CreateDirectory(Path.GetDirectoryName(Config));
        File.WriteAllText(Config, "[Appearance]\nUseTerrierDetails = false\nCorrectSkinnedNormals = false\n");
        Load();
        GameObject dog = Spawn();
        Assert.Equal("Stitch_Body_LOD0", Bodies(dog)[0].sharedMesh.name);
        Assert.Empty(Details(dog));
        Assert.Empty(dog.GetComponentsInChildren<StitchNormals>(true));
    }

    [Fact]
    public void SpawnedDogIsSkinnedOnce() {
        Load();
        GameObject dog = Spawn();
        SkinnedMeshRenderer[] bodies = Bodies(dog);
        Assert.Equal(new[] { "Stitch_Body_LOD0", "Stitch_Body_LOD1" }, bodies.Select(b => b.sharedMesh.name));
        Assert.All(bodies, b => Assert.Equal("Stitch_OriginalShapeFur", b.sharedMaterial.name));
        Assert.All(bodies, b => Assert.Equal("Stitch", BaseTexture(b).name));
        Assert.All(dog.GetComponentsInChildren<MeshRenderer>(true), t => Assert.Equal("Stitch_CleanIvoryTeeth", t.sharedMaterial.name));
        LOD[] levels = dog.GetComponent<LODGroup>().GetLODs();
        // Each LOD level must hold exactly its body followed by the detail renderer parented to
        // that body, in that order.
        for(int i = 0; i < 2; i++) {
            Renderer detail = Assert.Single(Details(dog), d => d.transform.parent == bodies[i].transform);
            Assert.Equal(new Renderer[] { bodies[i], detail }, levels[i].renderers);
        }
        // Applying a second time must neither add detail renderers nor grow the LOD levels.
        StitchDog.ApplyTo(dog);
        Assert.Equal(2, Details(dog).Length);
        Assert.Equal(2, dog.GetComponent<LODGroup>().GetLODs()[0].renderers.Length);
    }

    [Fact]
    public void MismatchedRigKeepsItsMeshWithFallbackTexture() {
        Load();
        MouthDogAI dog = MouthDogAI.Spawn();
        // The bone is renamed before the first frame, so Start already meets the mismatched rig.
        Bodies(dog.gameObject)[0].bones[3].name = "Other";
        Engine.RunFrame();
        Assert.All(Bodies(dog.gameObject), b => {
            Assert.StartsWith("ToothDogBody", b.sharedMesh.name);
            Assert.Equal("DogBody", b.sharedMaterial.name);
            Assert.Equal("StitchFallback", BaseTexture(b).name);
        });
        Assert.Empty(Details(dog.gameObject));
    }

    [Fact]
    public void DetailFollowsBodyVisibility() {
        Load();
        GameObject dog = Spawn();
        SkinnedMeshRenderer body = Bodies(dog)[0];
        SkinnedMeshRenderer detail = Details(dog).Single(d => d.transform.parent == body.transform);
        // Each frame's LateUpdate copies the body's enabled and forceRenderingOff onto the detail.
        // Once the body is destroyed it compares equal to null, and the detail is switched off
        // again even after the test re-enables it.
        body.enabled = false;
        Engine.RunFrame();
        Assert.False(detail.enabled);
        body.enabled = true;
        body.forceRenderingOff = true;
        Engine.RunFrame();
        Assert.True(detail.enabled);
        Assert.True(detail.forceRenderingOff);
        Object.Destroy(body);
        detail.enabled = true;
        Engine.RunFrame();
        Assert.False(detail.enabled);
    }

    [Fact]
    public void NormalsFollowDeformedSurface() {
        Load();
        MouthDogAI dog = MouthDogAI.Spawn();
        SkinnedMeshRenderer body = Bodies(dog.gameObject)[0];
        // Stretching one bone unevenly makes plain skinned normals tilt away from the surface. The
        // stub's BakeMesh doesn't correct for scale, so the match with recalculated normals must
        // come from what the plug-in did during the frame.
        body.bones[2].localScale = new Vector3(2, 1, 1);
        Engine.RunFrame();
        Mesh baked = new Mesh();
        body.BakeMesh(baked);
        Vector3[] skinned = baked.normals;
        baked.RecalculateNormals();
        for(int i = 0; i < skinned.Length; i++) {
            Assert.Equal(baked.normals[i].x, skinned[i].x, 1e-4);
            Assert.Equal(baked.normals[i].y, skinned[i].y, 1e-4);
            Assert.Equal(baked.normals[i].z, skinned[i].z, 1e-4);
        }
        // A dog skinned now copies the loaded body mesh, whose normals must still be the file's.
        GameObject other = MouthDogAI.Spawn().gameObject;
        StitchDog.ApplyTo(other);
        byte[] file = Asset("StitchBody0.mesh");
        Vector3[] copied = Bodies(other)[0].sharedMesh.normals;
        // Per vertex the file keeps 12 bytes of position before the normals, so the normals start
        // count × 12 bytes after the positions.
        int at = Positions(file) + copied.Length * 12;
        Assert.Equal(Enumerable.Range(0, copied.Length * 3).Select(i => BitConverter.ToSingle(file, at + i * 4)),
            copied.SelectMany(n => new[] { n.x, n.y, n.z }));
    }

    [Fact]
    public void ReloadRefusedWithLiveDogOrPeer() {
        Load();
        GameObject dog = Spawn();
        Assert.Throws<InvalidOperationException>(StitchDog.ReloadForPreview);
        // After this dog is gone, a connected player on StartOfRound alone must still make reload
        // throw.
        Object.Destroy(dog);
        new GameObject("StartOfRound").AddComponent<StartOfRound>().connectedPlayersAmount = 1;
        Assert.Throws<InvalidOperationException>(StitchDog.ReloadForPreview);
    }

    [Fact]
    public void ReloadTakesNewFilesAndKeepsCurrentOnBadFile() {
        // Without the normals' per-renderer copy, each body renderer holds the loaded mesh itself.
        Directory.CreateDirectory(Path.GetDirectoryName(Config));
        File.WriteAllText(Config, "[Appearance]\nCorrectSkinnedNormals = false\n");
        Load();
        Replace("Stitch.png", Asset("StitchFallback.png"));
        StitchDog.ReloadForPreview();
        GameObject dog = Spawn();
        SkinnedMeshRenderer[] bodies = Bodies(dog);
        Texture2D skin = BaseTexture(bodies[0]);
        // The fallback PNG is 2 pixels wide, which shows that the reload picked up the replaced
        // skin.
        Assert.Equal(2, skin.width);
        // Reload throws while a dog is alive, so this dog is removed first.
        Object.Destroy(dog);
        Replace("StitchBody1.mesh", new byte[] { 1, 2, 3 });
        Assert.Throws<InvalidDataException>(StitchDog.ReloadForPreview);
        SkinnedMeshRenderer[] next = Bodies(Spawn());
        for(int i = 0; i < 2; i++) {
            Assert.True(next[i].sharedMesh != null);
            // A reload that fails keeps the meshes and texture loaded before it, down to the same
            // objects.
            Assert.Same(bodies[i].sharedMesh, next[i].sharedMesh);
        }
        Assert.True(BaseTexture(next[0]) != null);
        Assert.Same(skin, BaseTexture(next[0]));
    }

    [Fact]
    public void BadPngIsRefused() {
        byte[] png = Asset("Stitch.png");
        var cases = new (byte[] data, string error)[] {
            (png.Take(32).ToArray(), "PNG file size is invalid"),
            (With(png, 1, (byte)'Q'), "Invalid PNG signature."),
            (With(png, 12, (byte)'J'), "Use a PNG with dimensions up to 4096 x 4096."),
            (With(png, 16, 0, 0, 0x13, 0x88), "Use a PNG with dimensions up to 4096 x 4096."),
            (With(png, 43, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF), "Unity could not decode the PNG."),
        };
        foreach(var (data, error) in cases) {
            Replace("Stitch.png", data);
            Load();
            Assert.Contains("Could not load the Stitch skin. The original dog will be used. " + error, log.ToString());
            Assert.Equal(0, Postfixes());
        }
    }

    [Fact]
    public void BadBodyFileIsRefused() {
        byte[] mesh = Asset("StitchBody0.mesh");
        // Count is the vertex count at offset 12. From the offsets the cases use, each vertex
        // occupies 64 bytes across five blocks: positions 12, normals 12, uv 8, weights 16 and
        // bone indexes 16. The triangles follow those blocks.
        int at = Positions(mesh), count = BitConverter.ToInt32(mesh, 12);
        var cases = new (byte[] data, string error)[] {
            (With(mesh, 0, (byte)'X'), "Invalid Stitch detail header."),
            (With(mesh, 8, 21), "Invalid Stitch detail counts."),
            (With(mesh, 20, 0), "Invalid bone name."),
            (With(mesh, at - 4, BitConverter.GetBytes(float.NaN)), "Non-finite detail coordinate."),
            (With(mesh, at + count * 32, BitConverter.GetBytes(2f)), "Invalid skin weights."),
            (With(mesh, at + count * 48, 22), "Invalid bone index."),
            (With(mesh, at + count * 64, (byte)count), "Invalid triangle index."),
            (mesh.Append((byte)0).ToArray(), "Unexpected detail bytes."),
        };
        foreach(var (data, error) in cases) {
            Replace("StitchBody0.mesh", data);
            Load();
            Assert.Contains("Could not load the Stitch skin. The original dog will be used. " + error, log.ToString());
            Assert.Equal(0, Postfixes());
        }
    }
}
