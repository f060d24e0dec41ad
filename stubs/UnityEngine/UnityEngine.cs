// Stand-in for the Unity engine (UnityEngine.dll), not Unity and no renderer: transform math without
// scale, components, their messages and a frame loop, skinning in BakeMesh, PNG through BigGustave; only
// what the mod and the host call. Application.Step, with which a host runs frames, is not Unity's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BigGustave;
using N = System.Numerics;

namespace UnityEngine;

public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } public float magnitude => new N.Vector2(x, y).Length(); }

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => default; public static Vector3 up => N.Vector3.UnitY;
    public float magnitude => ((N.Vector3)this).Length();
    public static Vector3 operator +(Vector3 a, Vector3 b) => N.Vector3.Add(a, b);
    public static Vector3 operator -(Vector3 a, Vector3 b) => N.Vector3.Subtract(a, b);
    public static Vector3 operator *(Vector3 a, float d) => N.Vector3.Multiply(a, d);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => N.Vector3.Lerp(a, b, Mathf.Clamp01(t));
    public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
    public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static implicit operator N.Quaternion(Quaternion q) => new N.Quaternion(q.x, q.y, q.z, q.w);
    public static implicit operator Quaternion(N.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    // System.Numerics' product is Unity's: a * b turns by b first.
    public static Quaternion operator *(Quaternion a, Quaternion b) => N.Quaternion.Multiply(a, b);
    public static Vector3 operator *(Quaternion q, Vector3 v) => N.Vector3.Transform(v, q);
    public static Quaternion Euler(Vector3 angles) => Euler(angles.x, angles.y, angles.z);
    public static Quaternion Euler(float x, float y, float z) => N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad);
    public static Quaternion AngleAxis(float angle, Vector3 axis) => N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis), angle * Mathf.Deg2Rad);
    public static Quaternion Inverse(Quaternion q) => N.Quaternion.Inverse(q);
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => N.Quaternion.Slerp(a, b, Mathf.Clamp01(t));
    public static float Angle(Quaternion a, Quaternion b) => (float)Math.Acos(Mathf.Min(Mathf.Abs(N.Quaternion.Dot(a, b)), 1f)) * 2f * Mathf.Rad2Deg;
    /// <summary>
    /// A zero forward gives NaN components here, whereas Unity logs a message and returns the
    /// identity.
    /// </summary>
    public static Quaternion LookRotation(Vector3 forward)
    {
        // The basis is built here: CreateLookAt and CreateWorld look down -Z.
        var f = N.Vector3.Normalize(forward); var r = N.Vector3.Normalize(N.Vector3.Cross(N.Vector3.UnitY, f)); var u = N.Vector3.Cross(f, r);
        return N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(r.X, r.Y, r.Z, 0f, u.X, u.Y, u.Z, 0f, f.X, f.Y, f.Z, 0f, 0f, 0f, 0f, 1f));
    }
}

// Kept as System.Numerics' transposed store, which acts on row vectors: Unity's a * b is b * a here.
public struct Matrix4x4
{
    internal N.Matrix4x4 m;
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = b.m * a.m };
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; } public static Color white => new Color(1f, 1f, 1f);
}

public struct Rect { public float x, y, width, height; public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; } }

public struct Bounds
{
    public Vector3 center, size;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 min => center - size * .5f; public Vector3 max => center + size * .5f;
    public void Encapsulate(Bounds other) => this = Between(N.Vector3.Min(min, other.min), N.Vector3.Max(max, other.max));
    internal static Bounds Between(Vector3 min, Vector3 max) => new Bounds((min + max) * .5f, max - min);
    public override string ToString() => "Center: " + center + ", Size: " + size;
}

public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

public static class Mathf
{
    public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
    public static float Abs(float f) => Math.Abs(f); public static float Min(float a, float b) => Math.Min(a, b); public static float Max(float a, float b) => Math.Max(a, b);
    public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value)); public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static float Exp(float f) => (float)Math.Exp(f); public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f); public static float Asin(float f) => (float)Math.Asin(f); public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
}

