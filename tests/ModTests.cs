using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace QuareTro.Tests
{
    /// <summary>
    /// The tests share static state such as VideoBackgroundManager.Instance and Time.time, which is
    /// why TestGame's assembly attribute turns off parallel test runs.
    /// </summary>
    public class ModTests
    {
        // A config that resumes a saved file and position, which a failing file must not retry.
        private const string ResumingSavedFile = "{\"RandomVideoSelection\":false,\"ResumeFromLastPosition\":true,\"CurrentVideoPlaying\":\"b.webm\",\"LastVideoPosition\":4}";

        // Mod load
        [Fact]
        public void MainMenuOpenCreatesManagerAndShowsItsTextureInTheBackground()
        {
            using var game = new TestGame();
            // No frame is run, so the texture is expected to be created and shown by OnOpen alone.
            game.MainMenu.OnOpen();
            Assert.NotNull(VideoBackgroundManager.Instance);
            Assert.Same(VideoBackgroundManager.Instance.RenderTexture, game.Background.Texture);
            Assert.True(VideoBackgroundManager.Instance.RenderTexture.IsCreated());
        }

        // Menu video background
        [Fact]
        public void AbsentConfigIsWrittenWithDefaultsAndAVideoPlays()
        {
            using var game = new TestGame(config: null);
            game.OpenMainMenu();
            var written = JsonConvert.DeserializeObject<ModConfig>(File.ReadAllText(game.ConfigPath));
            Assert.Equal(new ModConfig().AllowedExtensions, written.AllowedExtensions);
            Assert.True(written.RandomVideoSelection);
            Assert.True(game.Player.isPlaying);
        }

        [Theory]
        [InlineData("null", 0.5f)]
        [InlineData("{\"VideoVolume\":0.2}", 0.2f)]
        [InlineData("{\"VideoVolume\":0.2,\"MuteVideoAudio\":true}", 0f)]
        public void ConfigSetsTheVideoVolume(string config, float volume)
        {
            using var game = new TestGame(config);
            game.OpenMainMenu();
            Assert.Equal(volume, VideoBackgroundManager.Instance.AudioSource.volume);
            Assert.True(game.Player.isPlaying);
        }

        [Fact]
        public void OnlyAllowedExtensionsAreScanned()
        {
            // Only clip.webm has an allowed extension, so it is the one file that can play.
            using var game = new TestGame("{\"RandomVideoSelection\":false,\"LoopVideos\":false,\"AllowedExtensions\":[\".webm\"]}", "a.mp4", "clip.webm", "notes.txt");
            game.OpenMainMenu();
            Assert.Equal("clip.webm", game.Playing);
            // One 10 s frame brings time to ClipLength and ends the clip; the 0.1 s frame then
            // prepares what follows, and with a single file that is clip.webm again.
            game.Frames((float)VideoPlayer.ClipLength);
            game.Frames(0.1f);
            Assert.Equal("clip.webm", game.Playing);
            Assert.True(game.Player.isPlaying);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CustomVideosFolderIsUsedOnlyWhenItExists(bool exists)
        {
            using var game = new TestGame(config: null);
            var custom = Path.Combine(game.Dir, "Custom");
            if (exists) File.WriteAllText(Path.Combine(Directory.CreateDirectory(custom).FullName, "own.mp4"), "x");
            File.WriteAllText(game.ConfigPath, JsonConvert.SerializeObject(new { CustomVideosFolder = custom }));
            game.OpenMainMenu();
            Assert.Equal(exists ? custom : game.Videos, Path.GetFullPath(Path.GetDirectoryName(game.Player.url)));
            Assert.True(game.Player.isPlaying);
        }

        // Playback continuity
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ClipEndLoopsTheSameFileOrPlaysTheNext(bool loop)
        {
            using var game = new TestGame(JsonConvert.SerializeObject(new { RandomVideoSelection = false, LoopVideos = loop }));
            game.OpenMainMenu();
            var first = game.Playing;
            // Time goes 4, 8, then 12, which is clamped to 10 and ends the clip on the third
            // frame; the 0.1 s frame prepares the next clip, and time < 1 shows that it started
            // from the beginning.
            game.Frames(4f, 3);
            game.Frames(0.1f);
            Assert.Equal(loop, first == game.Playing);
            Assert.True(game.Player.isPlaying);
            Assert.True(game.Player.time < 1);
        }

        [Theory]
        [InlineData(TestGame.Sequential)]
        [InlineData(ResumingSavedFile)]
        public void FileRemovedAfterTheScanErrorsAndTheNextIsTried(string config)
        {
            using var game = new TestGame(config);
            // Only OnOpen runs and no frame, so the chosen file is still pending when it is
            // deleted.
            game.MainMenu.OnOpen();
            var removed = game.Playing;
            File.Delete(game.Player.url);
            // On the first frame the missing file raises errorReceived; the second frame lets the
            // file chosen in its place prepare.
            game.Frames(0.1f, 2);
            Assert.NotEqual(removed, game.Playing);
            Assert.True(game.Player.isPlaying);
        }

        [Theory]
        [InlineData(TestGame.Sequential)]
        [InlineData(ResumingSavedFile)]
        public void PreparationPendingPastFiveSecondsMovesOn(string config)
        {
            using var game = new TestGame(config);
            game.MainMenu.OnOpen();
            var stalled = game.Playing;
            game.Frames(6f);
            Assert.NotEqual(stalled, game.Playing);
            Assert.True(game.Player.isPlaying);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReopenedMenuResumesThePausedFileOnlyWithResumeFromLastPosition(bool resume)
        {
            using var game = new TestGame(JsonConvert.SerializeObject(new { RandomVideoSelection = false, LoopVideos = false, ResumeFromLastPosition = resume }));
            game.OpenMainMenu();
            var first = game.Playing;
            game.Frames(1f, 3);
            // The main menu's open set the count to 1, and this close brings it back to 0, which
            // pauses the video.
            game.Window(XUiC_OptionsMenu.ID).OnClose();
            Assert.True(game.Player.isPaused);
            game.MainMenu.OnOpen();
            Assert.Equal(resume, first == game.Playing);
            // Without resume the reopened video starts at 0; with resume it starts at the 3 s
            // reached by the three 1 s frames.
            Assert.Equal(resume ? 3 : 0, game.Player.time);
            game.Frames(0.1f);
            Assert.True(game.Player.isPlaying);
            // At the clip's end the next file plays from its start, not the old offset.
            var resumed = game.Playing;
            // From 3 s the clip ends on the second frame (3+4+4 = 11), and from 0 s on the third
            // (12), so both cases end before the 0.1 s frame.
            game.Frames(4f, 3);
            game.Frames(0.1f);
            Assert.NotEqual(resumed, game.Playing);
            Assert.True(game.Player.isPlaying && game.Player.time < 1);
        }

        // Menu windows
        [Fact]
        public void RelatedWindowsKeepTheCountAndTheVideoPausesAtZero()
        {
            using var game = new TestGame();
            game.OpenMainMenu();
            var options = game.Window(XUiC_OptionsMenu.ID);
            options.OnOpen();
            options.OnClose();
            Assert.True(game.Player.isPlaying);
            // This window was never opened, but its close is still counted, taking the count from
            // 1 to 0.
            game.Window("rwgeditor").OnClose();
            Assert.True(game.Player.isPaused);
            // The main menu's own close is counted, as its open is.
            game.OpenMainMenu();
            game.MainMenu.OnClose();
            Assert.True(game.Player.isPaused);
        }

        [Fact]
        public void IgnoredWindowsAreNotCountedAndACloseAtZeroStaysAtZero()
        {
            using var game = new TestGame();
            game.OpenMainMenu();
            game.Window("menuBackground").OnOpen();
            var options = game.Window(XUiC_OptionsMenu.ID);
            options.OnClose();
            Assert.True(game.Player.isPaused);
            options.OnClose();
            options.OnOpen();
            game.Frames(0.1f);
            Assert.True(game.Player.isPlaying);
        }

        // Menu music
        [Fact]
        public void MenuMusicIsMutedWhileTheMenuIsOpenAndRestoredAfterTheLastWindowCloses()
        {
            using var game = new TestGame("{\"MuteMainMenuMusic\":true}");
            game.OpenMainMenu();
            Assert.False(game.Music.isPlaying);
            Assert.Equal(0f, game.Music.volume);
            // While the menu is open the music has no clip, is stopped and has a volume of 0; the
            // video keeps its default volume of 0.5.
            Assert.Null(game.Music.clip);
            Assert.Equal(0.5f, VideoBackgroundManager.Instance.AudioSource.volume);
            game.Window(XUiC_Credits.ID).OnClose();
            Assert.Equal("menu_music", game.Music.clip.name);
            Assert.Equal(1f, game.Music.volume);
            Assert.True(game.Music.isPlaying);
        }

        [Fact]
        public void MenuMusicPlaysOnWithoutMuteMainMenuMusic()
        {
            using var game = new TestGame();
            game.OpenMainMenu();
            Assert.True(game.Music.isPlaying);
            Assert.Equal("menu_music", game.Music.clip.name);
        }

        // World loading
        [Fact]
        public void CreateWorldStopsTheVideoAndResetsTheCountAndWindowsOpenedWhileLoadingAreNotCounted()
        {
            using var game = new TestGame();
            game.OpenMainMenu();
            var player = game.Player;
            game.GameManager.createWorld(() =>
            {
                Assert.False(player.isPlaying || player.isPrepared);
                // This open happens while the world is loading and must not be counted.
                game.Window(XUiC_NewContinueGame.ID).OnOpen();
            });
            game.OpenMainMenu();
            Assert.True(player.isPlaying);
            game.Window(XUiC_NewContinueGame.ID).OnClose();
            Assert.True(player.isPaused);
        }

        [Fact]
        public void DisconnectAfterAFailedLoadLetsTheMenuPlayAgain()
        {
            using var game = new TestGame();
            game.OpenMainMenu();
            Assert.Throws<IOException>(() => game.GameManager.createWorld(() => throw new IOException("load failed")));
            game.OpenMainMenu();
            Assert.False(game.Player.isPlaying);
            game.GameManager.Disconnect();
            game.OpenMainMenu();
            Assert.True(game.Player.isPlaying);
        }

        // Quit
        [Fact]
        public void QuitDestroysTheManagerReleasesAndRestores()
        {
            using var game = new TestGame("{\"MuteMainMenuMusic\":true,\"ResumeFromLastPosition\":true}");
            game.OpenMainMenu();
            var player = game.Player;
            var texture = VideoBackgroundManager.Instance.RenderTexture;
            game.Frames(1f, 3);
            game.GameManager.OnApplicationQuit();
            Assert.Null(VideoBackgroundManager.Instance);
            Assert.False(player.isPlaying || player.isPrepared);
            Assert.False(texture.IsCreated());
            Assert.True(game.Music.isPlaying);
            Assert.Equal(1f, game.Music.volume);
            // The config set no LoopVideos, so the saved file is expected to hold its default of
            // true, written in indented form.
            Assert.Contains("\"LoopVideos\": true", File.ReadAllText(game.ConfigPath));
        }

        [Fact]
        public void PositionSavedOnQuitIsResumedAfterARestart()
        {
            using var game = new TestGame("{\"ResumeFromLastPosition\":true}");
            game.OpenMainMenu();
            var played = game.Playing;
            game.Frames(1f, 4);
            game.GameManager.OnApplicationQuit();
            // After quitting, Instance is null, so this open is expected to start the mod again as
            // if the game had restarted.
            game.MainMenu.OnOpen();
            Assert.Equal(played, game.Playing);
            Assert.Equal(4, game.Player.time);
            game.Frames(0.1f);
            Assert.True(game.Player.isPrepared);
            Assert.Equal(4, game.Player.time);
        }
    }
}
