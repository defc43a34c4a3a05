/*
 * Adds an 8×4 private container to a balloon and stores its contents in the creator's character
 * data under StorageKey, as "1|count|base64". TryInitialize restores those contents once the local
 * player is the creator. Harmony patches then route every container Save into Persist, skip Load
 * after setup, limit access to the creator, keep contents when the container is destroyed, and
 * persist before the player is saved. The shared live list lets each character bind to one trunk
 * only.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

public class BalloonTrunk : MonoBehaviour
{
    public const string StorageKey = "Dropoff.VehicleMod.BalloonTrunk.v1";
    /// <summary>
    /// Every started trunk with a valid view. It is used to refuse a second binding to the same
    /// character and to find trunks when a player saves.
    /// </summary>
    static readonly List<BalloonTrunk> live = new List<BalloonTrunk>();
    static readonly MethodInfo saveContainer = AccessTools.Method(typeof(Container), "Save");
    static readonly MethodInfo closeContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
    static readonly FieldInfo currentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    ZNetView view;
    Player character;
    /// <summary>
    /// True while restoring, so that the Save call inside TryInitialize reaches Persist and returns
    /// without writing.
    /// </summary>
    bool restoring;
    public Container Container { get; private set; }
    public bool Ready { get; private set; }
    public bool LoadFailed { get; private set; }
    void Start()
    {
        view = GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;
        live.Add(this);
        var trunk = new GameObject("BalloonTrunk");
        // Awake of the components added below is deferred until SetActive(true), so these settings
        // are in place first.
        trunk.SetActive(false);
        trunk.transform.SetParent(transform, false);
        var anchor = BalloonModel.Anchors["balloon_cargo"];
        trunk.transform.localPosition = anchor.center;
        trunk.layer = LayerMask.NameToLayer("piece");
        var collider = trunk.AddComponent<BoxCollider>();
        // Pads the cargo box by 0.02 on each side.
        collider.size = anchor.size + Vector3.one * 0.04f;
        collider.isTrigger = true;
        Container = trunk.AddComponent<Container>();
        Container.m_rootObjectOverride = view;
        Container.m_name = "Багажник";
        Container.m_width = 8; Container.m_height = 4;
        Container.m_privacy = Container.PrivacySetting.Private;
        Container.m_checkGuardStone = false;
        Container.m_autoDestroyEmpty = false;
        trunk.SetActive(true);
        TryInitialize();
    }
    void Update()
    {
        // Retried every frame until the local player and inventory exist. Retries stop after
        // success or a failure.
        if (!Ready && !LoadFailed && Container) TryInitialize();
        // A creator who dies respawns as a new Player object; the trunk binds to it and writes its
        // contents into the new character data.
        else if (Ready && !character && Player.m_localPlayer && view.GetZDO().GetLong(BepInExPlugin.CreatorKey, 0L) == Player.m_localPlayer.GetPlayerID()) { character = Player.m_localPlayer; Persist(); }
    }
    void TryInitialize()
    {
        var player = Player.m_localPlayer;
        if (!view || !view.IsValid() || !player || !Container || Container.GetInventory() == null) return;
        // Only the creator's client restores and binds. Other clients never load this trunk.
        if (view.GetZDO().GetLong(BepInExPlugin.CreatorKey, 0L) != player.GetPlayerID()) return;
        // If another ready trunk already holds this character, this one stays unready so two
        // trunks cannot overwrite the same key.
        if (live.Exists(t => t && t != this && t.Ready && t.character == player)) return;
        character = player;
        view.ClaimOwnership();
        restoring = true;
        try
        {
            if (player.m_customData.TryGetValue(StorageKey, out var saved))
            {
                // The split limit of 3 keeps the payload whole. The save needs version "1" and a
                // count from 0 to 32, which is 8×4 slots.
                var parts = saved.Split(new[] { '|' }, 3);
                if (parts.Length != 3 || parts[0] != "1" || !int.TryParse(parts[1], out int expected)
                    || expected < 0 || expected > 32) throw new InvalidOperationException("Unsupported trunk save format.");
                var package = Convert.FromBase64String(parts[2]);
                // Loads into a throwaway inventory first. A count mismatch throws before the real
                // container is touched, and LoadFailed then blocks Persist, so the saved string is
                // kept.
                var validate = new Inventory("Balloon cargo validation", null, 8, 4);
                validate.Load(new ZPackage(package));
                if (validate.NrOfItems() != expected) throw new InvalidOperationException("Some saved items are unavailable; original trunk data retained.");
                Container.GetInventory().Load(new ZPackage(package));
            }
            else Container.GetInventory().RemoveAll();
            Ready = true;
            // The Save postfix runs here but does nothing while restoring is set.
            saveContainer.Invoke(Container, null);
        }
        catch (Exception e)
        {
            // Stops retries, Persist and access for the rest of this trunk's life.
            LoadFailed = true;
            BepInExPlugin.LogError("Trunk could not be restored; saved contents were preserved: " + e);
            player.Message(MessageHud.MessageType.Center, "Багажник не загружен. Исходные вещи сохранены; проверьте LogOutput.log.");
        }
        finally { restoring = false; }
        // Writes only after restoring is cleared.
        if (Ready) Persist();
    }
    public void Persist()
    {
        if (!Ready || restoring || LoadFailed || !character || !Container || Container.GetInventory() == null) return;
        var package = new ZPackage();
        var inventory = Container.GetInventory();
        inventory.Save(package);
        // For example, three items give "1|3|" followed by the base64 of the saved package.
        character.m_customData[StorageKey] = "1|" + inventory.NrOfItems() + "|" + Convert.ToBase64String(package.GetArray());
    }
    [HarmonyPatch(typeof(Container), "Save")] static class Changed
    {
        /// <summary>
        /// Any save of a trunk's container is copied into the character data.
        /// </summary>
        static void Postfix(Container __instance) { var t = __instance.GetComponentInParent<BalloonTrunk>(); if (t) t.Persist(); }
    }
    [HarmonyPatch(typeof(Container), "Load")] static class PersonalInventory
    {
        static bool Prefix(Container __instance, ref bool __result)
        {
            var t = __instance.GetComponentInParent<BalloonTrunk>();
            // Before setup the normal Load runs. After Ready or LoadFailed it is skipped and
            // returns false, so world data cannot replace the character-backed contents.
            if (!t || (!t.Ready && !t.LoadFailed)) return true;
            __result = false; return false;
        }
    }
    [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))] static class Access
    {
        static bool Prefix(Container __instance, long playerID, ref bool __result)
        {
            var t = __instance.GetComponentInParent<BalloonTrunk>();
            if (!t) return true;
            // Only the creator may open the trunk, and never after a failed load.
            __result = t.view && t.view.IsValid() && !t.LoadFailed && t.view.GetZDO().GetLong(BepInExPlugin.CreatorKey, 0L) == playerID;
            // For the local player, access also waits until the trunk is Ready.
            if (Player.m_localPlayer && playerID == Player.m_localPlayer.GetPlayerID()) __result = __result && t.Ready;
            return false;
        }
    }
    public void CloseAndPersist()
    {
        // Closes the inventory window only if it is showing this trunk.
        if (Container && InventoryGui.instance && currentContainer.GetValue(InventoryGui.instance) as Container == Container)
            closeContainer.Invoke(InventoryGui.instance, null);
        Persist();
    }
    void OnDestroy() { CloseAndPersist(); live.Remove(this); }
    [HarmonyPatch(typeof(Container), "OnDestroyed")] static class KeepContents
    {
        static bool Prefix(Container __instance)
        {
            var trunk = __instance.GetComponentInParent<BalloonTrunk>();
            if (!trunk) return true;
            // The trunk is a fixed balloon fitting; temporarily losing its ZDO
            // must never delete the player's cargo. Close/persist and keep it.
            trunk.CloseAndPersist();
            // Returning false skips the container's own destroy handling.
            return false;
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.Save))] static class SaveWithCharacter
    {
        /// <summary>
        /// Runs before the character is written, so the custom data holds the current cargo.
        /// </summary>
        static void Prefix(Player __instance) { foreach (var t in live) if (t && t.character == __instance) t.Persist(); }
    }
}
