/*
 * Runs the mod inside MelonLoader. Startup sets up preferences, the per-level storage folders, the
 * server client, the renderers, the photo camera controller and the menu, then subscribes to level
 * load and unload events. On each level load it waits 2.5 seconds, reads the level's text and
 * photo JSON files from disk and renders them. It then starts server downloads that update those
 * in-memory files. Menu callbacks create, reload, list and delete echoes; each create or delete
 * writes the local file before starting a server coroutine. All state is static and keyed on the
 * current level barcode, and a load token cancels stale delayed loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;

namespace TemporalEchoes;

/// <summary>
/// MelonLoader calls the overrides; the other members are static and share one set of per-level
/// state, and _instance is used only to reach the logger.
/// </summary>
public class Core : MelonMod
{
    private const string ModName = "TemporalEchoes";
    /// <summary>
    /// Per-button lockout: create, photo and reload each keep their own last-click time, and a
    /// press within 5 seconds of that button's last accepted press is ignored.
    /// </summary>
    private const float MenuActionCooldownSeconds = 5f;
    private const float StatusPopupSeconds = 2f;
    /// <summary>
    /// Milliseconds, divided by 1000 into a 2.5-second WaitForSeconds in LoadEchoesAfterDelay.
    /// </summary>
    private const int LevelLoadDelayMs = 2500;
    /// <summary>
    /// Minimum spacing in world units; a new text or photo echo is refused if any existing echo of
    /// either kind is strictly closer than 0.5.
    /// </summary>
    private const float DuplicateEchoRadius = 0.5f;
    private static Core _instance;
    /// <summary>
    /// Empty means no level is loaded; the create, load and save paths check for this before
    /// touching disk.
    /// </summary>
    private static string _currentBarcode = string.Empty;
    private static string _currentLevelTitle = string.Empty;
    /// <summary>
    /// Incremented on every load, unload and disable; a delayed load proceeds only if the token it
    /// captured still matches.
    /// </summary>
    private static int _levelLoadToken;
    /// <summary>
    /// Text typed in the menu, stored by the delegate given to EchoBoneMenu.Setup and read at echo
    /// creation; a null from the menu is stored as empty.
    /// </summary>
    private static string _draftBody = string.Empty;
    /// <summary>
    /// In-memory copies of the current level's text and photo files; null when no barcode is known,
    /// and replaced by loads and downloads.
    /// </summary>
    private static LevelEchoFile _currentFile;
    private static LevelPhotoEchoFile _currentPhotoFile;
    private static EchoApiClient _api;
    private static EchoRenderer _renderer;
    private static PhotoEchoRenderer _photoRenderer;
    private static PhotoEchoController _photoEcho;
    /// <summary>
    /// Starting at -100 lets the first press pass: Time.time is not negative, so now minus -100 is
    /// at least 100, above the 5-second cooldown.
    /// </summary>
    private static float _lastCreateClickTime = -100f;
    private static float _lastPhotoClickTime = -100f;
    private static float _lastReloadClickTime = -100f;
    /// <summary>
    /// Used for every local read and write and handed to the API client and photo controller;
    /// case-insensitive names let differently cased JSON keys still bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    internal const string ServerUrl = "https://temporal-echoes.example";
    /// <summary>
    /// Root under MelonLoader's UserData folder; Levels holds text files, Photos/Levels holds photo
    /// metadata files and Photos/Images holds the image files.
    /// </summary>
    private static string DataDir => Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, ModName);
    private static string LevelsDir => Path.Combine(DataDir, "Levels");
    private static string PhotosDir => Path.Combine(DataDir, "Photos");
    private static string PhotoLevelsDir => Path.Combine(PhotosDir, "Levels");
    private static string PhotoImagesDir => Path.Combine(PhotosDir, "Images");

    /// <summary>
    /// Order matters here. Preferences are set up before anything reads ModEnabled or the author
    /// settings, and the folders exist before any load or save. The menu is built before
    /// RefreshMyEchoesMenu, which returns early while its page is null. Level hooks are attached
    /// last, so events arrive only after every collaborator is assigned.
    /// </summary>
    public override void OnInitializeMelon()
    {
        _instance = this;
        EchoPreferences.Setup();
        Directory.CreateDirectory(LevelsDir);
        Directory.CreateDirectory(PhotoLevelsDir);
        Directory.CreateDirectory(PhotoImagesDir);
        // The client gets callbacks rather than values, so each call sees the current enable flag
        // and folder; its status popups last StatusPopupSeconds.
        _api = new EchoApiClient(
            () => ModEnabled,
            NormalizeServerUrl,
            () => PhotoImagesDir,
            JsonOptions,
            LoggerInstance.Warning,
            SendDebugNotification,
            (title, message, type) => SendNotification(title, message, StatusPopupSeconds, type));
        _renderer = new EchoRenderer(() => ModEnabled, () => EchoPreferences.EchoNotifyCooldownSeconds, SendEchoNotification, LoggerInstance.Warning);
        _photoRenderer = new PhotoEchoRenderer(() => ModEnabled, () => PhotoImagesDir, () => EchoPreferences.PhotoEchoNotifyCooldownSeconds, SendPhotoEchoNotification, DownloadMissingPhotoFile, LoggerInstance.Warning);
        _photoEcho = new PhotoEchoController(() => ModEnabled, () => PhotoImagesDir, LoggerInstance.Warning, JsonOptions);
        // Icons and assets load once here, before any level can render echoes.
        _renderer.LoadIcons();
        _photoRenderer.LoadIcons();
        _photoEcho.LoadAssets();
        EchoBoneMenu.Setup(
            SetModEnabled,
            UseSteamName,
            (body) => _draftBody = body ?? string.Empty,
            CreateEchoFromMenu,
            PlaceOrDeletePhotoCamera,
            TogglePhotoCameraFollow,
            CreatePhotoEchoFromMenu,
            ReloadCurrentLevel,
            RefreshMyEchoesMenu);
        // No camera exists at start, so both camera buttons begin in the "no camera, not
        // following" state.
        EchoBoneMenu.RefreshPhotoCameraButtons(false, false);
        RefreshMyEchoesMenu();
        Hooking.OnLevelLoaded += OnLevelLoaded;
        Hooking.OnLevelUnloaded += OnLevelUnloaded;
        LoggerInstance.Msg("Initialized.");
    }

    /// <summary>
    /// While disabled, the renderers and the camera controller get no per-frame updates;
    /// SetModEnabled(false) has already cleared them.
    /// </summary>
    public override void OnUpdate()
    {
        if (!ModEnabled)
            return;

        _renderer.Update();
        _photoRenderer.Update();
        _photoEcho.Update();
    }

    /// <summary>
    /// Both shutdown paths remove the photo camera and reset the camera buttons.
    /// </summary>
    public override void OnApplicationQuit()
    {
        ClearPhotoCamera();
    }

    public override void OnDeinitializeMelon()
    {
        ClearPhotoCamera();
    }

    /// <summary>
    /// Records the new level and starts a delayed load; while disabled it only clears rendered
    /// echoes and leaves the files unloaded. Example: loading A gets token 1, unloading A raises it
    /// to 2 and loading B makes it 3. A's coroutine then wakes, sees 1 ≠ 3 and stops.
    /// </summary>
    private static void OnLevelLoaded(LevelInfo info)
    {
        _currentBarcode = info.barcode ?? string.Empty;
        _currentLevelTitle = info.title ?? string.Empty;
        int token = ++_levelLoadToken;
        _instance.LoggerInstance.Msg($"Level loaded: {_currentBarcode}");
        if (!ModEnabled)
        {
            _renderer.Clear();
            _photoRenderer.Clear();
            return;
        }

        MelonCoroutines.Start(LoadEchoesAfterDelay(token, _currentBarcode));
    }

    /// <summary>
    /// Runs the load only if, after the wait, the mod is still enabled and neither the token nor
    /// the barcode has changed. Local files are read and rendered first, so echoes appear without
    /// waiting on the network. The two downloads run as separate coroutines, and each updates its
    /// in-memory file when its callback fires.
    /// </summary>
    private static IEnumerator LoadEchoesAfterDelay(int token, string barcode)
    {
        yield return new WaitForSeconds(LevelLoadDelayMs / 1000f);
        if (!ModEnabled || token != _levelLoadToken || barcode != _currentBarcode)
            yield break;

        LoadCurrentLevelFile();
        LoadCurrentPhotoLevelFile();
        RenderCurrentLevelEchoes();
        RenderCurrentLevelPhotos();
        MelonCoroutines.Start(DownloadCurrentLevelFromServer());
        MelonCoroutines.Start(DownloadCurrentPhotosFromServer());
    }

    /// <summary>
    /// Bumps the token so a pending delayed load is abandoned, then clears rendering, the camera
    /// and all per-level state; later creates see the empty barcode and refuse.
    /// </summary>
    private static void OnLevelUnloaded()
    {
        _levelLoadToken++;
        _renderer.Clear();
        _photoRenderer.Clear();
        ClearPhotoCamera();
        _currentBarcode = string.Empty;
        _currentLevelTitle = string.Empty;
        _currentFile = null;
        _currentPhotoFile = null;
    }

    /// <summary>
    /// Checks run in a fixed order: enabled, cooldown, level, non-blank body, content filter,
    /// player transform, spacing. The cooldown is consumed as soon as it passes. A press rejected
    /// for an empty body therefore still blocks the button for 5 seconds.
    /// </summary>
    private static void CreateEchoFromMenu()
    {
        if (!ModEnabled)
            return;

        if (!TryStartMenuAction(ref _lastCreateClickTime))
            return;

        if (string.IsNullOrWhiteSpace(_currentBarcode))
        {
            SendNotification("Temporal Echoes", "No loaded level barcode yet.",
                3f, NotificationType.Warning);
            return;
        }

        // Trimmed before the blank check, so a body of only spaces counts as empty.
        var body = (_draftBody ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(body))
        {
            SendNotification("Temporal Echoes", "Message body is empty.",
                3f, NotificationType.Warning);
            return;
        }

        if (EchoContentFilter.TryFindSensitiveWord(body, out var sensitiveWord))
        {
            SendNotification("Temporal Echoes", $"Blocked sensitive word: {sensitiveWord}",
                StatusPopupSeconds, NotificationType.Warning);
            return;
        }

        // The author prefix is added after the filter check, so the filter sees only the user's
        // own text.
        var authorName = GetEchoAuthorName();
        body = ComposeEchoBody(body, authorName);
        // Both files are loaded if missing, so the spacing check sees every existing text and
        // photo echo in the level.
        EnsureCurrentLevelFile();
        EnsureCurrentPhotoLevelFile();
        // The position source falls back from chest to head to the rig root; if all three are
        // missing, the player isn't ready.
        var playerPoint = BoneLib.Player.Chest != null
            ? BoneLib.Player.Chest
            : BoneLib.Player.Head != null
                ? BoneLib.Player.Head
                : BoneLib.Player.RigManager?.transform;
        if (playerPoint == null)
        {
            SendNotification("Temporal Echoes", "Player transform not ready.",
                3f, NotificationType.Warning);
            return;
        }

        var position = playerPoint.position;
        // Both kinds are checked, so text and photo echoes also stay 0.5 apart from each other.
        if (HasNearbyEcho(position) || HasNearbyPhotoEcho(position))
        {
            SendNotification("Temporal Echoes", "An echo already exists here.",
                StatusPopupSeconds, NotificationType.Warning);
            return;
        }

        // Round-trip ISO 8601 text with the local offset; menu titles and popups parse it back.
        var createdAt = DateTimeOffset.Now.ToString("o");
        // The uuid is 32 hex digits without dashes; authorHash, not authorName, decides later
        // ownership checks; syncState stays pending until the upload callback marks it synced.
        var echo = new EchoMessage
        {
            uuid = Guid.NewGuid().ToString("N"),
            body = body,
            position = SerializableVector3.From(position),
            createdAt = createdAt,
            authorName = authorName,
            authorHash = CurrentAuthorHash(),
            color = EchoPreferences.BubbleColor.ToString(),
            syncState = "pending"
        };

        // Saved to disk before the upload starts; the upload's success callback later sets
        // syncState to synced and saves again.
        _currentFile.messages.Add(echo);
        SaveCurrentLevelFile();
        _renderer.Render(echo);
        RefreshMyEchoesMenu();
        SendNotification("Echo Created", body, StatusPopupSeconds, NotificationType.Success);
        MelonCoroutines.Start(UploadEchoToServer(echo));
    }

    /// <summary>
    /// Delegates to the controller, then redraws both camera buttons from its HasCamera and
    /// IsFollowingRightHand after the change.
    /// </summary>
    private static void PlaceOrDeletePhotoCamera()
    {
        if (!ModEnabled)
            return;

        _photoEcho.PlaceOrDeleteCamera();
        EchoBoneMenu.RefreshPhotoCameraButtons(_photoEcho.HasCamera, _photoEcho.IsFollowingRightHand);
    }

    /// <summary>
    /// Requires an existing camera; otherwise it warns and leaves the follow state untouched.
    /// </summary>
    private static void TogglePhotoCameraFollow()
    {
        if (!ModEnabled)
            return;

        if (!_photoEcho.HasCamera)
        {
            SendNotification("Temporal Echoes", "You must create a camera first.",
                StatusPopupSeconds, NotificationType.Warning);
            return;
        }

        _photoEcho.ToggleFollowRightHand();
        EchoBoneMenu.RefreshPhotoCameraButtons(_photoEcho.HasCamera, _photoEcho.IsFollowingRightHand);
    }

    /// <summary>
    /// All checks run before any capture starts. The metadata, with its position and time, is built
    /// at the press, so spacing is judged at the recorded position even though the photo is taken
    /// later in a coroutine.
    /// </summary>
    private static void CreatePhotoEchoFromMenu()
    {
        if (!ModEnabled)
            return;

        if (!TryStartMenuAction(ref _lastPhotoClickTime))
            return;

        if (!_photoEcho.HasCamera)
        {
            SendNotification("Temporal Echoes", "You must create a camera first.",
                StatusPopupSeconds, NotificationType.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(_currentBarcode))
        {
            SendNotification("Temporal Echoes", "No loaded level barcode yet.",
                StatusPopupSeconds, NotificationType.Warning);
            return;
        }

        // If no player transform exists, the metadata position is the world origin, and the
        // spacing check runs against that point.
        var metadata = CreatePhotoEchoMetadata();
        EnsureCurrentPhotoLevelFile();
        var position = metadata.position.ToVector3();
        if (HasNearbyEcho(position) || HasNearbyPhotoEcho(position))
        {
            SendNotification("Temporal Echoes", "An echo already exists here.",
                StatusPopupSeconds, NotificationType.Warning);
            return;
        }

        MelonCoroutines.Start(CreatePhotoEchoRoutine(metadata));
    }

    /// <summary>
    /// Waits for the capture coroutine to finish, then commits only on success: add (replacing any
    /// entry with the same uuid), save, render, refresh the menu, upload. A failed capture adds
    /// nothing to the file.
    /// </summary>
    private static IEnumerator CreatePhotoEchoRoutine(PhotoEchoMetadata metadata)
    {
        yield return _photoEcho.Capture(metadata);
        if (_photoEcho.LastCaptureSucceeded)
        {
            AddPhotoEcho(metadata);
            SaveCurrentPhotoLevelFile();
            _photoRenderer.Render(metadata);
            RefreshMyEchoesMenu();
            SendNotification("Photo Echo", "Photo saved locally.", StatusPopupSeconds, NotificationType.Success);
            MelonCoroutines.Start(UploadPhotoToServer(metadata));
        }
        else
        {
            SendNotification("Photo Echo", "Failed to save photo.", StatusPopupSeconds, NotificationType.Warning);
        }
    }

    /// <summary>
    /// Cooldown-gated wrapper; the popup shows as soon as the downloads start, not when they
    /// finish.
    /// </summary>
    private static void ReloadCurrentLevel()
    {
        if (!ModEnabled)
            return;

        if (!TryStartMenuAction(ref _lastReloadClickTime))
            return;

        ReloadCurrentLevelNow();
        SendNotification("Temporal Echoes", "Reloading echoes.",
            StatusPopupSeconds, NotificationType.Information);
    }

    /// <summary>
    /// Builds photo metadata from the current level and player; levelHash is empty without a
    /// barcode, though CreatePhotoEchoFromMenu rejects that case before calling here.
    /// </summary>
    private static PhotoEchoMetadata CreatePhotoEchoMetadata()
    {
        var uuid = Guid.NewGuid().ToString("N");
        var createdAt = DateTimeOffset.Now.ToString("o");
        var playerPoint = BoneLib.Player.Chest != null
            ? BoneLib.Player.Chest
            : BoneLib.Player.Head != null
                ? BoneLib.Player.Head
                : BoneLib.Player.RigManager?.transform;
        return new PhotoEchoMetadata
        {
            uuid = uuid,
            levelBarcode = _currentBarcode,
            levelHash = string.IsNullOrWhiteSpace(_currentBarcode) ? string.Empty : HashBarcode(_currentBarcode),
            levelTitle = _currentLevelTitle,
            position = SerializableVector3.From(playerPoint != null ? playerPoint.position : Vector3.zero),
            createdAt = createdAt,
            authorName = GetEchoAuthorName(),
            authorHash = CurrentAuthorHash(),
            color = EchoPreferences.BubbleColor.ToString(),
            syncState = "pending"
        };
    }

    /// <summary>
    /// Same sequence as the delayed level load, but immediate and without the token check; the
    /// reload button and re-enabling the mod use it.
    /// </summary>
    private static void ReloadCurrentLevelNow()
    {
        if (!ModEnabled)
            return;

        LoadCurrentLevelFile();
        LoadCurrentPhotoLevelFile();
        RenderCurrentLevelEchoes();
        RenderCurrentLevelPhotos();
        MelonCoroutines.Start(DownloadCurrentLevelFromServer());
        MelonCoroutines.Start(DownloadCurrentPhotosFromServer());
    }

    /// <summary>
    /// Surrounding whitespace and any trailing slashes are removed, so a value ending in "/" or
    /// "//" ends without them.
    /// </summary>
    private static string NormalizeServerUrl()
    {
        return EchoPreferences.ServerUrl.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Example: an accepted press at 12.0 records 12.0, and a press at 15.0 gives 3 &lt; 5 and is
    /// refused without updating the time. A press at 17.0 then gives 5, which passes.
    /// </summary>
    private static bool TryStartMenuAction(ref float lastClickTime)
    {
        var now = Time.time;
        if (now - lastClickTime < MenuActionCooldownSeconds)
            return false;

        lastClickTime = now;
        return true;
    }

    private static bool DebugInfoEnabled => EchoPreferences.DebugInfo;
    private static bool ModEnabled => EchoPreferences.ModEnabled;

    /// <summary>
    /// SHA-256 of the author secret as 64 uppercase hex characters; local ownership compares this
    /// value, while server deletes are passed the raw secret.
    /// </summary>
    private static string CurrentAuthorHash()
    {
        return HashString(EchoPreferences.AuthorSecret);
    }

    /// <summary>
    /// Disabling bumps the load token so a waiting delayed load sees a mismatch and stops, then
    /// clears everything shown; enabling reloads the current level at once.
    /// </summary>
    private static void SetModEnabled(bool enabled)
    {
        EchoPreferences.SetModEnabled(enabled);

        if (!enabled)
        {
            _levelLoadToken++;
            _renderer.Clear();
            _photoRenderer.Clear();
            ClearPhotoCamera();
            return;
        }

        ReloadCurrentLevelNow();
    }

    /// <summary>
    /// The trimmed name is passed through EchoText.Limit with MaxAuthorNameLength (50); the same
    /// value is stored in the echo and used as the body prefix.
    /// </summary>
    private static string GetEchoAuthorName()
    {
        return EchoText.Limit(EchoPreferences.AuthorName.Trim(), EchoLimits.MaxAuthorNameLength);
    }

    /// <summary>
    /// Has two failure cases. TryGetSteamName returns false when the client type or its Name
    /// property can't be found. A blank name that was read passes that step and is caught by the
    /// whitespace check.
    /// </summary>
    private static void UseSteamName()
    {
        if (!TryGetSteamName(out var steamName))
        {
            SendNotification("Temporal Echoes", "Steam name is only available on PC.",
                StatusPopupSeconds, NotificationType.Warning);
            return;
        }

        var limited = EchoText.Limit(steamName.Trim(), EchoLimits.MaxAuthorNameLength);
        if (string.IsNullOrWhiteSpace(limited))
        {
            SendNotification("Temporal Echoes", "Steam name not found.",
                StatusPopupSeconds, NotificationType.Warning);
            return;
        }

        // Stores the preference and refreshes the menu's name display.
        EchoPreferences.SetAuthorName(limited);
        EchoBoneMenu.RefreshAuthorName();
        SendNotification("Temporal Echoes", $"Name set to {limited}.",
            StatusPopupSeconds, NotificationType.Success);
    }

    /// <summary>
    /// Reserves room for the name and a colon inside a 180-character budget. Example: author "Ann"
    /// (3 characters) leaves 180 - 3 - 1 = 176 for the body, and the outer call applies 180 to the
    /// whole "Ann:body" string. Math.Max keeps the body budget at 0 rather than negative when the
    /// name is 180 characters or longer.
    /// </summary>
    private static string ComposeEchoBody(string body, string authorName)
    {
        var bodyLimit = Math.Max(0, EchoLimits.MaxEchoBodyLength - authorName.Length - 1);
        return LimitText($"{authorName}:{LimitText(body, bodyLimit)}", EchoLimits.MaxEchoBodyLength);
    }

    private static string LimitText(string value, int maxLength)
    {
        return EchoText.Limit(value, maxLength);
    }

    private static void RenderCurrentLevelEchoes()
    {
        _renderer.RenderLevel(_currentFile);
    }

    private static void RenderCurrentLevelPhotos()
    {
        _photoRenderer.RenderLevel(_currentPhotoFile);
    }

    /// <summary>
    /// Handed to the API client as a notification callback; it does nothing unless the DebugInfo
    /// preference is on.
    /// </summary>
    private static void SendDebugNotification(string title, string message, NotificationType type)
    {
        if (!DebugInfoEnabled)
            return;

        SendNotification(title, message, StatusPopupSeconds, type);
    }

    /// <summary>
    /// Short 0.2-second popup carrying only the number.
    /// </summary>
    internal static void SendPhotoCountdownNotification(int count)
    {
        SendNotification("Photo Incoming", count.ToString(), 0.2f, NotificationType.Information);
    }

    /// <summary>
    /// _photoEcho is null until OnInitializeMelon assigns it, hence the null-conditional; the
    /// buttons are reset either way.
    /// </summary>
    private static void ClearPhotoCamera()
    {
        _photoEcho?.Clear();
        EchoBoneMenu.RefreshPhotoCameraButtons(false, false);
    }

    /// <summary>
    /// Returns true whenever the property could be read, even if its value is null, in which case
    /// the name is empty.
    /// </summary>
    private static bool TryGetSteamName(out string steamName)
    {
        if (TryGetSteamClientValue("Name", out var value))
        {
            steamName = value?.ToString() ?? string.Empty;
            return true;
        }

        steamName = string.Empty;
        return false;
    }

    /// <summary>
    /// Reads a public static property by reflection; a missing type or property gives false, and an
    /// exception from the getter is logged and also gives false.
    /// </summary>
    private static bool TryGetSteamClientValue(string propertyName, out object value)
    {
        value = null;

        Type steamClientType = FindSteamClientType();
        if (steamClientType == null)
            return false;

        try
        {
            var property = steamClientType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static);
            if (property == null)
                return false;

            value = property.GetValue(null);
            return true;
        }
        catch (Exception ex)
        {
            _instance?.LoggerInstance.Warning($"Failed reading SteamClient.{propertyName}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// First looks for an already loaded assembly with this exact name and returns its type lookup,
    /// even if that lookup is null. Only when no such assembly is loaded does it try the
    /// assembly-qualified Type.GetType, and any exception from that maps to null.
    /// </summary>
    private static Type FindSteamClientType()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (string.Equals(assembly.GetName().Name, "Il2CppFacepunch.Steamworks.Win64", StringComparison.Ordinal))
                return assembly.GetType("Il2CppSteamworks.SteamClient", throwOnError: false);
        }

        try
        {
            return Type.GetType("Il2CppSteamworks.SteamClient, Il2CppFacepunch.Steamworks.Win64",
                throwOnError: false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses the stored createdAt and shows it in local time; missing or unparseable text gives
    /// the fixed title instead.
    /// </summary>
    private static string FormatNotificationTitle(string createdAt)
    {
        if (DateTimeOffset.TryParse(createdAt, out var time))
            return time.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");

        return "Temporal Echo";
    }

    private static void SendNotification(string title, string message, float seconds, NotificationType type)
    {
        Notifier.Send(new Notification
        {
            Title = title,
            Message = message,
            Type = type,
            ShowTitleOnPopup = true,
            PopupLength = seconds
        });
    }

    /// <summary>
    /// Popup for a found text echo: creation time as the title and the author-prefixed body as the
    /// message, shown for the display-time preference.
    /// </summary>
    private static void SendEchoNotification(EchoMessage message)
    {
        Notifier.Send(new Notification
        {
            Title = FormatNotificationTitle(message.createdAt),
            Message = message.body,
            Type = NotificationType.Information,
            ShowTitleOnPopup = true,
            PopupLength = EchoPreferences.EchoDisplaySeconds
        });
    }

    /// <summary>
    /// Photo popups have no body, so they show the author, or "Unknown Author" when it is blank.
    /// </summary>
    private static void SendPhotoEchoNotification(PhotoEchoMetadata photo)
    {
        var message = string.IsNullOrWhiteSpace(photo.authorName) ? "Unknown Author" : photo.authorName;
        Notifier.Send(new Notification
        {
            Title = FormatNotificationTitle(photo.createdAt),
            Message = message,
            Type = NotificationType.Information,
            ShowTitleOnPopup = true,
            PopupLength = EchoPreferences.PhotoEchoDisplaySeconds
        });
    }

    /// <summary>
    /// Passed to the photo renderer as its missing-photo callback; it starts a download of that
    /// photo's image rather than showing a popup.
    /// </summary>
    private static void DownloadMissingPhotoFile(PhotoEchoMetadata photo)
    {
        MelonCoroutines.Start(DownloadPhotoFileFromServer(photo));
    }

    /// <summary>
    /// Rebuilds the whole list from disk on each call. It clears the page, adds the refresh button,
    /// then scans both folders for entries whose authorHash matches. It returns early if the menu
    /// page doesn't exist yet. Text and photo subpages appear only when that kind has entries.
    /// </summary>
    private static void RefreshMyEchoesMenu()
    {
        var page = EchoBoneMenu.MyEchoesPage;
        if (page == null)
            return;

        page.RemoveAll();
        page.CreateFunction("Refresh List", Color.white, RefreshMyEchoesMenu);

        var levels = GetOwnedEchoLevels();
        var photoLevels = GetOwnedPhotoEchoLevels();
        if (levels.Count == 0 && photoLevels.Count == 0)
        {
            page.CreateFunction("No echoes found", Color.gray, null);
            return;
        }

        if (levels.Count > 0)
        {
            var textPage = page.CreatePage("Text Echoes", Color.cyan);
            PopulateTextEchoMenu(textPage, levels);
        }

        if (photoLevels.Count > 0)
        {
            var photoPage = page.CreatePage("Photo Echoes", Color.yellow);
            PopulatePhotoEchoMenu(photoPage, photoLevels);
        }
    }

    /// <summary>
    /// Makes one subpage per level, sorted case-insensitively by display name and titled with the
    /// owned count, for example "Sewers (3)". Within a level, messages are ordered by their
    /// createdAt string in descending order.
    /// </summary>
    private static void PopulateTextEchoMenu(Page page, List<OwnedEchoLevel> levels)
    {
        foreach (var level in levels.OrderBy(level => GetLevelMenuName(level.File), StringComparer.OrdinalIgnoreCase))
        {
            var title = $"{GetLevelMenuName(level.File)} ({level.Messages.Count})";
            var levelPage = page.CreatePage(title, Color.white);
            levelPage.CreateFunction("Show Barcode", Color.gray, () =>
            {
                Menu.DisplayDialog("Level Barcode", level.File.levelBarcode);
            });

            foreach (var message in level.Messages.OrderByDescending(message => message.createdAt))
            {
                // Each button binds its own message, file path and barcode, so Delete acts on the
                // entry it was built for.
                var messageTitle = GetEchoMenuTitle(message);
                var messagePage = levelPage.CreatePage(messageTitle, Color.cyan);
                messagePage.CreateFunction("Show Message", Color.white, () =>
                {
                    Menu.DisplayDialog("Temporal Echo", message.body);
                });
                messagePage.CreateFunction("Delete", Color.yellow, () =>
                {
                    AskDeleteOwnedEcho(level.Path, level.File.levelBarcode, message);
                });
            }
        }
    }

    /// <summary>
    /// Mirrors the text menu for photos; Show Info gives time, image file name and byte size
    /// instead of a body.
    /// </summary>
    private static void PopulatePhotoEchoMenu(Page page, List<OwnedPhotoEchoLevel> levels)
    {
        foreach (var level in levels.OrderBy(level => GetLevelMenuName(level.File), StringComparer.OrdinalIgnoreCase))
        {
            var title = $"{GetLevelMenuName(level.File)} ({level.Photos.Count})";
            var levelPage = page.CreatePage(title, Color.white);
            levelPage.CreateFunction("Show Barcode", Color.gray, () =>
            {
                Menu.DisplayDialog("Level Barcode", level.File.levelBarcode);
            });

            foreach (var photo in level.Photos.OrderByDescending(photo => photo.createdAt))
            {
                var photoTitle = GetPhotoEchoMenuTitle(photo);
                var photoPage = levelPage.CreatePage(photoTitle, Color.yellow);
                photoPage.CreateFunction("Show Info", Color.white, () =>
                {
                    Menu.DisplayDialog("Photo Echo", GetPhotoEchoInfo(photo));
                });
                photoPage.CreateFunction("Delete", Color.yellow, () =>
                {
                    AskDeleteOwnedPhotoEcho(level.Path, level.File.levelBarcode, photo);
                });
            }
        }
    }

    /// <summary>
    /// Menu rows hold the file path to rewrite on delete, the whole parsed file for naming, and
    /// only the entries owned by the current author.
    /// </summary>
    private sealed class OwnedEchoLevel
    {
        public string Path;
        public LevelEchoFile File;
        public List<EchoMessage> Messages;
    }

    private sealed class OwnedPhotoEchoLevel
    {
        public string Path;
        public LevelPhotoEchoFile File;
        public List<PhotoEchoMetadata> Photos;
    }

    /// <summary>
    /// Parses every .json file in the text folder and keeps files with at least one message whose
    /// authorHash matches, compared case-insensitively. A file that fails to read or parse is
    /// logged and skipped, so one bad file doesn't empty the list.
    /// </summary>
    private static List<OwnedEchoLevel> GetOwnedEchoLevels()
    {
        var levels = new List<OwnedEchoLevel>();
        var authorHash = CurrentAuthorHash();
        if (string.IsNullOrWhiteSpace(authorHash) || !Directory.Exists(LevelsDir))
            return levels;

        foreach (var path in Directory.GetFiles(LevelsDir, "*.json"))
        {
            try
            {
                var file = JsonSerializer.Deserialize<LevelEchoFile>(File.ReadAllText(path), JsonOptions);
                if (file?.messages == null)
                    continue;

                var messages = file.messages
                    .Where(message => string.Equals(message.authorHash, authorHash,
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (messages.Count == 0)
                    continue;

                levels.Add(new OwnedEchoLevel
                {
                    Path = path,
                    File = file,
                    Messages = messages
                });
            }
            catch (Exception ex)
            {
                _instance.LoggerInstance.Warning($"Could not read echo file {path}: {ex.Message}");
            }
        }

        return levels;
    }

    /// <summary>
    /// Same scan over the photo metadata folder, matching photos instead of messages.
    /// </summary>
    private static List<OwnedPhotoEchoLevel> GetOwnedPhotoEchoLevels()
    {
        var levels = new List<OwnedPhotoEchoLevel>();
        var authorHash = CurrentAuthorHash();
        if (string.IsNullOrWhiteSpace(authorHash) || !Directory.Exists(PhotoLevelsDir))
            return levels;

        foreach (var path in Directory.GetFiles(PhotoLevelsDir, "*.json"))
        {
            try
            {
                var file = JsonSerializer.Deserialize<LevelPhotoEchoFile>(File.ReadAllText(path), JsonOptions);
                if (file?.photos == null)
                    continue;

                var photos = file.photos
                    .Where(photo => string.Equals(photo.authorHash, authorHash,
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (photos.Count == 0)
                    continue;

                levels.Add(new OwnedPhotoEchoLevel
                {
                    Path = path,
                    File = file,
                    Photos = photos
                });
            }
            catch (Exception ex)
            {
                _instance.LoggerInstance.Warning($"Could not read photo echo file {path}: {ex.Message}");
            }
        }

        return levels;
    }

    /// <summary>
    /// Asks for confirmation first, with a preview from EchoText.Limit at 120; the delete runs only
    /// from the dialog's confirm action and is keyed by uuid.
    /// </summary>
    private static void AskDeleteOwnedEcho(string path, string levelBarcode, EchoMessage message)
    {
        var preview = EchoText.Limit(message.body, 120);
        Menu.DisplayDialog(
            "Delete echo?",
            $"This will delete your echo:\n{preview}",
            Dialog.WarningIcon,
            () => DeleteOwnedEcho(path, levelBarcode, message.uuid),
            null);
    }

    /// <summary>
    /// Local removal must succeed before anything else. If the echo belongs to the loaded level,
    /// the in-memory file is reloaded and re-rendered so the deleted bubble disappears. The server
    /// delete starts afterwards, and its result isn't checked here.
    /// </summary>
    private static void DeleteOwnedEcho(string path, string levelBarcode, string uuid)
    {
        if (!DeleteOwnedEchoLocal(path, uuid))
        {
            SendNotification("Temporal Echoes", "Echo was not found or is not yours.",
                StatusPopupSeconds, NotificationType.Warning);
            return;
        }

        if (string.Equals(levelBarcode, _currentBarcode, StringComparison.Ordinal))
        {
            LoadCurrentLevelFile();
            RenderCurrentLevelEchoes();
        }
        RefreshMyEchoesMenu();
        Menu.OpenPage(EchoBoneMenu.MyEchoesPage);
        SendNotification("Echo Deleted", uuid, StatusPopupSeconds, NotificationType.Success);
        MelonCoroutines.Start(DeleteEchoFromServer(levelBarcode, uuid));
    }

    /// <summary>
    /// Reads the file fresh from disk rather than using the in-memory copy. It removes only entries
    /// matching both the uuid and the current author hash, so another author's entry with the same
    /// uuid stays. Zero removed means nothing is written. Any exception is logged and treated as
    /// not found.
    /// </summary>
    private static bool DeleteOwnedEchoLocal(string path, string uuid)
    {
        try
        {
            var file = JsonSerializer.Deserialize<LevelEchoFile>(File.ReadAllText(path), JsonOptions);
            if (file?.messages == null)
                return false;

            var authorHash = CurrentAuthorHash();
            var removed = file.messages.RemoveAll(message =>
                string.Equals(message.uuid, uuid, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(message.authorHash, authorHash, StringComparison.OrdinalIgnoreCase));
            if (removed <= 0)
                return false;

            File.WriteAllText(path, JsonSerializer.Serialize(file, JsonOptions));
            return true;
        }
        catch (Exception ex)
        {
            _instance.LoggerInstance.Warning($"Could not delete echo {uuid}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// No preview for photos; confirming passes only the uuid on.
    /// </summary>
    private static void AskDeleteOwnedPhotoEcho(string path, string levelBarcode, PhotoEchoMetadata photo)
    {
        Menu.DisplayDialog(
            "Delete photo echo?",
            "This will permanently delete your photo echo.",
            Dialog.WarningIcon,
            () => DeleteOwnedPhotoEcho(path, levelBarcode, photo.uuid),
            null);
    }

    /// <summary>
    /// Same flow as text deletion, with the photo file reloaded and re-rendered when it belongs to
    /// the loaded level.
    /// </summary>
    private static void DeleteOwnedPhotoEcho(string path, string levelBarcode, string uuid)
    {
        if (!DeleteOwnedPhotoEchoLocal(path, uuid))
        {
            SendNotification("Temporal Echoes", "Photo echo was not found or is not yours.",
                StatusPopupSeconds, NotificationType.Warning);
            return;
        }

        if (string.Equals(levelBarcode, _currentBarcode, StringComparison.Ordinal))
        {
            LoadCurrentPhotoLevelFile();
            RenderCurrentLevelPhotos();
        }
        RefreshMyEchoesMenu();
        Menu.OpenPage(EchoBoneMenu.MyEchoesPage);
        SendNotification("Photo Echo Deleted", uuid, StatusPopupSeconds, NotificationType.Success);
        MelonCoroutines.Start(DeletePhotoFromServer(levelBarcode, uuid));
    }

    /// <summary>
    /// Removes the first entry matching uuid and author hash, writes the file, and only then
    /// deletes the image, so an exception during the write leaves the image in place. A failure
    /// deleting the image is logged inside DeletePhotoImage, and this still returns true.
    /// </summary>
    private static bool DeleteOwnedPhotoEchoLocal(string path, string uuid)
    {
        try
        {
            var file = JsonSerializer.Deserialize<LevelPhotoEchoFile>(File.ReadAllText(path), JsonOptions);
            if (file?.photos == null)
                return false;

            var authorHash = CurrentAuthorHash();
            var photo = file.photos.FirstOrDefault(candidate =>
                string.Equals(candidate.uuid, uuid, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(candidate.authorHash, authorHash, StringComparison.OrdinalIgnoreCase));
            if (photo == null)
                return false;

            file.photos.Remove(photo);
            File.WriteAllText(path, JsonSerializer.Serialize(file, JsonOptions));
            DeletePhotoImage(photo.uuid);
            return true;
        }
        catch (Exception ex)
        {
            _instance.LoggerInstance.Warning($"Could not delete photo echo {uuid}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The path comes from PhotoFileStorage; when it gives none, nothing is deleted.
    /// </summary>
    private static void DeletePhotoImage(string uuid)
    {
        if (!PhotoFileStorage.TryGetPath(PhotoImagesDir, uuid, out var path))
            return;

        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            _instance.LoggerInstance.Warning($"Could not delete photo image for {uuid}: {ex.Message}");
        }
    }

    /// <summary>
    /// Display name precedence: live crate title from the asset warehouse, stored title, barcode,
    /// stored hash, then "Unknown Level". The text cases are cut to 34 characters, so a
    /// 40-character title becomes 31 characters plus "...".
    /// </summary>
    private static string GetLevelMenuName(LevelEchoFile file)
    {
        var title = TryGetLevelTitle(file.levelBarcode);
        if (!string.IsNullOrWhiteSpace(title))
            return TrimMenuText(title, 34);
        if (!string.IsNullOrWhiteSpace(file.levelTitle))
            return TrimMenuText(file.levelTitle, 34);
        if (!string.IsNullOrWhiteSpace(file.levelBarcode))
            return TrimMenuText(file.levelBarcode, 34);
        if (!string.IsNullOrWhiteSpace(file.levelHash))
            return file.levelHash;
        return "Unknown Level";
    }

    private static string GetLevelMenuName(LevelPhotoEchoFile file)
    {
        var title = TryGetLevelTitle(file.levelBarcode);
        if (!string.IsNullOrWhiteSpace(title))
            return TrimMenuText(title, 34);
        if (!string.IsNullOrWhiteSpace(file.levelTitle))
            return TrimMenuText(file.levelTitle, 34);
        if (!string.IsNullOrWhiteSpace(file.levelBarcode))
            return TrimMenuText(file.levelBarcode, 34);
        if (!string.IsNullOrWhiteSpace(file.levelHash))
            return file.levelHash;
        return "Unknown Level";
    }

    /// <summary>
    /// Looks the barcode up in the game's asset warehouse; a missing warehouse, a missing crate or
    /// any exception gives empty, and the caller then falls back to stored fields.
    /// </summary>
    private static string TryGetLevelTitle(string barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode))
            return string.Empty;

        try
        {
            if (Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance != null &&
                Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance.TryGetCrate(
                    new Il2CppSLZ.Marrow.Warehouse.Barcode(barcode), out var crate))
            {
                return crate?.Title ?? string.Empty;
            }
        }
        catch
        {
            return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses local "MM/dd HH:mm" time when createdAt parses and the raw text otherwise, followed by
    /// the body, all cut to 42 characters for a button.
    /// </summary>
    private static string GetEchoMenuTitle(EchoMessage message)
    {
        var timeText = message.createdAt;
        if (DateTimeOffset.TryParse(message.createdAt, out var time))
            timeText = time.ToLocalTime().ToString("MM/dd HH:mm");
        return TrimMenuText($"{timeText} {message.body}", 42);
    }

    private static string GetPhotoEchoMenuTitle(PhotoEchoMetadata photo)
    {
        var timeText = photo.createdAt;
        if (DateTimeOffset.TryParse(photo.createdAt, out var time))
            timeText = time.ToLocalTime().ToString("MM/dd HH:mm");
        return TrimMenuText($"{timeText} Photo Echo", 42);
    }

    /// <summary>
    /// Uses full local time for the info dialog, or the raw createdAt if it doesn't parse; file
    /// name and byte size are shown as stored in the metadata.
    /// </summary>
    private static string GetPhotoEchoInfo(PhotoEchoMetadata photo)
    {
        var timeText = photo.createdAt;
        if (DateTimeOffset.TryParse(photo.createdAt, out var time))
            timeText = time.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");

        return $"Created: {timeText}\nImage: {photo.imageFileName}\nSize: {photo.imageBytes} bytes";
    }

    /// <summary>
    /// Flattens line breaks to spaces and trims before measuring. Longer text keeps maxLength - 3
    /// characters plus "...", so "Hello world" at 5 becomes "He...". Null becomes empty.
    /// </summary>
    private static string TrimMenuText(string value, int maxLength)
    {
        value = (value ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (value.Length <= maxLength)
            return value;
        return value.Substring(0, Math.Max(0, maxLength - 3)) + "...";
    }

    /// <summary>
    /// Has four outcomes. No barcode gives null. No file creates an empty one and saves it. A
    /// readable file is loaded with barcode and hash reset to the current level, and the title is
    /// refreshed when one is known. A read or parse failure is logged and an empty file is used in
    /// memory without saving, so the bad file stays until the next save overwrites it.
    /// </summary>
    private static void LoadCurrentLevelFile()
    {
        if (string.IsNullOrWhiteSpace(_currentBarcode))
        {
            _currentFile = null;
            return;
        }

        var path = GetLevelFilePath(_currentBarcode);
        if (!File.Exists(path))
        {
            _currentFile = new LevelEchoFile
            {
                levelBarcode = _currentBarcode,
                levelHash = HashBarcode(_currentBarcode),
                levelTitle = _currentLevelTitle,
                messages = new List<EchoMessage>()
            };
            SaveCurrentLevelFile();
            return;
        }

        try
        {
            // A JSON document that is just null deserializes to null, hence the fallback.
            _currentFile = JsonSerializer.Deserialize<LevelEchoFile>(File.ReadAllText(path), JsonOptions) ?? new LevelEchoFile();
            _currentFile.levelBarcode = _currentBarcode;
            _currentFile.levelHash = HashBarcode(_currentBarcode);
            if (!string.IsNullOrWhiteSpace(_currentLevelTitle))
                _currentFile.levelTitle = _currentLevelTitle;
            _currentFile.messages ??= new List<EchoMessage>();
        }
        catch (Exception ex)
        {
            _instance.LoggerInstance.Error($"Failed to read echo file {path}: {ex}");
            _currentFile = new LevelEchoFile
            {
                levelBarcode = _currentBarcode,
                levelHash = HashBarcode(_currentBarcode),
                levelTitle = _currentLevelTitle,
                messages = new List<EchoMessage>()
            };
        }
    }

    /// <summary>
    /// Loads only when nothing is in memory, so an existing copy isn't replaced.
    /// </summary>
    private static void EnsureCurrentLevelFile()
    {
        if (_currentFile == null)
            LoadCurrentLevelFile();
    }

    /// <summary>
    /// Does nothing without a file or barcode; the folder is recreated if it was removed since
    /// startup, and the whole file is rewritten each time.
    /// </summary>
    private static void SaveCurrentLevelFile()
    {
        if (_currentFile == null || string.IsNullOrWhiteSpace(_currentBarcode))
            return;

        Directory.CreateDirectory(LevelsDir);
        if (!string.IsNullOrWhiteSpace(_currentLevelTitle))
            _currentFile.levelTitle = _currentLevelTitle;
        var json = JsonSerializer.Serialize(_currentFile, JsonOptions);
        File.WriteAllText(GetLevelFilePath(_currentBarcode), json);
    }

    /// <summary>
    /// Linear scan with a strict less-than: an echo 0.49 away blocks, one exactly 0.5 away does
    /// not. No loaded file means no conflict.
    /// </summary>
    private static bool HasNearbyEcho(Vector3 position)
    {
        if (_currentFile?.messages == null)
            return false;

        foreach (var echo in _currentFile.messages)
        {
            if (Vector3.Distance(echo.position.ToVector3(), position) < DuplicateEchoRadius)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Text and photo files use the same hashed name in different folders.
    /// </summary>
    private static string GetLevelFilePath(string barcode)
    {
        return Path.Combine(LevelsDir, HashBarcode(barcode) + ".json");
    }

    /// <summary>
    /// Keeps the first 16 of 64 hex characters, that is, the first 8 bytes of the SHA-256 digest.
    /// </summary>
    private static string HashBarcode(string barcode)
    {
        return HashString(barcode).Substring(0, 16);
    }

    /// <summary>
    /// UTF-8 bytes are hashed with SHA-256 and rendered by Convert.ToHexString as 64 uppercase hex
    /// characters; null is hashed as the empty string.
    /// </summary>
    private static string HashString(string value)
    {
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        var hash = sha256.ComputeHash(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Hands the raw author secret to the client along with the barcode and uuid; local ownership
    /// checks use the hash instead.
    /// </summary>
    private static IEnumerator DeleteEchoFromServer(string levelBarcode, string uuid)
    {
        return _api.DeleteEcho(levelBarcode, uuid, EchoPreferences.AuthorSecret);
    }

    /// <summary>
    /// When the download completes, the downloaded file replaces the in-memory one. It is stamped
    /// with the current barcode, hash and title, then saved and re-rendered. As with photos, local
    /// echoes not yet synced are merged back, and a download for a level that is no longer current
    /// is dropped.
    /// </summary>
    private static IEnumerator DownloadCurrentLevelFromServer()
    {
        var barcode = _currentBarcode;
        return _api.DownloadLevel(barcode, downloaded =>
        {
            if (barcode != _currentBarcode)
                return;

            var pending = _currentFile?.messages?.FindAll(echo =>
                !string.Equals(echo.syncState, "synced", StringComparison.OrdinalIgnoreCase))
                ?? new List<EchoMessage>();
            _currentFile = downloaded;
            foreach (var echo in pending)
            {
                if (!_currentFile.messages.Exists(existing => string.Equals(existing.uuid, echo.uuid, StringComparison.OrdinalIgnoreCase)))
                    _currentFile.messages.Add(echo);
            }
            _currentFile.levelBarcode = _currentBarcode;
            _currentFile.levelHash = HashBarcode(_currentBarcode);
            _currentFile.levelTitle = _currentLevelTitle;
            SaveCurrentLevelFile();
            RenderCurrentLevelEchoes();
        });
    }

    /// <summary>
    /// The success callback marks this echo object synced and saves the current file; the change
    /// reaches the saved JSON while the object is still in that file's list.
    /// </summary>
    private static IEnumerator UploadEchoToServer(EchoMessage echo)
    {
        return _api.UploadEcho(_currentBarcode, HashBarcode(_currentBarcode), echo, () =>
        {
            echo.syncState = "synced";
            SaveCurrentLevelFile();
        });
    }

    /// <summary>
    /// Merges rather than replaces, keeping local photos not yet synced, then saves, renders and
    /// rebuilds the menu; a download for a level that is no longer current is dropped.
    /// </summary>
    private static IEnumerator DownloadCurrentPhotosFromServer()
    {
        var barcode = _currentBarcode;
        return _api.DownloadPhotos(barcode, downloaded =>
        {
            if (barcode != _currentBarcode)
                return;

            ApplyDownloadedPhotoLevel(downloaded);
            SaveCurrentPhotoLevelFile();
            RenderCurrentLevelPhotos();
            RefreshMyEchoesMenu();
        });
    }

    /// <summary>
    /// After upload, the server's copy updates this object's fields, the object is written back
    /// into the list by uuid, and the file is saved, unless the level has changed meanwhile.
    /// </summary>
    private static IEnumerator UploadPhotoToServer(PhotoEchoMetadata photo)
    {
        var barcode = _currentBarcode;
        return _api.UploadPhoto(barcode, photo, synced =>
        {
            if (barcode != _currentBarcode)
                return;

            CopySyncedPhotoFields(photo, synced);
            UpdatePhotoEcho(photo);
            SaveCurrentPhotoLevelFile();
            RefreshMyEchoesMenu();
        });
    }

    /// <summary>
    /// Skips when there is no photo or level. After the image arrives, the entry is stored and
    /// saved if the level is still current, and the photo is shown only if the renderer reports
    /// that the reload worked.
    /// </summary>
    private static IEnumerator DownloadPhotoFileFromServer(PhotoEchoMetadata photo)
    {
        if (photo == null || string.IsNullOrWhiteSpace(_currentBarcode))
            yield break;

        var barcode = _currentBarcode;
        yield return _api.DownloadPhotoFile(barcode, photo, () =>
        {
            if (barcode != _currentBarcode)
                return;

            UpdatePhotoEcho(photo);
            SaveCurrentPhotoLevelFile();
            if (_photoRenderer.ReloadPhotoFile(photo.uuid))
                _photoRenderer.ShowPhoto(photo.uuid);
        });
    }

    private static IEnumerator DeletePhotoFromServer(string levelBarcode, string uuid)
    {
        return _api.DeletePhoto(levelBarcode, uuid, EchoPreferences.AuthorSecret);
    }

    /// <summary>
    /// Mirrors LoadCurrentLevelFile for photo metadata, using CreateEmptyPhotoLevelFile for the
    /// blank cases.
    /// </summary>
    private static void LoadCurrentPhotoLevelFile()
    {
        if (string.IsNullOrWhiteSpace(_currentBarcode))
        {
            _currentPhotoFile = null;
            return;
        }

        var path = GetPhotoLevelFilePath(_currentBarcode);
        if (!File.Exists(path))
        {
            _currentPhotoFile = CreateEmptyPhotoLevelFile();
            SaveCurrentPhotoLevelFile();
            return;
        }

        try
        {
            _currentPhotoFile = JsonSerializer.Deserialize<LevelPhotoEchoFile>(File.ReadAllText(path), JsonOptions) ?? CreateEmptyPhotoLevelFile();
            _currentPhotoFile.levelBarcode = _currentBarcode;
            _currentPhotoFile.levelHash = HashBarcode(_currentBarcode);
            if (!string.IsNullOrWhiteSpace(_currentLevelTitle))
                _currentPhotoFile.levelTitle = _currentLevelTitle;
            _currentPhotoFile.photos ??= new List<PhotoEchoMetadata>();
        }
        catch (Exception ex)
        {
            _instance.LoggerInstance.Error($"Failed to read photo echo file {path}: {ex}");
            _currentPhotoFile = CreateEmptyPhotoLevelFile();
        }
    }

    private static void EnsureCurrentPhotoLevelFile()
    {
        if (_currentPhotoFile == null)
            LoadCurrentPhotoLevelFile();
    }

    /// <summary>
    /// Removing any entry with the same uuid first keeps uuids unique in the list.
    /// </summary>
    private static void AddPhotoEcho(PhotoEchoMetadata photo)
    {
        EnsureCurrentPhotoLevelFile();
        _currentPhotoFile.photos.RemoveAll(existing => string.Equals(existing.uuid, photo.uuid, StringComparison.OrdinalIgnoreCase));
        _currentPhotoFile.photos.Add(photo);
    }

    /// <summary>
    /// Keeps local photos whose syncState isn't "synced" (in any case), swaps in the downloaded
    /// file, then re-adds each kept photo whose uuid the download lacks. Example: local has A
    /// synced and B pending, and the server returns A and C. The result holds A and C from the
    /// server plus B.
    /// </summary>
    private static void ApplyDownloadedPhotoLevel(LevelPhotoEchoFile downloaded)
    {
        var pending = _currentPhotoFile?.photos?.FindAll(photo =>
            !string.Equals(photo.syncState, "synced", StringComparison.OrdinalIgnoreCase))
            ?? new List<PhotoEchoMetadata>();

        _currentPhotoFile = downloaded ?? CreateEmptyPhotoLevelFile();
        _currentPhotoFile.levelBarcode = _currentBarcode;
        _currentPhotoFile.levelHash = HashBarcode(_currentBarcode);
        _currentPhotoFile.levelTitle = _currentLevelTitle;
        _currentPhotoFile.photos ??= new List<PhotoEchoMetadata>();

        foreach (var photo in pending)
        {
            if (!_currentPhotoFile.photos.Exists(existing => string.Equals(existing.uuid, photo.uuid, StringComparison.OrdinalIgnoreCase)))
                _currentPhotoFile.photos.Add(photo);
        }
    }

    /// <summary>
    /// Replaces by uuid, or appends when the uuid is absent, so afterwards the list holds this
    /// exact object.
    /// </summary>
    private static void UpdatePhotoEcho(PhotoEchoMetadata photo)
    {
        EnsureCurrentPhotoLevelFile();
        var index = _currentPhotoFile.photos.FindIndex(existing => string.Equals(existing.uuid, photo.uuid, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            _currentPhotoFile.photos[index] = photo;
        else
            _currentPhotoFile.photos.Add(photo);
    }

    /// <summary>
    /// Server values win when present, and local values stay when a server field is blank or
    /// imageBytes isn't positive. The image file name is always rebuilt from the uuid, and a blank
    /// server syncState still counts as synced.
    /// </summary>
    private static void CopySyncedPhotoFields(PhotoEchoMetadata target, PhotoEchoMetadata synced)
    {
        if (target == null || synced == null)
            return;

        target.levelBarcode = string.IsNullOrWhiteSpace(synced.levelBarcode) ? target.levelBarcode : synced.levelBarcode;
        target.levelHash = string.IsNullOrWhiteSpace(synced.levelHash) ? target.levelHash : synced.levelHash;
        target.levelTitle = string.IsNullOrWhiteSpace(synced.levelTitle) ? target.levelTitle : synced.levelTitle;
        target.imageFileName = PhotoFileStorage.GetFileName(target.uuid);
        target.imageKey = string.IsNullOrWhiteSpace(synced.imageKey) ? target.imageKey : synced.imageKey;
        target.imageBytes = synced.imageBytes > 0 ? synced.imageBytes : target.imageBytes;
        target.createdAt = string.IsNullOrWhiteSpace(synced.createdAt) ? target.createdAt : synced.createdAt;
        target.authorName = string.IsNullOrWhiteSpace(synced.authorName) ? target.authorName : synced.authorName;
        target.authorHash = string.IsNullOrWhiteSpace(synced.authorHash) ? target.authorHash : synced.authorHash;
        target.color = string.IsNullOrWhiteSpace(synced.color) ? target.color : synced.color;
        target.syncState = string.IsNullOrWhiteSpace(synced.syncState) ? "synced" : synced.syncState;
    }

    /// <summary>
    /// Same rules as SaveCurrentLevelFile, writing into the photo metadata folder.
    /// </summary>
    private static void SaveCurrentPhotoLevelFile()
    {
        if (_currentPhotoFile == null || string.IsNullOrWhiteSpace(_currentBarcode))
            return;

        Directory.CreateDirectory(PhotoLevelsDir);
        if (!string.IsNullOrWhiteSpace(_currentLevelTitle))
            _currentPhotoFile.levelTitle = _currentLevelTitle;
        var json = JsonSerializer.Serialize(_currentPhotoFile, JsonOptions);
        File.WriteAllText(GetPhotoLevelFilePath(_currentBarcode), json);
    }

    private static bool HasNearbyPhotoEcho(Vector3 position)
    {
        if (_currentPhotoFile?.photos == null)
            return false;

        foreach (var photo in _currentPhotoFile.photos)
        {
            if (Vector3.Distance(photo.position.ToVector3(), position) < DuplicateEchoRadius)
                return true;
        }

        return false;
    }

    private static string GetPhotoLevelFilePath(string barcode)
    {
        return Path.Combine(PhotoLevelsDir, HashBarcode(barcode) + ".json");
    }

    /// <summary>
    /// Blank metadata file stamped with the current level's barcode, hash and title.
    /// </summary>
    private static LevelPhotoEchoFile CreateEmptyPhotoLevelFile()
    {
        return new LevelPhotoEchoFile
        {
            levelBarcode = _currentBarcode,
            levelHash = HashBarcode(_currentBarcode),
            levelTitle = _currentLevelTitle,
            photos = new List<PhotoEchoMetadata>()
        };
    }
}
