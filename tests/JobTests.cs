/*
 * One short test a job, through Core as the host joins it, with the echo service replacement
 * running where a job syncs.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace TemporalEchoes.Tests;

/// <summary>
/// Drives the mod end to end through a Game session pointed at the shared echo service, checking
/// the menu layout, saved preferences, text and photo echo creation, level loading, touch notices,
/// the My Echoes pages and reload throttling. Each test builds its own Game in a using block, so it
/// is disposed when the test ends. Tests that need a second session either reuse the first
/// session's UserData folder or let an earlier author session upload first. The two private helpers
/// read what the service stored for a barcode, so assertions can compare local files and scene
/// objects with server state. Sharing the service collection keeps xUnit from running these tests
/// in parallel with other classes in it.
/// </summary>
[Collection("service")]
public class JobTests
{
    /// <summary>
    /// One client is shared by every test in the class and is used only for plain GET requests to
    /// the service.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly string _url;

    /// <summary>
    /// xUnit injects the collection fixture, so every test talks to the same service base URL.
    /// </summary>
    public JobTests(EchoServiceFixture service) => _url = service.Url;

    /// <summary>
    /// Blocks on Result to read the service's stored text echoes for one barcode; the barcode goes
    /// into the query unescaped, and the barcodes used here contain only letters and dots.
    /// </summary>
    private LevelEchoFile ServerMessages(string barcode) =>
        JsonSerializer.Deserialize<LevelEchoFile>(Http.GetStringAsync($"{_url}/api/messages?barcode={barcode}").Result)!;

    /// <summary>
    /// Same blocking read as ServerMessages, but for the photo metadata the service holds for a
    /// barcode.
    /// </summary>
    private LevelPhotoEchoFile ServerPhotos(string barcode) =>
        JsonSerializer.Deserialize<LevelPhotoEchoFile>(Http.GetStringAsync($"{_url}/api/photos?barcode={barcode}").Result)!;

    [Fact]
    public void StartUpBuildsTheMenuAndSavesASecret()
    {
        using var game = new Game(_url);
        // The expected array fixes both the names and the order of the top-level entries under the
        // root page.
        var root = game.Find<PageLinkElement>("Temporal Echoes").LinkedPage;
        Assert.Equal(
            new[] { "Enable Mod", "Your Name", "Use Steam Name", "Echo Color", "Debug Info", "Reload Echoes", "Join Discord", "Text Echo", "Photo Echo", "My Echoes" },
            root.Elements.Select(e => e.ElementName));
        // With no echoes yet, the element addressed as 2 under My Echoes is expected to be the
        // placeholder entry.
        Assert.Equal("No echoes found", game.Find<FunctionElement>("Temporal Echoes > My Echoes > 2").ElementName);
        // Start-up alone must already have written a 64-character lowercase hex author secret,
        // which is 32 bytes, to the preferences file.
        Assert.Matches("AuthorSecret = \"[0-9a-f]{64}\"", File.ReadAllText(Path.Combine(game.UserData, "MelonPreferences.cfg")));
    }

    [Fact]
    public void SettingsPersistAcrossStarts()
    {
        string userData;
        using (var game = new Game(_url))
        {
            // The first session's folder is kept so that the second Game starts over the same
            // preferences file.
            userData = game.UserData;
            game.Find<StringElement>("Temporal Echoes > Your Name").Set("Ann");
            game.Find<EnumElement>("Temporal Echoes > Echo Color").Set("cyan");
            game.Find<BoolElement>("Temporal Echoes > Debug Info").Set(true);
            game.Find<FloatElement>("Temporal Echoes > Text Echo > Text Echo Display Time").Set(12f);
        }

        using var again = new Game(_url, userData);
        Assert.Equal("Ann", again.Find<StringElement>("Temporal Echoes > Your Name").Value);
        // The colour was set as lowercase cyan but reads back as the enum value Cyan, so the entry
        // matches names regardless of case.
        Assert.Equal("Cyan", again.Find<EnumElement>("Temporal Echoes > Echo Color").Value.ToString());
        Assert.True(again.Find<BoolElement>("Temporal Echoes > Debug Info").Value);
        // The assertion expects 10 after 12 was set, so the saved display time does not keep
        // values above 10.
        Assert.Equal(10f, again.Find<FloatElement>("Temporal Echoes > Text Echo > Text Echo Display Time").Value);
    }

    [Fact]
    public void UseSteamNameSetsTheNameOrSaysItIsMissing()
    {
        using var game = new Game(_url);
        // A whitespace-only Steam name counts as missing and produces only a notice.
        SteamClient.Name = " ";
        game.Press("Use Steam Name");
        Assert.Equal("Steam name not found.", Notifier.Sent.Last().Message);

        SteamClient.Name = "Gabe";
        game.Press("Use Steam Name");
        Assert.Equal("Gabe", game.Find<StringElement>("Temporal Echoes > Your Name").Value);
        // SteamClient.Name is static, so it is reset to keep it from leaking into later tests.
        SteamClient.Name = null;
    }

    [Fact]
    public void CreateTextEchoSavesRendersAndSyncs()
    {
        using var game = new Game(_url);
        game.Find<StringElement>("Temporal Echoes > Your Name").Set("Ann");
        game.LoadLevel("Create.Text");
        // The padding around the text is expected to be trimmed before the body is built.
        game.CreateTextEcho("  hello there ");

        // The created body is the author name, a colon, then the trimmed text.
        Assert.Equal("Ann:hello there", game.Last("Echo Created")!.Message);
        // One echo in one level must yield exactly one level file under ModData/Levels.
        var local = JsonSerializer.Deserialize<LevelEchoFile>(File.ReadAllText(Directory.GetFiles(Path.Combine(game.ModData, "Levels")).Single()))!;
        var message = Assert.Single(local.messages);
        // After a successful upload the local copy is written back with syncState set to synced.
        Assert.Equal("synced", message.syncState);
        // The echo's height is compared with 1.3 to three decimal places.
        Assert.Equal(1.3f, message.position.y, 3);
        // Rendered echoes are named after their uuid, which is how every test finds them in the
        // scene.
        Assert.Contains(GameObject.All, g => g.name == "Temporal Echo " + message.uuid);
        Assert.Equal(message.uuid, Assert.Single(ServerMessages("Create.Text").messages).uuid);
    }

    [Fact]
    public void LevelLoadShowsServerEchoesOnAFreshStartAndKeepsPendingEchoes()
    {
        // An author session uploads one echo first, so the second session starts with nothing
        // local for this level.
        using (var author = new Game(_url))
        {
            author.LoadLevel("Load.Level");
            author.CreateTextEcho("from the server");
        }

        using var game = new Game(_url);
        // A photo entry that never went to the service, added to the local photo file to check
        // that local-only entries survive a reload.
        var pending = new PhotoEchoMetadata { uuid = System.Guid.NewGuid().ToString("N"), color = "Red", position = new SerializableVector3 { x = 5 } };
        Directory.CreateDirectory(Path.Combine(game.ModData, "Photos", "Levels"));
        game.LoadLevel("Load.Level");
        // The load must have left exactly one photo level file in this folder.
        var photoFile = Directory.GetFiles(Path.Combine(game.ModData, "Photos", "Levels")).Single();
        var photos = JsonSerializer.Deserialize<LevelPhotoEchoFile>(File.ReadAllText(photoFile))!;
        photos.photos.Add(pending);
        File.WriteAllText(photoFile, JsonSerializer.Serialize(photos));
        // A text echo marked pending, which the reload is expected to keep alongside the server's
        // echoes.
        var unsynced = new EchoMessage { uuid = System.Guid.NewGuid().ToString("N"), body = "offline", color = "Red", position = new SerializableVector3 { x = 7 }, syncState = "pending" };
        var textFile = Directory.GetFiles(Path.Combine(game.ModData, "Levels")).Single();
        var texts = JsonSerializer.Deserialize<LevelEchoFile>(File.ReadAllText(textFile))!;
        texts.messages.Add(unsynced);
        File.WriteAllText(textFile, JsonSerializer.Serialize(texts));

        game.Press("Reload Echoes");
        game.Settle();

        // The service still holds only the author's echo, so the reload did not upload the pending
        // one.
        var message = Assert.Single(ServerMessages("Load.Level").messages);
        Assert.Contains(GameObject.All, g => g.name == "Temporal Echo " + message.uuid);
        Assert.Contains(GameObject.All, g => g.name == "Temporal Photo Echo " + pending.uuid);
        Assert.Contains(GameObject.All, g => g.name == "Temporal Echo " + unsynced.uuid);
        // The pending echo's uuid is still in the text file after the reload rewrote it.
        Assert.Contains(unsynced.uuid, File.ReadAllText(textFile));

        // A download still running when the player moves on is not applied to the next level.
        game.Run(5f);
        // A reload is started and the level is switched before its download can finish.
        game.Press("Reload Echoes");
        Hooking.UnloadLevel();
        Hooking.LoadLevel("Other.Level", "Other");
        // Frames are pumped for up to 10 seconds, until at most one coroutine is still running, so
        // the old download has time to complete.
        for (var deadline = System.DateTime.UtcNow.AddSeconds(10); MelonCoroutines.Count > 1 && System.DateTime.UtcNow < deadline; Thread.Sleep(2))
            game.Run(0.01f);
        // The Load.Level echo must not appear in Other.Level, even though its download finished
        // after the switch.
        Assert.DoesNotContain(GameObject.All, g => g.name == "Temporal Echo " + message.uuid);
    }

    [Fact]
    public void TouchingAnEchoNotifiesOncePerCooldown()
    {
        using var game = new Game(_url);
        game.LoadLevel("Touch.Level");
        game.CreateTextEcho("touch me");
        var hand = Player.RightHand!.transform;

        // The hand is placed where the echo was created, at height 1.3, which counts as a touch.
        Game.Move(hand, 0f, 1.3f, 0f);
        game.Run(0.1f);
        Assert.Equal("DorraRex:touch me", Notifier.Sent.Last().Message);
        // A touch notice stays up for 5 seconds.
        Assert.Equal(5f, Notifier.Sent.Last().PopupLength);

        var count = Notifier.Sent.Count;
        Game.Move(hand, 3f, 0f, 0f);
        game.Run(1f);
        Game.Move(hand, 0f, 1.3f, 0f);
        game.Run(0.1f);
        // A touch about one second after the first falls inside the cooldown, so no notice is
        // added.
        Assert.Equal(count, Notifier.Sent.Count);

        Game.Move(hand, 3f, 0f, 0f);
        game.Run(6f);
        Game.Move(hand, 0f, 1.3f, 0f);
        game.Run(0.1f);
        // After six more seconds away the cooldown has passed, and the next touch sends exactly
        // one new notice.
        Assert.Equal(count + 1, Notifier.Sent.Count);
    }

    [Fact]
    public void PhotoCameraFollowsTheHandAndCapturesAPhotoEcho()
    {
        using var game = new Game(_url);
        game.LoadLevel("Photo.Level");
        game.Press("Photo Echo > Place Camera");
        // Once a camera is placed, the button addressed as 1 reads Delete Camera.
        Assert.Equal("Delete Camera", game.Find<FunctionElement>("Temporal Echoes > Photo Echo > 1").ElementName);
        game.Press("Photo Echo > Camera Controls > Follow Right Hand");
        // Following swaps the control addressed as 1 to Stop Following.
        Assert.Equal("Stop Following", game.Find<FunctionElement>("Temporal Echoes > Photo Echo > Camera Controls > 1").ElementName);
        Game.Move(Player.RightHand!.transform, 1f, 1.5f, 2f);
        game.Run(0.1f);
        // Positions are compared as formatted strings, so the check uses Vector3's default
        // rounding.
        Assert.Equal(new Vector3(1f, 1.5f, 2f).ToString(), GameObject.All.Single(g => g.name == "Temporal Echoes Photo Camera").transform.position.ToString());

        game.Press("Photo Echo > Create Photo Echo");
        // Four seconds of frames cover the three countdown notices before the capture.
        game.Run(4f);
        game.Settle();

        Assert.Equal(new[] { "3", "2", "1" }, Notifier.Sent.Where(n => n.Title == "Photo Incoming").Select(n => n.Message));
        Assert.Equal("Photo saved locally.", game.Last("Photo Echo")!.Message);
        var image = File.ReadAllBytes(Directory.GetFiles(Path.Combine(game.ModData, "Photos", "Images")).Single());
        // The saved image must start with FF D8 FF, the JPEG start-of-image marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, image.Take(3));
        var photo = Assert.Single(ServerPhotos("Photo.Level").photos);
        // The uploaded metadata's imageBytes equals the length of the saved file.
        Assert.Equal(image.Length, photo.imageBytes);
        // The camera position travels with the photo; x is checked rounded to two decimals.
        Assert.Equal("1.00", photo.cameraPosition.x.ToString("0.00"));
    }

    [Fact]
    public void MyEchoesListsShowsAndDeletesOwnEchoes()
    {
        using var game = new Game(_url);
        // The second argument is the level title, which My Echoes shows with a count, as in Sewers
        // (1).
        game.LoadLevel("Mine.Level", "Sewers");
        game.CreateTextEcho("mine");

        var level = game.Find<PageLinkElement>("Temporal Echoes > My Echoes > Text Echoes > 1");
        Assert.Equal("Sewers (1)", level.ElementName);
        game.Press("My Echoes > Text Echoes > 1 > 2 > Show Message");
        Assert.Equal("DorraRex:mine", Menu.OpenDialog!.Message);

        game.Press("My Echoes > Text Echoes > 1 > 2 > Delete");
        Menu.AnswerDialog(false);
        // Answering no in the confirmation dialog leaves the echo on the service.
        Assert.Single(ServerMessages("Mine.Level").messages);

        game.Press("My Echoes > Text Echoes > 1 > 2 > Delete");
        Menu.AnswerDialog(true);
        game.Settle();
        // Answering yes removes the echo from the service, and the page falls back to the
        // placeholder.
        Assert.Empty(ServerMessages("Mine.Level").messages);
        Assert.Equal("No echoes found", game.Find<FunctionElement>("Temporal Echoes > My Echoes > 2").ElementName);
        // The deleted echo's scene object is gone as well.
        Assert.DoesNotContain(GameObject.All, g => g.name.StartsWith("Temporal Echo "));
    }

    [Fact]
    public void ReloadIsRefusedWithinItsCooldown()
    {
        using var game = new Game(_url);
        game.LoadLevel("Reload.Level");
        game.Press("Reload Echoes");
        game.Press("Reload Echoes");
        // The second press comes within the cooldown, so it is refused and only one notice is
        // sent.
        Assert.Single(Notifier.Sent, n => n.Message == "Reloading echoes.");
        // After 5.1 seconds the cooldown has passed and a press is accepted again.
        game.Run(5.1f);
        game.Press("Reload Echoes");
        Assert.Equal(2, Notifier.Sent.Count(n => n.Message == "Reloading echoes."));
    }

    [Fact]
    public void TouchingAPhotoWithoutItsImageDownloadsAndShowsIt()
    {
        using (var author = new Game(_url))
        {
            author.LoadLevel("Missing.Photo");
            author.Press("Photo Echo > Place Camera");
            // The chest is moved to (3, 1.3, 0), and the other session later touches that spot to
            // reach the marker.
            Game.Move(Player.Chest!, 3f, 1.3f, 0f);
            author.Press("Photo Echo > Create Photo Echo");
            author.Run(4f);
            author.Settle();
        }

        using var game = new Game(_url);
        game.LoadLevel("Missing.Photo");
        var marker = GameObject.All.Single(g => g.name.StartsWith("Temporal Photo Echo "));
        // The fresh session has no image file yet, so the marker shows the album sprite for its
        // colour.
        Assert.Equal("TemporalEchoes.Assets.echo-album.png", marker.GetComponent<SpriteRenderer>()!.sprite!.texture!.name);

        Game.Move(Player.LeftHand!.transform, 3f, 1.3f, 0f);
        game.Run(0.1f);
        // The touch starts a download, and Settle lets it finish before the checks.
        game.Settle();

        Assert.Single(Directory.GetFiles(Path.Combine(game.ModData, "Photos", "Images")));
        // After the download the marker's texture is the photo itself, named with the photo-
        // prefix.
        Assert.StartsWith("photo-", marker.GetComponent<SpriteRenderer>()!.sprite!.texture!.name);
    }
}
