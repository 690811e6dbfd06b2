/*
 * Manages one placeable photo camera marker for a VR player. The marker is set 1.25 units in front
 * of the head facing back at it, can be pinned to the right hand each frame, and is hidden while
 * the enable callback returns false. Capture is a Unity coroutine: it counts down, hides the
 * orange direction cube, plays the shutter, renders a 256-pixel square from the marker's pose with
 * a temporary camera, and lowers JPEG quality until the bytes fit 150 KB. The file is named from
 * the metadata's GUID, and that metadata object gets the file name, size and pose. LoadAssets has
 * to run before a camera is placed for the marker to show its icon.
 */
using System;
using System.IO;
using System.Reflection;
using BoneLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace TemporalEchoes;

internal sealed class PhotoEchoController
{
    private const string CameraIconResource = "TemporalEchoes.Assets.echo-camera-simple.png";
    private const string ShutterSoundResource = "TemporalEchoes.Assets.CameraShot.wav";
    /// <summary>
    /// Width and height, in pixels, of the square render texture that each capture reads back.
    /// </summary>
    private const int PhotoSize = 256;
    /// <summary>
    /// Upper bound on the encoded JPEG: 150 × 1024 = 153,600 bytes.
    /// </summary>
    private const int MaxPhotoBytes = 150 * 1024;
    private const float CameraSpawnDistance = 1.25f;
    private const float CameraIconScale = 0.24f;
    /// <summary>
    /// Local offset of the arrow cube along the marker's forward axis; because the cube is parented
    /// to the scaled marker, it sits 0.9 × 0.24 = 0.216 units ahead in world space.
    /// </summary>
    private const float DirectionArrowDistance = 0.9f;
    private const float DirectionArrowScale = 0.12f;

    /// <summary>
    /// Checked at the start of every Update and Capture; while it returns false, the marker is
    /// hidden and captures end at once.
    /// </summary>
    private readonly Func<bool> _isEnabled;
    /// <summary>
    /// Called again at each use, so the directory can change between captures.
    /// </summary>
    private readonly Func<string> _photoImagesDir;
    private readonly Action<string> _logWarning;
    private readonly System.Text.Json.JsonSerializerOptions _jsonOptions;
    private Texture2D _cameraIconTexture;
    private Sprite _cameraIconSprite;
    private AudioClip _shutterClip;
    /// <summary>
    /// The root of the placed camera: the arrow cube is its child and the audio source is on it, so
    /// destroying it removes all three.
    /// </summary>
    private GameObject _cameraMarker;
    private GameObject _directionArrow;
    private AudioSource _audioSource;

    public bool HasCamera => _cameraMarker != null;
    public bool IsFollowingRightHand { get; private set; }
    /// <summary>
    /// Both are reset at the start of each Capture. LastSavedPath is set just before the write, so
    /// if the write throws it holds a path while LastCaptureSucceeded stays false.
    /// </summary>
    public bool LastCaptureSucceeded { get; private set; }
    public string LastSavedPath { get; private set; } = string.Empty;

    public PhotoEchoController(Func<bool> isEnabled, Func<string> photoImagesDir, Action<string> logWarning, System.Text.Json.JsonSerializerOptions jsonOptions)
    {
        _isEnabled = isEnabled;
        _photoImagesDir = photoImagesDir;
        _logWarning = logWarning;
        _jsonOptions = jsonOptions;
    }

