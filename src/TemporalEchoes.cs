/*
 * Defines the JSON shapes for per-level text and photo echo files and for upload and delete
 * requests, plus the runtime records that tie a message to its spawned marker. EchoPreferences
 * owns the MelonPreferences entries. Its Setup must run before any Set method, while its getters
 * fall back to built-in defaults until then. EchoBubbleColors turns a stored colour string into
 * the enum and the enum into embedded resource names. EchoBoneMenu builds the in-game pages,
 * wiring preference setters directly and taking every game action as a callback, so the menu holds
 * no echo state of its own.
 */
using System;
using System.Collections.Generic;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace TemporalEchoes;

/// <summary>
/// Properties start as empty strings and an empty list, so a new file, or one whose JSON omits
/// these fields, gives empty values rather than null to code that iterates messages.
/// </summary>
public class LevelEchoFile
{
    public string levelBarcode { get; set; } = string.Empty;
    public string levelHash { get; set; } = string.Empty;
    public string levelTitle { get; set; } = string.Empty;
    public List<EchoMessage> messages { get; set; } = new();
}

public class EchoMessage
{
    public string uuid { get; set; } = string.Empty;
    public string body { get; set; } = string.Empty;
    public SerializableVector3 position { get; set; } = new();
    public string createdAt { get; set; } = string.Empty;
    public string authorName { get; set; } = string.Empty;
    public string authorHash { get; set; } = string.Empty;
    public string color { get; set; } = string.Empty;
    /// <summary>
    /// New text echoes start in the pending sync state, unlike photo metadata, which starts as
    /// local.
    /// </summary>
    public string syncState { get; set; } = "pending";
}

/// <summary>
/// System.Text.Json writes public properties by default, and Vector3 keeps its components in
/// fields, so positions are copied into this get/set form for storage and back with ToVector3.
/// </summary>
public class SerializableVector3
{
    public float x { get; set; }
    public float y { get; set; }
    public float z { get; set; }

    public static SerializableVector3 From(Vector3 value)
    {
        return new SerializableVector3 { x = value.x, y = value.y, z = value.z };
    }

    public Vector3 ToVector3()
    {
        return new Vector3(x, y, z);
    }
}

/// <summary>
/// Plays the same role as SerializableVector3 for rotations. Components are copied as they are, so
/// a stored quaternion is not renormalized on load.
/// </summary>
public class SerializableQuaternion
{
    public float x { get; set; }
    public float y { get; set; }
    public float z { get; set; }
    public float w { get; set; }

    public static SerializableQuaternion From(Quaternion value)
    {
        return new SerializableQuaternion
        {
            x = value.x,
            y = value.y,
            z = value.z,
            w = value.w
        };
    }

    public Quaternion ToQuaternion()
    {
        return new Quaternion(x, y, z, w);
    }
}

/// <summary>
/// The message property is nullable, so code reading an upload must handle an absent message.
/// </summary>
public class EchoUpload
{
    public string levelBarcode { get; set; } = string.Empty;
    public string levelHash { get; set; } = string.Empty;
    public EchoMessage? message { get; set; }
}

/// <summary>
/// Carries the author secret kept in EchoPreferences alongside the message uuid. That secret never
/// appears on EchoMessage itself, which only holds authorHash.
/// </summary>
public class EchoDeleteRequest
{
    public string levelBarcode { get; set; } = string.Empty;
    public string uuid { get; set; } = string.Empty;
    public string authorSecret { get; set; } = string.Empty;
}

/// <summary>
/// Describes a photo echo without its pixels. The position property places the marker, while
/// cameraPosition and cameraRotation record the camera pose separately.
/// </summary>
public class PhotoEchoMetadata
{
    public string uuid { get; set; } = string.Empty;
    public string levelBarcode { get; set; } = string.Empty;
    public string levelHash { get; set; } = string.Empty;
    public string levelTitle { get; set; } = string.Empty;
    public string imageFileName { get; set; } = string.Empty;
    public string imageKey { get; set; } = string.Empty;
    public long imageBytes { get; set; }
    public SerializableVector3 position { get; set; } = new();
    public SerializableVector3 cameraPosition { get; set; } = new();
    public SerializableQuaternion cameraRotation { get; set; } = new();
    public string createdAt { get; set; } = string.Empty;
    public string authorName { get; set; } = string.Empty;
    public string authorHash { get; set; } = string.Empty;
    public string color { get; set; } = string.Empty;
    public string syncState { get; set; } = "local";
}

public class LevelPhotoEchoFile
{
    public string levelBarcode { get; set; } = string.Empty;
    public string levelHash { get; set; } = string.Empty;
    public string levelTitle { get; set; } = string.Empty;
    public List<PhotoEchoMetadata> photos { get; set; } = new();
}

