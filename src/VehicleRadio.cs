/*
 * Plays audio files from a folder beside the plugin through one local, non-positional AudioSource,
 * and only while the radio is enabled and the local player is seated on something with a
 * RearWheelDrive parent. Initialize must run first: it binds the config entries, builds the
 * playlist through VehicleRadioFiles and creates the source. Until then the initialized flag keeps
 * Update idle. After that, Update polls the keys and drives a small state machine each frame:
 * start a LoadTrack coroutine when there is no clip, Play once after a load, UnPause after a
 * pause, and Advance when a track has finished. A generation counter, bumped by CancelLoad, makes
 * any in-flight load discard its result after its await.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Local music for the driver only. Songs live in the RadioX folder beside the
/// plugin and are never transmitted through ZDO or RPC.
/// </summary>
public sealed class VehicleRadio : MonoBehaviour
{
    private ConfigEntry<KeyCode> toggleKey;
    private ConfigEntry<KeyCode> nextKey;
    private ConfigEntry<bool> radioEnabled;
    private ConfigEntry<float> volume;
    private BepInExPlugin plugin;
    private string musicFolder;
    private AudioSource source;
    private AudioClip clip;
    private UnityWebRequest request;
    private Coroutine loadingRoutine;
    /// <summary>
    /// Starts as an empty array, so TrackCount and TrackTitle work before any playlist has been
    /// loaded.
    /// </summary>
    private VehicleRadioFiles.Track[] tracks = new VehicleRadioFiles.Track[0];
    /// <summary>
    /// Whenever tracks is non-empty, this stays in the range 0 to tracks.Length - 1. Advance and
    /// LoadTrack wrap it with a modulo, and LoadPlaylist resets it to 0.
    /// </summary>
    private int index;
    /// <summary>
    /// Ticket for LoadTrack. A coroutine started with an older value stops before publishing its
    /// clip.
    /// </summary>
    private int generation;
    /// <summary>
    /// True while a LoadTrack coroutine is outstanding. Update returns early so a second load
    /// cannot start.
    /// </summary>
    private bool loading;
    private bool initialized;
    private bool paused;
    /// <summary>
    /// Set when Play was issued for the current clip. ClearClip and a successful load reset it
    /// together with paused and observedPlaying.
    /// </summary>
    private bool started;
    private bool observedPlaying;
    /// <summary>
    /// Per-key held flags passed by ref to BepInExPlugin.Pressed, one for each bound key.
    /// </summary>
    private bool toggleHeld;
    private bool nextHeld;
    /// <summary>
    /// Previous frame's InVehicle result, used to show the key hint only on the frame the player
    /// sits down.
    /// </summary>
    private bool wasInVehicle;
    /// <summary>
    /// Real time of the last Play or UnPause. The end-of-track check waits 0.25 s after it.
    /// </summary>
    private float playRequestedAt;

    public int TrackIndex { get { return index; } }
    public int TrackCount { get { return tracks.Length; } }
    public string TrackTitle { get { return tracks.Length == 0 ? "" : tracks[index].title; } }
    public bool IsPlaying { get { return source && source.isPlaying; } }

    public bool IsEnabled
    {
        get { return radioEnabled != null && radioEnabled.Value; }
    }

    public bool IsLoading { get { return loading; } }
    public AudioSource Source { get { return source; } }

    /// <summary>
    /// The enabled flag is bound and then forced to false, so every launch starts silent whatever
    /// the config file holds.
    /// </summary>
    public void Initialize(BepInExPlugin owner)
    {
        toggleKey = owner.Config.Bind(
            "Controls", "RadioToggle", KeyCode.F8,
            "Turn Radio X on or off while seated in the car.");
        nextKey = owner.Config.Bind(
            "Controls", "RadioNext", KeyCode.F9,
            "Next Radio X track while seated in the car.");
        radioEnabled = owner.Config.Bind(
            "Radio", "Enabled", false,
            "Radio X state for this session. Reset to off on every game launch; use the radio toggle inside the car to enable it.");
        radioEnabled.Value = false;
        volume = owner.Config.Bind(
            "Radio", "Volume", 0.55f,
            new ConfigDescription("Radio volume. Also follows the game's master volume; does not change other game audio.", new AcceptableValueRange<float>(0f, 1f)));
        plugin = owner;
        // The playlist is loaded before the source exists. A failure leaves an empty list, which a
        // later toggle press retries.
        LoadPlaylist();
        GameObject playerObject = new GameObject("ValheimVehicle_RadioX_Local");
        playerObject.transform.SetParent(transform, false);
        source = playerObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        // Looping stays off because Update detects the end of a clip through isPlaying turning
        // false, and uses that to advance.
        source.loop = false;
        // With spatialBlend 0 the sound is fully 2D, so the listener's position does not change
        // the level.
        source.spatialBlend = 0f; // driver-only; never a positioned world source
        source.priority = 64;
        source.bypassReverbZones = true;
        source.ignoreListenerPause = false;
        initialized = true;
    }

    private void LoadPlaylist()
    {
        try
        {
            // When the plugin location is missing, the RadioX folder is looked up beside the
            // assembly instead.
            musicFolder = VehicleRadioFiles.ResolveFolder(
                plugin.Info == null ? null : plugin.Info.Location, typeof(VehicleRadio).Assembly.Location);
            tracks = VehicleRadioFiles.Load(musicFolder, Warn);
            // Reset because the new list may be shorter than the old one.
            index = 0;
            BepInExPlugin.LogInfo("Radio X: " + tracks.Length + " tracks from " + musicFolder);
            if (tracks.Length == 0)
            {
                Warn("No supported audio files found in '" + musicFolder + "'. Press the radio toggle to retry after adding files.");
            }
        }
        catch (Exception exception)
        {
            // ResolveFolder throws when neither location is available. The radio then has no
            // tracks, and the warning can show the previous or a null folder.
            tracks = new VehicleRadioFiles.Track[0];
            Warn("Cannot load radio files from '" + musicFolder + "': " + exception.Message);
        }
    }

    /// <summary>
    /// Maps the extension to the decoder type, ignoring case. VehicleRadioFiles only admits .mp3,
    /// .ogg and .wav names, so UNKNOWN comes only from names outside that filter.
    /// </summary>
    private static AudioType GetAudioType(string file)
    {
        string extension = Path.GetExtension(file).ToLowerInvariant();
        if (extension == ".mp3") return AudioType.MPEG;
        if (extension == ".ogg") return AudioType.OGGVORBIS;
        if (extension == ".wav") return AudioType.WAV;
        return AudioType.UNKNOWN;
    }

    /// <summary>
    /// True only for a living, non-teleporting local player whose attach point has a RearWheelDrive
    /// component on itself or an ancestor.
    /// </summary>
    private static bool InVehicle()
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || player.IsTeleporting() || !player.IsAttached())
            return false;
        Transform attach = player.GetAttachPoint();
        return attach && attach.GetComponentInParent<RearWheelDrive>();
    }

    private bool ShouldPlay() { return initialized && IsEnabled && InVehicle(); }

    private void Update()
    {
        if (!initialized) return;

        // Both keys are read every frame, even outside a vehicle, so their held flags stay
        // current. A press only acts below, inside a vehicle.
        bool togglePressed = BepInExPlugin.Pressed(toggleKey.Value, ref toggleHeld);
        bool nextPressed = BepInExPlugin.Pressed(nextKey.Value, ref nextHeld);
        bool inVehicle = InVehicle();
        if (inVehicle && !wasInVehicle)
            Notify("Radio X: " + (IsEnabled ? "включено" : "выключено") + " [" + toggleKey.Value + "] · Следующая [" + nextKey.Value + "]");
        wasInVehicle = inVehicle;
        if (inVehicle && !BepInExPlugin.InputBlocked())
        {
            if (togglePressed)
            {
                // With an empty list, a toggle press first rescans the folder. Files added while
                // the game runs are picked up this way.
                if (tracks.Length == 0) LoadPlaylist();
                if (tracks.Length == 0)
                {
                    radioEnabled.Value = false;
                    Notify("Radio X: музыка не найдена. Путь указан в LogOutput.log; F8 — повторить поиск");
                }
                else
                {
                    radioEnabled.Value = !radioEnabled.Value;
                    Notify("Radio X: " + (IsEnabled ? "включено" : "выключено"));
                }
            }
            // Advance clears the clip, so the next Update with the radio playing loads the new
            // index.
            if (nextPressed && tracks.Length > 0)
            {
                Advance();
                Notify("Radio X: " + TrackTitle);
            }
        }

        // Recomputed every frame so changes to either setting apply at once, e.g. volume 0.55 ×
        // master 0.8 gives 0.44.
        source.volume = Mathf.Clamp01(volume.Value) * Mathf.Clamp01(PlatformPrefs.GetFloat("MasterVolume", 1f));
        if (!ShouldPlay())
        {
            // Pausing keeps the clip and its position, so leaving the seat and coming back resumes
            // the same track.
            Pause();
            return;
        }
        if (tracks.Length == 0)
        {
            radioEnabled.Value = false;
            return;
        }
        if (loading) return;
        // A missing clip starts a load tagged with the current generation. Playback begins on a
        // later frame, after LoadTrack publishes the clip.
        if (!clip)
        {
            loading = true;
            loadingRoutine = StartCoroutine(LoadTrack(generation));
            return;
        }
        else if (paused)
        {
            // The grace timer restarts here so the frames just after resuming are not taken as the
            // end of the track.
            source.UnPause();
            paused = false;
            playRequestedAt = Time.realtimeSinceStartup;
        }
        else if (!started)
        {
            source.Play();
            started = true;
            playRequestedAt = Time.realtimeSinceStartup;
        }
        // Set only once the source actually reports playing. The advance test below needs it.
        if (source.isPlaying) observedPlaying = true;
        // Advance only after real playback was observed and stopped. This
        // deliberately ignores startup, unpause and decoder-underrun ticks.
        if (started && observedPlaying && !paused && !source.isPlaying &&
            !AudioListener.pause && Time.timeScale > 0f &&
            Time.realtimeSinceStartup - playRequestedAt > 0.25f)
            Advance();
    }

    /// <summary>
    /// Acts only on a started, unpaused clip. Otherwise paused would be set on a source that never
    /// played, and Update would UnPause instead of Play.
    /// </summary>
    private void Pause()
    {
        if (source && clip && started && !paused)
        {
            source.Pause();
            paused = true;
        }
    }

    /// <summary>
    /// Drops any pending load and the current clip, then wraps the index, e.g. index 4 of 5 tracks
    /// becomes 0.
    /// </summary>
    private void Advance()
    {
        CancelLoad();
        ClearClip();
        if (tracks.Length > 0) index = (index + 1) % tracks.Length;
    }

    /// <summary>
    /// Tries tracks from the current index onward, at most tracks.Length times. Each failing file
    /// is skipped by advancing the index, and the first one that decodes is published as the clip.
    /// </summary>
    private IEnumerator LoadTrack(int ticket)
    {
        int checkedTracks = 0;
        while (checkedTracks < tracks.Length)
        {
            string path = Path.Combine(musicFolder, tracks[index].file);
            UnityWebRequestAsyncOperation operation = null;
            string error = null;
            try
            {
                // A missing file is routed into the same error path as a failed decode, so it is
                // skipped rather than ending the loop.
                if (!File.Exists(path)) throw new FileNotFoundException("Track is missing.", tracks[index].file);
                // The local path is turned into a file URI, because UnityWebRequest loads the file
                // through a URL.
                request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, GetAudioType(path));
                ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
                request.timeout = 30;
                operation = request.SendWebRequest();
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }
            // The operation is null when setup threw. In that case there is nothing to await, and
            // the loop falls straight through to the skip branch.
            if (operation != null) yield return operation;
            if (ticket != generation) yield break; // Cancelled or superseded; do not publish into new playback.

            AudioClip decoded = null;
            try
            {
                if (error == null)
                {
                    if (request.result != UnityWebRequest.Result.Success) error = request.error;
                    else decoded = DownloadHandlerAudioClip.GetContent(request);
                    if (!decoded && error == null) error = "Decoder did not return an audio clip.";
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }
            // The request is disposed after every attempt, whether it succeeded or failed, before
            // the next file is tried.
            if (request != null) { request.Dispose(); request = null; }

            if (decoded && error == null)
            {
                clip = decoded;
                clip.name = TrackTitle;
                source.clip = clip;
                // Resets the flags so the next Update issues Play for the new clip.
                started = paused = observedPlaying = false;
                loading = false;
                loadingRoutine = null;
                // The track announcement is shown only if the radio should still be playing when
                // the load ends.
                if (ShouldPlay()) Notify("Radio X · " + (index + 1) + "/" + tracks.Length + ": " + TrackTitle);
                yield break;
            }

            if (decoded) Destroy(decoded);
            Warn("Skipping " + tracks[index].file + ": " + error);
            // Failure path: the index wraps, e.g. if all 3 tracks fail, checkedTracks reaches 3
            // and the loop ends.
            index = (index + 1) % tracks.Length;
            checkedTracks++;
        }
        loading = false;
        loadingRoutine = null;
        // When no file could be opened, the radio is switched off so Update stops retrying every
        // frame.
        radioEnabled.Value = false;
        Notify("Radio X: записи не удалось открыть. Проверь папку RadioX.");
    }

    /// <summary>
    /// Increments generation first. A coroutine already past its await then discards its result.
    /// The request is aborted before it is disposed.
    /// </summary>
    private void CancelLoad()
    {
        generation++;
        if (request != null) request.Abort();
        if (loadingRoutine != null) StopCoroutine(loadingRoutine);
        loadingRoutine = null;
        if (request != null) { request.Dispose(); request = null; }
        loading = false;
    }

    /// <summary>
    /// The clip is destroyed as well as detached, because each load creates a new AudioClip object.
    /// </summary>
    private void ClearClip()
    {
        if (source) { source.Stop(); source.clip = null; }
        if (clip) Destroy(clip);
        clip = null;
        started = paused = observedPlaying = false;
    }

    /// <summary>
    /// Pauses playback and drops any pending load, but keeps the clip, so playback can resume when
    /// the component is enabled again.
    /// </summary>
    private void OnDisable()
    {
        Pause();
        CancelLoad();
    }

    private void OnDestroy()
    {
        CancelLoad();
        ClearClip();
        // The source lives on a child object created in Initialize, so that object is destroyed
        // explicitly.
        if (source) Destroy(source.gameObject);
    }

    private void Notify(string message)
    {
        // Does nothing when there is no local player.
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
    }

    private void Warn(string message) { BepInExPlugin.LogWarning("Radio X: " + message); }
}

/// <summary>
/// Decode-free playlist and file handling for the radio folder.
/// </summary>
internal static class VehicleRadioFiles
{
    internal sealed class Track { public string file; public string title; }

    /// <summary>
    /// For each non-blank location, builds a RadioX folder beside it and returns the first one that
    /// exists. If none exists, it returns the first one built, so the warning names the expected
    /// folder. It throws only when both locations are blank.
    /// </summary>
    internal static string ResolveFolder(string pluginLocation, string assemblyLocation)
    {
        string fallback = null;
        string[] candidates = { pluginLocation, assemblyLocation };
        foreach (string candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(candidate)), "RadioX");
            if (fallback == null) fallback = folder;
            if (Directory.Exists(folder)) return folder;
        }
        if (fallback == null) throw new InvalidDataException("BepInEx did not provide the plugin location.");
        return fallback;
    }

    /// <summary>
    /// Prefers playlist.json with a "tracks" array of {file, title} objects, keeping their order. A
    /// single invalid entry rejects the whole manifest, and the folder's audio files are used
    /// instead, sorted by name ignoring case. A missing folder gives an empty list.
    /// </summary>
    internal static Track[] Load(string folder, Action<string> warn)
    {
        string manifest = Path.Combine(folder, "playlist.json");
        if (File.Exists(manifest))
        {
            try
            {
                Newtonsoft.Json.Linq.JArray tracksJson = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(manifest))["tracks"] as Newtonsoft.Json.Linq.JArray;
                if (tracksJson == null || tracksJson.Count == 0) throw new InvalidDataException("Empty or absent tracks array.");
                List<Track> result = new List<Track>();
                foreach (Newtonsoft.Json.Linq.JToken token in tracksJson)
                {
                    Newtonsoft.Json.Linq.JObject entry = token as Newtonsoft.Json.Linq.JObject;
                    if (entry == null || entry["file"] == null || entry["file"].Type != Newtonsoft.Json.Linq.JTokenType.String)
                        throw new InvalidDataException("Playlist entry has no string file name.");
                    string file = (string)entry["file"];
                    if (!IsLocalAudioFileName(file))
                        throw new InvalidDataException("Playlist entries must be local MP3, OGG or WAV file names.");
                    string title = entry["title"] != null && entry["title"].Type == Newtonsoft.Json.Linq.JTokenType.String ?
                        (string)entry["title"] : null;
                    // A missing, non-string or blank title falls back to the file name without its
                    // extension.
                    result.Add(new Track { file = file, title = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(file) : title });
                }
                return result.ToArray();
            }
            catch (Exception exception)
            {
                warn("Cannot read playlist '" + manifest + "': " + exception.Message + " Using local file order.");
            }
        }

        List<Track> files = new List<Track>();
        if (Directory.Exists(folder))
        {
            string[] paths = Directory.GetFiles(folder);
            Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                string file = Path.GetFileName(path);
                if (IsLocalAudioFileName(file)) files.Add(new Track { file = file, title = Path.GetFileNameWithoutExtension(file) });
            }
        }
        return files.ToArray();
    }

    /// <summary>
    /// Accepts only a bare file name with an audio extension, e.g. "Song.MP3" passes, while
    /// "sub/song.mp3" or "C:song.mp3" fail, so playlist entries cannot point outside the folder.
    /// </summary>
    internal static bool IsLocalAudioFileName(string file)
    {
        if (string.IsNullOrWhiteSpace(file) || file != Path.GetFileName(file) ||
            Path.IsPathRooted(file) || file.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
            return false;
        string extension = Path.GetExtension(file);
        return string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase);
    }
}