    /// <summary>
    /// Loads the icon and shutter sound from resources embedded in this assembly. Either can end up
    /// null after a warning; a null clip only silences the shutter.
    /// </summary>
    public void LoadAssets()
    {
        _cameraIconTexture = LoadEmbeddedTexture(CameraIconResource);
        if (_cameraIconTexture != null)
        {
            // With 1000 pixels per unit, a 500-pixel-wide icon would span 0.5 units before the
            // marker's 0.24 scale, giving 0.12 units.
            _cameraIconSprite = Sprite.Create(_cameraIconTexture, new Rect(0, 0, _cameraIconTexture.width, _cameraIconTexture.height), Vector2.one * 0.5f, 1000f);
            _cameraIconSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        _shutterClip = LoadEmbeddedWav(ShutterSoundResource, "Temporal Echoes Camera Shot");
    }

    /// <summary>
    /// Meant to run every frame. While the feature is disabled it only hides the marker and never
    /// moves it.
    /// </summary>
    public void Update()
    {
        if (!_isEnabled())
        {
            SetCameraVisible(false);
            return;
        }

        SetCameraVisible(true);
        if (IsFollowingRightHand && _cameraMarker != null && Player.RightHand != null)
        {
            var hand = Player.RightHand.transform;
            // Copies the hand's rotation as well as its position, so a capture while following
            // points along the hand's forward axis.
            _cameraMarker.transform.SetPositionAndRotation(hand.position, hand.rotation);
        }
    }

    /// <summary>
    /// Acts as a toggle: with a marker present it removes it, otherwise it tries to place a new
    /// one.
    /// </summary>
    public void PlaceOrDeleteCamera()
    {
        if (_cameraMarker != null)
        {
            DeleteCamera();
            return;
        }

        PlaceCamera();
    }

    /// <summary>
    /// Does nothing without a marker, so following can't be switched on before a camera exists.
    /// </summary>
    public void ToggleFollowRightHand()
    {
        if (_cameraMarker == null)
        {
            return;
        }

        IsFollowingRightHand = !IsFollowingRightHand;
    }

    public void Clear()
    {
        DeleteCamera();
    }

    /// <summary>
    /// Coroutine that the caller has to run with StartCoroutine. It fills the passed metadata only
    /// on success and leaves it untouched on every early exit.
    /// </summary>
    public System.Collections.IEnumerator Capture(PhotoEchoMetadata metadata)
    {
        LastCaptureSucceeded = false;
        LastSavedPath = string.Empty;
        if (!_isEnabled() || _cameraMarker == null)
        {
            yield break;
        }

        // Sends 3, 2, 1 notifications, one second apart, so the shutter fires about three seconds
        // after the call.
        for (var count = 3; count >= 1; count--)
        {
            Core.SendPhotoCountdownNotification(count);
            yield return new WaitForSeconds(1f);
        }

        // Records whether the arrow was showing so that the finally block can restore that state
        // rather than always turning it back on.
        var arrowWasVisible = _directionArrow != null && _directionArrow.activeSelf;
        SetDirectionArrowVisible(false);
        PlayShutterSound();

        // Waits until rendering of the current frame is done, after the arrow has been hidden,
        // before the capture camera is built.
        yield return new WaitForEndOfFrame();

        // The marker may have been deleted during the countdown; the capture then fails.
        if (_cameraMarker == null)
        {
            yield break;
        }

        var capturePosition = _cameraMarker.transform.position;
        var captureRotation = GetCaptureRotation();
        var cameraObject = CreateCamera(capturePosition, captureRotation);
        RenderTexture renderTexture = null;
        Texture2D photo = null;

        try
        {
            // The render texture needs a depth buffer for the scene to draw with occlusion: 32-bit
            // on Android builds, 24-bit on other platforms.
            var depth = IsQuest() ? 32 : 24;
            renderTexture = new RenderTexture(PhotoSize, PhotoSize, depth);
            cameraObject.targetTexture = renderTexture;
            yield return null;
            // The capture camera is created disabled, so it renders only here, into the render
            // texture, and never every frame.
            cameraObject.Render();
            yield return null;

            photo = ReadTexture(renderTexture);
            var bytes = EncodeUnderLimit(photo);
            if (bytes == null)
            {
                _logWarning("Failed to encode photo under 150KB.");
                // A yield break inside the try still runs the finally block, so the temporary
                // camera, texture and photo are cleaned up on every exit path.
                yield break;
            }

            // Refuses to write when the UUID is not a GUID or when the resolved path would fall
            // outside the photo directory.
            if (!PhotoFileStorage.TryGetPath(_photoImagesDir(), metadata.uuid, out var savedPath))
            {
                _logWarning("Photo ID is invalid; refusing to write outside the photo image directory.");
                yield break;
            }

            // Creates the directory, and any missing parent folders, if needed; if it already
            // exists, nothing changes.
            Directory.CreateDirectory(_photoImagesDir());
            LastSavedPath = savedPath;
            File.WriteAllBytes(LastSavedPath, bytes);

            metadata.imageFileName = PhotoFileStorage.GetFileName(metadata.uuid);
            metadata.imageBytes = bytes.Length;
            metadata.cameraPosition = SerializableVector3.From(capturePosition);
            metadata.cameraRotation = SerializableQuaternion.From(captureRotation);
            LastCaptureSucceeded = true;
        }
        finally
        {
            SetDirectionArrowVisible(arrowWasVisible);
            if (cameraObject != null)
            {
                UnityEngine.Object.Destroy(cameraObject.gameObject);
            }

            if (renderTexture != null)
            {
                renderTexture.Release();
                UnityEngine.Object.Destroy(renderTexture);
            }

            if (photo != null)
            {
                UnityEngine.Object.Destroy(photo);
            }
        }
    }

    /// <summary>
    /// Uses the head transform, or the rig root when no head is available, and does nothing when
    /// neither exists.
    /// </summary>
    private void PlaceCamera()
    {
        var head = Player.Head != null ? Player.Head : Player.RigManager != null ? Player.RigManager.transform : null;
        if (head == null)
        {
            return;
        }

        var position = head.position + head.forward * CameraSpawnDistance;
        // Points the marker back toward the head. For example, with the head at the origin facing
        // +z, the marker sits at (0, 0, 1.25) facing −z, so a capture from there shows the player.
        var rotation = Quaternion.LookRotation((head.position - position).normalized, Vector3.up);
        _cameraMarker = new GameObject("Temporal Echoes Photo Camera");
        _cameraMarker.transform.SetPositionAndRotation(position, rotation);
        _cameraMarker.transform.localScale = Vector3.one * CameraIconScale;

        var renderer = _cameraMarker.AddComponent<SpriteRenderer>();
        renderer.sprite = _cameraIconSprite;
        renderer.color = Color.white;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        var material = CreateSpriteMaterial(_cameraIconTexture);
        if (material != null)
        {
            renderer.material = material;
        }

        _audioSource = _cameraMarker.AddComponent<AudioSource>();
        _audioSource.playOnAwake = false;
        // A spatial blend of 0 makes the shutter play as 2D sound, at the same volume wherever the
        // marker is.
        _audioSource.spatialBlend = 0f;
        _audioSource.volume = 1f;
        _audioSource.dopplerLevel = 0f;
        _audioSource.clip = _shutterClip;

        CreateDirectionArrow();
        IsFollowingRightHand = false;
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame; the child arrow and the audio source go with
    /// the marker, so only the references are cleared here.
    /// </summary>
    private void DeleteCamera()
    {
        IsFollowingRightHand = false;
        if (_cameraMarker != null)
        {
            UnityEngine.Object.Destroy(_cameraMarker);
            _cameraMarker = null;
            _directionArrow = null;
            _audioSource = null;
        }
    }

    private void SetDirectionArrowVisible(bool visible)
    {
        if (_directionArrow != null)
        {
            _directionArrow.SetActive(visible);
        }
    }

    private void SetCameraVisible(bool visible)
    {
        if (_cameraMarker != null)
        {
            _cameraMarker.SetActive(visible);
        }
    }

    private void PlayShutterSound()
    {
        if (_audioSource == null || _shutterClip == null)
        {
            return;
        }

        _audioSource.clip = _shutterClip;
        _audioSource.PlayOneShot(_shutterClip, 1f);
    }

    /// <summary>
    /// The capture pose is the marker's current rotation, which is the head-facing placement or,
    /// while following, the hand's rotation.
    /// </summary>
    private Quaternion GetCaptureRotation()
    {
        return _cameraMarker.transform.rotation;
    }

    private static Camera CreateCamera(Vector3 position, Quaternion rotation)
    {
        var cameraObject = new GameObject("Temporal Echoes Photo Capture Camera");
        cameraObject.transform.SetPositionAndRotation(position, rotation);
        var camera = cameraObject.AddComponent<Camera>();
        // With no stereo target eye, the camera renders one mono view into its target texture
        // instead of into the headset.
        camera.stereoTargetEye = StereoTargetEyeMask.None;

        var main = Camera.main;
        if (main != null)
        {
            camera.fieldOfView = main.fieldOfView;
            // Copies the main camera's settings but keeps the near plane at 0.03 or more. A
            // culling mask of 0 would render nothing, so it is replaced with ~0, which means all
            // layers.
            camera.nearClipPlane = Mathf.Max(0.03f, main.nearClipPlane);
            camera.farClipPlane = main.farClipPlane;
            camera.cullingMask = main.cullingMask != 0 ? main.cullingMask : ~0;
            camera.clearFlags = main.clearFlags;
            camera.backgroundColor = main.backgroundColor;
        }
        else
        {
            camera.fieldOfView = 70f;
            camera.nearClipPlane = 0.05f;
            camera.farClipPlane = 500f;
            camera.cullingMask = ~0;
            camera.clearFlags = CameraClearFlags.Skybox;
        }

        // Forces a square frustum to match the 256×256 render texture, whatever the main camera's
        // aspect ratio is.
        camera.aspect = 1f;
        camera.enabled = false;
        return camera;
    }

    private void CreateDirectionArrow()
    {
        _directionArrow = GameObject.CreatePrimitive(PrimitiveType.Cube);
        _directionArrow.name = "Temporal Echoes Photo Direction";
        _directionArrow.transform.SetParent(_cameraMarker.transform, false);
        _directionArrow.transform.localPosition = Vector3.forward * DirectionArrowDistance;
        _directionArrow.transform.localRotation = Quaternion.identity;
        // Makes a thin bar that is long along z: 0.12 × 0.12 × 0.48 in local units, or about 0.029
        // × 0.029 × 0.115 in world units under the 0.24 marker scale.
        _directionArrow.transform.localScale = new Vector3(DirectionArrowScale, DirectionArrowScale, 0.48f);

        var collider = _directionArrow.GetComponent<Collider>();
        if (collider != null)
        {
            // Removing the cube's collider keeps the marker from blocking physics or hand
            // interaction.
            UnityEngine.Object.Destroy(collider);
        }

        var meshRenderer = _directionArrow.GetComponent<MeshRenderer>();
        meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        var material = CreateColorMaterial(new Color(1f, 0.72f, 0.05f, 1f));
        if (material != null)
        {
            meshRenderer.material = material;
        }
    }

    private static Sprite CreateDirectionArrowSprite()
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        texture.name = "Temporal Echoes Camera Direction";
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var clear = new Color(0f, 0f, 0f, 0f);
        var arrow = Color.white;
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                texture.SetPixel(x, y, clear);
            }
        }

