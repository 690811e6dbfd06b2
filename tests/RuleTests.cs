/*
 * The rules that the jobs rest on: content filter, text limits, spacing and cooldowns, photo paths,
 * colour names, WAV decoding, the API client's error mapping and download check, owner-only delete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using BoneLib;
using BoneLib.Notifications;
using MelonLoader;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UnityEngine;
using Xunit;

namespace TemporalEchoes.Tests;

/// <summary>
/// Checks the single rules that the mod's actions rely on, calling helpers directly where no game
/// is needed and using a Game session where the rule sits behind a menu action. The WAV cases build
/// files byte by byte with the Wav helper and feed them to WavAudio.LoadClip. The API cases drive
/// an EchoApiClient through the Client wrapper, whose callbacks record user and debug notices. They
/// run against either CannedServer, which returns a fixed status and body, or the shared echo
/// service. Client.Drive starts one coroutine and steps frames until no coroutine runs or 20
/// seconds pass.
/// </summary>
[Collection("service")]
public class RuleTests
{
    private readonly string _url;

    public RuleTests(EchoServiceFixture service) => _url = service.Url;

    [Fact]
    public void ContentFilterFindsListedWordsInAnyCase()
    {
        Assert.True(EchoContentFilter.TryFindSensitiveWord("see WWW.example", out var word));
        Assert.Equal("www.", word);
        Assert.True(EchoContentFilter.TryFindSensitiveWord("my Password is", out word));
        Assert.Equal("password", word);
        Assert.False(EchoContentFilter.TryFindSensitiveWord("a kind word", out word));
        // When nothing matches, the out value is an empty string rather than null.
        Assert.Equal(string.Empty, word);
        // A null text returns false instead of throwing.
        Assert.False(EchoContentFilter.TryFindSensitiveWord(null!, out _));
    }

    [Fact]
    public void EchoTextIsPrefixedWithTheNameAndCutTo180()
    {
        using var game = new Game(_url);
        // A 60-character name is cut to 50 characters before the colon.
        game.Find<BoneLib.BoneMenu.StringElement>("Temporal Echoes > Your Name").Set(new string('n', 60));
        game.LoadLevel("Limits.Level");
        game.CreateTextEcho(new string('b', 300));

        var body = game.Last("Echo Created")!.Message;
        // The whole body is capped at 180 characters, counting the name and colon: 50 name
        // characters, 1 colon and 129 letters b.
        Assert.Equal(180, body.Length);
        Assert.StartsWith(new string('n', 50) + ":b", body);
        Assert.Equal(string.Empty, EchoText.Limit(null!, 5));
    }

    [Fact]
    public void CreateRefusesWithoutLevelBodyOrRoomAndConsumesItsCooldown()
    {
        using var game = new Game(_url);
        // Creation is refused while no level has loaded.
        game.CreateTextEcho("early");
        Assert.Equal("No loaded level barcode yet.", Notifier.Sent.Last().Message);

        game.LoadLevel("Rules.Level");
        game.Run(2f);
        game.CreateTextEcho("   ");
        Assert.Equal("Message body is empty.", Notifier.Sent.Last().Message);
        var count = Notifier.Sent.Count;
        // The empty-body refusal still started the cooldown, so this attempt is dropped without
        // any notice.
        game.CreateTextEcho("too soon");
        Assert.Equal(count, Notifier.Sent.Count);

        game.Run(5f);
        // Created text passes through the content filter, and the refusal names the word it found.
        game.CreateTextEcho("click porn now");
        Assert.Equal("Blocked sensitive word: porn", Notifier.Sent.Last().Message);

        game.Run(5f);
        game.CreateTextEcho("first");
        // Moving 0.49 along x from the first echo is refused and 0.5 is accepted, so a distance of
        // exactly 0.5 is allowed.
        Game.Move(Player.Chest!, 0.49f, 1.3f, 0f);
        game.Run(5f);
        game.CreateTextEcho("too close");
        Assert.Equal("An echo already exists here.", Notifier.Sent.Last().Message);

        Game.Move(Player.Chest!, 0.5f, 1.3f, 0f);
        game.Run(5f);
        game.CreateTextEcho("just far enough");
        Assert.Equal("DorraRex:just far enough", Notifier.Sent.Last().Message);
    }

    [Fact]
    public void PhotoAndFollowNeedACameraAndTheModDisabledDoesNothing()
    {
        using var game = new Game(_url);
        game.LoadLevel("Camera.Level");
        game.Press("Photo Echo > Create Photo Echo");
        Assert.Equal("You must create a camera first.", Notifier.Sent.Last().Message);
        game.Press("Photo Echo > Camera Controls > Follow Right Hand");
        // Following also needs a camera and sends the same message, making two in total.
        Assert.Equal(2, Notifier.Sent.Count(n => n.Message == "You must create a camera first."));

        game.CreateTextEcho("before disabling");
        game.Find<BoneLib.BoneMenu.BoolElement>("Temporal Echoes > Enable Mod").Set(false);
        // Disabling the mod removes rendered text echoes at once.
        Assert.DoesNotContain(GameObject.All, g => g.name.StartsWith("Temporal Echo "));
        var count = Notifier.Sent.Count;
        game.Run(5f);
        game.CreateTextEcho("while disabled");
        game.Press("Reload Echoes");
        // Once the cooldown has passed, creating and reloading still send nothing while the mod is
        // disabled.
        Assert.Equal(count, Notifier.Sent.Count);

        game.Find<BoneLib.BoneMenu.BoolElement>("Temporal Echoes > Enable Mod").Set(true);
        // Enabling the mod again renders the earlier echo again.
        Assert.Contains(GameObject.All, g => g.name.StartsWith("Temporal Echo "));
    }

    [Fact]
    public void PhotoFilesAreNamedFromAGuidInsideTheImageFolder()
    {
        // A dashed GUID becomes 32 hex digits without dashes between photo- and .jpg.
        Assert.Equal("photo-0f8fad5bd9cb469fa16570867728950e.jpg", PhotoFileStorage.GetFileName("0f8fad5b-d9cb-469f-a165-70867728950e"));
        // Input that is not a GUID gives an empty file name.
        Assert.Equal(string.Empty, PhotoFileStorage.GetFileName("../../etc/passwd"));
        Assert.False(PhotoFileStorage.TryGetPath("/tmp/images", "not-a-guid", out _));
        // A blank folder is refused even with a valid id.
        Assert.False(PhotoFileStorage.TryGetPath(" ", Guid.NewGuid().ToString(), out _));
        // The folder is normalised, so the .. segment is resolved in the returned path.
        Assert.True(PhotoFileStorage.TryGetPath("/tmp/images/../images", "0f8fad5bd9cb469fa16570867728950e", out var path));
        Assert.Equal("/tmp/images/photo-0f8fad5bd9cb469fa16570867728950e.jpg", path);
    }

    [Fact]
    public void ColourNamesParseIgnoringCaseAndFallBackToOrange()
    {
        Assert.Equal(EchoBubbleColor.Red, EchoBubbleColors.Parse("red"));
        Assert.Equal(EchoBubbleColor.Purple, EchoBubbleColors.Parse("PURPLE"));
        Assert.Equal(EchoBubbleColor.Orange, EchoBubbleColors.Parse(null));
        Assert.Equal(EchoBubbleColor.Orange, EchoBubbleColors.Parse("pink"));
        // Orange maps to the plain chat image name without a colour suffix.
        Assert.Equal("TemporalEchoes.Assets.echo-chat.png", EchoBubbleColors.ResourceName(EchoBubbleColor.Orange));
        var resources = typeof(Core).Assembly.GetManifestResourceNames();
        // Every enum value needs both an embedded bubble image and an embedded album image.
        foreach (EchoBubbleColor color in Enum.GetValues(typeof(EchoBubbleColor)))
        {
            Assert.Contains(EchoBubbleColors.ResourceName(color), resources);
            Assert.Contains(EchoBubbleColors.AlbumResourceName(color), resources);
        }
    }

    /// <summary>
    /// Builds a minimal RIFF/WAVE file at 8000 Hz with a 16-byte fmt chunk, or a 40-byte extensible
    /// one, followed by one data chunk. The RIFF size field is left 0, so LoadClip is tested
    /// without relying on it.
    /// </summary>
    private static byte[] Wav(short format, short channels, short bits, byte[] data, bool extensible = false, short validBits = 0)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(0);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(extensible ? 40 : 16);
        // The tag 0xFFFE selects the extensible layout, and the real format code goes into the
        // sub-format field below.
        writer.Write(extensible ? unchecked((short)0xFFFE) : format);
        writer.Write(channels);
        writer.Write(8000);
        // Byte rate and block align are derived from the arguments; for example, 2 channels of 16
        // bits give 32000 bytes per second and 4-byte blocks.
        writer.Write(8000 * channels * bits / 8);
        writer.Write((short)(channels * bits / 8));
        writer.Write(bits);
        if (extensible)
        {
            // Extension fields: a size of 22, the valid bits (defaulting to the container bits), a
            // zero channel mask, then the format code plus 14 zero bytes to fill the 16-byte
            // sub-format GUID.
            writer.Write((short)22);
            writer.Write(validBits > 0 ? validBits : bits);
            writer.Write(0);
            writer.Write(format);
            writer.Write(new byte[14]);
        }
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(data.Length);
        writer.Write(data);
        return stream.ToArray();
    }

    [Fact]
    public void WavFormatsDecodeToSamplesOfMinusOneToOne()
    {
        // 8-bit samples are unsigned: 0 maps to -1, 128 to 0 and 255 to 127/128.
        Assert.Equal(new[] { -1f, 0f, 127 / 128f }, WavAudio.LoadClip(Wav(1, 1, 8, new byte[] { 0, 128, 255 }), "a")!.Data);
        // 16-bit samples are signed little-endian: 0x7FFF maps to 32767/32768 and 0x8000 to -1.
        Assert.Equal(new[] { 32767 / 32768f, -1f }, WavAudio.LoadClip(Wav(1, 1, 16, new byte[] { 0xFF, 0x7F, 0x00, 0x80 }), "a")!.Data);
        // In 24-bit, 0x800000 maps to -1 and 0x400000 to 0.5.
        Assert.Equal(new[] { -1f, 0.5f }, WavAudio.LoadClip(Wav(1, 1, 24, new byte[] { 0, 0, 0x80, 0, 0, 0x40 }), "a")!.Data);
        Assert.Equal(new[] { -1f }, WavAudio.LoadClip(Wav(1, 1, 32, BitConverter.GetBytes(int.MinValue)), "a")!.Data);
        // Format 3 is IEEE float, and the value passes through unchanged.
        Assert.Equal(new[] { 0.25f }, WavAudio.LoadClip(Wav(3, 1, 32, BitConverter.GetBytes(0.25f)), "a")!.Data);
        Assert.Equal(new[] { -1f }, WavAudio.LoadClip(Wav(1, 1, 16, new byte[] { 0x00, 0x80 }, extensible: true), "a")!.Data);
        // A trailing byte too short for a whole sample is ignored.
        Assert.Equal(new[] { 0.25f }, WavAudio.LoadClip(Wav(3, 1, 32, BitConverter.GetBytes(0.25f).Append((byte)1).ToArray()), "a")!.Data);
        var valid24 = BitConverter.GetBytes(int.MinValue).Concat(BitConverter.GetBytes(0x40000000)).ToArray();
        // With 24 valid bits in 32-bit containers, scaling still uses the container: int.MinValue
        // maps to -1 and 0x40000000 to 0.5.
        Assert.Equal(new[] { -1f, 0.5f }, WavAudio.LoadClip(Wav(1, 1, 32, valid24, extensible: true, validBits: 24), "a")!.Data);
        var streamed = Wav(1, 1, 16, new byte[] { 0x00, 0x80 });
        // The data size field sits 6 bytes from the end, before the 2 sample bytes; it is set to
        // 0xFFFFFFFF, and the reader still returns the one sample.
        BitConverter.GetBytes(uint.MaxValue).CopyTo(streamed, streamed.Length - 6);
        Assert.Equal(new[] { -1f }, WavAudio.LoadClip(streamed, "a")!.Data);
        var stereo = WavAudio.LoadClip(Wav(1, 2, 16, new byte[8]), "a")!;
        // Eight zero bytes of 16-bit stereo make 2 frames of 2 channels.
        Assert.Equal((2, 2, 8000), (stereo.samples, stereo.channels, stereo.frequency));
    }

    [Fact]
    public void WavRejectsWhatItCannotRead()
    {
        var good = Wav(1, 1, 16, new byte[4]);
        var notRiff = (byte[])good.Clone();
        // Breaks the RIFF tag.
        notRiff[3] = (byte)'X';
        var notWave = (byte[])good.Clone();
        // Breaks the WAVE tag.
        notWave[8] = (byte)'A';
        Assert.Null(WavAudio.LoadClip(notRiff, "a"));
        Assert.Null(WavAudio.LoadClip(notWave, "a"));
        // Dropping the last 12 bytes removes the whole data chunk: its tag, size and 4 data bytes.
        Assert.Null(WavAudio.LoadClip(good.Take(good.Length - 12).ToArray(), "a"));
        // A 12-bit depth is rejected, as are format code 2, zero channels and an empty data chunk
        // below.
        Assert.Null(WavAudio.LoadClip(Wav(1, 1, 12, new byte[4]), "a"));
        Assert.Null(WavAudio.LoadClip(Wav(2, 1, 16, new byte[4]), "a"));
        Assert.Null(WavAudio.LoadClip(Wav(1, 0, 16, new byte[4]), "a"));
        Assert.Null(WavAudio.LoadClip(Wav(1, 1, 16, Array.Empty<byte>()), "a"));
    }

    /// <summary>
    /// Wraps an EchoApiClient that has a fixed URL and its own new image folder, and records user
    /// and debug notices as (title, message) pairs.
    /// </summary>
    private sealed class Client
    {
        public readonly List<(string Title, string Message)> User = new();
        public readonly List<(string Title, string Message)> Debug = new();
        public readonly string Images = Game.NewFolder();
        public readonly EchoApiClient Api;

        public Client(string url)
        {
            Api = new EchoApiClient(() => true, () => url, () => Images, new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                _ => { }, (t, m, _) => Debug.Add((t, m)), (t, m, _) => User.Add((t, m)));
        }

        public void Drive(IEnumerator routine)
        {
            MelonCoroutines.Start(routine);
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (MelonCoroutines.Count > 0 && DateTime.UtcNow < deadline)
            {
                // Each pass advances one frame of 1/30 second, then sleeps 2 ms so that network
                // work can progress between frames.
                StandInEngine.Frame(1f / 30f, () => { });
                Thread.Sleep(2);
            }
        }
    }

    /// <summary>A server that answers every request with the status and body set last.</summary>
    private sealed class CannedServer : IDisposable
    {
        private readonly WebApplication _app;
        public int Status = 200;
        public byte[] Body = Array.Empty<byte>();

        public CannedServer()
        {
            // Port 0 lets the system choose a free port, and Url reads the bound address back
            // after start.
            _app = WebApplication.CreateBuilder(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" }).Build();
            _app.Run(async context =>
            {
                context.Response.StatusCode = Status;
                await context.Response.Body.WriteAsync(Body);
            });
            // The server is started synchronously, so Url is valid once the constructor returns.
            _app.StartAsync().GetAwaiter().GetResult();
        }

        public string Url => _app.Urls.First();
        public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void PhotoUploadFailuresShowTextForTheStatusOrTheJsonError()
    {
        using var server = new CannedServer();
        var client = new Client(server.Url);
        var photo = new PhotoEchoMetadata { uuid = Guid.NewGuid().ToString("N") };
        // A three-byte JPEG is written where the client keeps this photo's image.
        PhotoFileStorage.TryGetPath(client.Images, photo.uuid, out var path);
        File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF });

        // 429 and 403 map to fixed texts whatever the body says; 500 shows a string error field; a
        // non-string error or a non-JSON body falls back to the generic text.
        foreach (var (status, body, expected) in new[]
        {
            (429, "{\"error\":\"ignored\"}", "Daily photo upload limit reached."),
            (403, "", "You can only delete your own photo echoes."),
            (500, "{\"error\":\"Disk on fire\"}", "Disk on fire"),
            (500, "{\"error\":5}", "Could not upload photo echo."),
            (502, "<html>", "Could not upload photo echo.")
        })
        {
            (server.Status, server.Body) = (status, Encoding.UTF8.GetBytes(body));
            // The success callback throws, so none of these failures may reach it.
            client.Drive(client.Api.UploadPhoto("Level", photo, _ => throw new InvalidOperationException()));
            Assert.Equal(("Photo Upload Failed", expected), client.User.Last());
        }

        // An invalid uuid is refused before any request and is reported only as a debug notice.
        client.Drive(client.Api.UploadPhoto("Level", new PhotoEchoMetadata { uuid = "bad" }, _ => { }));
        Assert.Equal(("Photo Upload Failed", "Photo ID is invalid."), client.Debug.Last());

        server.Status = 404;
        client.Drive(client.Api.DeleteEcho("Level", "uuid", "secret"));
        // Delete failures become debug notices with the status code and reason phrase.
        Assert.Equal(("Echo Delete Failed", "HTTP 404 Not Found"), client.Debug.Last());
    }

    [Fact]
    public void DownloadedPhotosMustBeSmallJpegs()
    {
        using var server = new CannedServer();
        var client = new Client(server.Url);
        var photo = new PhotoEchoMetadata { uuid = Guid.NewGuid().ToString("N") };
        PhotoFileStorage.TryGetPath(client.Images, photo.uuid, out var path);
        var downloaded = 0;

        // Neither an HTML body nor a JPEG-headed body over 150 KiB is accepted, and no file is
        // left behind.
        foreach (var body in new[] { Encoding.UTF8.GetBytes("<html>"), new byte[] { 0xFF, 0xD8, 0xFF }.Concat(new byte[150 * 1024]).ToArray() })
        {
            server.Body = body;
            client.Drive(client.Api.DownloadPhotoFile("Level", photo, () => downloaded++));
            Assert.Equal(("Photo Download Failed", "Could not download the photo source file."), client.User.Last());
            Assert.False(File.Exists(path));
        }

        server.Status = 500;
        server.Body = new byte[] { 0xFF, 0xD8, 0xFF };
        client.Drive(client.Api.DownloadPhotoFile("Level", photo, () => downloaded++));
        // A 500 response adds one user notice, making three in all.
        Assert.Equal(3, client.User.Count);

        server.Status = 200;
        client.Drive(client.Api.DownloadPhotoFile("Level", photo, () => downloaded++));
        // Only the last download succeeds: the callback runs once, and the metadata gets the byte
        // count 3 and the image's file name.
        Assert.Equal((1, 3L, Path.GetFileName(path)), (downloaded, photo.imageBytes, photo.imageFileName));
    }

    [Fact]
    public void OnlyTheAuthorsSecretDeletesAnEchoOnTheService()
    {
        var client = new Client(_url);
        // The echo carries the uppercase hex SHA-256 of the secret as its author hash.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("secret")));
        var echo = new EchoMessage { uuid = Guid.NewGuid().ToString("N"), body = "x", authorHash = hash };
        var synced = false;
        client.Drive(client.Api.UploadEcho("Owner.Level", "hash", echo, () => synced = true));
        Assert.True(synced);

        // A wrong secret is refused with 403.
        client.Drive(client.Api.DeleteEcho("Owner.Level", echo.uuid, "not the secret"));
        Assert.Equal(("Echo Delete Failed", "HTTP 403 Forbidden"), client.Debug.Last());

        client.Drive(client.Api.DeleteEcho("Owner.Level", echo.uuid, "secret"));
        Assert.Equal(("Echo Deleted Online", echo.uuid), client.Debug.Last());
        var left = new HttpClient().GetStringAsync(_url + "/api/messages?barcode=Owner.Level").Result;
        // The right secret removes the echo, and the service no longer lists it for the barcode.
        Assert.DoesNotContain(echo.uuid, left);
    }
}
