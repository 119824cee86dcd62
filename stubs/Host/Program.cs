// Stand-in for the host program: the game started with the mod loader. The loader adds the
// [BepInPlugin] class from OpenCierzo.dll to its object; the game creates its managers and one
// local player with its UI, loads the town through its own level loader and runs frames,
// printing the plug-in's log. The game's data folder is the first argument, or an empty folder.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

static class Program
{
    static int Main(string[] args)
    {
        var player = Game.Start(args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.CreateTempSubdirectory("cierzo-data").FullName, Directory.CreateTempSubdirectory("BepInEx").FullName);
        Game.LoadTown();
        // Frames until the plug-in settles: loading is over and the notices stop changing.
        int seen = 0, quiet = 0;
        for (int frame = 0; frame < 3600 && quiet < 120; frame++)
        {
            Engine.Step();
            int now = player.CharacterUI.Notifications.Count;
            quiet = now == seen && !NetworkLevelLoader.Instance.IsGameplayLoading && frame > 60 ? quiet + 1 : 0;
            seen = now;
        }
        Console.WriteLine("Player's notifications: " + (seen == 0 ? "(none)" : string.Join(" | ", player.CharacterUI.Notifications)));
        Console.WriteLine("Saving allowed: " + (SaveManager.Instance.SaveSync() ? "yes" : "no"));
        return 0;
    }
}

/// <summary>The loader's and the game's part of the start.</summary>
public static class Game
{
    public const string Town = "CierzoNewTerrain", MainMenu = NetworkLevelLoader.MainMenu;

    /// <summary>The loader adds the plug-in; the game creates its managers, the areas with their (blank) loading art and one local player.</summary>
    public static Character Start(string dataPath, string loaderRoot)
    {
        Application.dataPath = dataPath;
        Paths.BepInExRootPath = loaderRoot;
        Console.WriteLine("Game data folder: " + Application.dataPath);
        var plugins = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "OpenCierzo.dll"));
        Console.WriteLine("Loaded plug-ins: " + string.Join(", ", plugins.Select(p => p.GetType().FullName)));

        var game = new GameObject("Game");
        Object.DontDestroyOnLoad(game);
        foreach (var manager in new[] { typeof(CharacterManager), typeof(SplitScreenManager), typeof(SaveManager), typeof(ItemManager), typeof(ResourcesPrefabManager),
                                        typeof(QuestEventManager), typeof(NetworkLevelLoader), typeof(AreaManager) })
            game.AddComponent(manager);
        var blank = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(.5f, .5f));
        AreaManager.Instance.Areas.Add(new Area(Town, "Cierzo", blank));
        AreaManager.Instance.Areas.Add(new Area("ChersoneseNewTerrain", "Chersonese", blank));
        var menu = game.AddComponent<MenuManager>();
        menu.MasterLoading = new GameObject("MasterLoading").AddComponent<LoadingFade>();
        menu.MasterLoading.transform.SetParent(game.transform, false);

        var player = NewPlayer();
        SplitScreenManager.Instance.AddLocalPlayer(new SplitPlayer { AssignedCharacter = player });
        return player;
    }

    /// <summary>No scene files exist here: the town and the main menu load empty unless a builder was registered.</summary>
    public static void LoadTown()
    {
        SceneManager.RegisterBuilder(Town, scene => { });
        SceneManager.RegisterBuilder(MainMenu, scene => { }, 0);
        NetworkLevelLoader.Instance.LoadLevel(Town, 0);
    }

    static Character NewPlayer()
    {
        var body = new GameObject("Player");
        Object.DontDestroyOnLoad(body);
        body.SetActive(false);
        var system = body.AddComponent<PlayerSystem>();
        body.AddComponent<CharacterStats>();
        body.AddComponent<CharacterController>();
        var character = body.AddComponent<Character>();
        character.OwnerPlayerSys = system;
        // The player's UI: the interaction prompt whose label font the loading notice reuses.
        var ui = new GameObject("CharacterUI").AddComponent<CharacterUI>();
        ui.transform.SetParent(body.transform, false);
        var panel = new GameObject("InteractionPanel").AddComponent<InteractionDisplay>();
        panel.transform.SetParent(ui.transform, false);
        var press = new GameObject("InteractionPress").AddComponent<InputDisplay>();
        press.transform.SetParent(panel.transform, false);
        press.Label = new GameObject("ActionText", typeof(RectTransform)).AddComponent<UnityEngine.UI.Text>();
        press.Label.transform.SetParent(press.transform, false);
        press.Label.font = new Font("Game UI");
        panel.Press = press;
        ui.InteractionPanel = panel;
        ui.TargetCharacter = character;
        character.CharacterUI = ui;
        body.SetActive(true);
        return character;
    }
}