// Unity's values, so a build against this stand-in means the same in the game.
public enum PrimitiveType { Capsule = 1 }
public enum SkinQuality { Bone4 = 4 }
public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
public enum FilterMode { Point = 0 }
public enum TextureWrapMode { Repeat = 0 }
public enum LightType { Spot = 0, Directional = 1 }
public enum CameraClearFlags { SolidColor = 2 }
public enum RenderingPath { Forward = 1 }
public enum RenderTextureFormat { ARGB32 = 0 }
public enum TextAnchor { LowerCenter = 7 }

public class Object
{
    private string objectName;
    internal bool destroyed;
    /// <summary>
    /// Setting name on a component only stores a field that is never read back, whereas Unity
    /// renames the component's GameObject.
    /// </summary>
    public string name { get => this is Component c ? c.gameObject.name : objectName; set => objectName = value; }
    public static implicit operator bool(Object o) => o != null && !o.destroyed;
    // As in Unity, the object goes at the end of the frame.
    public static void Destroy(Object o) { if (o != null) Application.doomed.Enqueue(o); }
    public static T[] FindObjectsOfType<T>() where T : Object =>
        Application.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
    internal virtual void Kill() => destroyed = true;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    public GameObject(string name) { this.name = name; transform = Add(new Transform()); Application.objects.Add(this); }
    public Transform transform { get; }
    /// <summary>
    /// This stub accepts any tag string, unlike Unity, which throws for a tag that is not defined.
    /// </summary>
    public int layer; public string tag = "Untagged";
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// This stub only sets the flag: Unity also sends OnEnable or OnDisable, and Awake on first
    /// activation.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;
    /// <summary>
    /// This stub adds only a plain Collider, while Unity's capsule also gets a MeshFilter, a
    /// MeshRenderer and a CapsuleCollider.
    /// </summary>
    public static GameObject CreatePrimitive(PrimitiveType type) { var primitive = new GameObject(type.ToString()); primitive.AddComponent<Collider>(); return primitive; }
    /// <summary>
    /// Here Awake is sent even on an inactive object and no OnEnable follows, while Unity waits
    /// until the object is active and then sends Awake and OnEnable.
    /// </summary>
    public T AddComponent<T>() where T : Component, new() { var c = Add(new T()); (c as MonoBehaviour)?.Message("Awake"); return c; }
    private T Add<T>(T c) where T : Component { c.gameObject = this; components.Add(c); return c; }
    public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(o => o.components.OfType<T>()).ToArray();
    private IEnumerable<GameObject> Tree(bool includeInactive) => includeInactive || activeInHierarchy
        ? transform.children.SelectMany(c => c.gameObject.Tree(includeInactive)).Prepend(this) : Enumerable.Empty<GameObject>();
    internal override void Kill()
    {
        base.Kill(); Application.objects.Remove(this); transform.parent?.children.Remove(transform);
        foreach (var c in components.ToList()) c.Kill();
        foreach (var child in transform.children.ToList()) child.gameObject.Kill();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    internal override void Kill() { base.Kill(); gameObject.components.Remove(this); }
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new List<Transform>();
    public Transform parent { get; private set; }
    public Vector3 localPosition; public Quaternion localRotation = N.Quaternion.Identity;
    public Vector3 position
    {
        get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }
    public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
    public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
    public Matrix4x4 localToWorldMatrix => new Matrix4x4 { m = N.Matrix4x4.CreateFromQuaternion(rotation) * N.Matrix4x4.CreateTranslation(position) };
    public Matrix4x4 worldToLocalMatrix { get { N.Matrix4x4.Invert(localToWorldMatrix.m, out var inverse); return new Matrix4x4 { m = inverse }; } }
    public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
    public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        var (oldPosition, oldRotation) = (position, rotation);
        parent?.children.Remove(this); parent = newParent; newParent?.children.Add(this);
        if (worldPositionStays) { position = oldPosition; rotation = oldRotation; }
    }
}

