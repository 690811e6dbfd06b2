/*
 * Talks to an online service for per-level message and photo entries, running each operation as a
 * Unity coroutine enumerator that the caller drives. Downloads use UnityWebRequest and pass the
 * parsed JSON to a callback the caller supplies. Uploads and deletes build a JSON body, start an
 * HttpClient task and poll it each frame through WaitForResponse, then check the result. The
 * enabled flag and the base URL are read through delegates on each call, so a settings change
 * takes effect without rebuilding the client. Failures go to a warning log and a debug
 * notification, and photo failures also raise a user notification.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BoneLib.Notifications;
using UnityEngine.Networking;

namespace TemporalEchoes;

/// <summary>
/// Keeps no request state between calls: each coroutine builds its own request, client and body, so
/// several can run at once.
/// </summary>
internal sealed class EchoApiClient {
    /// <summary>
    /// The limit is 150 × 1024 = 153,600 bytes and is enforced only on downloaded photo files,
    /// through IsAllowedPhotoImage.
    /// </summary>
    private const int MaxDownloadedPhotoBytes = 150 * 1024;

    /// <summary>
    /// Checked before each request and again after every wait, so switching it off mid-request
    /// drops the result without any notification.
    /// </summary>
    private readonly Func<bool> _isEnabled;
    /// <summary>
    /// Paths that start with a slash are appended directly, so a base URL ending in a slash
    /// produces a double slash.
    /// </summary>
    private readonly Func<string> _baseUrl;
    /// <summary>
    /// Passed to PhotoFileStorage.TryGetPath to map a photo uuid to its local file, for both
    /// downloads and uploads.
    /// </summary>
    private readonly Func<string> _photoImagesDir;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly Action<string> _warn;
    /// <summary>
    /// Gets raw reasons such as HTTP codes or exception text, while _userNotify gets short text and
    /// is used only for photo failures.
    /// </summary>
    private readonly Action<string, string, NotificationType> _debugNotify;
    private readonly Action<string, string, NotificationType> _userNotify;

    public EchoApiClient(
        Func<bool> isEnabled,
        Func<string> baseUrl,
        Func<string> photoImagesDir,
        JsonSerializerOptions jsonOptions,
        Action<string> warn,
        Action<string, string, NotificationType> debugNotify,
        Action<string, string, NotificationType> userNotify) {
        _isEnabled = isEnabled;
        _baseUrl = baseUrl;
        _photoImagesDir = photoImagesDir;
        _jsonOptions = jsonOptions;
        _warn = warn;
        _debugNotify = debugNotify;
        _userNotify = userNotify;
    }

    /// <summary>
    /// Sends a GET to /api/messages for one level and hands the parsed file to the callback. A
    /// barcode of "A B" is sent as barcode=A%20B.
    /// </summary>
    public System.Collections.IEnumerator DownloadLevel(string barcode, Action<LevelEchoFile> applyDownloadedFile) {
        var baseUrl = _baseUrl();
        // Missing settings or a blank barcode end the coroutine silently, with no request and no
        // notification.
        if (!_isEnabled() || string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(barcode)) yield break;
        var url = baseUrl + "/api/messages?barcode=" + Uri.EscapeDataString(barcode);
        using var request = UnityWebRequest.Get(url);
        // UnityWebRequest.timeout is in seconds.
        request.timeout = 20;
        yield return request.SendWebRequest();
        // The request may finish after the client was disabled, and its result is then discarded.
        if (!_isEnabled()) yield break;
        if (!IsWebRequestSuccess(request)) {
            var reason = $"HTTP {request.responseCode} {request.error}";
            _warn("Download skipped/failed: " + reason);
            _debugNotify("Echo Download Failed", reason, NotificationType.Error);
            yield break;
        }

        try {
            var file = JsonSerializer.Deserialize<LevelEchoFile>(request.downloadHandler.text, _jsonOptions);
            // A body that parses but has no messages list, such as "{}", ends silently; malformed
            // JSON throws and reaches the catch.
            if (file?.messages == null) yield break;
            // An exception thrown by the callback is also caught and reported as a download
            // failure.
            applyDownloadedFile(file);
            _debugNotify("Echo Downloaded", $"{file.messages.Count} echoes loaded.", NotificationType.Success);
        } catch(Exception ex) {
            _warn("Download skipped/failed: " + ex.Message);
            _debugNotify("Echo Download Failed", ex.Message, NotificationType.Error);
        }
    }

    /// <summary>
    /// Same flow as DownloadLevel against /api/photos; it yields only photo metadata, and each
    /// image is fetched separately by DownloadPhotoFile.
    /// </summary>
    public System.Collections.IEnumerator DownloadPhotos(string barcode, Action<LevelPhotoEchoFile> applyDownloadedFile) {
        var baseUrl = _baseUrl();
        if (!_isEnabled() || string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(barcode)) yield break;
        var url = baseUrl + "/api/photos?barcode=" + Uri.EscapeDataString(barcode);
        using var request = UnityWebRequest.Get(url);
        request.timeout = 20;
        yield return request.SendWebRequest();
        if (!_isEnabled()) yield break;
        if (!IsWebRequestSuccess(request)) {
            var reason = $"HTTP {request.responseCode} {request.error}";
            _warn("Photo metadata download failed: " + reason);
            _debugNotify("Photo Echo Download Failed", reason, NotificationType.Error);
            yield break;
        }

        try {
            var file = JsonSerializer.Deserialize<LevelPhotoEchoFile>(request.downloadHandler.text, _jsonOptions);
            if (file?.photos == null) yield break;
            applyDownloadedFile(file);
            _debugNotify("Photo Echoes Downloaded", $"{file.photos.Count} photo echoes loaded.", NotificationType.Success);
        } catch (Exception ex) {
            _warn("Photo metadata download failed: " + ex.Message);
            _debugNotify("Photo Echo Download Failed", ex.Message, NotificationType.Error);
        }
    }

    /// <summary>
    /// Resolves the local destination before any network call, so an invalid uuid fails without a
    /// request. On success it writes the file, updates the metadata object in place, and then calls
    /// onSuccess.
    /// </summary>
    public System.Collections.IEnumerator DownloadPhotoFile(string levelBarcode, PhotoEchoMetadata photo, Action onSuccess) {
        var baseUrl = _baseUrl();
        if (!_isEnabled() || string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(levelBarcode) || photo == null) yield break;
        if (!PhotoFileStorage.TryGetPath(_photoImagesDir(), photo.uuid, out var destinationPath)) {
            NotifyPhotoDownloadFailure(photo.uuid, "Photo ID is invalid.");
            yield break;
        }

        // Both the barcode and the uuid are escaped, because the uuid comes from downloaded
        // metadata.
        var url = $"{baseUrl}/api/photos/file?barcode={Uri.EscapeDataString(levelBarcode)}&uuid={Uri.EscapeDataString(photo.uuid)}";
        using var request = UnityWebRequest.Get(url);
        // Photo files get 30 seconds, against 20 for JSON requests.
        request.timeout = 30;
        yield return request.SendWebRequest();
        if (!_isEnabled()) yield break;
        if (!IsWebRequestSuccess(request)) {
            var reason = $"HTTP {request.responseCode} {request.error}";
            NotifyPhotoDownloadFailure(photo.uuid, reason);
            yield break;
        }

        try {
            byte[] bytes = request.downloadHandler.data;
            // Rejected data is never written, so an existing local file at that path is left as it
            // was.
            if (!IsAllowedPhotoImage(bytes)) {
                NotifyPhotoDownloadFailure(photo.uuid, "The response is not a supported JPEG image or exceeds 150 KB.");
                yield break;
            }
            // File.WriteAllBytes overwrites any file already at the destination.
            File.WriteAllBytes(destinationPath, bytes);
            // Only the file name is stored, not the full path, together with the size in bytes.
            photo.imageFileName = Path.GetFileName(destinationPath);
            photo.imageBytes = bytes.Length;
            // Runs after the metadata is updated, so the callback sees the new file name and size.
            onSuccess();
            _debugNotify("Photo Downloaded", photo.uuid, NotificationType.Success);
        } catch (Exception ex) {
            NotifyPhotoDownloadFailure(photo.uuid, ex.Message);
        }
    }

    /// <summary>
    /// Posts the message as an EchoUpload JSON body. Unlike the delete calls, it does not check the
    /// barcode. The handler, client and content are disposed when the enumerator finishes or is
    /// disposed.
    /// </summary>
    public System.Collections.IEnumerator UploadEcho(string levelBarcode, string levelHash, EchoMessage echo, Action onSuccess) {
        var baseUrl = _baseUrl();
        if (!_isEnabled() || string.IsNullOrWhiteSpace(baseUrl)) yield break;

        var body = new EchoUpload {
            levelBarcode = levelBarcode,
            levelHash = levelHash,
            message = echo
        };

        var json = JsonSerializer.Serialize(body, _jsonOptions);
        using var handler = CreateHttpHandler();
        using var client = new HttpClient(handler) {
            Timeout = TimeSpan.FromSeconds(20)
        };
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        System.Threading.Tasks.Task<HttpResponseMessage> responseTask;
        // A yield cannot sit in a try block that has a catch, so the task is started here and
        // awaited outside. This catch covers only exceptions thrown before a task exists; failures
        // during the send surface in the task itself.
        try {
            responseTask = client.PostAsync(baseUrl + "/api/messages", content);
        } catch (Exception ex) {
            ReportHttpFailure("Upload", echo.uuid, ex.Message);
            yield break;
        }

        yield return WaitForResponse(responseTask);
        if (!_isEnabled()) yield break;
        // Only a 2xx status counts as success, and the response body is ignored.
        if (!TryAcceptResponse(responseTask, "Upload", echo.uuid)) yield break;

        onSuccess();
        _debugNotify("Echo Uploaded", echo.uuid, NotificationType.Success);
    }

    /// <summary>
    /// Reads the local image and sends it base64-encoded inside the JSON body. Status 0 marks
    /// failures that carry no HTTP status, so the user text falls back to a JSON error or the
    /// generic message.
    /// </summary>
    public System.Collections.IEnumerator UploadPhoto(string levelBarcode, PhotoEchoMetadata photo, Action<PhotoEchoMetadata> onSuccess) {
        var baseUrl = _baseUrl();
        if (!_isEnabled() || string.IsNullOrWhiteSpace(baseUrl)) yield break;
        // The null check comes first, so TryGetPath never sees a null photo.
        if (photo == null || !PhotoFileStorage.TryGetPath(_photoImagesDir(), photo.uuid, out var sourcePath)) {
            NotifyPhotoUploadFailure(0, "Photo ID is invalid.");
            yield break;
        }
        if (!File.Exists(sourcePath)) {
            NotifyPhotoUploadFailure(0, "Photo source file is missing.");
            yield break;
        }

        // No size check is applied before upload; any limit comes from the server's 413 reply.
        var imageBytes = File.ReadAllBytes(sourcePath);
        var body = new PhotoEchoUpload {
            levelBarcode = levelBarcode,
            photo = photo,
            imageBase64 = Convert.ToBase64String(imageBytes)
        };

        var json = JsonSerializer.Serialize(body, _jsonOptions);
        using var handler = CreateHttpHandler();
        using var client = new HttpClient(handler) {
            Timeout = TimeSpan.FromSeconds(30)
        };
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        System.Threading.Tasks.Task<HttpResponseMessage> responseTask;
        try {
            responseTask = client.PostAsync(baseUrl + "/api/photos", content);
        } catch (Exception ex) {
            NotifyPhotoUploadFailure(0, ex.Message);
            yield break;
        }

        yield return WaitForResponse(responseTask);
        if (!_isEnabled()) yield break;
        // Checked inline rather than through TryAcceptResponse, because the error path needs the
        // response body.
        if (!responseTask.IsCompletedSuccessfully) {
            var reason = responseTask.Exception?.GetBaseException().Message ?? "Unknown error";
            NotifyPhotoUploadFailure(0, reason);
            yield break;
        }

        var response = responseTask.Result;
        // The body is read before the status check so that error replies can supply their JSON
        // "error" text.
        var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode) {
            // For example, a 429 shows "Daily photo upload limit reached.", and a 500 with
            // {"error":"x"} shows "x".
            NotifyPhotoUploadFailure((int)response.StatusCode, responseText);
            yield break;
        }

        try {
            var parsed = JsonSerializer.Deserialize<PhotoEchoUploadResponse>(responseText, _jsonOptions);
            // The server's copy of the photo replaces the local one when present; otherwise the
            // caller's object is updated and returned.
            var returned = parsed?.photo ?? photo;
            if (parsed?.duplicate == true) returned.syncState = "synced";
            // An exception thrown by the callback is caught below and reported as an upload
            // failure.
            onSuccess(returned);
            _debugNotify("Photo Echo Uploaded", photo.uuid, NotificationType.Success);
        } catch (Exception ex) {
            NotifyPhotoUploadFailure(0, ex.Message);
        }
    }

    /// <summary>
    /// HttpClient.DeleteAsync cannot carry a body, so an HttpRequestMessage with DELETE and JSON
    /// content is built instead. Success is reported only through the debug notification; there is
    /// no callback.
    /// </summary>
    public System.Collections.IEnumerator DeleteEcho(string levelBarcode, string uuid, string authorSecret) {
        var baseUrl = _baseUrl();
        if (!_isEnabled() || string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(levelBarcode) || string.IsNullOrWhiteSpace(uuid)) yield break;

        var body = new EchoDeleteRequest {
            levelBarcode = levelBarcode,
            uuid = uuid,
            authorSecret = authorSecret
        };

        var json = JsonSerializer.Serialize(body, _jsonOptions);
        using var handler = CreateHttpHandler();
        using var client = new HttpClient(handler) {
            Timeout = TimeSpan.FromSeconds(20)
        };
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        System.Threading.Tasks.Task<HttpResponseMessage> responseTask;
        using var request = new HttpRequestMessage(HttpMethod.Delete, baseUrl + "/api/messages") {
            Content = content
        };
        try {
            responseTask = client.SendAsync(request);
        } catch (Exception ex) {
            ReportHttpFailure("Delete", uuid, ex.Message);
            yield break;
        }

        yield return WaitForResponse(responseTask);
        if (!_isEnabled()) yield break;
        if (!TryAcceptResponse(responseTask, "Delete", uuid)) yield break;
        _debugNotify("Echo Deleted Online", uuid, NotificationType.Success);
    }

    /// <summary>
    /// Same as DeleteEcho against /api/photos. The "Photo Delete" label gives a failure title of
    /// "Echo Photo Delete Failed".
    /// </summary>
    public System.Collections.IEnumerator DeletePhoto(string levelBarcode, string uuid, string authorSecret) {
        var baseUrl = _baseUrl();
        if (!_isEnabled() || string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(levelBarcode) || string.IsNullOrWhiteSpace(uuid)) yield break;

        var body = new PhotoEchoDeleteRequest {
            levelBarcode = levelBarcode,
            uuid = uuid,
            authorSecret = authorSecret
        };

        var json = JsonSerializer.Serialize(body, _jsonOptions);
        using var handler = CreateHttpHandler();
        using var client = new HttpClient(handler) {
            Timeout = TimeSpan.FromSeconds(20)
        };
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        System.Threading.Tasks.Task<HttpResponseMessage> responseTask;
        using var request = new HttpRequestMessage(HttpMethod.Delete, baseUrl + "/api/photos") {
            Content = content
        };
        try {
            responseTask = client.SendAsync(request);
        } catch (Exception ex) {
            ReportHttpFailure("Photo Delete", uuid, ex.Message);
            yield break;
        }

        yield return WaitForResponse(responseTask);
        if (!_isEnabled()) yield break;
        if (!TryAcceptResponse(responseTask, "Photo Delete", uuid)) yield break;
        _debugNotify("Photo Echo Deleted Online", uuid, NotificationType.Success);
    }

    /// <summary>
    /// Yields once per frame until the task completes. If the client is disabled it stops early and
    /// leaves the task running, and the caller's own enabled check then exits.
    /// </summary>
    private System.Collections.IEnumerator WaitForResponse(System.Threading.Tasks.Task<HttpResponseMessage> responseTask) {
        while (!responseTask.IsCompleted) {
            if (!_isEnabled()) yield break;
            yield return null;
        }
    }

    /// <summary>
    /// Turns a finished task into a yes or no and reports failures. A canceled task carries no
    /// Exception, so its reason falls back to "Unknown error".
    /// </summary>
    private bool TryAcceptResponse(System.Threading.Tasks.Task<HttpResponseMessage> responseTask, string operation, string uuid) {
        if (!responseTask.IsCompletedSuccessfully) {
            var reason = responseTask.Exception?.GetBaseException().Message ?? "Unknown error";
            ReportHttpFailure(operation, uuid, reason);
            return false;
        }

        var response = responseTask.Result;
        if (response.IsSuccessStatusCode) return true;
        // For example, "HTTP 404 Not Found".
        var statusReason = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
        ReportHttpFailure(operation, uuid, statusReason);
        return false;
    }

    /// <summary>
    /// For example, operation "Delete" gives the title "Echo Delete Failed" and logs "Delete failed
    /// for &lt;uuid&gt;: &lt;reason&gt;".
    /// </summary>
    private void ReportHttpFailure(string operation, string uuid, string reason) {
        _warn($"{operation} failed for {uuid}: {reason}");
        _debugNotify("Echo " + operation + " Failed", reason, NotificationType.Error);
    }

    /// <summary>
    /// The log and the debug notification get the raw text, while the user sees the friendly
    /// version.
    /// </summary>
    private void NotifyPhotoUploadFailure(int statusCode, string responseText) {
        var friendly = FriendlyPhotoUploadError(statusCode, responseText);
        _warn($"Photo upload failed: HTTP {statusCode} {responseText}");
        _userNotify("Photo Upload Failed", friendly, NotificationType.Warning);
        _debugNotify("Photo Upload Failed", responseText, NotificationType.Error);
    }

    private void NotifyPhotoDownloadFailure(string uuid, string reason) {
        _warn("Photo file download failed for " + uuid + ": " + reason);
        _userNotify("Photo Download Failed", "Could not download the photo source file.", NotificationType.Warning);
        _debugNotify("Photo Download Failed", reason, NotificationType.Error);
    }

    /// <summary>
    /// The listed status codes map to fixed text whatever the body says. Any other code, including
    /// 0, uses the body's "error" string or a generic message.
    /// </summary>
    private static string FriendlyPhotoUploadError(int statusCode, string responseText) {
        return statusCode switch {
            507 => "Photo storage is full. Upload disabled.",
            429 => "Daily photo upload limit reached.",
            409 => "This level has reached the photo limit.",
            413 => "Photo is too large.",
            403 => "You can only delete your own photo echoes.",
            _ => ExtractJsonError(responseText) ?? "Could not upload photo echo."
        };
    }

    /// <summary>
    /// Returns null for blank or unparseable text and when "error" is missing or not a string. A
    /// root that is not an object makes TryGetProperty throw, and the catch turns that into null
    /// too.
    /// </summary>
    private static string ExtractJsonError(string responseText) {
        if (string.IsNullOrWhiteSpace(responseText)) return null;
        try {
            using var doc = JsonDocument.Parse(responseText);
            return doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Both conditions are required: the transfer must report Success and the status must be in
    /// 200–299.
    /// </summary>
    private static bool IsWebRequestSuccess(UnityWebRequest request) {
        return request.result == UnityWebRequest.Result.Success && request.responseCode >= 200 && request.responseCode < 300;
    }

    /// <summary>
    /// Checks only the JPEG start-of-image bytes FF D8 FF and the 153,600-byte ceiling, not the
    /// rest of the file. Data of 0–2 bytes fails the length check first, so the indexing cannot go
    /// out of range.
    /// </summary>
    private static bool IsAllowedPhotoImage(byte[] bytes) {
        return bytes != null
               && bytes.Length >= 3
               && bytes.Length <= MaxDownloadedPhotoBytes
               && bytes[0] == 0xFF
               && bytes[1] == 0xD8
               && bytes[2] == 0xFF;
    }

    /// <summary>
    /// A fresh handler is built for each request and disposed together with its client. Automatic
    /// lets the handler choose a client certificate by itself.
    /// </summary>
    private static HttpClientHandler CreateHttpHandler() {
        return new HttpClientHandler {
            ClientCertificateOptions = ClientCertificateOption.Automatic
        };
    }
}
