// Stand-in for the game's assembly_valheim: camera, HUD, messages, chat and menu windows, and localization.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

// Sits on the main camera: each LateUpdate it puts the camera m_distance behind the local player's eye,
// pulled in front of whatever m_blockCameraMask hits, and shaken while a shake lasts.
[DefaultExecutionOrder(1000)]
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public LayerMask m_blockCameraMask;
    public float m_distance = 4f;
    public float m_shakeIntensity;

    void Awake()
    {
        instance = this;
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece");
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var eye = player.m_eye != null ? player.m_eye : player.transform;
        var back = eye.rotation * Vector3.back;
        float dist = m_distance;
        if (Physics.Raycast(eye.position, back, out RaycastHit hit, m_distance, m_blockCameraMask, QueryTriggerInteraction.Ignore))
            dist = Mathf.Max(0f, hit.distance - 0.2f);
        var shake = m_shakeIntensity > 0f ? new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f) * (0.05f * m_shakeIntensity) : Vector3.zero;
        transform.SetPositionAndRotation(eye.position + back * dist + eye.rotation * shake, eye.rotation);
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - Time.deltaTime * 2f);
    }

    // Stronger the nearer the camera is to the point; nothing beyond range.
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float d = Vector3.Distance(point, transform.position);
        if (d < range) m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength * (1f - d / range));
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    public GameObject m_rootObject;

    void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot");
        m_rootObject.transform.SetParent(transform, false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (m_rootObject.activeSelf == m_userHidden) m_rootObject.SetActive(!m_userHidden);
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

// Centre messages stay m_centerTime seconds; top-left ones queue. m_shown keeps every line shown.
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public string m_centerText = "";
    public float m_centerTime = 4f;
    public readonly Queue<string> m_msgQueue = new Queue<string>();
    public readonly List<string> m_shown = new List<string>();
    float m_centerUntil, m_nextTopLeft;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_shown.Add(text);
        if (type == MessageType.Center)
        {
            m_centerText = text;
            m_centerUntil = Time.time + m_centerTime;
        }
        else m_msgQueue.Enqueue(text);
    }

    void Update()
    {
        if (m_centerText.Length > 0 && Time.time > m_centerUntil) m_centerText = "";
        if (m_msgQueue.Count > 0 && Time.time >= m_nextTopLeft)
        {
            m_msgQueue.Dequeue();
            m_nextTopLeft = Time.time + 2f;
        }
    }
}

// A window with a hidden root that its key opens and closes; one instance per kind.
public abstract class GuiWindow<T> : MonoBehaviour where T : GuiWindow<T>
{
    public static T instance;
    public GameObject m_root;
    protected virtual KeyCode ToggleKey => KeyCode.None;

    protected virtual void Awake()
    {
        instance = (T)this;
        m_root = new GameObject(GetType().Name + "Root");
        m_root.transform.SetParent(transform, false);
        m_root.SetActive(false);
    }

    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    protected virtual void Update()
    {
        if (ToggleKey != KeyCode.None && Input.GetKeyDown(ToggleKey)) m_root.SetActive(!m_root.activeSelf);
    }

    protected static bool Shown() => instance != null && instance.m_root != null && instance.m_root.activeSelf;
}

public class Chat : GuiWindow<Chat>
{
    protected override KeyCode ToggleKey => KeyCode.Return;
    public bool HasFocus() => m_root.activeSelf;
}

public class Console : GuiWindow<Console>
{
    protected override KeyCode ToggleKey => KeyCode.F5;
    public static bool IsVisible() => Shown();
}

public class Menu : GuiWindow<Menu>
{
    protected override KeyCode ToggleKey => KeyCode.Escape;
    public static bool IsVisible() => Shown();
}

public class InventoryGui : GuiWindow<InventoryGui>
{
    protected override KeyCode ToggleKey => KeyCode.Tab;
    public static bool IsVisible() => Shown();
}

// Opened by a trader, which the stand-in's world has none of.
public class StoreGui : GuiWindow<StoreGui>
{
    public static bool IsVisible() => Shown();
}

// Opened when the game asks for a text (a sign, a name).
public class TextInput : GuiWindow<TextInput>
{
    public static bool IsVisible() => Shown();
}

// The large map opens on M; its pin name field is m_nameInput.
public class Minimap : GuiWindow<Minimap>
{
    public GameObject m_nameInput;
    protected override KeyCode ToggleKey => KeyCode.M;

    protected override void Awake()
    {
        base.Awake();
        m_nameInput = new GameObject("PinNameInput");
        m_nameInput.transform.SetParent(m_root.transform, false);
        m_nameInput.SetActive(false);
    }

    public static bool InTextInput() => Shown() && instance.m_nameInput.activeInHierarchy;
}

// Words per language; Localize replaces each $token with the selected language's word (English where it
// has none; an unknown token stays as it is).
public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    string m_language = "English";
    readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>
    {
        ["English"] = new Dictionary<string, string>
        {
            ["KEY_Use"] = "E", ["hud_tame"] = "Tame", ["hud_tamehungry"] = "Hungry", ["hud_tamehappy"] = "Happy",
            ["hud_tamefrightened"] = "Frightened", ["hud_tameinprogress"] = "Taming", ["hud_tamefollow"] = "Follow",
            ["hud_tamestay"] = "Stay", ["msg_inuse"] = "In use", ["msg_missingrequirement"] = "Missing requirements",
            ["msg_repaired"] = "repaired", ["item_stone"] = "Stone", ["item_crystal"] = "Crystal",
            ["item_dragontear"] = "Dragon tear", ["item_wood"] = "Wood", ["item_meat_raw"] = "Raw meat",
            ["item_hammer"] = "Hammer", ["item_knife_butcher"] = "Butcher knife", ["item_trophy_dragonqueen"] = "Moder trophy",
            ["piece_stonepillar"] = "Stone pillar", ["piece_stonecutter"] = "Stonecutter", ["piece_guardstone"] = "Ward", ["piece_chair"] = "Chair",
            ["enemy_boar"] = "Boar", ["enemy_troll"] = "Troll", ["enemy_lox"] = "Lox", ["enemy_wolf"] = "Wolf",
            ["enemy_eikthyr"] = "Eikthyr", ["enemy_deer"] = "Deer",
        },
        ["German"] = new Dictionary<string, string>
        {
            ["hud_tame"] = "Zahm", ["hud_tamehungry"] = "Hungrig", ["hud_tamehappy"] = "Zufrieden",
            ["hud_tamefollow"] = "Folgen", ["hud_tamestay"] = "Bleiben",
        },
    };
    static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");

    Dictionary<string, string> Words(string language)
    {
        if (!m_words.TryGetValue(language, out var words)) m_words[language] = words = new Dictionary<string, string>();
        return words;
    }

    // Selects a language; its words (the game's and those added for it) are kept in m_words.
    public void SetupLanguage(string language)
    {
        m_language = language;
        Words(language);
    }

    // A new game starts in English with the game's own words only.
    public static void Reset() => s_instance = null;

    public void AddWords(string language, IDictionary<string, string> words)
    {
        var to = Words(language);
        foreach (var kv in words) to[kv.Key.TrimStart('$')] = kv.Value;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, m =>
            Words(m_language).TryGetValue(m.Groups[1].Value, out var w) || m_words["English"].TryGetValue(m.Groups[1].Value, out w)
                ? w : m.Value);
    }
}