public class Behaviour : Component { public bool enabled = true; }

public class MonoBehaviour : Behaviour
{
    internal bool started;
    internal object Message(string name)
    {
        var method = GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        try { return method?.Invoke(this, null); }
        // As in Unity, an exception in a message is logged and the frame goes on.
        catch (TargetInvocationException exception) { Debug.LogError(exception.InnerException); return null; }
    }
    internal override void Kill() { base.Kill(); Message("OnDestroy"); }
}

public sealed class WaitForSecondsRealtime { internal readonly float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }

public static class Time { public static float deltaTime; }

public static class Debug { public static void Log(object message) => Console.WriteLine(message); public static void LogError(object message) => Log(message); }

public static class Application
{
    internal static readonly List<GameObject> objects = new List<GameObject>();
    internal static readonly Queue<Object> doomed = new Queue<Object>();
    private static readonly List<(MonoBehaviour owner, IEnumerator routine, double resume)> routines = new List<(MonoBehaviour, IEnumerator, double)>();
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static bool quitting;
    // A game's data folder lies in the game's folder; here that is the working directory.
    public static string dataPath => System.IO.Path.Combine(Environment.CurrentDirectory, "Data");
    public static void Quit() => quitting = true;

    // Not Unity's: runs one frame (Start before a behaviour's first Update, Update, coroutines,
    // LateUpdate, then the destroyed objects) and answers false when Application.Quit was called.
    public static bool Step(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        foreach (var behaviour in Behaviours())
        {
            if (!behaviour.started) { behaviour.started = true; if (behaviour.Message("Start") is IEnumerator routine) Resume(behaviour, routine); }
            behaviour.Message("Update");
        }
        // A routine started in Start this frame that yields null, or waits less time than has
        // already passed, resumes in this same frame, since its resume time is already due. In
        // Unity it would resume in the next frame.
        foreach (var waiting in routines.ToList())
            if (!waiting.owner) routines.Remove(waiting);
            else if (waiting.resume <= clock.Elapsed.TotalSeconds) { routines.Remove(waiting); Resume(waiting.owner, waiting.routine); }
        foreach (var behaviour in Behaviours()) behaviour.Message("LateUpdate");
        // OnDestroy may destroy more objects, which go in this frame too.
        while (doomed.Count > 0) { var o = doomed.Dequeue(); if (!o.destroyed) o.Kill(); }
        bool running = !quitting; quitting = false; return running;
    }

    private static List<MonoBehaviour> Behaviours() => Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToList();
    private static void Resume(MonoBehaviour owner, IEnumerator routine)
    {
        // Any yielded value other than WaitForSecondsRealtime, a nested IEnumerator included,
        // counts as no wait. Unity would run a nested IEnumerator to its end first.
        try { if (routine.MoveNext()) routines.Add((owner, routine, clock.Elapsed.TotalSeconds + ((routine.Current as WaitForSecondsRealtime)?.seconds ?? 0f))); }
        catch (Exception exception) { Debug.LogError(exception); }
    }
}

public sealed class Camera : Behaviour
{
    public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    public int cullingMask; public CameraClearFlags clearFlags; public Color backgroundColor; public bool orthographic;
    public float orthographicSize, nearClipPlane, farClipPlane; public RenderingPath renderingPath; public RenderTexture targetTexture;
    // No renderer: the target is only cleared to the background colour.
    public void Render() { if (targetTexture != null) for (int i = 0; i < targetTexture.pixels.Length; i++) targetTexture.pixels[i] = backgroundColor; }
}

public sealed class Light : Behaviour { public LightType type; public float intensity; public int cullingMask; }

public sealed class TextMesh : Component { public string text; public TextAnchor anchor; public float characterSize; }

