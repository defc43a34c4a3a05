/*
 * Adds a trigger-collider Container to a networked vehicle and keeps its contents in the creator's
 * Player.m_customData rather than in the container's own data. Start builds the container, and
 * Update keeps retrying TryInitialize until the local player proves to be the creator and the
 * saved string loads, or the load fails. Harmony patches do the rest: Container.Save forwards to
 * Persist, Container.Load is skipped once the trunk is ready or failed, access is limited to the
 * creator, destruction keeps the contents, and Player.Save persists first. The static live list
 * ensures one character is bound to at most one ready trunk at a time.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// One ZDO-backed trunk per vehicle, usable by the vehicle's creator. The
/// contents are kept in the creator's character data under StorageKey.
/// </summary>
public class VehicleTrunk : MonoBehaviour
{
    /// <summary>
    /// Value format is "1|&lt;item count&gt;|&lt;base64 inventory&gt;".
    /// </summary>
    public const string StorageKey = "Dropoff.VehicleMod.Trunk.v1";
    private static readonly List<VehicleTrunk> live = new List<VehicleTrunk>();
    /// <summary>
    /// Reflection handles are used because the patched code calls these Container and InventoryGui
    /// members directly.
    /// </summary>
    private static readonly MethodInfo saveContainer = AccessTools.Method(typeof(Container), "Save");
    private static readonly MethodInfo closeContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
    private static readonly FieldInfo currentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

    public Container Container { get; private set; }
    public bool Ready { get; private set; }
    public bool LoadFailed { get; private set; }
    private ZNetView view;
    private Player character;
    /// <summary>
    /// True while saved data is being loaded. Persist is blocked during this time, so the Save
    /// postfix cannot write a half-restored inventory.
    /// </summary>
    private bool restoring;

    private void Start()
    {
        view = GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;
        live.Add(this);
        GameObject child = new GameObject("VehicleTrunk");
        // The child stays inactive while it is configured, so the Container's Awake runs only
        // after its fields are set, when SetActive(true) is called.
        child.SetActive(false);
        child.transform.SetParent(transform, false);
        // The trigger box matches the bounds of the "boot_ok" part, padded by 0.04 on each axis.
        Bounds bounds = VehicleCollisionGeometry.GetPartBounds(transform, "boot_ok");
        child.transform.localPosition = bounds.center;
        child.layer = LayerMask.NameToLayer("piece");
        BoxCollider interaction = child.AddComponent<BoxCollider>();
        interaction.size = bounds.size + Vector3.one * 0.04f;
        interaction.isTrigger = true;
        Container = child.AddComponent<Container>();
        Container.m_rootObjectOverride = view;
        Container.m_name = "Багажник";
        // The 8 × 4 grid holds 32 slots, which matches the item-count limit of 32 checked on load
        // and the validation inventory's size.
        Container.m_width = 8;
        Container.m_height = 4;
        Container.m_privacy = Container.PrivacySetting.Private;
        Container.m_checkGuardStone = false;
        Container.m_autoDestroyEmpty = false;
        child.SetActive(true);
        TryInitialize();
    }

    private void Update()
    {
        // Retries each frame until the trunk is ready or has failed.
        if (!Ready && !LoadFailed && Container) TryInitialize();
        // A creator who dies respawns as a new Player object; the trunk binds to it and writes its
        // contents into the new character data.
        else if (Ready && !character && Player.m_localPlayer && view.GetZDO().GetLong(BepInExPlugin.CreatorKey, 0L) == Player.m_localPlayer.GetPlayerID()) { character = Player.m_localPlayer; Persist(); }
    }

    /// <summary>
    /// Returns quietly and leaves the trunk for a later retry when the view, player or inventory is
    /// missing, or when the local player is not the creator. Only the creator's client ever marks
    /// the trunk Ready.
    /// </summary>
    private void TryInitialize()
    {
        Player player = Player.m_localPlayer;
        if (!view || !view.IsValid() || !player || !Container || Container.GetInventory() == null) return;
        if (view.GetZDO().GetLong(BepInExPlugin.CreatorKey, 0L) != player.GetPlayerID()) return;
        // If another live trunk is already ready for this player, this one stays uninitialized, so
        // two trunks never write the same key.
        if (live.Any(t => t && t != this && t.Ready && t.character == player)) return;
        character = player;
        view.ClaimOwnership();
        restoring = true;
        try
        {
            string saved;
            if (player.m_customData.TryGetValue(StorageKey, out saved))
            {
                // The limit of 3 keeps any '|' inside the base64 part from being split.
                string[] fields = saved.Split(new[] { '|' }, 3);
                int expected;
                if (fields.Length != 3 || fields[0] != "1" || !int.TryParse(fields[1], out expected) || expected < 0 || expected > 32)
                    throw new InvalidOperationException("Unsupported trunk save format.");
                byte[] data = Convert.FromBase64String(fields[2]);
                // The data is loaded into a throwaway inventory first. If the item count does not
                // match, an exception is thrown before the real inventory is touched, and
                // LoadFailed then keeps Persist from overwriting the stored string.
                Inventory validation = new Inventory("Vehicle trunk validation", null, 8, 4);
                validation.Load(new ZPackage(data));
                if (validation.NrOfItems() != expected) throw new InvalidOperationException("Some saved items are unavailable; original trunk data retained.");
                Container.GetInventory().Load(new ZPackage(data));
            }
            else
            {
                Container.GetInventory().RemoveAll();
            }
            Ready = true;
            // Save triggers the Changed postfix, but restoring is still true, so that write is
            // skipped. The explicit Persist after the finally block does it instead.
            saveContainer.Invoke(Container, null);
        }
        catch (Exception exception)
        {
            LoadFailed = true;
            BepInExPlugin.LogError("Trunk could not be restored; saved contents were preserved: " + exception);
            player.Message(MessageHud.MessageType.Center, "Багажник не загружен. Исходные вещи сохранены; проверьте LogOutput.log.");
        }
        finally { restoring = false; }
        if (Ready) Persist();
    }

    /// <summary>
    /// Serializes the current inventory under StorageKey, e.g. 3 items give "1|3|&lt;base64&gt;".
    /// It writes nothing unless the trunk is ready, bound to a character, not restoring and not
    /// failed.
    /// </summary>
    public void Persist()
    {
        if (!Ready || restoring || LoadFailed || !character || !Container || Container.GetInventory() == null) return;
        ZPackage package = new ZPackage();
        Inventory inventory = Container.GetInventory();
        inventory.Save(package);
        character.m_customData[StorageKey] = "1|" + inventory.NrOfItems() + "|" + Convert.ToBase64String(package.GetArray());
    }

    public void CloseAndPersist()
    {
        // Closes the inventory window first if it is showing this container.
        if (Container && InventoryGui.instance && (Container)currentContainer.GetValue(InventoryGui.instance) == Container)
            closeContainer.Invoke(InventoryGui.instance, null);
        Persist();
    }

    private void OnDestroy()
    {
        CloseAndPersist();
        live.Remove(this);
    }

    [HarmonyPatch(typeof(Container), "Save")]
    private static class Changed
    {
        private static void Postfix(Container __instance)
        {
            VehicleTrunk trunk = __instance.GetComponentInParent<VehicleTrunk>();
            if (trunk) trunk.Persist();
        }
    }

    [HarmonyPatch(typeof(Container), "Load")]
    private static class PersonalInventory
    {
        /// <summary>
        /// Before the trunk is ready, Load runs as usual. After that it is skipped and reports
        /// false, so the container's own stored data never overwrites the character-held contents.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            VehicleTrunk trunk = __instance.GetComponentInParent<VehicleTrunk>();
            if (!trunk || (!trunk.Ready && !trunk.LoadFailed)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "CheckAccess")]
    private static class Access
    {
        /// <summary>
        /// Only the creator's player ID is allowed. For the local player the trunk must also be
        /// Ready, so the creator cannot open it before the restore has run.
        /// </summary>
        private static bool Prefix(Container __instance, long playerID, ref bool __result)
        {
            VehicleTrunk trunk = __instance.GetComponentInParent<VehicleTrunk>();
            if (!trunk) return true;
            __result = trunk.view && trunk.view.IsValid() && !trunk.LoadFailed &&
                trunk.view.GetZDO().GetLong(BepInExPlugin.CreatorKey, 0L) == playerID;
            if (Player.m_localPlayer && playerID == Player.m_localPlayer.GetPlayerID()) __result = __result && trunk.Ready;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    private static class KeepContents
    {
        /// <summary>
        /// Skips the original destruction handling and just closes and persists, so the contents
        /// stay in the creator's character data.
        /// </summary>
        private static bool Prefix(Container __instance)
        {
            VehicleTrunk trunk = __instance.GetComponentInParent<VehicleTrunk>();
            if (!trunk) return true;
            trunk.CloseAndPersist();
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    private static class SaveWithCharacter
    {
        /// <summary>
        /// Runs before the character is written, so every trunk bound to this player has its latest
        /// contents in m_customData.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            foreach (VehicleTrunk trunk in live) if (trunk && trunk.character == __instance) trunk.Persist();
        }
    }
}