/// <summary>
/// The image travels as Base64 text, which is four thirds the raw size: 300,000 image bytes become
/// 400,000 characters in the JSON body.
/// </summary>
public class PhotoEchoUpload
{
    public string levelBarcode { get; set; } = string.Empty;
    public PhotoEchoMetadata? photo { get; set; }
    public string imageBase64 { get; set; } = string.Empty;
}

/// <summary>
/// The ok, duplicate and accepted flags are independent booleans, so callers must check each one
/// rather than treat them as a single status.
/// </summary>
public class PhotoEchoUploadResponse
{
    public bool ok { get; set; }
    public bool duplicate { get; set; }
    public bool accepted { get; set; }
    public string levelBarcode { get; set; } = string.Empty;
    public string levelHash { get; set; } = string.Empty;
    public PhotoEchoMetadata? photo { get; set; }
}

public class PhotoEchoDeleteRequest
{
    public string levelBarcode { get; set; } = string.Empty;
    public string uuid { get; set; } = string.Empty;
    public string authorSecret { get; set; } = string.Empty;
}

/// <summary>
/// BasePosition is the rest point that the floating animation offsets from each frame. FloatPhase
/// desynchronises markers so they do not bob together.
/// </summary>
internal class EchoMarker
{
    public EchoMessage? Message;
    public GameObject? Root;
    public Vector3 BasePosition;
    public float FloatPhase;
    public float LastNotifyTime;
}

/// <summary>
/// Photo counterpart of EchoMarker that also keeps the album icon sprite and the loaded photo
/// sprite and texture on the same record.
/// </summary>
internal class PhotoEchoMarker
{
    public PhotoEchoMetadata? Photo;
    public GameObject? Root;
    public SpriteRenderer? Renderer;
    public Sprite? AlbumSprite;
    public Sprite? PhotoSprite;
    public Texture2D? PhotoTexture;
    public Vector3 BasePosition;
    public float FloatPhase;
    public float LastNotifyTime;
    public bool ShowingPhoto;
    public float HideAtTime;
}

internal static class EchoPreferences
{
    /// <summary>
    /// Category key under which every entry below is stored; changing it leaves previously saved
    /// values behind.
    /// </summary>
    private const string CategoryName = "TemporalEchoes";

    public const string DefaultAuthorName = "DorraRex";

    /// <summary>
    /// These entries stay null until Setup runs.
    /// </summary>
    private static MelonPreferences_Category? _category;
    private static MelonPreferences_Entry<bool>? _modEnabled;
    private static MelonPreferences_Entry<bool>? _debugInfo;
    private static MelonPreferences_Entry<string>? _authorName;
    private static MelonPreferences_Entry<string>? _authorSecret;
    private static MelonPreferences_Entry<string>? _bubbleColor;
    private static MelonPreferences_Entry<float>? _echoDisplaySeconds;
    private static MelonPreferences_Entry<float>? _photoEchoDisplaySeconds;
    private static MelonPreferences_Entry<string>? _serverUrl;

    /// <summary>
    /// Each getter reads the live entry value and falls back to the same default Setup uses when
    /// the entry does not exist yet.
    /// </summary>
    public static bool ModEnabled => _modEnabled?.Value ?? true;
    public static bool DebugInfo => _debugInfo?.Value ?? false;
    public static string AuthorName => _authorName?.Value ?? DefaultAuthorName;
    public static string AuthorSecret => _authorSecret?.Value ?? string.Empty;
    public static EchoBubbleColor BubbleColor => EchoBubbleColors.Parse(_bubbleColor?.Value);
    /// <summary>
    /// The value is clamped on every read as well as on write, so a hand-edited 12 reads as 10 and
    /// gives a cooldown of 11 seconds, while the default 5 gives 6.
    /// </summary>
    public static float EchoDisplaySeconds => ClampEchoDisplaySeconds(_echoDisplaySeconds?.Value ?? 5f);
    /// <summary>
    /// The cooldown is always one second longer than the clamped display time, so it ranges from
    /// 1.5 to 11 seconds.
    /// </summary>
    public static float EchoNotifyCooldownSeconds => EchoDisplaySeconds + 1f;
    public static float PhotoEchoDisplaySeconds => ClampEchoDisplaySeconds(_photoEchoDisplaySeconds?.Value ?? 5f);
    public static float PhotoEchoNotifyCooldownSeconds => PhotoEchoDisplaySeconds + 1f;
    /// <summary>
    /// Address of the echo service; a user edits the preferences file to point it elsewhere.
    /// </summary>
    public static string ServerUrl => _serverUrl?.Value ?? Core.ServerUrl;

