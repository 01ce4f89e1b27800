// Stand-in for the game's own types (global namespace) and for the config menu of another
// plug-in (MenuLib, REPOConfig), which the plug-in reaches by reflection.
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    void Awake() { instance = this; }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public string currentState = "Main";
    void Awake() { instance = this; }
}

public class ItemGrenade : MonoBehaviour
{
    public bool isActive, isSpawnedGrenade;
}

public class ItemEquippable : MonoBehaviour { }

/// <summary>The game's run state, answered from one level kind that the host sets.</summary>
public static class SemiFunc
{
    public enum Kind { None, MainMenu, LobbyMenu, Lobby, Shop, Level }
    /// <summary>Stand-in only: what kind of level is loaded.</summary>
    public static Kind LevelKind;

    public static bool IsMainMenu() => LevelKind == Kind.MainMenu;
    public static bool MenuLevel() => LevelKind == Kind.MainMenu || LevelKind == Kind.LobbyMenu;
    public static bool RunIsLobbyMenu() => LevelKind == Kind.LobbyMenu;
    public static bool RunIsLevel() => LevelKind == Kind.Level;
    public static bool RunIsShop() => LevelKind == Kind.Shop;
    public static bool RunIsLobby() => LevelKind == Kind.Lobby;
    public static Camera MainCamera() => Camera.main;
}

namespace MenuLib
{
    public static class MenuAPI
    {
        /// <summary>Stand-in only: how often the open pages were closed.</summary>
        public static int Closed;
        public static void CloseAllPagesAddedOnTop() => Closed++;
    }
}

namespace REPOConfig
{
    public static class ConfigMenu
    {
        public static bool hasPopupMenuOpened;
        /// <summary>Stand-in only: how often the menu was built.</summary>
        public static int Built;
        public static void CreateModMenu() => Built++;
    }
}
