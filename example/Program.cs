// The game's part, on the stand-in: loads the mod, opens its menus, runs frames, loads a world
// and quits. Usage: dotnet run --project example -- GAMEDIR
using System;
using System.IO;
using QuareTro;
using UnityEngine;
using UnityEngine.Video;

// Takes exactly one argument, the game folder; any other count prints the usage line to standard
// error and exits with code 1.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- GAMEDIR");
    return 1;
}
Application.dataPath = Directory.CreateDirectory(Path.Combine(args[0], "Data")).FullName;

var music = new GameObject("MenuMusic").AddComponent<AudioSource>();
music.clip = new AudioClip { name = "menu_music" };
music.Play();

var xui = new XUi();
var backgroundView = new XUiV_Texture();
var background = new XUiController { xui = xui, WindowGroup = new XUiWindowGroup("menuBackground") };
background.Children.Add(new XUiController { xui = xui, ViewComponent = backgroundView });
xui.AddWindow("menuBackground", new XUiV_Window { Controller = background });
var mainMenu = new XUiC_MainMenu { xui = xui, WindowGroup = new XUiWindowGroup(XUiC_MainMenu.ID) };
var optionsMenu = new XUiC_OptionsMenu { xui = xui, WindowGroup = new XUiWindowGroup(XUiC_OptionsMenu.ID) };
var gameManager = new GameManager();

new ModInit().InitMod(new Mod());

mainMenu.OnOpen();
// Steps t through 0, 0.5 … 11, which is 23 frames of 0.5 s (11.5 s in all), so there is time for a
// preparing frame and a whole 10 s clip.
for (double t = 0; t <= VideoPlayer.ClipLength + 1; t += 0.5) Engine.RunFrame(0.5f);
optionsMenu.OnOpen();
optionsMenu.OnClose();
// No loading callback is passed, so this createWorld runs nothing.
gameManager.createWorld();
gameManager.Disconnect();
mainMenu.OnOpen();
for (int i = 0; i < 3; i++) Engine.RunFrame(0.5f);
Console.WriteLine($"Background texture view shows: {backgroundView.Texture?.GetType().Name ?? "nothing"}");
gameManager.OnApplicationQuit();
Console.WriteLine($"Menu music: volume {music.volume}, clip {music.clip?.name ?? "none"}, playing {music.isPlaying}");
return 0;
