using System;
using System.IO;
using QuareTro;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuareTro.Tests
{
    /// <summary>
    /// The game's part for one test: a temporary game folder with config.json and small files
    /// named as videos, the menu windows, a playing menu-music source, and the mod loaded once per
    /// run (Harmony patches hold for the whole process).
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        static TestGame() => new ModInit().InitMod(new Mod());

        public readonly string Dir = Directory.CreateTempSubdirectory("quaretro").FullName;
        public readonly XUi Xui = new XUi();
        public readonly XUiV_Texture Background = new XUiV_Texture();
        public readonly XUiC_MainMenu MainMenu;
        public readonly GameManager GameManager = new GameManager();
        public readonly AudioSource Music = new GameObject("MenuMusic").AddComponent<AudioSource>();

        // The default config: videos play in folder order, so a test knows which file comes next.
        public const string Sequential = "{\"RandomVideoSelection\":false}";

        public TestGame(string config = Sequential, params string[] videos)
        {
            Application.dataPath = Directory.CreateDirectory(Path.Combine(Dir, "Data")).FullName;
            Directory.CreateDirectory(Videos);
            if (config != null) File.WriteAllText(ConfigPath, config);
            foreach (var video in videos.Length > 0 ? videos : new[] { "a.mp4", "b.webm", "c.mov" })
                File.WriteAllText(Path.Combine(Videos, video), "not decoded");
            Music.clip = new AudioClip { name = "menu_music" };
            Music.Play();
            var background = Window("menuBackground");
            background.Children.Add(new XUiController { ViewComponent = Background });
            Xui.AddWindow("menuBackground", new XUiV_Window { Controller = background });
            MainMenu = new XUiC_MainMenu { xui = Xui, WindowGroup = new XUiWindowGroup(XUiC_MainMenu.ID) };
        }

        public string ModFolder => Path.Combine(Dir, "Mods", "QuareTro");
        public string Videos => Path.Combine(ModFolder, "Resources");
        public string ConfigPath => Path.Combine(ModFolder, "config.json");
        public VideoPlayer Player => VideoBackgroundManager.Instance.VideoPlayer;
        public string Playing => Path.GetFileName(Player.url);

        public XUiController Window(string id) => new XUiController { xui = Xui, WindowGroup = new XUiWindowGroup(id) };

        public void Frames(float seconds, int count = 1)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame(seconds);
        }

        /// <summary>Opens the main menu and runs a frame, so the chosen video plays.</summary>
        public void OpenMainMenu()
        {
            MainMenu.OnOpen();
            Frames(0.1f);
        }

        public void Dispose()
        {
            GameManager.OnApplicationQuit();
            UnityEngine.Object.Destroy(Music.gameObject);
            Directory.Delete(Dir, true);
        }
    }
}
