// Stand-in for the Unity engine with HDRP (UnityEngine, UnityEngine.Rendering,
// UnityEngine.Rendering.HighDefinition), which can't be had outside the game. It holds one scene of
// GameObjects and only the members the plug-in calls, doing what the engine does for them; nothing is
// drawn. Engine.RunFrame is the host's side: one call is one frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using N = System.Numerics;

namespace UnityEngine {
    public class Object {
        private bool destroyed;
        public virtual string name { get; set; } = "";
        // A destroyed object compares equal to null, as the engine's objects do.
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
        // Immediate here; the engine waits for the end of the frame, which no caller here can tell apart.
        public static void Destroy(Object obj) {
            if(obj is null || obj.destroyed) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }
        internal virtual void OnDestroyed() {}
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Scene.SelectMany(o => o.components).OfType<T>().ToArray();
        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }

    public sealed class GameObject : Object {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform { get; }
        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        // Awake runs inside AddComponent, as in the engine.
        public T AddComponent<T>() where T : Component, new() {
            T component = new T { gameObject = this };
            components.Add(component);
            Call(component, "Awake");
            return component;
        }
        /// <summary>
        /// includeInactive is ignored, as this stub has no inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.Tree().SelectMany(t => t.gameObject.components).OfType<T>().ToArray();
        internal override void OnDestroyed() {
            Scene.Remove(this);
            transform.SetParent(null, false);
            foreach(Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach(Component component in components.ToArray()) Destroy(component);
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal override void OnDestroyed() {
            gameObject.components.Remove(this);
            Call(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Component {
        internal bool started;
    }

    public static class Engine {
        // Start runs once before a behaviour's first LateUpdate, also for one added by another's Start.
        public static void RunFrame() {
            MonoBehaviour next;
            while((next = Object.FindObjectsOfType<MonoBehaviour>().FirstOrDefault(b => !b.started)) != null) {
                next.started = true;
                Object.Call(next, "Start");
            }
            foreach(MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>()) if(behaviour != null) Object.Call(behaviour, "LateUpdate");
        }
    }

    public sealed class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1, 1, 1);
        // The local values are kept, as the plug-in asks with worldPositionStays false.
        public void SetParent(Transform newParent, bool worldPositionStays) {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
        /// <summary>
        /// Rotation is not part of this stub's Transform, unlike Unity, whose matrix is built from
        /// translation, rotation and scale.
        /// </summary>
        public Matrix4x4 localToWorldMatrix => (parent is null ? Matrix4x4.identity : parent.localToWorldMatrix)
            * Matrix4x4.Translate(localPosition) * Matrix4x4.Scale(localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        internal IEnumerable<Transform> Tree() => new[] { this }.Concat(children.SelectMany(c => c.Tree()));
    }

    public class Renderer : Component {
        private Dictionary<int, object> block = new Dictionary<int, object>();
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.values = new Dictionary<int, object>(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new Dictionary<int, object>(properties.values);
    }

    public sealed class MeshRenderer : Renderer {}

    public sealed class SkinnedMeshRenderer : Renderer {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public SkinQuality quality;
        public Bounds localBounds;
        // Skins positions and normals into the renderer's space by the bones' current matrices, blended by
        // the weights, as the engine draws them; the normals are not corrected for scale.
        public void BakeMesh(Mesh mesh) {
            Mesh source = sharedMesh;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            N.Matrix4x4[] skin = bones.Select((bone, i) => (toLocal * bone.localToWorldMatrix * source.bindposes[i]).n).ToArray();
            mesh.vertices = new Vector3[source.vertices.Length];
            mesh.normals = new Vector3[source.vertices.Length];
            for(int i = 0; i < source.vertices.Length; i++) {
                BoneWeight w = source.boneWeights[i];
                Matrix4x4 blended = new Matrix4x4(skin[w.boneIndex0] * w.weight0 + skin[w.boneIndex1] * w.weight1
                    + skin[w.boneIndex2] * w.weight2 + skin[w.boneIndex3] * w.weight3);
                mesh.vertices[i] = blended.MultiplyPoint3x4(source.vertices[i]);
                mesh.normals[i] = blended.MultiplyVector(source.normals[i]).normalized;
            }
            mesh.uv = source.uv;
            mesh.triangles = source.triangles;
        }
    }

    public struct LOD {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component {
        private LOD[] levels = new LOD[0];
        // Copies both ways, as the engine does: a change reaches the group only through SetLODs.
        public LOD[] GetLODs() => Copy(levels);
        public void SetLODs(LOD[] lods) => levels = Copy(lods);
        private static LOD[] Copy(LOD[] lods) => lods.Select(l => new LOD { renderers = (Renderer[])l.renderers.Clone() }).ToArray();
    }

    public sealed class Mesh : Object {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public Matrix4x4[] bindposes;
        public BoneWeight[] boneWeights;
        public int[] triangles;
        public Bounds bounds;
        public void RecalculateBounds() => bounds = new Bounds { min = vertices.Aggregate(Vector3.Min), max = vertices.Aggregate(Vector3.Max) };
        // Tangents serve only the drawing, which doesn't happen here.
        public void RecalculateTangents() {}
        // Area-weighted: each face's cross product, twice its area long, is summed into its three corners.
        public void RecalculateNormals() {
            N.Vector3[] sums = new N.Vector3[vertices.Length];
            for(int i = 0; i < triangles.Length; i += 3) {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                N.Vector3 face = N.Vector3.Cross((N.Vector3)vertices[b] - vertices[a], (N.Vector3)vertices[c] - vertices[a]);
                sums[a] += face; sums[b] += face; sums[c] += face;
            }
            normals = sums.Select(s => ((Vector3)s).normalized).ToArray();
        }
    }

    public sealed class Shader : Object {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
    }

    public sealed class Material : Object {
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        internal Material(string name) { this.name = name; }
        public Material(Material source) {
            name = source.name;
            values = new Dictionary<int, object>(source.values);
        }
        /// <summary>
        /// This gives true only for a property a setter has already stored, unlike Unity, which
        /// answers from the material's shader.
        /// </summary>
        public bool HasProperty(int id) => values.ContainsKey(id);
        public void SetTexture(int id, Texture2D texture) => values[id] = texture;
        public void SetTexture(string property, Texture2D texture) => values[Shader.PropertyToID(property)] = texture;
        public Texture2D GetTexture(string property) => values.TryGetValue(Shader.PropertyToID(property), out object value) ? value as Texture2D : null;
        public void SetColor(string property, Color color) => values[Shader.PropertyToID(property)] = color;
        public void SetFloat(string property, float value) => values[Shader.PropertyToID(property)] = value;
        // Keywords choose shader variants, and nothing is drawn here.
        public void EnableKeyword(string keyword) {}
    }

    public sealed class MaterialPropertyBlock {
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetTexture(int id, Texture2D texture) => values[id] = texture;
        public void SetTexture(string property, Texture2D texture) => values[Shader.PropertyToID(property)] = texture;
        public Texture2D GetTexture(string property) => values.TryGetValue(Shader.PropertyToID(property), out object value) ? value as Texture2D : null;
    }

    public sealed class Texture2D : Object {
        private static Texture2D white;
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        /// <summary>
        /// Format, mip chain and the linear flag are dropped, and only the size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) {
            this.width = width;
            this.height = height;
        }
        public static Texture2D whiteTexture => white ?? (white = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "UnityWhite" });
        // Takes the size from IHDR and inflates the IDAT data, whose length must fit that size: a filter
        // byte and the packed pixels per row. The pixels are not kept, as nothing draws them.
        public bool LoadImage(byte[] data, bool markNonReadable) {
            int w = 0, h = 0, bits = 0;
            MemoryStream packed = new MemoryStream(), pixels = new MemoryStream();
            try {
                for(int at = 8; at + 8 <= data.Length;) {
                    int length = BigEndian(data, at);
                    string type = Encoding.ASCII.GetString(data, at + 4, 4);
                    if(type == "IHDR") {
                        w = BigEndian(data, at + 8);
                        h = BigEndian(data, at + 12);
                        bits = data[at + 16] * new[] { 1, 0, 3, 1, 2, 0, 4 }[data[at + 17]];
                    }
                    if(type == "IDAT") packed.Write(data, at + 8, length);
                    at += length + 12;
                }
                // The first two bytes are the zlib header around the deflate data.
                packed.Position = 2;
                using(DeflateStream inflate = new DeflateStream(packed, CompressionMode.Decompress)) inflate.CopyTo(pixels);
            } catch(Exception e) when(e is InvalidDataException || e is ArgumentException || e is IndexOutOfRangeException) {
                return false;
            }
            if(w <= 0 || h <= 0 || pixels.Length != h * (1 + ((long)w * bits + 7) / 8)) return false;
            width = w;
            height = h;
            return true;
        }
        private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
    }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3 normalized { get { N.Vector3 v = this; return v.Length() > 1e-5f ? v / v.Length() : default; } }
        public static Vector3 Min(Vector3 a, Vector3 b) => N.Vector3.Min(a, b);
        public static Vector3 Max(Vector3 a, Vector3 b) => N.Vector3.Max(a, b);
        public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    // Held transposed, in System.Numerics' row-vector form, which then does the arithmetic.
    public struct Matrix4x4 {
        internal N.Matrix4x4 n;
        internal Matrix4x4(N.Matrix4x4 n) { this.n = n; }
        public static Matrix4x4 identity => new Matrix4x4(N.Matrix4x4.Identity);
        public float this[int row, int column] {
            get => MemoryMarshal.CreateSpan(ref n.M11, 16)[column * 4 + row];
            set => MemoryMarshal.CreateSpan(ref n.M11, 16)[column * 4 + row] = value;
        }
        public Matrix4x4 inverse { get { N.Matrix4x4.Invert(n, out N.Matrix4x4 result); return new Matrix4x4(result); } }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.n * a.n);
        public Vector3 MultiplyPoint3x4(Vector3 point) => N.Vector3.Transform(point, n);
        public Vector3 MultiplyVector(Vector3 vector) => N.Vector3.TransformNormal(vector, n);
        public static Matrix4x4 Translate(Vector3 vector) => new Matrix4x4(N.Matrix4x4.CreateTranslation(vector));
        public static Matrix4x4 Scale(Vector3 vector) => new Matrix4x4(N.Matrix4x4.CreateScale(vector));
    }

    public struct BoneWeight {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public struct Bounds {
        public Vector3 min, max;
        public void Encapsulate(Bounds bounds) {
            min = Vector3.Min(min, bounds.min);
            max = Vector3.Max(max, bounds.max);
        }
    }

    public static class Mathf {
        public static float Abs(float value) => Math.Abs(value);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }
}

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Rendering.HighDefinition {
    public static class HDMaterial {
        // HDRP would rebuild the keywords and passes here for drawing, which doesn't happen in this stand-in.
        public static bool ValidateMaterial(Material material) => true;
    }
}