    /// <summary>
    /// Must run once before any setter. CreateEntry returns the stored value when the entry already
    /// exists and the given default otherwise.
    /// </summary>
    public static void Setup()
    {
        _category = MelonPreferences.CreateCategory(CategoryName, "Temporal Echoes");
        _modEnabled = _category.CreateEntry("ModEnabled", true, "Enable Mod");
        _debugInfo = _category.CreateEntry("DebugInfo", false, "Debug Info");
        _authorName = _category.CreateEntry("AuthorName", DefaultAuthorName, "Your Name");
        _authorSecret = _category.CreateEntry("AuthorSecret", string.Empty, "Author Secret");
        _bubbleColor = _category.CreateEntry("BubbleColor", EchoBubbleColor.Orange.ToString(), "Bubble Color");
        _echoDisplaySeconds = _category.CreateEntry("EchoDisplaySeconds", 5f, "Echo Display Time");
        _photoEchoDisplaySeconds = _category.CreateEntry("PhotoEchoDisplaySeconds", 5f, "Photo Echo Display Time");
        _serverUrl = _category.CreateEntry("ServerUrl", Core.ServerUrl, "Server URL");
        // On first run, or when the secret was cleared, this builds a 64-character hex value from
        // two GUIDs in N format and saves at once, so later sessions reuse the same secret.
        if (string.IsNullOrWhiteSpace(_authorSecret.Value))
        {
            _authorSecret.Value = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            MelonPreferences.Save();
        }
    }

    /// <summary>
    /// Each setter writes through the entry created in Setup and saves immediately; calling one
    /// before Setup throws on the null-forgiven entry.
    /// </summary>
    public static void SetModEnabled(bool value)
    {
        _modEnabled!.Value = value;
        MelonPreferences.Save();
    }

    public static void SetDebugInfo(bool value)
    {
        _debugInfo!.Value = value;
        MelonPreferences.Save();
    }

    public static void SetAuthorName(string value)
    {
        // Names longer than 50 characters are cut to their first 50, and null becomes empty.
        _authorName!.Value = EchoText.Limit(value ?? string.Empty, EchoLimits.MaxAuthorNameLength);
        MelonPreferences.Save();
    }

    /// <summary>
    /// Takes Enum because the menu's enum element reports changes that way. The value must be a
    /// boxed EchoBubbleColor, since casting another enum type throws, and it is stored by name.
    /// </summary>
    public static void SetBubbleColor(Enum value)
    {
        _bubbleColor!.Value = ((EchoBubbleColor)value).ToString();
        MelonPreferences.Save();
    }

    public static void SetEchoDisplaySeconds(float value)
    {
        _echoDisplaySeconds!.Value = ClampEchoDisplaySeconds(value);
        MelonPreferences.Save();
    }

    public static void SetPhotoEchoDisplaySeconds(float value)
    {
        _photoEchoDisplaySeconds!.Value = ClampEchoDisplaySeconds(value);
        MelonPreferences.Save();
    }

    /// <summary>
    /// Keeps display times between half a second and ten seconds, the same range the menu sliders
    /// offer.
    /// </summary>
    private static float ClampEchoDisplaySeconds(float value)
    {
        return Math.Clamp(value, 0.5f, 10f);
    }
}

internal static class EchoBubbleColors
{
    /// <summary>
    /// Matching ignores case, so "red" gives Red; null, empty or unrecognised text gives Orange.
    /// </summary>
    public static EchoBubbleColor Parse(string? value)
    {
        return Enum.TryParse(value, true, out EchoBubbleColor color) ? color : EchoBubbleColor.Orange;
    }

    /// <summary>
    /// Maps each colour to an embedded PNG under the assembly's Assets resource prefix. Orange
    /// takes the default arm, so its resource has no colour suffix.
    /// </summary>
    public static string ResourceName(EchoBubbleColor color)
    {
        var colorName = color switch
        {
            EchoBubbleColor.Red => "echo-chat-red.png",
            EchoBubbleColor.Yellow => "echo-chat-yellow.png",
            EchoBubbleColor.Green => "echo-chat-green.png",
            EchoBubbleColor.Cyan => "echo-chat-cyan.png",
            EchoBubbleColor.Blue => "echo-chat-blue.png",
            EchoBubbleColor.Purple => "echo-chat-purple.png",
            _ => "echo-chat.png"
        };
        return $"TemporalEchoes.Assets.{colorName}";
    }

    /// <summary>
    /// Follows the same scheme as ResourceName for album icons; for example, Cyan yields
    /// TemporalEchoes.Assets.echo-album-cyan.png.
    /// </summary>
    public static string AlbumResourceName(EchoBubbleColor color)
    {
        var colorName = color switch
        {
            EchoBubbleColor.Red => "echo-album-red.png",
            EchoBubbleColor.Yellow => "echo-album-yellow.png",
            EchoBubbleColor.Green => "echo-album-green.png",
            EchoBubbleColor.Cyan => "echo-album-cyan.png",
            EchoBubbleColor.Blue => "echo-album-blue.png",
            EchoBubbleColor.Purple => "echo-album-purple.png",
            _ => "echo-album.png"
        };
        return $"TemporalEchoes.Assets.{colorName}";
    }
}