        // Builds a bar from x 8 to 41 and y 26 to 37, then a triangular head with its tip at (60,
        // 32), pointing toward +x.
        DrawRect(texture, 8, 26, 34, 12, arrow);
        DrawTriangle(texture, new Vector2Int(42, 12), new Vector2Int(42, 52), new Vector2Int(60, 32), arrow);
        texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), Vector2.one * 0.5f, 1000f);
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }

    private static void DrawRect(Texture2D texture, int left, int top, int width, int height, Color color)
    {
        for (var y = top; y < top + height; y++)
        {
            for (var x = left; x < left + width; x++)
            {
                texture.SetPixel(x, y, color);
            }
        }
    }

    private static void DrawTriangle(Texture2D texture, Vector2Int a, Vector2Int b, Vector2Int c, Color color)
    {
        var minX = Mathf.Min(a.x, Mathf.Min(b.x, c.x));
        var maxX = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
        var minY = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
        var maxY = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                if (PointInTriangle(new Vector2(x, y), a, b, c))
                {
                    texture.SetPixel(x, y, color);
                }
            }
        }
    }

    /// <summary>
    /// Computes barycentric coordinates s, t and u from the signed area of the triangle. The point
    /// is inside when all three are zero or more, so points on an edge count as filled.
    /// </summary>
    private static bool PointInTriangle(Vector2 point, Vector2 a, Vector2 b, Vector2 c)
    {
        var denominator = 0.5f * (-b.y * c.x + a.y * (-b.x + c.x) + a.x * (b.y - c.y) + b.x * c.y);
        var s = 1f / (2f * denominator) * (a.y * c.x - a.x * c.y + (c.y - a.y) * point.x + (a.x - c.x) * point.y);
        var t = 1f / (2f * denominator) * (a.x * b.y - a.y * b.x + (a.y - b.y) * point.x + (b.x - a.x) * point.y);
        var u = 1f - s - t;
        return s >= 0 && t >= 0 && u >= 0;
    }

    private static bool IsQuest()
    {
        return MelonUtils.CurrentPlatform == MelonPlatformAttribute.CompatiblePlatforms.ANDROID;
    }

    private static Texture2D ReadTexture(RenderTexture renderTexture)
    {
        // ReadPixels reads from whichever render texture is active, so this one is activated for
        // the read and the previous one is restored afterwards.
        var previous = RenderTexture.active;
        RenderTexture.active = renderTexture;
        // RGB24 drops alpha, which JPEG cannot store anyway.
        var texture = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.RGB24, false);
        texture.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
        texture.Apply();
        RenderTexture.active = previous;
        return texture;
    }

    /// <summary>
    /// Tries quality 90, 80, …, 20 in turn and returns the first result of 153,600 bytes or less,
    /// then tries quality 10 as a last attempt. It returns null if even that is too large.
    /// </summary>
    private static byte[] EncodeUnderLimit(Texture2D texture)
    {
        for (var quality = 90; quality >= 20; quality -= 10)
        {
            byte[] bytes = ImageConversion.EncodeToJPG(texture, quality);
            if (bytes.Length <= MaxPhotoBytes)
            {
                return bytes;
            }
        }

        byte[] fallback = ImageConversion.EncodeToJPG(texture, 10);
        return fallback.Length <= MaxPhotoBytes ? fallback : null;
    }

    private Texture2D LoadEmbeddedTexture(string resourceName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            _logWarning($"Embedded icon not found: {resourceName}");
            return null;
        }

        var data = new byte[stream.Length];
        stream.Read(data, 0, data.Length);
        // The starting size of 2×2 is only a placeholder; LoadImage resizes the texture to the
        // decoded image's dimensions.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = resourceName,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };

        if (!ImageConversion.LoadImage(texture, data))
        {
            _logWarning($"Failed to load embedded icon: {resourceName}");
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        texture.Apply();
        return texture;
    }

    private AudioClip LoadEmbeddedWav(string resourceName, string clipName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            _logWarning($"Embedded sound not found: {resourceName}");
            return null;
        }

        var data = new byte[stream.Length];
        stream.Read(data, 0, data.Length);
        var clip = WavAudio.LoadClip(data, clipName);
        if (clip == null)
        {
            _logWarning($"Failed to load embedded sound: {resourceName}");
        }

        return clip;
    }

    /// <summary>
    /// Tries three built-in shaders in order. A null return makes PlaceCamera keep the renderer's
    /// default material.
    /// </summary>
    private static Material CreateSpriteMaterial(Texture2D texture)
    {
        var shader = Shader.Find("Sprites/Default")
            ?? Shader.Find("UI/Default")
            ?? Shader.Find("Unlit/Transparent");

        if (shader == null)
        {
            return null;
        }

        var material = new Material(shader)
        {
            mainTexture = texture
        };
        material.SetTexture("_MainTex", texture);
        material.SetColor("_Color", Color.white);
        // Queue 3000 is Unity's transparent queue, so the icon draws after opaque geometry.
        material.renderQueue = 3000;
        return material;
    }

    private static Material CreateColorMaterial(Color color)
    {
        var shader = Shader.Find("Unlit/Color")
            ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("UI/Default");

        if (shader == null)
        {
            return null;
        }

        var material = new Material(shader);
        material.SetColor("_Color", color);
        material.color = color;
        return material;
    }
}

