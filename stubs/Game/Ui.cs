// Stand-in of the host game's input and interface parts (assembly_valheim): ZInput's named
// buttons bound to key paths (pressed and held state read from the engine's Input, which the
// caller sets), the HUD's crosshair, the open/closed state of menus and consoles, and
// the console's command table.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Imitates the game's input bindings, the HUD crosshair, the open or closed state of its windows
/// and the console's command table, each kept in static instances and fields that the caller sets.
/// </summary>
public class ZInput
{
    public static ZInput? instance;

    /// <summary>A named button and the key path it is bound to ("&lt;Keyboard&gt;/x", "&lt;Mouse&gt;/leftButton").</summary>
    public class ButtonDef
    {
        public string Path = "";
        public InputAction ButtonAction { get; } = new();

        public void Rebind(string newPath) => Path = newPath;

        public void ResetState() { }

        public KeyCode Key => ToKeyCode(Path);
    }

    /// <summary>The engine input action behind a button: enabled until disabled.</summary>
    public class InputAction
    {
        public bool enabled { get; private set; } = true;
        public void Disable() => enabled = false;
    }

    public readonly Dictionary<string, ButtonDef> m_buttons = new();

    public static void Initialize()
    {
        instance = new ZInput();
        instance.ResetKBMButtons();
    }

    /// <summary>Binds the game's own keyboard and mouse buttons afresh.</summary>
    public void ResetKBMButtons()
    {
        m_buttons.Clear();
        AddButton("Attack", "<Mouse>/leftButton");
        AddButton("SecondaryAttack", "<Mouse>/middleButton");
        AddButton("Block", "<Mouse>/rightButton");
        AddButton("Jump", "<Keyboard>/space");
        AddButton("Use", "<Keyboard>/e");
        AddButton("Run", "<Keyboard>/leftShift");
    }

    public ButtonDef AddButton(string name, string path, bool altKey = false, bool showHints = true, bool rebindable = true, float repeatDelay = 0f, float repeatInterval = 0f)
    {
        var def = new ButtonDef { Path = path };
        m_buttons[name] = def;
        return def;
    }

    public ButtonDef? GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef? def) ? def : null;

    /// <summary>False for a button that is not bound (the game logs and answers false).</summary>
    public static bool GetButtonDown(string name)
    {
        ButtonDef? def = instance?.GetButtonDef(name);
        return def != null && def.ButtonAction.enabled && Input.GetKeyDown(def.Key);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    private static readonly Dictionary<string, KeyCode> NamedPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        ["<Mouse>/leftButton"] = KeyCode.Mouse0, ["<Mouse>/rightButton"] = KeyCode.Mouse1, ["<Mouse>/middleButton"] = KeyCode.Mouse2,
        ["<Mouse>/backButton"] = KeyCode.Mouse3, ["<Mouse>/forwardButton"] = KeyCode.Mouse4,
        ["<Keyboard>/leftCtrl"] = KeyCode.LeftControl, ["<Keyboard>/rightCtrl"] = KeyCode.RightControl,
        ["<Keyboard>/enter"] = KeyCode.Return, ["<Keyboard>/numpadEnter"] = KeyCode.KeypadEnter,
    };

    /// <summary>The key a path names: the named ones above, digits, and keys by their own name.</summary>
    public static KeyCode ToKeyCode(string path)
    {
        if (NamedPaths.TryGetValue(path, out KeyCode named)) return named;
        string key = path.Substring(path.IndexOf('/') + 1);
        if (key.Length == 1 && char.IsDigit(key[0])) return KeyCode.Alpha0 + (key[0] - '0');
        return Enum.TryParse(key, true, out KeyCode code) ? code : KeyCode.None;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud? instance;
    public GameObject m_rootObject = null!;
    public Image m_crosshair = null!;
    public Image m_crosshairBow = null!;
    public bool m_pieceSelectionVisible;
    public bool m_radialOpen;

    public void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot");
        m_rootObject.transform.SetParent(transform);
        m_crosshair = new GameObject("crosshair").AddComponent<Image>();
        m_crosshair.transform.SetParent(m_rootObject.transform);
        m_crosshairBow = new GameObject("crosshair_bow").AddComponent<Image>();
        m_crosshairBow.transform.SetParent(m_rootObject.transform);
    }

    /// <summary>Shows the bow crosshair while a bow is drawn, scaled by the draw.</summary>
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        bool drawing = bowDrawPercentage > 0f;
        m_crosshairBow.gameObject.SetActive(drawing);
        if (drawing)
        {
            float scale = Mathf.Lerp(1f, 0.15f, bowDrawPercentage);
            m_crosshairBow.transform.localScale = new Vector3(scale, scale, scale);
            m_crosshairBow.color = Color.Lerp(new Color(1f, 1f, 1f, 0f), Color.white, bowDrawPercentage);
        }
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
    public static bool InRadial() => instance != null && instance.m_radialOpen;
    /// <summary>
    /// These do nothing in this stub, while the game flashes the matching bar on the HUD.
    /// </summary>
    public void FlashHealthBar() { }
    public void StaminaBarEmptyFlash() { }
    public void EitrBarEmptyFlash() { }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud? instance;

    public void Awake() => instance = this;

    /// <summary>
    /// Shows nothing in this stub, while the game puts the text on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite? icon = null) { }
}

/// <summary>Whether each of the game's windows is open; the caller opens and closes them.</summary>
public static class Menu { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class InventoryGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class TextInput { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class StoreGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class Minimap { public static bool s_open; public static bool IsOpen() => s_open; }

public class Terminal : MonoBehaviour
{
    public delegate List<string> ConsoleOptionsFetcher();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args = Array.Empty<string>();
    }

    public class ConsoleCommand
    {
        public ConsoleOptionsFetcher? m_tabOptionsFetcher;

        /// <summary>
        /// This stub keeps neither the description nor the action, so a command can be looked up
        /// but never run, while the game stores both and runs the action when the command is
        /// entered.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher? optionsFetcher = null)
        {
            m_tabOptionsFetcher = optionsFetcher;
            commands[command.ToLower()] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    public static bool m_terminalInitialized;

    /// <summary>Registers the game's console commands once.</summary>
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("raiseskill", "[skill] [amount] - raise a skill", args =>
            Player.m_localPlayer?.GetSkills().CheatRaiseSkill(args.Args[1], float.Parse(args.Args[2], System.Globalization.CultureInfo.InvariantCulture)),
            () => Enum.GetNames(typeof(Skills.SkillType)).ToList());
        new ConsoleCommand("resetskill", "[skill] - reset a skill", args =>
            Player.m_localPlayer?.GetSkills().CheatResetSkill(args.Args[1]),
            () => Enum.GetNames(typeof(Skills.SkillType)).ToList());
    }

    /// <summary>
    /// Prints nothing in this stub, while the game adds the text to the console's output.
    /// </summary>
    public void Print(string text) { }
}

public class Console : Terminal
{
    public static Console? instance;
    public static bool s_visible;

    public void Awake() => instance = this;

    public static bool IsVisible() => s_visible;
}