/// <summary>
/// Builds the menu once and keeps the elements whose text must change later.
/// </summary>
internal static class EchoBoneMenu
{
    private const string DiscordUrl = "https://discord.com/invite/example";
    private static StringElement? _authorNameElement;
    private static FunctionElement? _placeCameraElement;
    private static FunctionElement? _followCameraElement;

    public static Page? MyEchoesPage { get; private set; }

    /// <summary>
    /// Call this after EchoPreferences.Setup, so the initial values shown come from saved entries.
    /// Preference-backed elements call EchoPreferences setters directly, while actions that touch
    /// level or camera state arrive as callbacks.
    /// </summary>
    public static void Setup(
        Action<bool> setModEnabled,
        Action useSteamName,
        Action<string> setDraftBody,
        Action createTextEcho,
        Action placeOrDeleteCamera,
        Action toggleCameraFollow,
        Action createPhotoEcho,
        Action reloadEchoes,
        Action refreshMyEchoes)
    {
        var root = Page.Root.CreatePage("Temporal Echoes", Color.white, 0, true);
        root.CreateBool("Enable Mod", Color.green, EchoPreferences.ModEnabled, setModEnabled);
        _authorNameElement = root.CreateString("Your Name", Color.cyan, EchoPreferences.AuthorName, EchoPreferences.SetAuthorName);
        root.CreateFunction("Use Steam Name", Color.cyan, useSteamName);
        root.CreateEnum("Echo Color", Color.white, EchoPreferences.BubbleColor, EchoPreferences.SetBubbleColor);
        root.CreateBool("Debug Info", Color.cyan, EchoPreferences.DebugInfo, EchoPreferences.SetDebugInfo);
        root.CreateFunction("Reload Echoes", Color.yellow, reloadEchoes);
        // Opens a fixed invite link in the system browser.
        root.CreateFunction("Join Discord", Color.blue, () => Application.OpenURL(DiscordUrl));

        var textPage = root.CreatePage("Text Echo", Color.white, 10, true);
        // The draft body starts empty each session and is only forwarded to setDraftBody, never
        // stored in preferences.
        textPage.CreateString("Message Body", Color.white, string.Empty, setDraftBody);
        textPage.CreateFunction("Create Text Echo", Color.green, createTextEcho);
        // The slider starts at the current value, steps by 0.5 and stays within 0.5 to 10,
        // matching the clamp in EchoPreferences.
        textPage.CreateFloat("Text Echo Display Time", Color.cyan, EchoPreferences.EchoDisplaySeconds, 0.5f, 0.5f, 10f, EchoPreferences.SetEchoDisplaySeconds);

        var photoPage = root.CreatePage("Photo Echo", Color.yellow, 10, true);
        _placeCameraElement = photoPage.CreateFunction("Place Camera", Color.yellow, placeOrDeleteCamera);
        photoPage.CreateFunction("Create Photo Echo", Color.green, createPhotoEcho);
        photoPage.CreateFloat("Photo Echo Display Time", Color.cyan, EchoPreferences.PhotoEchoDisplaySeconds, 0.5f, 0.5f, 10f, EchoPreferences.SetPhotoEchoDisplaySeconds);
        var photoControlsPage = photoPage.CreatePage("Camera Controls", Color.yellow, 10, true);
        _followCameraElement = photoControlsPage.CreateFunction("Follow Right Hand", Color.yellow, toggleCameraFollow);

        // This page stays null until Setup runs.
        MyEchoesPage = root.CreatePage("My Echoes", Color.cyan, 10, true);
        MyEchoesPage.CreateFunction("Refresh List", Color.white, refreshMyEchoes);
    }

    /// <summary>
    /// Pushes the stored name into the text element; needed whenever the preference changes by any
    /// path other than typing into this element.
    /// </summary>
    public static void RefreshAuthorName()
    {
        if (_authorNameElement != null)
            _authorNameElement.Value = EchoPreferences.AuthorName;
    }

    /// <summary>
    /// The place and follow buttons are single elements whose labels flip with state, so callers
    /// pass the current camera state after every change. Before Setup both elements are null and
    /// nothing happens.
    /// </summary>
    public static void RefreshPhotoCameraButtons(bool hasCamera, bool isFollowing)
    {
        if (_placeCameraElement != null)
            _placeCameraElement.ElementName = hasCamera ? "Delete Camera" : "Place Camera";
        if (_followCameraElement != null)
            _followCameraElement.ElementName = isFollowing ? "Stop Following" : "Follow Right Hand";
    }
}
