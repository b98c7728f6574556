// Stand-in for the game that loads the mod: its mod API, its XUi menu windows and its
// GameManager, with the members the mod calls. The host (the example or a test) builds the
// windows and calls the game's methods as the game would; nothing here draws or loads a world.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod { }

public class XUi
{
    private readonly Dictionary<string, XUiV_Window> _windows = new Dictionary<string, XUiV_Window>();

    public XUiV_Window GetWindow(string _windowName) => _windows.TryGetValue(_windowName, out var window) ? window : null;

    // How the game's window loader registers a window; the host calls it while building the UI.
    public void AddWindow(string _windowName, XUiV_Window _window) => _windows[_windowName] = _window;
}

public class XUiView
{
    public XUiController Controller { get; set; }
}

public class XUiV_Window : XUiView { }

public class XUiV_Texture : XUiView
{
    public Texture Texture { get; set; }
}

public class XUiWindowGroup
{
    public XUiWindowGroup(string _id) => ID = _id;

    public string ID { get; }
}

public class XUiController
{
    public XUi xui;

    public XUiWindowGroup WindowGroup { get; set; }
    public XUiView ViewComponent { get; set; }
    public List<XUiController> Children { get; } = new List<XUiController>();

    public virtual void OnOpen() { }
    public virtual void OnClose() { }
}

public class XUiC_MainMenu : XUiController
{
    public static string ID = "mainMenu";

    public override void OnOpen() => base.OnOpen();
}

public class XUiC_NewContinueGame : XUiController
{
    public static string ID = "newContinueGame";
}

public class XUiC_ServerBrowser : XUiController
{
    public static string ID = "serverBrowser";
}

public class XUiC_OptionsMenu : XUiController
{
    public static string ID = "optionsMenu";
}

public class XUiC_Credits : XUiController
{
    public static string ID = "credits";
}

public class XUiC_NewsScreen : XUiController
{
    public static string ID = "newsScreen";
}

public class GameManager
{
    // The stand-in loads no world: the host hands in what happens while it loads.
    public void createWorld(Action _whileLoading = null) => _whileLoading?.Invoke();

    public void Disconnect() { }

    public void OnApplicationQuit() { }
}
