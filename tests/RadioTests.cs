/*
 * Tests the vehicle radio end to end and its file helpers on their own. The end-to-end tests build
 * a RadioX folder next to the assembly, seat a driver through World commands, then drive the radio
 * with key presses and check both its chat lines and its AudioSource state. The helper tests cover
 * file-name filtering, playlist loading with its fallback, and folder resolution in temporary
 * folders. Both end-to-end tests delete the shared folder first and last, so they must not run at
 * the same time.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class RadioTests
{
    static readonly string Folder = Path.Combine(Path.GetDirectoryName(typeof(VehicleRadio).Assembly.Location), "RadioX");

    /// <summary>
    /// Writes a silent 16-bit mono PCM WAV at 8000 Hz: byte rate 16000, block align 2, and two data
    /// bytes per sample. For 0.5 s that is 4000 samples, so 8000 data bytes and a RIFF size of 36 +
    /// 8000 = 8036.
    /// </summary>
    static void Wav(string folder, string name, float seconds)
    {
        using var w = new BinaryWriter(File.Create(Path.Combine(folder, name)));
        int bytes = (int)(8000 * seconds) * 2;
        w.Write("RIFF".ToCharArray()); w.Write(36 + bytes); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(bytes); w.Write(new byte[bytes]);
    }

    /// <summary>
    /// Builds a world from the optional config text and runs the command sequence that ends on the
    /// driver attach point, so every test starts seated.
    /// </summary>
    static World Seated(string config = null)
    {
        var world = new World(config);
        world.Run("press Home", "wait 100", "goto 0 0 4", "use attachpoint_driver", "wait 1");
        return world;
    }

    [Fact]
    public void RadioPlaysPausesAndWrapsForTheSeatedDriver()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
        try
        {
            Wav(Folder, "a.wav", 0.5f); Wav(Folder, "b.wav", 0.3f);
            // The source volume is the configured Volume times MasterVolume, so 0.8 × 0.5 gives
            // the 0.4 checked below.
            PlatformPrefs.SetFloat("MasterVolume", 0.5f);
            using var world = Seated("[Radio]\nEnabled = true\nVolume = 0.8\n");
            var radio = world.Host.Plugin.GetComponent<VehicleRadio>();
            Assert.True(world.Said("Radio X: выключено [F8] · Следующая [F9]"));
            world.Run("press F8", "wait 2");
            Assert.True(world.Said("Radio X: включено"));
            Assert.True(world.Said("Radio X · 1/2: a"));
            Assert.True(radio.IsPlaying);
            Assert.Equal(0.4f, radio.Source.volume, 3);
            world.Run("press F9", "wait 2");
            Assert.True(world.Said("Radio X · 2/2: b"));
            Assert.Equal(1, radio.TrackIndex);
            // The tracks last 0.5 s and 0.3 s, so this wait runs past the end of b, and the index
            // wrapping back to 0 shows the playlist loops.
            world.Run("wait 20");
            Assert.Equal(0, radio.TrackIndex);
            Assert.True(radio.IsPlaying);
            // Records the playback position here, so that after reseating it can be checked that
            // the track resumed and did not restart.
            world.Run("wait 5", "press Space");
            float at = radio.Source.time;
            world.Run("wait 110");
            Assert.False(radio.IsPlaying);
            world.Run("use attachpoint_driver", "wait 1");
            Assert.True(radio.IsPlaying);
            Assert.Equal(0, radio.TrackIndex);
            Assert.InRange(radio.Source.time - at, 0f, 0.1f);

            // The playlist sets the order and the titles; the entry without a title falls back to
            // its file name without the extension.
            File.WriteAllText(Path.Combine(Folder, "playlist.json"), "{\"tracks\": [{\"file\": \"b.wav\", \"title\": \"Bee\"}, {\"file\": \"a.wav\"}]}");
            Assert.Equal(new[] { "Bee", "a" }, VehicleRadioFiles.Load(Folder, _ => { }).Select(t => t.title));
        }
        finally { Directory.Delete(Folder, true); PlatformPrefs.SetFloat("MasterVolume", 1f); }
    }

    [Fact]
    public void EmptyOrUnreadableFoldersAreReported()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        try
        {
            using var world = Seated();
            world.Run("press F8");
            // With no folder, pressing F8 reports that nothing was found and leaves F8 as the way
            // to search again.
            Assert.True(world.Said("Radio X: музыка не найдена. Путь указан в LogOutput.log; F8 — повторить поиск"));
            Directory.CreateDirectory(Folder);
            // A file with a .wav name but no valid content is skipped with a warning, and when no
            // track opens the radio stays off.
            File.WriteAllText(Path.Combine(Folder, "broken.wav"), "not a wave");
            world.Run("press F8", "wait 3");
            Assert.True(world.Said("[Warning:Vehicle Mod] Radio X: Skipping broken.wav: "));
            Assert.True(world.Said("Radio X: записи не удалось открыть. Проверь папку RadioX."));
            Assert.False(world.Host.Plugin.GetComponent<VehicleRadio>().IsEnabled);
        }
        finally { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
    }
}

public class RadioFilesTests
{
    [Fact]
    public void OnlyBareAudioFileNamesAreLocal()
    {
        // Extension matching ignores case, and only mp3, ogg and wav pass. Any path part, whether
        // rooted, in a subfolder, a parent reference or drive-relative, is rejected, as is a blank
        // name.
        Assert.True(VehicleRadioFiles.IsLocalAudioFileName("song.MP3"));
        Assert.True(VehicleRadioFiles.IsLocalAudioFileName("song.Ogg"));
        Assert.True(VehicleRadioFiles.IsLocalAudioFileName("song.wav"));
        Assert.False(VehicleRadioFiles.IsLocalAudioFileName("song.flac"));
        Assert.False(VehicleRadioFiles.IsLocalAudioFileName("/music/song.wav"));
        Assert.False(VehicleRadioFiles.IsLocalAudioFileName("sub/song.wav"));
        Assert.False(VehicleRadioFiles.IsLocalAudioFileName("..\\song.wav"));
        Assert.False(VehicleRadioFiles.IsLocalAudioFileName("C:song.wav"));
        Assert.False(VehicleRadioFiles.IsLocalAudioFileName(" "));
    }

    [Fact]
    public void LoadFallsBackToSortedFilesOnABadPlaylist()
    {
        var folder = Directory.CreateTempSubdirectory("radio").FullName;
        try
        {
            // The files are empty but still listed, so Load judges only names, not content. Order
            // ignores case, and notes.txt is dropped.
            foreach (var name in new[] { "b.ogg", "A.mp3", "c.wav", "notes.txt" }) File.WriteAllText(Path.Combine(folder, name), "");
            Assert.Equal(new[] { "A", "b", "c" }, VehicleRadioFiles.Load(folder, _ => { }).Select(t => t.title));
            // One bad entry (../x.wav) rejects the whole playlist, so even the valid c.wav entry
            // is ignored and sorted file order is used with a warning.
            File.WriteAllText(Path.Combine(folder, "playlist.json"), "{\"tracks\": [{\"file\": \"c.wav\", \"title\": \"Sea\"}, {\"file\": \"../x.wav\"}]}");
            string warning = null;
            Assert.Equal(new[] { "A.mp3", "b.ogg", "c.wav" }, VehicleRadioFiles.Load(folder, w => warning = w).Select(t => t.file));
            Assert.Contains("Using local file order", warning);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void ResolveFolderPrefersTheFirstExistingCandidate()
    {
        var root = Directory.CreateTempSubdirectory("radio").FullName;
        try
        {
            string first = Path.Combine(root, "one", "plugin.dll"), second = Path.Combine(root, "two", "plugin.dll");
            Directory.CreateDirectory(Path.Combine(root, "two", "RadioX"));
            // Returns the RadioX folder beside the first candidate whose folder exists. When none
            // exists, as with the null first candidate in the later check, the second candidate's
            // RadioX path is returned anyway. A blank path throws.
            Assert.Equal(Path.Combine(root, "two", "RadioX"), VehicleRadioFiles.ResolveFolder(first, second));
            Directory.CreateDirectory(Path.Combine(root, "one", "RadioX"));
            Assert.Equal(Path.Combine(root, "one", "RadioX"), VehicleRadioFiles.ResolveFolder(first, second));
            Assert.Equal(Path.Combine(root, "three", "RadioX"), VehicleRadioFiles.ResolveFolder(null, Path.Combine(root, "three", "x.dll")));
            Assert.ThrowsAny<Exception>(() => VehicleRadioFiles.ResolveFolder(" ", null));
        }
        finally { Directory.Delete(root, true); }
    }
}
