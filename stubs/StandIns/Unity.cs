/*
 * Stand-in for UnityEngine (and UnityEngine.Rendering / UnityEngine.Networking): only the types and
 * members that the mod calls, with plain maths and an object hierarchy, so the mod can run here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SkiaSharp;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 one => new(1f, 1f);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector2Int v) => new(v.x, v.y);
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var n = axis.normalized;
            var half = angle * Mathf.Deg2Rad * 0.5f;
            var s = MathF.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
        }

        /// <summary>Rotation whose forward (z) axis is the given direction; up breaks the roll.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized;
            var r = Vector3.Cross(up, f);
            if (r.sqrMagnitude < 1e-6f)
                r = Vector3.Cross(new Vector3(1f, 0f, 0f) * -1f, f).sqrMagnitude < 1e-6f ? new Vector3(1f, 0f, 0f) : Vector3.Cross(new Vector3(0f, 0f, -1f), f);
            r = r.normalized;
            var u = Vector3.Cross(f, r);
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            var trace = m00 + m11 + m22;
            if (trace > 0f)
            {
                var s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                var s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                var s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            var s2 = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new Quaternion((m02 + m20) / s2, (m12 + m21) / s2, 0.25f * s2, (m10 - m01) / s2);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color cyan => new(0f, 1f, 1f);
        public static Color yellow => new(1f, 0.92f, 0.016f);
        public static Color green => new(0f, 1f, 0f);
        public static Color blue => new(0f, 0f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Random
    {
        private static readonly System.Random Source = new();
        /// <summary>
        /// Returns values from min up to but not including max, since NextDouble stays below 1,
        /// whereas Unity's float Range can also return max itself.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
    }

    /// <summary>The host's clock: StandInEngine.Frame advances it.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum Space { World, Self }
    public enum PrimitiveType { Cube }
    public enum TextureFormat { RGBA32, RGB24 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum StereoTargetEyeMask { None, Both = 3 }

    [Flags]
    public enum HideFlags { None = 0, DontSave = 52, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        internal bool Destroyed;
        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        /// <summary>Marks the object destroyed at once; destroyed objects compare equal to null.</summary>
        public static void Destroy(Object? obj)
        {
            // Unity finishes destroying an object only after the current Update loop. Here
            // OnDestroyed runs at once, and no component is sent an OnDestroy message.
            if (obj is not null && !obj.Destroyed)
                obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() => Destroyed = true;
        private static bool Alive(Object? o) => o is not null && !o.Destroyed;
        public static implicit operator bool(Object? o) => Alive(o);
        public static bool operator ==(Object? a, Object? b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        private readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            _components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        internal bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        internal IReadOnlyList<Component> Components => _components;

        /// <summary>
        /// Only the flag changes here. Unity would also call OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>MonoBehaviours are built through their (IntPtr) constructor, as Il2CppInterop does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var pointerCtor = typeof(T).GetConstructor(flags, new[] { typeof(IntPtr) });
            var component = pointerCtor != null
                ? (T)pointerCtor.Invoke(new object[] { IntPtr.Zero })
                : (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
            // Unity runs Awake and OnEnable on a newly added behaviour before AddComponent
            // returns, but this stub calls neither.
            component.Attach(this);
            _components.Add(component);
            return component;
        }

        public T? GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault(c => !c.Destroyed);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            // Unity's primitive also gets a MeshFilter holding the cube mesh. Here only the
            // renderer and the box collider are added.
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }

        internal void Remove(Component component) => _components.Remove(component);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            All.Remove(this);
            foreach (var component in _components.ToList())
                component.Destroyed = true;
            foreach (var child in transform.Children.ToList())
                Destroy(child.gameObject);
            transform.SetParent(null, true);
        }
    }

    public class Component : Object
    {
        private GameObject? _gameObject;
        public GameObject gameObject => _gameObject!;
        public Transform transform => gameObject.transform;
        internal void Attach(GameObject owner) => _gameObject = owner;

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            _gameObject?.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer)
        {
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform? parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        private Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set => localPosition = parent is null ? value : InverseScale(Quaternion.Inverse(parent.rotation) * (value - parent.position), parent.lossyScale);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        internal Vector3 InverseTransformPoint(Vector3 point) => InverseScale(Quaternion.Inverse(rotation) * (point - position), lossyScale);

        private static Vector3 InverseScale(Vector3 v, Vector3 s) => new(v.x / s.x, v.y / s.y, v.z / s.z);

        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            var (worldPosition, worldRotation) = (position, rotation);
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
                SetPositionAndRotation(worldPosition, worldRotation);
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            var turn = Quaternion.AngleAxis(angle, axis);
            rotation = relativeTo == Space.World ? turn * rotation : rotation * turn;
        }

        public bool IsChildOf(Transform other)
        {
            for (var current = this; current is not null; current = current.parent)
            {
                if (ReferenceEquals(current, other))
                    return true;
            }
            return false;
        }
    }

    public class Renderer : Component
    {
        public Material? material { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite? sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }

        public Rigidbody? attachedRigidbody
        {
            get
            {
                for (var current = transform; current is not null; current = current.parent)
                {
                    var body = current.gameObject.GetComponent<Rigidbody>();
                    if (body)
                        return body;
                }
                return null;
            }
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class Rigidbody : Component
    {
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Every name gives a new shader here, whereas Unity's Shader.Find returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader? Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object?> _properties = new();
        public Material(Shader shader) => name = shader.name;
        public Texture? mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// Named values are kept apart from mainTexture and color. Setting the main texture by its
        /// property name here leaves mainTexture unchanged, which it does not do in Unity.
        /// </summary>
        public void SetTexture(string property, Texture? texture) => _properties[property] = texture;
        public void SetColor(string property, Color value) => _properties[property] = value;
    }

    public class Texture : Object
    {
        internal Color[] Pixels = Array.Empty<Color>();
        public int width { get; protected set; }
        public int height { get; protected set; }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            Pixels = new Color[newWidth * newHeight];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
                Pixels[y * width + x] = color;
        }

        /// <summary>Copies from RenderTexture.active, as the GPU read-back does.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture, Unity reads from the screen, but this stub throws.
            var active = RenderTexture.active ?? throw new InvalidOperationException("No active render texture.");
            for (var y = 0; y < (int)source.height; y++)
            {
                for (var x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, active.Pixels[((int)source.y + y) * active.width + (int)source.x + x]);
            }
        }

        /// <summary>
        /// This body is empty. In Unity, Apply uploads the changed pixels to the GPU; here SetPixel
        /// already writes the only copy.
        /// </summary>
        public void Apply()
        {
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) => Resize(width, height);
        public static RenderTexture? active { get; set; }

        /// <summary>
        /// This body is empty, so the pixels stay allocated, whereas Unity frees the texture's GPU
        /// memory.
        /// </summary>
        public void Release()
        {
        }
    }

    /// <summary>Image decoding and JPEG encoding, handed on to SkiaSharp. Row 0 is the bottom row, as in Unity.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            // Unity answers false for bytes it can't decode; SKBitmap.Decode would throw on them.
            using var codec = SKCodec.Create(new SKMemoryStream(data));
            using var bitmap = codec == null ? null : SKBitmap.Decode(codec);
            if (bitmap == null)
                return false;
            texture.Resize(bitmap.Width, bitmap.Height);
            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var c = bitmap.GetPixel(x, bitmap.Height - 1 - y);
                    texture.SetPixel(x, y, new Color(c.Red / 255f, c.Green / 255f, c.Blue / 255f, c.Alpha / 255f));
                }
            }
            return true;
        }

        public static byte[] EncodeToJPG(Texture2D texture, int quality)
        {
            using var bitmap = new SKBitmap(texture.width, texture.height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            for (var y = 0; y < texture.height; y++)
            {
                for (var x = 0; x < texture.width; x++)
                {
                    var c = texture.Pixels[y * texture.width + x];
                    bitmap.SetPixel(x, texture.height - 1 - y, new SKColor(ToByte(c.r), ToByte(c.g), ToByte(c.b), 255));
                }
            }
            using var encoded = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality);
            return encoded.ToArray();
        }

        private static byte ToByte(float value) => (byte)Math.Clamp((int)(value * 255f), 0, 255);
    }

    public sealed class Sprite : Object
    {
        public Texture2D? texture { get; private set; }

        /// <summary>
        /// The rect, pivot and pixelsPerUnit are ignored, and the sprite keeps only the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
    }

    /// <summary>Renderer stand-in: Render fills the target texture with a sky gradient.</summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// This is always null, whereas Unity returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera? main => null;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = ~0;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f);
        public float aspect { get; set; } = 1f;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public RenderTexture? targetTexture { get; set; }

        /// <summary>
        /// The scene, the transform, cullingMask, clearFlags and the projection settings play no
        /// part here. Each row is backgroundColor lightened by up to 0.3 per channel from bottom to
        /// top, so the default red of 0.19 becomes 0.49 on the top row.
        /// </summary>
        public void Render()
        {
            var target = targetTexture;
            if (target == null)
                return;
            for (var y = 0; y < target.height; y++)
            {
                var t = y / (float)Math.Max(1, target.height - 1);
                var c = new Color(backgroundColor.r + t * 0.3f, backgroundColor.g + t * 0.3f, backgroundColor.b + t * 0.3f);
                for (var x = 0; x < target.width; x++)
                    target.Pixels[y * target.width + x] = c;
            }
        }
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        internal float[] Data = Array.Empty<float>();

        /// <summary>
        /// offsetSamples is ignored. Data is replaced by a copy that starts at sample 0 and is only
        /// as long as the given array, whereas Unity writes the samples from the offset into a clip
        /// of unchanged length.
        /// </summary>
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data.Length > samples * channels)
                return false;
            Data = Enumerable.Range(0, data.Length).Select(i => data[i]).ToArray();
            return true;
        }
    }

    /// <summary>No audio device here: a played clip is printed.</summary>
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioClip? clip { get; set; }
        /// <summary>
        /// volumeScale and volume are ignored, and only the clip's name is printed.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => Console.WriteLine($"[audio] {clip.name}");
    }

    public static class Application
    {
        /// <summary>
        /// Prints the address instead of opening it in a browser as Unity does.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine($"[browser] {url}");
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame
    {
    }

    /// <summary>
    /// The engine loop that the host drives: advances the clock, fires trigger enter/exit between
    /// trigger boxes and rigidbody colliders, runs the mod's update and then its coroutines.
    /// </summary>
    public static class StandInEngine
    {
        private static HashSet<(Collider Trigger, Collider Other)> _touching = new();

        public static void Frame(float deltaTime, Action update)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            StepTriggers();
            update();
            MelonLoader.MelonCoroutines.Tick(endOfFrame: false);
            MelonLoader.MelonCoroutines.Tick(endOfFrame: true);
        }

        private static void StepTriggers()
        {
            var colliders = GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<Collider>()).ToList();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var trigger in colliders.OfType<BoxCollider>().Where(c => c.isTrigger))
            {
                foreach (var other in colliders.Where(c => !c.isTrigger && c.attachedRigidbody))
                {
                    // Only the other collider's transform position is tested against the trigger
                    // box. A collider whose shape overlaps the box but whose position stays
                    // outside it never counts, unlike in Unity's physics.
                    var local = trigger.transform.InverseTransformPoint(other.transform.position);
                    var half = trigger.size * 0.5f;
                    if (Math.Abs(local.x) <= half.x && Math.Abs(local.y) <= half.y && Math.Abs(local.z) <= half.z)
                        now.Add((trigger, other));
                }
            }
            foreach (var pair in now.Where(p => !_touching.Contains(p)))
                Send(pair.Item1, "OnTriggerEnter", pair.Item2);
            foreach (var pair in _touching.Where(p => !now.Contains(p) && p.Trigger))
                Send(pair.Trigger, "OnTriggerExit", pair.Other);
            _touching = now;
        }

        private static void Send(Collider trigger, string message, Collider other)
        {
            // The message goes only to components on the trigger's own object that have a method
            // of that name taking a Collider. Unity also sends it to the other collider's object.
            foreach (var component in trigger.gameObject.Components.ToList())
            {
                var method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, new[] { typeof(Collider) });
                method?.Invoke(component, new object[] { other });
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation
    {
        internal Task? Task;
        public bool isDone => Task?.IsCompleted ?? true;
    }

    public sealed class DownloadHandler
    {
        public byte[] data { get; internal set; } = Array.Empty<byte>();
        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    /// <summary>Does a real HTTP GET through HttpClient; Dispose lets go of the downloaded bytes.</summary>
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new();
        private readonly string _url;
        private UnityWebRequest(string url) => _url = url;

        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string? error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new();

        public static UnityWebRequest Get(string url) => new(url);

        public void Dispose() => downloadHandler.data = Array.Empty<byte>();

        public UnityWebRequestAsyncOperation SendWebRequest() => new() { Task = Send() };

        private async Task Send()
        {
            try
            {
                using var cancel = new System.Threading.CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : System.Threading.Timeout.InfiniteTimeSpan);
                using var response = await Client.GetAsync(_url, cancel.Token);
                responseCode = (long)response.StatusCode;
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (!response.IsSuccessStatusCode)
                    error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
        }
    }
}
