/*
 * Builds and animates floating photo-album markers for saved photos, and swaps each one to its
 * photo when a hand touches it. LoadIcons fills the per-colour album textures and sprites, and
 * they must exist before RenderLevel or Render can create any marker. Each marker is a GameObject
 * with a sprite renderer, a trigger box and a PhotoEchoTrigger that calls back into ShowPhoto and
 * ScheduleHidePhoto. Update runs each frame: it bobs and turns every marker and hides photos whose
 * delay has run out. Markers are kept both in a list for per-frame iteration and in a uuid
 * dictionary for trigger lookups, and Clear empties both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TemporalEchoes;

internal sealed class PhotoEchoRenderer
{
    /// <summary>
    /// A marker bobs ±0.12 units around its base height, and at 1.4 rad/s one full bob takes about
    /// 2π/1.4 ≈ 4.5 s.
    /// </summary>
    private const float FloatAmplitude = 0.12f;
    private const float FloatSpeed = 1.4f;
    /// <summary>
    /// Degrees per second, scaled by Time.deltaTime in Update.
    /// </summary>
    private const float SpinSpeed = 55f;
    private const float HideDelaySeconds = 5f;
    /// <summary>
    /// Root scales for the album state and the photo state; the sprite and the trigger box both
    /// scale with the root.
    /// </summary>
    private const float AlbumScale = 0.5f;
    private const float PhotoScale = 0.9f;
    /// <summary>
    /// Local size of the trigger box, so at AlbumScale it spans 0.7 × 0.7 × 0.25 world units and at
    /// PhotoScale 1.26 × 1.26 × 0.45.
    /// </summary>
    private static readonly Vector3 TriggerSize = new(1.4f, 1.4f, 0.5f);

    /// <summary>
    /// Settings are held as delegates and read on each use, so changed values apply without
    /// building a new renderer.
    /// </summary>
    private readonly Func<bool> _isEnabled;
    private readonly Func<string> _photoImagesDir;
    private readonly Func<float> _notifyCooldownSeconds;
    private readonly Action<PhotoEchoMetadata>? _onPhotoTouched;
    private readonly Action<PhotoEchoMetadata>? _onPhotoMissing;
    private readonly Action<string>? _logWarning;

    /// <summary>
    /// Both collections hold the same markers: the list drives Update and Clear, and the dictionary
    /// serves uuid lookups from triggers. A repeated uuid replaces the dictionary entry, so lookups
    /// reach the latest marker while earlier ones stay in the list.
    /// </summary>
    private readonly List<PhotoEchoMarker> _markers = [];
    private readonly Dictionary<string, PhotoEchoMarker> _markersByUuid = new();
    /// <summary>
    /// Filled per colour by LoadIcons; a colour whose embedded image fails to load gets no entry
    /// and falls back to Orange at lookup.
    /// </summary>
    private readonly Dictionary<EchoBubbleColor, Texture2D> _albumTextures = new();
    private readonly Dictionary<EchoBubbleColor, Sprite> _albumSprites = new();

    public PhotoEchoRenderer(
        Func<bool> isEnabled,
        Func<string> photoImagesDir,
        Func<float> notifyCooldownSeconds,
        Action<PhotoEchoMetadata>? onPhotoTouched,
        Action<PhotoEchoMetadata>? onPhotoMissing,
        Action<string>? logWarning)
    {
        _isEnabled = isEnabled;
        _photoImagesDir = photoImagesDir;
        _notifyCooldownSeconds = notifyCooldownSeconds;
        _onPhotoTouched = onPhotoTouched;
        _onPhotoMissing = onPhotoMissing;
        _logWarning = logWarning;
    }

    public void LoadIcons()
    {
        // Goes through every enum value; a failed load is logged inside LoadEmbeddedTexture and
        // just leaves that colour out.
        foreach (EchoBubbleColor color in Enum.GetValues(typeof(EchoBubbleColor)))
        {
            Texture2D? texture = LoadEmbeddedTexture(EchoBubbleColors.AlbumResourceName(color));
            if (texture == null)
            {
                continue;
            }

            _albumTextures[color] = texture;
            _albumSprites[color] = CreateIconSprite(texture);
        }
    }

    public void RenderLevel(LevelPhotoEchoFile? file)
    {
        // Clear runs before the enabled check, so rendering a level while the feature is off still
        // removes the old markers.
        Clear();

        if (!_isEnabled() || file?.photos == null)
        {
            return;
        }

        foreach (PhotoEchoMetadata photo in file.photos)
        {
            Render(photo);
        }
    }

    public void Render(PhotoEchoMetadata photo)
    {
        // Without a uuid the trigger callbacks could not find the marker again.
        if (!_isEnabled() || photo == null || string.IsNullOrWhiteSpace(photo.uuid))
        {
            return;
        }

        EchoBubbleColor color = EchoBubbleColors.Parse(photo.color);
        Sprite? albumSprite = GetAlbumSprite(color);
        Texture2D? albumTexture = GetAlbumTexture(color);

        // No marker is made when neither the photo's colour nor Orange has a loaded icon, for
        // example before LoadIcons has run.
        if (albumSprite == null || albumTexture == null)
        {
            return;
        }

        // A missing or unreadable photo still produces a marker; its null PhotoSprite later makes
        // ShowPhoto report the photo as missing instead of showing it.
        Texture2D? photoTexture = LoadPhotoTexture(photo.uuid);
        Sprite? photoSprite = photoTexture != null ? CreateIconSprite(photoTexture) : null;

        var root = new GameObject("Temporal Photo Echo " + photo.uuid);
        root.transform.position = photo.position.ToVector3();
        root.transform.localScale = Vector3.one * AlbumScale;

        var spriteRenderer = root.AddComponent<SpriteRenderer>();
        spriteRenderer.sprite = albumSprite;
        spriteRenderer.color = Color.white;
        spriteRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        spriteRenderer.receiveShadows = false;

        // If no sprite shader is found, the renderer keeps its default material.
        Material? iconMaterial = CreateSpriteMaterial(albumTexture);
        if (iconMaterial != null)
        {
            spriteRenderer.material = iconMaterial;
        }

        var collider = root.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = TriggerSize;

        // The trigger keeps this renderer and the metadata and forwards hand enter and exit events
        // by uuid.
        PhotoEchoTrigger trigger = root.AddComponent<PhotoEchoTrigger>();
        trigger.Initialize(this, photo);

        // FloatPhase is random so that nearby markers do not bob in step. LastNotifyTime starts at
        // -100 so the first touch can notify: at Time.time 3 with a 10 s cooldown, 3 - (-100) =
        // 103 ≥ 10.
        var marker = new PhotoEchoMarker
        {
            Photo = photo,
            Root = root,
            Renderer = spriteRenderer,
            AlbumSprite = albumSprite,
            PhotoSprite = photoSprite,
            PhotoTexture = photoTexture,
            BasePosition = root.transform.position,
            FloatPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f),
            LastNotifyTime = -100f
        };

        _markers.Add(marker);
        _markersByUuid[photo.uuid] = marker;
    }

    /// <summary>
    /// Each marker owns its material, photo sprite and photo texture, so they are destroyed here.
    /// Album textures and sprites are shared by all markers and kept for the next level.
    /// </summary>
    public void Clear()
    {
        foreach (PhotoEchoMarker marker in _markers)
        {
            if (marker.Renderer != null)
            {
                UnityEngine.Object.Destroy(marker.Renderer.material);
            }

            if (marker.PhotoSprite != null)
            {
                UnityEngine.Object.Destroy(marker.PhotoSprite);
            }

            if (marker.Root != null)
            {
                UnityEngine.Object.Destroy(marker.Root);
            }

            if (marker.PhotoTexture != null)
            {
                UnityEngine.Object.Destroy(marker.PhotoTexture);
            }
        }

        _markers.Clear();
        _markersByUuid.Clear();
    }

    public void Update()
    {
        if (!_isEnabled() || _markers.Count == 0)
        {
            return;
        }

        // One time value per frame keeps the bobbing and the hide checks consistent across all
        // markers.
        float now = Time.time;
        foreach (PhotoEchoMarker marker in _markers)
        {
            if (marker.Root == null)
            {
                continue;
            }

            Vector3 position = marker.BasePosition;
            // The offset is taken from the stored base position rather than the current one, so
            // the bob never drifts.
            position.y += Mathf.Sin((now * FloatSpeed) + marker.FloatPhase) * FloatAmplitude;
            marker.Root.transform.position = position;

            if (BoneLib.Player.Head != null)
            {
                Vector3 toPlayer = marker.Root.transform.position - BoneLib.Player.Head.position;
                // Skips LookRotation when the head is within about 0.03 units, where the direction
                // would be close to zero.
                if (toPlayer.sqrMagnitude > 0.001f)
                {
                    marker.Root.transform.rotation = Quaternion.LookRotation(toPlayer.normalized, Vector3.up);
                }
            }

            // Only the album state spins; a shown photo just keeps its facing toward the head.
            if (!marker.ShowingPhoto)
            {
                marker.Root.transform.Rotate(Vector3.up, SpinSpeed * Time.deltaTime, Space.World);
            }

            // A HideAtTime of 0 means no hide is pending; ScheduleHidePhoto sets a positive time.
            if (marker.ShowingPhoto && marker.HideAtTime > 0f && now >= marker.HideAtTime)
            {
                HidePhoto(marker);
            }
        }
    }

    public void ShowPhoto(string uuid)
    {
        if (!_markersByUuid.TryGetValue(uuid, out PhotoEchoMarker? marker) || marker.Renderer == null)
        {
            return;
        }

        // With no photo loaded, the marker stays an album and only the missing callback fires,
        // under the same cooldown.
        if (marker.PhotoSprite == null)
        {
            NotifyIfReady(marker, _onPhotoMissing);
            return;
        }

        marker.Renderer.sprite = marker.PhotoSprite;

        // A new material is built from the photo texture so the renderer draws the photo rather
        // than the album image; the material it replaces is destroyed, here and in HidePhoto.
        Material? photoMaterial = CreateSpriteMaterial(marker.PhotoTexture);
        if (photoMaterial != null)
        {
            UnityEngine.Object.Destroy(marker.Renderer.material);
            marker.Renderer.material = photoMaterial;
        }

        marker.ShowingPhoto = true;
        // Resetting to 0 cancels a hide scheduled by an earlier exit: leaving at t=20 sets 25, and
        // touching again at t=23 keeps the photo up.
        marker.HideAtTime = 0f;
        marker.Root.transform.localScale = Vector3.one * PhotoScale;

        NotifyIfReady(marker, _onPhotoTouched);
    }

    /// <summary>
    /// Returns false and keeps the current texture when the uuid is unknown or the file cannot be
    /// loaded. On success the new sprite is used the next time ShowPhoto runs.
    /// </summary>
    public bool ReloadPhotoFile(string uuid)
    {
        if (!_markersByUuid.TryGetValue(uuid, out PhotoEchoMarker? marker))
        {
            return false;
        }

        Texture2D? photoTexture = LoadPhotoTexture(marker.Photo.uuid);
        if (photoTexture == null)
        {
            return false;
        }

        if (marker.PhotoTexture != null)
        {
            UnityEngine.Object.Destroy(marker.PhotoTexture);
        }

        marker.PhotoTexture = photoTexture;
        marker.PhotoSprite = CreateIconSprite(photoTexture);
        return true;
    }

    public void ScheduleHidePhoto(string uuid)
    {
        // Nothing happens for a marker still showing its album. Each exit while the photo shows
        // restarts the five-second delay.
        if (_markersByUuid.TryGetValue(uuid, out PhotoEchoMarker? marker) && marker.ShowingPhoto)
        {
            marker.HideAtTime = Time.time + HideDelaySeconds;
        }
    }

    private void HidePhoto(PhotoEchoMarker marker)
    {
        marker.Renderer.sprite = marker.AlbumSprite;

        // The colour is parsed again from the metadata and resolved with the same Orange fallback
        // as Render.
        EchoBubbleColor color = EchoBubbleColors.Parse(marker.Photo.color);

        Material? albumMaterial = CreateSpriteMaterial(GetAlbumTexture(color));
        if (albumMaterial != null)
        {
            UnityEngine.Object.Destroy(marker.Renderer.material);
            marker.Renderer.material = albumMaterial;
        }

        marker.ShowingPhoto = false;
        marker.HideAtTime = 0f;
        marker.Root.transform.localScale = Vector3.one * AlbumScale;
    }

    /// <summary>
    /// One LastNotifyTime is shared by the touched and missing callbacks, so either one holds back
    /// the other until the cooldown has passed. Example: with a 2 s cooldown and a notify at t=10,
    /// a touch at 11.5 is ignored and a touch at 12 notifies.
    /// </summary>
    private void NotifyIfReady(PhotoEchoMarker marker, Action<PhotoEchoMetadata>? callback)
    {
        if (callback == null || marker.Photo == null)
        {
            return;
        }

        float now = Time.time;
        float cooldown = _notifyCooldownSeconds();
        if (now - marker.LastNotifyTime < cooldown)
        {
            return;
        }

        marker.LastNotifyTime = now;
        callback(marker.Photo);
    }

    /// <summary>
    /// Returns null when storage gives no path, when the file is absent, or when the bytes do not
    /// decode.
    /// </summary>
    private Texture2D? LoadPhotoTexture(string uuid)
    {
        if (!PhotoFileStorage.TryGetPath(_photoImagesDir(), uuid, out string path))
        {
            return null;
        }

        if (!File.Exists(path))
        {
            return null;
        }

        // The 2×2 size is only a starting size; LoadImage resizes the texture to the image's own
        // dimensions.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = PhotoFileStorage.GetFileName(uuid),
            hideFlags = HideFlags.DontSave
        };

        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
        {
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        return texture;
    }

    /// <summary>
    /// Looks up the requested colour first, then Orange, and otherwise returns null.
    /// </summary>
    private Texture2D? GetAlbumTexture(EchoBubbleColor color)
    {
        return _albumTextures.TryGetValue(color, out Texture2D? texture)
            ? texture
            : _albumTextures.TryGetValue(EchoBubbleColor.Orange, out Texture2D? fallback) ? fallback : null;
    }

    private Sprite? GetAlbumSprite(EchoBubbleColor color)
    {
        return _albumSprites.TryGetValue(color, out Sprite? sprite)
            ? sprite
            : _albumSprites.TryGetValue(EchoBubbleColor.Orange, out Sprite? fallback) ? fallback : null;
    }

    /// <summary>
    /// Reads an image embedded in this assembly under the given manifest name and logs a warning on
    /// each failure path.
    /// </summary>
    private Texture2D? LoadEmbeddedTexture(string resourceName)
    {
        using Stream? stream = typeof(PhotoEchoRenderer).Assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            _logWarning?.Invoke("Embedded icon not found: " + resourceName);
            return null;
        }

        byte[] bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);

        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = resourceName,
            hideFlags = HideFlags.DontSave
        };

        if (!ImageConversion.LoadImage(texture, bytes))
        {
            _logWarning?.Invoke("Failed to load embedded icon: " + resourceName);
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        texture.Apply();
        return texture;
    }

    private static Material? CreateSpriteMaterial(Texture2D? texture)
    {
        if (texture == null)
        {
            return null;
        }

        // Tries the shaders in order and uses the first one found.
        Shader? shader = Shader.Find("Sprites/Default")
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
        // 3000 is Unity's Transparent queue, so markers draw after opaque geometry.
        material.renderQueue = 3000;

        return material;
    }

    /// <summary>
    /// Puts the pivot at the centre with 1000 pixels per unit, so a 1000-pixel-wide image is one
    /// unit wide before the root's scale.
    /// </summary>
    private static Sprite CreateIconSprite(Texture2D texture)
    {
        Sprite sprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            Vector2.one * 0.5f,
            1000f);
        sprite.hideFlags = HideFlags.DontSave;

        return sprite;
    }
}
