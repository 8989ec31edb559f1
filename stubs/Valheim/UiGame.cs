// Stand-in for Valheim's hover/interact interfaces and its screens: InventoryGui, Chat, MessageHud, Minimap, StoreGui, Trader, AudioMan, ZInput, ZCursor (game not available here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// The inventory screen: shows the player's inventory and the open container; Escape closes it.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;   // stand-in: read by tests (private in the game)
    private bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
    }

    private void Update()
    {
        if (!m_visible) return;
        bool containerGone = !ReferenceEquals(m_currentContainer, null) && m_currentContainer == null;
        if (containerGone || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab)) Hide();
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public readonly Dictionary<GameObject, string> m_npcTexts = new();   // stand-in: the last line each talker said

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // Only records the text and ignores the offset, distance, lifetime, topic and size; the
        // game shows it as a floating bubble over the talker for ttl seconds.
        if (talker != null) m_npcTexts[talker] = text;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_shown = new();   // stand-in: every message shown, in order

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_shown.Add(amount > 0 ? text + " x" + amount : text);
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    private MapMode m_mode = MapMode.Small;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void SetMapMode(MapMode mode) => m_mode = mode;
    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private Trader m_trader;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// There is no Hide here, so once a trader is shown IsVisible stays true; the game's store
    /// screen can be closed.
    /// </summary>
    public void Show(Trader trader) => m_trader = trader;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_trader != null;
}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Haldor";
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact";
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || StoreGui.instance == null) return false;
        StoreGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_ambientMixer;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

// Game buttons on the keyboard; no gamepad here.
public static class ZInput
{
    /// <summary>
    /// Only "Use" has a fixed key (E); other names are read as KeyCode names and Joy names never
    /// fire, while the game looks names up in its rebindable bindings.
    /// </summary>
    public static bool GetButtonDown(string name)
    {
        if (name == "Use") return Input.GetKeyDown(KeyCode.E);
        if (name.StartsWith("Joy", StringComparison.Ordinal)) return false;
        return Enum.TryParse(name, out KeyCode key) && Input.GetKeyDown(key);
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static bool Visible { get => Cursor.visible; set => Cursor.visible = value; }
    public static void Show() => Cursor.visible = true;
}
