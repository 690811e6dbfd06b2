/*
 * Working replacement of the mod's online echo service. It stores text echoes and photo echoes per
 * level barcode on disk (a folder per level under --data), serves them back, and deletes an entry
 * only for the author whose secret hashes to the entry's authorHash. Errors answer {"error": "..."}.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TemporalEchoes.EchoService;

public static class EchoServer
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private static readonly object Gate = new();

    /// <summary>Takes --urls (default http://127.0.0.1:5080) and --data (default ./echo-data).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var dataDir = Path.GetFullPath(builder.Configuration["data"] ?? "echo-data");
        if (app.Urls.Count == 0 && string.IsNullOrEmpty(builder.Configuration["urls"]))
            app.Urls.Add("http://127.0.0.1:5080");

        app.MapGet("/api/messages", (string? barcode) => Locked(() =>
            string.IsNullOrWhiteSpace(barcode) ? Error(400, "barcode is required") : Results.Json(ReadMessages(dataDir, barcode), JsonOptions)));

        app.MapPost("/api/messages", (EchoUpload upload) => Locked(() =>
        {
            var message = upload.message;
            if (string.IsNullOrWhiteSpace(upload.levelBarcode) || message == null || string.IsNullOrWhiteSpace(message.uuid))
                return Error(400, "levelBarcode and message.uuid are required");

            var file = ReadMessages(dataDir, upload.levelBarcode);
            if (!file.messages.Any(existing => SameId(existing.uuid, message.uuid)))
            {
                message.syncState = "synced";
                file.messages.Add(message);
                Write(LevelDir(dataDir, upload.levelBarcode), "messages.json", file);
            }
            return Results.Json(new { ok = true });
        }));

        app.MapDelete("/api/messages", ([FromBody] EchoDeleteRequest request) => Locked(() =>
        {
            var file = ReadMessages(dataDir, request.levelBarcode);
            var message = file.messages.FirstOrDefault(existing => SameId(existing.uuid, request.uuid));
            if (message == null)
                return Error(404, "Echo not found.");
            if (!IsOwner(message.authorHash, request.authorSecret))
                return Error(403, "You can only delete your own echoes.");

            file.messages.Remove(message);
            Write(LevelDir(dataDir, request.levelBarcode), "messages.json", file);
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/photos", (string? barcode) => Locked(() =>
            string.IsNullOrWhiteSpace(barcode) ? Error(400, "barcode is required") : Results.Json(ReadPhotos(dataDir, barcode), JsonOptions)));

        app.MapPost("/api/photos", (PhotoEchoUpload upload) => Locked(() =>
        {
            var photo = upload.photo;
            if (string.IsNullOrWhiteSpace(upload.levelBarcode) || photo == null || !Guid.TryParse(photo.uuid, out _))
                return Error(400, "levelBarcode and a photo uuid are required");

            byte[] image;
            try
            {
                image = Convert.FromBase64String(upload.imageBase64);
            }
            catch (FormatException)
            {
                return Error(400, "imageBase64 is not Base64.");
            }
            if (image.Length < 3 || image[0] != 0xFF || image[1] != 0xD8 || image[2] != 0xFF)
                return Error(400, "The image is not a JPEG.");

            var levelDir = LevelDir(dataDir, upload.levelBarcode);
            var file = ReadPhotos(dataDir, upload.levelBarcode);
            var existing = file.photos.FirstOrDefault(candidate => SameId(candidate.uuid, photo.uuid));
            if (existing != null)
                return Results.Json(UploadResponse(file, existing, duplicate: true), JsonOptions);

            Directory.CreateDirectory(Path.Combine(levelDir, "images"));
            File.WriteAllBytes(ImagePath(levelDir, photo.uuid), image);
            photo.levelBarcode = upload.levelBarcode;
            photo.levelHash = file.levelHash;
            photo.imageKey = $"{file.levelHash}/{Guid.Parse(photo.uuid):N}.jpg";
            photo.imageBytes = image.Length;
            photo.syncState = "synced";
            file.photos.Add(photo);
            Write(levelDir, "photos.json", file);
            return Results.Json(UploadResponse(file, photo, duplicate: false), JsonOptions);
        }));

        app.MapGet("/api/photos/file", (string? barcode, string? uuid) => Locked(() =>
        {
            if (string.IsNullOrWhiteSpace(barcode) || !Guid.TryParse(uuid, out _))
                return Error(400, "barcode and uuid are required");
            var path = ImagePath(LevelDir(dataDir, barcode), uuid!);
            return File.Exists(path) ? Results.Bytes(File.ReadAllBytes(path), "image/jpeg") : Error(404, "Photo not found.");
        }));

        app.MapDelete("/api/photos", ([FromBody] PhotoEchoDeleteRequest request) => Locked(() =>
        {
            var file = ReadPhotos(dataDir, request.levelBarcode);
            var photo = file.photos.FirstOrDefault(existing => SameId(existing.uuid, request.uuid));
            if (photo == null)
                return Error(404, "Photo echo not found.");
            if (!IsOwner(photo.authorHash, request.authorSecret))
                return Error(403, "You can only delete your own photo echoes.");

            var levelDir = LevelDir(dataDir, request.levelBarcode);
            file.photos.Remove(photo);
            Write(levelDir, "photos.json", file);
            File.Delete(ImagePath(levelDir, photo.uuid));
            return Results.Json(new { ok = true });
        }));

        return app;
    }

    private static IResult Locked(Func<IResult> handle)
    {
        lock (Gate)
            return handle();
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static PhotoEchoUploadResponse UploadResponse(LevelPhotoEchoFile file, PhotoEchoMetadata photo, bool duplicate) => new()
    {
        ok = true,
        duplicate = duplicate,
        accepted = !duplicate,
        levelBarcode = file.levelBarcode,
        levelHash = file.levelHash,
        photo = photo
    };

    /// <summary>The client keeps SHA-256 of its secret, in hex, as authorHash.</summary>
    private static bool IsOwner(string authorHash, string authorSecret) =>
        !string.IsNullOrEmpty(authorSecret) && string.Equals(Hash(authorSecret), authorHash, StringComparison.OrdinalIgnoreCase);

    private static bool SameId(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));

    private static string LevelHash(string barcode) => Hash(barcode).Substring(0, 16);

    private static string LevelDir(string dataDir, string barcode) => Path.Combine(dataDir, LevelHash(barcode));

    private static string ImagePath(string levelDir, string uuid) => Path.Combine(levelDir, "images", Guid.Parse(uuid).ToString("N") + ".jpg");

    private static LevelEchoFile ReadMessages(string dataDir, string barcode) =>
        Read<LevelEchoFile>(LevelDir(dataDir, barcode), "messages.json") ?? new LevelEchoFile { levelBarcode = barcode, levelHash = LevelHash(barcode) };

    private static LevelPhotoEchoFile ReadPhotos(string dataDir, string barcode) =>
        Read<LevelPhotoEchoFile>(LevelDir(dataDir, barcode), "photos.json") ?? new LevelPhotoEchoFile { levelBarcode = barcode, levelHash = LevelHash(barcode) };

    private static T? Read<T>(string levelDir, string name)
    {
        var path = Path.Combine(levelDir, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) : default;
    }

    private static void Write<T>(string levelDir, string name, T value)
    {
        Directory.CreateDirectory(levelDir);
        File.WriteAllText(Path.Combine(levelDir, name), JsonSerializer.Serialize(value, JsonOptions));
    }
}
