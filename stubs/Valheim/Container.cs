// Valheim stand-in (plain): containers, inventories and item data.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public string m_name;
        public int m_stack;
        public Vector2i m_gridPos;
    }
}

public class Inventory
{
    const int CurrentVersion = 106;
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, object bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    void Changed() => m_onChanged?.Invoke();

    public bool AddItem(string name, int stack)
    {
        var item = m_inventory.Find(i => i.m_name == name);
        // Stacks merge with no upper limit in this stub, unlike the game, which caps a stack at
        // the item's maximum stack size.
        if (item != null) item.m_stack += stack;
        else
        {
            int slot = 0;
            while (slot < m_width * m_height && m_inventory.Exists(i => i.m_gridPos.x == slot % m_width && i.m_gridPos.y == slot / m_width)) slot++;
            if (slot == m_width * m_height) return false;
            m_inventory.Add(new ItemDrop.ItemData { m_name = name, m_stack = stack, m_gridPos = new Vector2i(slot % m_width, slot / m_width) });
        }
        Changed();
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(CurrentVersion);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory) { pkg.Write(item.m_name); pkg.Write(item.m_stack); pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y); }
    }

    public void Load(ZPackage pkg)
    {
        // The version number is read and thrown away here; the game's Inventory.Load branches on
        // it to read older save formats, which this stub never does.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString(); int stack = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt();
            if (name != "") m_inventory.Add(new ItemDrop.ItemData { m_name = name, m_stack = stack, m_gridPos = new Vector2i(x, y) });
        }
        Changed();
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone, m_autoDestroyEmpty;
    public ZNetView m_rootObjectOverride;
    ZNetView m_nview;
    Inventory m_inventory;
    bool m_loading;

    void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview && m_nview.IsValid()) Load();
    }
    void OnContainerChanged() { if (!m_loading && m_nview && m_nview.IsOwner()) Save(); }
    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        string items = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("items") : "";
        if (items == "") return false;
        m_loading = true;
        m_inventory.Load(new ZPackage(items));
        m_loading = false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetBase64());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID) =>
        m_privacy != PrivacySetting.Private || m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong("creator") == playerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed() => m_inventory.RemoveAll();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        var player = character as Player;
        if (!CheckAccess(player ? player.GetPlayerID() : 0)) { if (player) player.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        if (InventoryGui.instance) InventoryGui.instance.Show(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
}