public class Collider : Component { }

/// <summary>
/// This stub always returns a new Shader, even for a name that matches no shader, for which Unity
/// returns null.
/// </summary>
public sealed class Shader : Object { public static Shader Find(string name) => new Shader { name = name }; }

public sealed class Material : Object
{
    public Material(Shader shader) { }
    public Texture mainTexture; public Color color;
    // No renderer, so the shader has no properties and keywords change nothing.
    public bool HasProperty(string property) => false;
    public void SetFloat(string property, float value) { }
    public void EnableKeyword(string keyword) { }
}

// Pixels are kept as in Unity, rows bottom-up; PNG rows run top-down.
public class Texture : Object
{
    internal Color[] pixels;
    internal Texture(int width, int height) => Resize(width, height);
    public int width, height;
    public FilterMode filterMode; public TextureWrapMode wrapMode;
    internal void Resize(int newWidth, int newHeight) { width = newWidth; height = newHeight; pixels = new Color[width * height]; }
}

public sealed class RenderTexture : Texture
{
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height) { }
    public static RenderTexture active; public void Release() { }
}

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }
    public bool LoadImage(byte[] data, bool markNonReadable)
    {
        // No renderer samples the texture, so only its size is taken from the image.
        try { var png = Png.Open(data); Resize(png.Width, png.Height); return true; } catch (Exception) { return false; }
    }
    public void ReadPixels(Rect source, int destX, int destY)
    {
        var from = RenderTexture.active;
        for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++)
            pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
    }
    public void Apply() { }
    public byte[] EncodeToPNG()
    {
        // Alpha is dropped even for an RGBA32 texture, whereas Unity's PNG keeps it.
        var png = PngBuilder.Create(width, height, false);
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        { var c = pixels[y * width + x]; png.SetPixel(Byte(c.r), Byte(c.g), Byte(c.b), x, height - 1 - y); }
        return png.Save();
    }
    private static byte Byte(float channel) => (byte)Math.Round(Mathf.Clamp01(channel) * 255f);
}

public sealed class Mesh : Object
{
    public Vector3[] vertices, normals; public Vector2[] uv; public int[] triangles; public BoneWeight[] boneWeights; public Matrix4x4[] bindposes; public Bounds bounds;
    public void RecalculateBounds() => bounds = Bounds.Between(vertices.Aggregate((a, v) => N.Vector3.Min(a, v)), vertices.Aggregate((a, v) => N.Vector3.Max(a, v)));
}

public sealed class SkinnedMeshRenderer : Component
{
    public Mesh sharedMesh; public Transform[] bones; public Transform rootBone; public SkinQuality quality; public Bounds localBounds; public Material sharedMaterial;
    // Skins the shared mesh in its bones' current pose into this renderer's own space, in new arrays.
    public void BakeMesh(Mesh mesh)
    {
        var toLocal = transform.worldToLocalMatrix;
        var skin = bones.Select((bone, i) => (toLocal * bone.localToWorldMatrix * sharedMesh.bindposes[i]).m).ToArray();
        // Only vertices and triangles are written, so the target mesh's normals and uv keep
        // whatever they held, whereas Unity's BakeMesh fills those channels too.
        mesh.vertices = sharedMesh.vertices.Select((v, i) =>
        {
            var w = sharedMesh.boneWeights[i];
            return (Vector3)(N.Vector3.Transform(v, skin[w.boneIndex0]) * w.weight0 + N.Vector3.Transform(v, skin[w.boneIndex1]) * w.weight1 +
                N.Vector3.Transform(v, skin[w.boneIndex2]) * w.weight2 + N.Vector3.Transform(v, skin[w.boneIndex3]) * w.weight3);
        }).ToArray();
        mesh.triangles = (int[])sharedMesh.triangles.Clone();
    }
}

public static class RenderSettings { public static Rendering.AmbientMode ambientMode; public static Color ambientLight; }
