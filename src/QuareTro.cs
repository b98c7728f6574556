/*
 * Plays video files from a folder as the game's main-menu background. The videos render into a
 * texture that replaces the menu background image, and their audio goes through the manager's own
 * AudioSource. One persistent manager component loads settings from a JSON config and scans the
 * folder for matching files. It then runs a prepare-then-play cycle through VideoPlayer events,
 * with a timeout checked in Update. Harmony postfixes on window open and close keep a count of
 * open menu-related windows, so video plays while it is above zero and pauses at zero.
 * World-creation and disconnect patches toggle a loading flag that blocks playback, and the quit
 * patch destroys the manager so it saves its position and restores muted music.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Video;
using HarmonyLib;
using System.Reflection;

namespace QuareTro
{
    /// <summary>
    /// Settings read from config.json, plus two playback-state fields (CurrentVideoPlaying,
    /// LastVideoPosition) that are kept in the same file so a later session can resume. Any key
    /// missing from the JSON keeps the default written here.
    /// </summary>
    [Serializable]
    public class ModConfig
    {
        /// <summary>
        /// Replace makes a list in the JSON take the place of the default list; without it
        /// Newtonsoft would add to the existing three entries. For example, a config holding
        /// [".mkv"] then yields just one extension, not four.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> AllowedExtensions { get; set; } = new List<string> { ".mp4", ".webm", ".mov" };
        public bool LoopVideos { get; set; } = true;
        public bool RandomVideoSelection { get; set; } = true;
        /// <summary>
        /// Passed straight to AudioSource.volume, whose range is 0 to 1.
        /// </summary>
        public float VideoVolume { get; set; } = 0.5f;
        public bool MuteVideoAudio { get; set; }
        public bool EnableDebugLogging { get; set; } = true;
        public bool ResumeFromLastPosition { get; set; }
        /// <summary>
        /// The literal "Resources" or an empty value selects the Resources folder under the mod
        /// folder; any other value is taken as a directory path (see VideoFolder).
        /// </summary>
        public string CustomVideosFolder { get; set; } = "Resources";
        public double LastVideoPosition { get; set; } = 0;
        public string CurrentVideoPlaying { get; set; } = "";
        public bool MuteMainMenuMusic { get; set; } = false;
    }

    /// <summary>
    /// Singleton component that owns the VideoPlayer, its RenderTexture and its AudioSource. It
    /// decides when to play, pause or switch videos, based on the open-window count and the loading
    /// flag that the Harmony patches below update.
    /// </summary>
    public class VideoBackgroundManager : MonoBehaviour
    {

        private static VideoBackgroundManager _instance;
        private string ModFolder;
        private string ConfigPath;
        /// <summary>
        /// Full paths as returned by Directory.GetFiles; only filled once, in Awake.
        /// </summary>
        private List<string> _videoFiles = new List<string>();
        /// <summary>
        /// Starts at -1 so the first sequential pick, (-1 + 1) % count, is index 0.
        /// </summary>
        private int _currentVideoIndex = -1;
        /// <summary>
        /// Set while a Prepare call is pending; Update uses it together with _prepareStartTime to
        /// detect a prepare that never completes.
        /// </summary>
        private bool _isPreparing;
        private float _prepareStartTime;
        private readonly float _prepareTimeout = 5f;

        public static VideoBackgroundManager Instance => _instance;
        public ModConfig Config { get; private set; }
        public VideoPlayer VideoPlayer { get; private set; }
        public RenderTexture RenderTexture { get; private set; }
        public AudioSource AudioSource { get; private set; }

        /// <summary>
        /// Evaluated again on every read, so a missing custom folder logs its error each time the
        /// path is used.
        /// </summary>
        private string VideoFolder
        {
            get
            {
                if (Config.CustomVideosFolder == "Resources" || string.IsNullOrEmpty(Config.CustomVideosFolder))
                {
                    return Path.Combine(ModFolder, "Resources");
                }
                if (Directory.Exists(Config.CustomVideosFolder))
                {
                    return Config.CustomVideosFolder;
                }
                LogError($"CustomVideosFolder '{Config.CustomVideosFolder}' does not exist! Falling back to Resources.");
                return Path.Combine(ModFolder, "Resources");
            }
        }

        /// <summary>
        /// True from world creation until that finishes or a disconnect happens; while set,
        /// playback is refused and the window patches stop counting.
        /// </summary>
        public bool _isGameLoading = false;
        /// <summary>
        /// Keyed by AudioSource so that StopVanillaMusic(false) restores exactly the sources it
        /// muted, each with its own volume and clip.
        /// </summary>
        private readonly Dictionary<AudioSource, (float Volume, AudioClip Clip)> _vanillaMusicStates = new Dictionary<AudioSource, (float Volume, AudioClip Clip)>();

        internal bool _isMainMenuUiActive = false;
        /// <summary>
        /// Number of menu-related windows currently open, as counted by the patches; never goes
        /// below zero.
        /// </summary>
        internal int _mainMenuUiOpenCount = 0;

        private void Awake()
        {
            // Destroy(this) removes only this extra component, leaving its GameObject in place.
            if (_instance != null)
            {
                Destroy(this);
                return;
            }

            _instance = this;
            // Keeps the manager alive across scene loads, so the same player, texture and saved
            // music state stay in use between menu visits.
            DontDestroyOnLoad(gameObject);

            // Resolves to Mods/QuareTro beside the game's data folder; the config file and the
            // default Resources folder both live there.
            ModFolder = Path.Combine(Application.dataPath, "..", "Mods", "QuareTro");
            ConfigPath = Path.Combine(ModFolder, "config.json");

            // The order matters: SetupVideoPlayer reads Config for the volume, and ScanVideos
            // reads the folder and extensions from Config.
            LoadConfig();
            SetupVideoPlayer();
            ScanVideos();
        }

        private void LoadConfig()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    // A file containing only null deserializes to null; the next line then throws,
                    // and the catch falls back to defaults.
                    Config = JsonConvert.DeserializeObject<ModConfig>(File.ReadAllText(ConfigPath));
                    if (Config.EnableDebugLogging)
                        LogMessage($"Config loaded: MuteVideoAudio={Config.MuteVideoAudio}, VideoVolume={Config.VideoVolume}, CustomVideosFolder={Config.CustomVideosFolder}, MuteMainMenuMusic={Config.MuteMainMenuMusic}");
                }
                else
                {
                    Config = new ModConfig();
                    // Writing the default file throws if the mod folder is missing; the catch then
                    // keeps in-memory defaults and the file is not created.
                    File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(Config, Formatting.Indented));
                    if (Config.EnableDebugLogging)
                        LogMessage("Created default config file");
                }
            }
            catch (Exception ex)
            {
                // LogError does not read Config, so it can run here while Config may still be
                // null.
                LogError($"Failed to load config: {ex.Message}");
                Config = new ModConfig();
            }
        }

        private void SetupVideoPlayer()
        {
            VideoPlayer = gameObject.AddComponent<VideoPlayer>();
            VideoPlayer.renderMode = VideoRenderMode.RenderTexture;
            // Looping is turned off so that loopPointReached fires at the end of every video, and
            // OnVideoEnd chooses what plays next.
            VideoPlayer.isLooping = false;
            VideoPlayer.playOnAwake = false;

            // The texture is sized to the screen at the moment of creation, with a 24-bit depth
            // buffer.
            RenderTexture = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32);
            RenderTexture.filterMode = FilterMode.Bilinear;
            RenderTexture.wrapMode = TextureWrapMode.Clamp;
            RenderTexture.Create();
            VideoPlayer.targetTexture = RenderTexture;

            AudioSource = gameObject.AddComponent<AudioSource>();
            VideoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
            // Only audio track 0 of each video is sent to the AudioSource.
            VideoPlayer.SetTargetAudioSource(0, AudioSource);

            // The only call to UpdateAudioSettings, so volume and mute are applied once, from the
            // config as loaded.
            UpdateAudioSettings();

            VideoPlayer.prepareCompleted += OnVideoPrepared;
            VideoPlayer.errorReceived += OnVideoError;
            VideoPlayer.loopPointReached += OnVideoEnd;
        }

        /// <summary>
        /// Mutes the game's other AudioSources (stop = true) or restores the ones muted earlier
        /// (stop = false). It finds every loaded AudioSource on each call and skips the manager's
        /// own.
        /// </summary>
        public void StopVanillaMusic(bool stop)
        {
            try
            {
                var allAudioSources = FindObjectsOfType<AudioSource>();
                if (Config.EnableDebugLogging)
                {
                    LogMessage($"Found {allAudioSources.Length} AudioSources for {(stop ? "muting" : "restoring")}:");
                }

                foreach (var src in allAudioSources)
                {
                    if (src == AudioSource) continue;

                    if (Config.EnableDebugLogging)
                        LogMessage($"AudioSource: {src.gameObject.name}, Clip: {src.clip?.name ?? "None"}, Volume: {src.volume}, Playing: {src.isPlaying}, Loop: {src.loop}, SpatialBlend: {src.spatialBlend}");

                    if (stop)
                    {
                        // Any source with a clip is muted if it is playing, or if its clip name
                        // contains "menu_music" even when idle. Because the clip is cleared below,
                        // a second muting pass skips that source and does not overwrite its saved
                        // state.
                        if (src.clip != null && (src.clip.name.ToLower().Contains("menu_music") || src.isPlaying))
                        {
                            _vanillaMusicStates[src] = (src.volume, src.clip);
                            src.Stop();
                            src.volume = 0;
                            src.clip = null;

                            if (Config.EnableDebugLogging)
                                LogMessage($"Muted vanilla music on {src.gameObject.name}");
                        }
                    }
                    else
                    {
                        if (_vanillaMusicStates.TryGetValue(src, out var state))
                        {
                            src.clip = state.Clip;
                            src.volume = state.Volume;
                            if (src.clip != null) src.Play();

                            if (Config.EnableDebugLogging)
                                LogMessage($"Restored vanilla music on {src.gameObject.name}, Clip: {state.Clip?.name ?? "None"}, Volume: {state.Volume}");

                            // Each entry is removed once restored, so a source is restored at most
                            // once per mute.
                            _vanillaMusicStates.Remove(src);
                        }
                    }
                }

                // Reads the whole dictionary, so entries left from an earlier mute also stop this
                // message.
                if (stop && _vanillaMusicStates.Count == 0 && Config.EnableDebugLogging)
                    LogMessage("No vanilla music AudioSources found to mute!");
            }
            catch (Exception ex)
            {
                LogError($"StopVanillaMusic failed: {ex.Message}");
            }
        }

        public void StopVideo()
        {
            try
            {
                // While a Prepare is still pending, neither isPlaying nor isPrepared is true, so
                // nothing is stopped. OnVideoPrepared then checks the loading flag instead.
                if (VideoPlayer != null && (VideoPlayer.isPlaying || VideoPlayer.isPrepared))
                {
                    // The position is saved before Stop, which resets the player's time.
                    Config.LastVideoPosition = VideoPlayer.time;
                    VideoPlayer.Stop();
                    _isPreparing = false;
                    if (Config.EnableDebugLogging)
                        LogMessage($"Stopped video: {Config.CurrentVideoPlaying}, Position: {Config.LastVideoPosition}");
                }
            }
            catch (Exception ex)
            {
                LogError($"StopVideo failed: {ex.Message}");
            }
        }

        public void PauseVideo()
        {
            try
            {
                // A player that is prepared but not started is left as it is; only a playing video
                // is paused.
                if (VideoPlayer != null && VideoPlayer.isPlaying)
                {
                    Config.LastVideoPosition = VideoPlayer.time;
                    VideoPlayer.Pause();
                    if (Config.EnableDebugLogging)
                        LogMessage($"Paused video: {Config.CurrentVideoPlaying}, Position: {Config.LastVideoPosition}");
                }
            }
            catch (Exception ex)
            {
                LogError($"PauseVideo failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Entry point when the menu becomes active. It refuses during loading or while no menu
        /// window is open. It resumes a paused player only if ResumeFromLastPosition is on;
        /// otherwise PlayNextVideo chooses what to do.
        /// </summary>
        public void PlayOrResumeVideo()
        {
            if (_isGameLoading)
            {
                if (Config.EnableDebugLogging)
                    LogMessage("Game is loading, cannot play/resume video.");
                return;
            }

            if (!_isMainMenuUiActive)
            {
                if (Config.EnableDebugLogging)
                    LogMessage("Main menu UI is not active, cannot play/resume video.");
                return;
            }

            if (VideoPlayer != null && VideoPlayer.isPlaying)
            {
                if (Config.EnableDebugLogging)
                    LogMessage("Video is already playing.");
                return;
            }

            if (VideoPlayer != null && VideoPlayer.isPaused && Config.ResumeFromLastPosition)
            {
                VideoPlayer.Play();
                if (Config.EnableDebugLogging) LogMessage($"Resumed paused video: {Config.CurrentVideoPlaying} from position {Config.LastVideoPosition}");
            }
            else
            {
                PlayNextVideo();
            }
        }

        /// <summary>
        /// Only files directly in the folder are listed. The file extension is lowercased, but
        /// config entries are compared exactly as written, so an entry such as ".MP4" matches no
        /// file.
        /// </summary>
        private void ScanVideos()
        {
            _videoFiles.Clear();
            if (Directory.Exists(VideoFolder))
            {
                _videoFiles = Directory.GetFiles(VideoFolder)
                    .Where(f => Config.AllowedExtensions.Contains(Path.GetExtension(f).ToLower()))
                    .ToList();
                if (Config.EnableDebugLogging) LogMessage($"Found {_videoFiles.Count} video files");
            }
            else LogError("Video Resources folder not found!");
        }

        /// <summary>
        /// Starts preparing a video; OnVideoPrepared later plays or pauses it. forceNew skips both
        /// the already-busy check and the resume path, so the timeout, error and end handlers
        /// always move to a freshly chosen file.
        /// </summary>
        public void PlayNextVideo(bool forceNew = false)
        {
            if (_isGameLoading)
            {
                if (Config.EnableDebugLogging) LogMessage("Game is loading, skipping PlayNextVideo.");
                return;
            }

            if (_videoFiles.Count == 0)
            {
                LogError("No videos available to play!");
                return;
            }

            if (!forceNew && VideoPlayer != null && (VideoPlayer.isPlaying || _isPreparing))
            {
                if (Config.EnableDebugLogging) LogMessage("Video is already playing or preparing, skipping PlayNextVideo.");
                return;
            }

            if (Config.ResumeFromLastPosition && !forceNew && !string.IsNullOrEmpty(Config.CurrentVideoPlaying) && Config.LastVideoPosition > 0)
            {
                // Matches an entry in _videoFiles because both paths are built from the same
                // VideoFolder value.
                string currentVideoPath = Path.Combine(VideoFolder, Config.CurrentVideoPlaying);
                if (_videoFiles.Contains(currentVideoPath))
                {
                    if (Config.EnableDebugLogging) LogMessage($"Resuming video: {Config.CurrentVideoPlaying} from {Config.LastVideoPosition}");

                    _isPreparing = true;
                    _prepareStartTime = Time.time;
                    VideoPlayer.url = currentVideoPath;
                    // The saved position is applied to the player before Prepare. This path leaves
                    // _currentVideoIndex unchanged, so the next sequential pick follows the last
                    // index chosen below, not the resumed file.
                    VideoPlayer.time = Config.LastVideoPosition;
                    VideoPlayer.Prepare();
                    return;
                }
                else
                {
                    if (Config.EnableDebugLogging) LogMessage($"Current video '{Config.CurrentVideoPlaying}' not found for resuming, playing next.");
                }
            }

            // Random selection picks from 0 to Count - 1 and may pick the current file again.
            // Sequential selection wraps: with 3 files the indexes run 0, 1, 2, 0.
            if (Config.RandomVideoSelection)
                _currentVideoIndex = UnityEngine.Random.Range(0, _videoFiles.Count);
            else
                _currentVideoIndex = (_currentVideoIndex + 1) % _videoFiles.Count;

            string videoPath = _videoFiles[_currentVideoIndex];
            Config.CurrentVideoPlaying = Path.GetFileName(videoPath);
            // A new pick always starts from the beginning and overwrites the saved position.
            Config.LastVideoPosition = 0;

            if (Config.EnableDebugLogging) LogMessage($"Preparing video: {Config.CurrentVideoPlaying}");
            _isPreparing = true;
            _prepareStartTime = Time.time;

            VideoPlayer.url = videoPath;
            VideoPlayer.Prepare();
        }

        /// <summary>
        /// Checks the prepare timeout on every frame. For example, a prepare started at Time.time
        /// 10 times out on the first frame after 15. Time.time is scaled game time.
        /// </summary>
        private void Update()
        {
            if (_isPreparing && Time.time - _prepareStartTime > _prepareTimeout)
            {
                LogError($"Video preparation timed out for: {Config.CurrentVideoPlaying}");
                _isPreparing = false;
                // Retries with a new file only while the menu is active and no world is loading;
                // otherwise the player is simply left idle.
                if (!_isGameLoading && _isMainMenuUiActive)
                {
                    PlayNextVideo(true);
                }
            }
        }

        private void OnVideoPrepared(VideoPlayer vp)
        {
            _isPreparing = false;
            // The flag is cleared before this check, so a prepare that finishes during loading
            // leaves the player prepared but neither playing nor paused.
            if (_isGameLoading)
            {
                if (Config.EnableDebugLogging) LogMessage("Game is loading, skipping video playback after preparation.");
                return;
            }

            if (_isMainMenuUiActive)
            {
                if (Config.EnableDebugLogging) LogMessage($"Playing video: {Config.CurrentVideoPlaying}");
                vp.Play();
            }
            else
            {
                if (Config.EnableDebugLogging) LogMessage($"Video prepared but main menu UI not active, pausing: {Config.CurrentVideoPlaying}");
                // Pausing a prepared video lets PlayOrResumeVideo resume it later through the
                // isPaused branch when ResumeFromLastPosition is on.
                vp.Pause();
            }
        }

        private void OnVideoError(VideoPlayer vp, string message)
        {
            _isPreparing = false;
            LogError($"Video error: {message} (File: {Config.CurrentVideoPlaying})");
            // Moves on to another file with forceNew, which skips the resume path that may have
            // led to the error.
            if (!_isGameLoading && _isMainMenuUiActive)
            {
                PlayNextVideo(true);
            }
        }

        private void OnVideoEnd(VideoPlayer vp)
        {
            if (_isGameLoading)
            {
                if (Config.EnableDebugLogging) LogMessage("Game is loading, ignoring video end.");
                return;
            }

            if (Config.EnableDebugLogging) LogMessage("Video ended.");
            // When looping is on, random mode still picks a new file (which may be the same one),
            // while sequential mode restarts the current file from 0. When looping is off and the
            // menu is active, the next file is picked instead.
            if (Config.LoopVideos && _isMainMenuUiActive)
            {
                if (Config.RandomVideoSelection)
                {
                    PlayNextVideo(true);
                }
                else
                {
                    VideoPlayer.time = 0;
                    VideoPlayer.Play();
                }
            }
            else if (_isMainMenuUiActive)
            {
                PlayNextVideo(true);
            }
            else
            {
                if (Config.EnableDebugLogging) LogMessage("Video ended but main menu UI not active, not looping or playing next.");
            }
        }

        private void UpdateAudioSettings()
        {
            // Muting works through volume 0, so the video still outputs its audio track.
            AudioSource.volume = Config.MuteVideoAudio ? 0f : Config.VideoVolume;
        }

        private void LogMessage(string message)
        {
            // Checks the flag itself, so calls to it are silent when debug logging is off even
            // without the caller's own check.
            if (Config.EnableDebugLogging) Debug.Log($"[QuareTro] {message}");
        }

        private void LogError(string message)
        {
            Debug.LogError($"[QuareTro] {message}");
        }

        /// <summary>
        /// Runs when CleanupPatch destroys the object at quit. The config file is written back only
        /// when ResumeFromLastPosition is on, saving the current time and file name for the next
        /// session.
        /// </summary>
        private void OnDestroy()
        {
            if (VideoPlayer != null)
            {
                if (Config.ResumeFromLastPosition)
                {
                    Config.LastVideoPosition = VideoPlayer.time;
                    File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(Config, Formatting.Indented));
                    if (Config.EnableDebugLogging)
                        LogMessage($"Saved last position: {Config.LastVideoPosition}");
                }
                VideoPlayer.Stop();
                // Handlers are detached before the player is destroyed, so its events cannot call
                // back into this object during teardown.
                VideoPlayer.prepareCompleted -= OnVideoPrepared;
                VideoPlayer.errorReceived -= OnVideoError;
                VideoPlayer.loopPointReached -= OnVideoEnd;
                Destroy(VideoPlayer);
            }
            if (AudioSource != null) Destroy(AudioSource);
            if (RenderTexture != null)
            {
                RenderTexture.Release();
                Destroy(RenderTexture);
            }
            // Restores every game AudioSource still recorded as muted.
            StopVanillaMusic(false);
            // Clearing the singleton lets MainMenuOpenPatch create a new manager on the next menu
            // open.
            _instance = null;
        }

        internal void IncrementMainMenuUiOpenCount()
        {
            _mainMenuUiOpenCount++;
            if (Config.EnableDebugLogging) LogMessage($"_mainMenuUiOpenCount incremented to: {_mainMenuUiOpenCount}");
            UpdateMainMenuUiActiveState();
        }

        internal void DecrementMainMenuUiOpenCount()
        {
            // Clamped, so a close with no matching counted open leaves the count at 0: for
            // example, 1 goes to 0 and then stays 0.
            _mainMenuUiOpenCount = Mathf.Max(0, _mainMenuUiOpenCount - 1);
            if (Config.EnableDebugLogging) LogMessage($"_mainMenuUiOpenCount decremented to: {_mainMenuUiOpenCount}");
            UpdateMainMenuUiActiveState();
        }

        /// <summary>
        /// Only a change of state acts: becoming active plays or resumes, and becoming inactive
        /// pauses. Repeated calls with the same result do nothing.
        /// </summary>
        internal void UpdateMainMenuUiActiveState()
        {
            bool oldState = _isMainMenuUiActive;
            _isMainMenuUiActive = (_mainMenuUiOpenCount > 0) && !_isGameLoading;

            if (_isMainMenuUiActive != oldState)
            {
                if (Config.EnableDebugLogging) LogMessage($"Main Menu UI Active State Changed: {_isMainMenuUiActive}");
                if (_isMainMenuUiActive)
                {
                    PlayOrResumeVideo();
                }
                else
                {
                    PauseVideo();
                }
            }
        }

        /// <summary>
        /// Window group IDs whose open and close move the open-window count. The list includes one
        /// ID written as a literal.
        /// </summary>
        private static readonly HashSet<string> MainMenuRelatedWindowIDs = new HashSet<string>
        {
            XUiC_MainMenu.ID,
            XUiC_NewContinueGame.ID,
            XUiC_ServerBrowser.ID,
            XUiC_OptionsMenu.ID,
            XUiC_Credits.ID,
            XUiC_NewsScreen.ID,
            "rwgeditor"
        };

        /// <summary>
        /// Ignored IDs are checked first. XUiC_MainMenu.ID is also in the related set, but its open
        /// is counted once by MainMenuOpenPatch, and its close by the generic close patch. If the
        /// generic open patch also counted it, one menu open would add two and one close would
        /// remove one.
        /// </summary>
        private static readonly HashSet<string> IgnoredWindowIDs = new HashSet<string>
        {
            "menuBackground", 
            XUiC_MainMenu.ID
        };

        /// <summary>
        /// Returns false for any ID in neither set.
        /// </summary>
        public static bool IsMainMenuRelatedWindow(string windowId)
        {
            if (IgnoredWindowIDs.Contains(windowId))
                return false;
                
            return MainMenuRelatedWindowIDs.Contains(windowId);
        }
    }

    /// <summary>
    /// Runs after the main menu controller opens. It creates the manager on the first open, points
    /// the background at the video texture, optionally mutes the game music, and counts this open.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_MainMenu), "OnOpen")]
    public class MainMenuOpenPatch
    {
        public static void Postfix(XUiC_MainMenu __instance)
        {
            if (VideoBackgroundManager.Instance == null)
            {
                // AddComponent runs Awake right away, so Instance is set by the next statement.
                new GameObject("VideoBackgroundManager").AddComponent<VideoBackgroundManager>();
            }

            try
            {
                var bgWindow = __instance.xui.GetWindow("menuBackground");
                if (bgWindow?.Controller != null)
                {
                    // Only direct children are searched, and only the first one with a texture
                    // view is given the RenderTexture.
                    foreach (var child in bgWindow.Controller.Children)
                    {
                        if (child.ViewComponent is XUiV_Texture texture)
                        {
                            texture.Texture = VideoBackgroundManager.Instance.RenderTexture;
                            if (VideoBackgroundManager.Instance.Config.EnableDebugLogging)
                                Debug.Log("[QuareTro] Assigned render texture to background");
                            break;
                        }
                    }
                }
                else
                {
                    Debug.LogError("[QuareTro] Could not find 'menuBackground' window or Controller is null!");
                }

                if (VideoBackgroundManager.Instance.Config.MuteMainMenuMusic)
                {
                    // Muting happens before the count goes up, so the game's music is already
                    // stopped when the video begins.
                    VideoBackgroundManager.Instance.StopVanillaMusic(true);
                }

                VideoBackgroundManager.Instance.IncrementMainMenuUiOpenCount();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[QuareTro] Error in MainMenuOpenPatch: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Postfix on every controller open. It counts only controllers whose window group passes
    /// IsMainMenuRelatedWindow, and it counts nothing while a world is loading.
    /// </summary>
    [HarmonyPatch(typeof(XUiController), "OnOpen")]
    public class XUiControllerOnOpenPatch
    {
        public static void Postfix(XUiController __instance)
        {
            if (VideoBackgroundManager.Instance != null && !VideoBackgroundManager.Instance._isGameLoading)
            {
                if (__instance.WindowGroup != null && VideoBackgroundManager.IsMainMenuRelatedWindow(__instance.WindowGroup.ID))
                {
                    VideoBackgroundManager.Instance.IncrementMainMenuUiOpenCount();
                    if (VideoBackgroundManager.Instance.Config.EnableDebugLogging)
                        Debug.Log($"[QuareTro] XUiController.OnOpen: {__instance.WindowGroup.ID} opened. Count: {VideoBackgroundManager.Instance._mainMenuUiOpenCount}");
                }
            }
        }
    }

    [HarmonyPatch(typeof(XUiController), "OnClose")]
    public class XUiControllerOnClosePatch
    {
        public static void Postfix(XUiController __instance)
        {
            if (VideoBackgroundManager.Instance != null && !VideoBackgroundManager.Instance._isGameLoading)
            {
                // The main menu ID is checked separately because IsMainMenuRelatedWindow returns
                // false for it, yet its close must still lower the count.
                if (__instance.WindowGroup != null && (VideoBackgroundManager.IsMainMenuRelatedWindow(__instance.WindowGroup.ID) || __instance.WindowGroup.ID == XUiC_MainMenu.ID))
                {
                    // Computed before the decrement. With MuteMainMenuMusic on and a count of 1,
                    // the decrement brings it to 0 and the music is restored; with a count of 2 it
                    // drops to 1 and the music stays muted.
                    bool isLastMenuWindowClosing = VideoBackgroundManager.Instance.Config.MuteMainMenuMusic && VideoBackgroundManager.Instance._mainMenuUiOpenCount == 1;

                    VideoBackgroundManager.Instance.DecrementMainMenuUiOpenCount();

                    if (isLastMenuWindowClosing && VideoBackgroundManager.Instance._mainMenuUiOpenCount == 0)
                    {
                        VideoBackgroundManager.Instance.StopVanillaMusic(false);
                        if (VideoBackgroundManager.Instance.Config.EnableDebugLogging)
                            Debug.Log("[QuareTro] Restored main menu music on main menu UI close.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Surrounds world creation: the prefix blocks playback and resets the count, and the postfix
    /// lifts the block.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "createWorld")]
    public class GameManagerCreateWorldPatch
    {
        public static void Prefix()
        {
            try
            {
                if (VideoBackgroundManager.Instance != null)
                {
                    // The flag is set first so that UpdateMainMenuUiActiveState below sees loading
                    // and computes inactive, whatever the count was.
                    VideoBackgroundManager.Instance._isGameLoading = true;
                    VideoBackgroundManager.Instance.StopVideo();
                    // Resetting to 0 drops any window opens that the close patch will not see
                    // while loading blocks it; the next main menu open then starts again from 1.
                    VideoBackgroundManager.Instance._mainMenuUiOpenCount = 0;
                    VideoBackgroundManager.Instance.UpdateMainMenuUiActiveState();
                    if (VideoBackgroundManager.Instance.Config.EnableDebugLogging)
                        Debug.Log("[QuareTro] Game loading started, video stopped.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[QuareTro] Error in GameManagerCreateWorldPatch Prefix: {ex.Message}");
            }
        }

        public static void Postfix()
        {
            try
            {
                if (VideoBackgroundManager.Instance != null)
                {
                    // The active state is not recomputed here, so playback starts again only when
                    // a later window open changes the count.
                    VideoBackgroundManager.Instance._isGameLoading = false;
                    if (VideoBackgroundManager.Instance.Config.EnableDebugLogging)
                        Debug.Log("[QuareTro] Game loading finished.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[QuareTro] Error in GameManagerCreateWorldPatch Postfix: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(GameManager), "Disconnect")]
    public class GameManagerDisconnectPatch
    {
        public static void Postfix()
        {
            try
            {
                if (VideoBackgroundManager.Instance != null)
                {
                    // Clears the loading flag on leaving a game, so the window patches start
                    // counting again when the menu comes back.
                    VideoBackgroundManager.Instance._isGameLoading = false;
                    if (VideoBackgroundManager.Instance.Config.EnableDebugLogging)
                        Debug.Log("[QuareTro] Disconnected, ready for main menu.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[QuareTro] Error in GameManagerDisconnectPatch: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(GameManager), "OnApplicationQuit")]
    public class CleanupPatch
    {
        public static void Prefix()
        {
            if (VideoBackgroundManager.Instance != null)
            {
                Debug.Log("[QuareTro] Cleaning up VideoBackgroundManager on application quit.");
                // Destroying the GameObject triggers OnDestroy, which saves the position and
                // restores muted music before the application closes.
                UnityEngine.Object.Destroy(VideoBackgroundManager.Instance.gameObject);
            }
        }
    }

    public class ModInit : IModApi
    {
        /// <summary>
        /// Entry point called by the game's mod loader. The manager is not created here but on the
        /// first main menu open.
        /// </summary>
        public void InitMod(Mod _modInstance)
        {
            Debug.Log("[QuareTro] Initializing...");
            Debug.Log("<color=#00CED1>Thanks for supporting SyteVex by downloading this mod. For any questions, suggestions, or concerns, checkout their discord: [https://chat.example/invite] and or social media for more content: [https://links.example/creator]</color>");
            // PatchAll applies every class in this assembly that carries a HarmonyPatch attribute.
            new Harmony("com.sytevexs.videobackground").PatchAll(Assembly.GetExecutingAssembly());
        }
    }
}