internal static class PhotoFileStorage
{
    private const string FilePrefix = "photo-";
    private const string FileExtension = ".jpg";

    /// <summary>
    /// Accepts any format Guid.TryParse accepts and rewrites it with "N", which is 32 hex digits
    /// with no hyphens. For example, 0f8fad5b-d9cb-469f-a165-70867728950e becomes
    /// photo-0f8fad5bd9cb469fa16570867728950e.jpg, and a non-GUID yields an empty string.
    /// </summary>
    public static string GetFileName(string uuid)
    {
        if (!Guid.TryParse(uuid, out var parsed))
        {
            return string.Empty;
        }

        return FilePrefix + parsed.ToString("N") + FileExtension;
    }

    public static bool TryGetPath(string imageDirectory, string uuid, out string path)
    {
        path = string.Empty;
        var fileName = GetFileName(uuid);
        if (string.IsNullOrEmpty(fileName) || string.IsNullOrWhiteSpace(imageDirectory))
        {
            return false;
        }

        // Both paths are made absolute and normalized before comparing, so any "." or ".."
        // segments are resolved first.
        var root = Path.GetFullPath(imageDirectory);
        var candidate = Path.GetFullPath(Path.Combine(root, fileName));
        // Ending the prefix with a separator keeps a root such as /photos from matching
        // /photos2/…. The comparison ignores case.
        var prefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        path = candidate;
        return true;
    }
}
