/*
 * Spawns and animates floating text echo markers and rate-limits touch notifications. LoadIcons
 * fills per-colour texture and sprite caches from embedded PNGs. It should run before RenderLevel
 * or Render, which otherwise create markers with no sprite. Each rendered message gets a scaled
 * sprite, a trigger collider and an EchoTrigger that calls back into NotifyFromTrigger, and Update
 * moves every live marker each frame. EchoContentFilter is a standalone substring check over a
 * fixed word list.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TemporalEchoes;

internal sealed class EchoRenderer
{
    private const float FloatAmplitude = 0.12f;
    private const float FloatSpeed = 1.4f;
    private const float SpinSpeed = 55f;
    private const float TouchRadius = 0.35f;
    /// <summary>
    /// This box size is in the marker's local space; with the root scaled to 0.5, the world-space
    /// trigger is 0.7 by 0.7 by 0.25 m.
    /// </summary>
    private static readonly Vector3 TriggerSize = new(1.4f, 1.4f, 0.5f);

    private readonly Func<bool> _isEnabled;
    private readonly Func<float> _notifyCooldownSeconds;
    private readonly Action<EchoMessage> _onEchoTouched;
    private readonly Action<string> _logWarning;
    private readonly List<EchoMarker> _markers = new();
    private readonly Dictionary<EchoBubbleColor, Texture2D> _textures = new();
    private readonly Dictionary<EchoBubbleColor, Sprite> _sprites = new();
    /// <summary>
    /// A single timestamp is shared by every marker, so touching any echo during the cooldown is
    /// ignored. Starting at -100 lets the first touch through, because the cooldown never exceeds
    /// 11 seconds.
    /// </summary>
    private float _lastNotifyTime = -100f;

    public EchoRenderer(
        Func<bool> isEnabled,
        Func<float> notifyCooldownSeconds,
        Action<EchoMessage> onEchoTouched,
        Action<string> logWarning)
    {
        _isEnabled = isEnabled;
        _notifyCooldownSeconds = notifyCooldownSeconds;
        _onEchoTouched = onEchoTouched;
        _logWarning = logWarning;
    }

    public void LoadIcons()
    {
        // Colours whose resource is missing or fails to decode are skipped, and later lookups for
        // them fall back to Orange.
        foreach (EchoBubbleColor color in Enum.GetValues(typeof(EchoBubbleColor)))
        {
            var texture = LoadEmbeddedTexture(EchoBubbleColors.ResourceName(color));
            if (texture == null)
                continue;
            _textures[color] = texture;
            _sprites[color] = CreateIconSprite(texture);
        }
    }

    public void RenderLevel(LevelEchoFile? file)
    {
        // Clears first even when the mod is disabled, so reloading with the mod off removes
        // existing markers.
        Clear();
        if (!_isEnabled() || file?.messages == null)
            return;

        foreach (var message in file.messages)
            Render(message);
    }

    /// <summary>
    /// Does not check the uuid, so rendering the same message twice creates two markers.
    /// </summary>
    public void Render(EchoMessage echo)
    {
        if (!_isEnabled())
            return;

        var color = EchoBubbleColors.Parse(echo.color);
        var root = new GameObject("Temporal Echo " + echo.uuid);
        root.transform.position = echo.position.ToVector3();
        root.transform.localScale = Vector3.one * 0.5f;

        var renderer = root.AddComponent<SpriteRenderer>();
        renderer.sprite = GetIconSprite(color);
        renderer.color = Color.white;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        // When no fallback shader exists the material is null, and the renderer keeps its default
        // material.
        var iconMaterial = CreateSpriteMaterial(GetIconTexture(color));
        if (iconMaterial != null)
            renderer.material = iconMaterial;

        var collider = root.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = TriggerSize;

        var trigger = root.AddComponent<EchoTrigger>();
        trigger.Initialize(this, echo);

        _markers.Add(new EchoMarker
        {
            Message = echo,
            Root = root,
            BasePosition = root.transform.position,
            FloatPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f),
            LastNotifyTime = -100f
        });
    }

    public void Clear()
    {
        // Destroy takes effect at the end of the frame, and the list is emptied at once so Animate
        // never touches these roots again.
        foreach (var marker in _markers)
        {
            if (marker.Root != null)
                UnityEngine.Object.Destroy(marker.Root);
        }
        _markers.Clear();
    }

    public void Update()
    {
        if (!_isEnabled() || _markers.Count == 0)
            return;

        Animate();
    }

    private void Animate()
    {
        var time = Time.time;
        foreach (var marker in _markers)
        {
            // Unity reports destroyed objects as null, so roots destroyed elsewhere are skipped
            // rather than throwing.
            if (marker.Root == null)
                continue;

            // Recomputing from BasePosition each frame keeps offsets from accumulating. The bob
            // spans ±0.12 m with a period of about 4.5 s (2π / 1.4).
            var position = marker.BasePosition;
            position.y += Mathf.Sin(time * FloatSpeed + marker.FloatPhase) * FloatAmplitude;
            marker.Root.transform.position = position;
            if (Player.Head != null)
            {
                // Pointing forward from the head toward the marker turns the sprite's face to the
                // player. The 0.001 check skips heads within about 3 cm of the marker, where the
                // direction is undefined.
                var toHead = marker.Root.transform.position - Player.Head.position;
                if (toHead.sqrMagnitude > 0.001f)
                    marker.Root.transform.rotation = Quaternion.LookRotation(toHead.normalized, Vector3.up);
            }

            marker.Root.transform.Rotate(Vector3.up, SpinSpeed * Time.deltaTime, Space.World);
        }
    }

    internal void NotifyFromTrigger(EchoMessage message)
    {
        // Uses scaled game time, so the cooldown stops advancing while time is paused.
        var now = Time.time;
        if (now - _lastNotifyTime < _notifyCooldownSeconds())
            return;

        _lastNotifyTime = now;
        _onEchoTouched(message);
    }

    private static Material? CreateSpriteMaterial(Texture2D? texture)
    {
        // Tries three built-in shaders in order and returns null if none is present in the build.
        var shader = Shader.Find("Sprites/Default");
        if (shader == null)
            shader = Shader.Find("UI/Default");
        if (shader == null)
            shader = Shader.Find("Unlit/Transparent");
        if (shader == null)
            return null;

        var material = new Material(shader)
        {
            mainTexture = texture
        };
        material.SetTexture("_MainTex", texture);
        material.SetColor("_Color", Color.white);
        // 3000 is Unity's Transparent queue, so the icon draws after opaque geometry and blends
        // over it.
        material.renderQueue = 3000;
        return material;
    }

    private Texture2D? GetIconTexture(EchoBubbleColor color)
    {
        if (_textures.TryGetValue(color, out var colorTexture))
            return colorTexture;
        // Falls back to the Orange texture, then to null if even that failed to load.
        return _textures.TryGetValue(EchoBubbleColor.Orange, out var defaultTexture) ? defaultTexture : null;
    }

    private Sprite? GetIconSprite(EchoBubbleColor color)
    {
        if (_sprites.TryGetValue(color, out var colorSprite))
            return colorSprite;
        return _sprites.TryGetValue(EchoBubbleColor.Orange, out var defaultSprite) ? defaultSprite : null;
    }

    private Texture2D? LoadEmbeddedTexture(string resourceName)
    {
        using var stream = typeof(EchoRenderer).Assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            _logWarning("Embedded icon not found: " + resourceName);
            return null;
        }

        var data = new byte[stream.Length];
        stream.Read(data, 0, data.Length);

        // LoadImage resizes this 2×2 placeholder to the decoded image. DontUnloadUnusedAsset keeps
        // the cached texture alive through Resources.UnloadUnusedAssets.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = resourceName,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };

        if (!ImageConversion.LoadImage(texture, data))
        {
            _logWarning("Failed to load embedded icon: " + resourceName);
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        texture.Apply();
        return texture;
    }

    private static Sprite CreateIconSprite(Texture2D texture)
    {
        // The pivot is at the centre with 1000 pixels per unit. A 512-pixel-wide icon is therefore
        // 0.512 units wide, and the marker's 0.5 scale brings it to about 0.26 m.
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.one * 0.5f, 1000f);
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }
}

internal static class EchoContentFilter
{
    public static readonly string[] SensitiveWords = new[]
    {
        "fuck",
        "fxxk",
        "porn",
        "ponr",
        "dick",
        "dik",
        "vagina",
        "NSFW",
        "ejaculation",
        "nigger",
        "nigga",
        "faggot",
        "retard",
        "kike",
        "chink",
        "spic",
        "password",
        "passwd",
        "pwd",
        "api_key",
        "apikey",
        "private_key",
        "http://",
        "https://",
        "www."
    };

    public static bool TryFindSensitiveWord(string text, out string word)
    {
        if (text == null)
            text = string.Empty;
        foreach (var candidate in SensitiveWords)
        {
            if (text.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                word = candidate;
                return true;
            }
        }
        word = string.Empty;
        return false;
    }
}
