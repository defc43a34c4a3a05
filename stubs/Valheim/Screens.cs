// Valheim stand-in (plain): the inventory window and the screens that block input; all closed unless the host opens one.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    Container m_currentContainer;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public Container CurrentContainer => m_currentContainer ? m_currentContainer : null;
    /// <summary>
    /// Show only stores the container here, with no panel or animation, unlike Valheim, where
    /// showing a container opens the inventory window.
    /// </summary>
    public void Show(Container container) => m_currentContainer = container;
    public void Hide() => CloseContainer();
    void CloseContainer() => m_currentContainer = null;
    public static bool IsVisible() => instance && instance.m_currentContainer;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool Open;
    void Awake() => instance = this;
    public bool HasFocus() => Open;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool Open;
    void Awake() => instance = this;
    public bool IsVisible() => Open;
}

public class Menu { public static bool Open; public static bool IsVisible() => Open; }
public class Console { public static bool Open; public static bool IsVisible() => Open; }
public class TextInput { public static bool Open; public static bool IsVisible() => Open; }
public class StoreGui { public static bool Open; public static bool IsVisible() => Open; }
public class Minimap { public static bool Open; public static bool IsOpen() => Open; }
public class Hud { public static bool Open; public static bool InRadial() => Open; }
