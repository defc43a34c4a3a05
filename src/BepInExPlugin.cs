/*
 * Sets up and drives two player-owned vehicles: a car copied from an embedded AssetBundle and a
 * hot air balloon built in code. Awake binds the key settings, upgrades old key choices, and
 * copies the car into an inactive template root that persists across scenes. It then builds the
 * balloon template under the same root, applies the Harmony patches and adds the radio. Each
 * frame, Update polls the keys to spawn, recall or store each player's single car and balloon,
 * finding them by the creator id stored on their network object. The nested patches add both
 * templates to the scene's prefab list, send a seated player's movement to the vehicle, and
 * control who may sit in the car.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>
///     BepInEx Vehicle Mod - Load complete prefabs with all components from AssetBundles
/// </summary>
[BepInPlugin(PluginId, "Vehicle Mod", "1.7.1")]
public class BepInExPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The template is named this, and RegisterBalloon and HasUnloadedBalloon look it up by this
    /// name, so all of them must match.
    /// </summary>
    internal const string BalloonPrefabName = "VV_HrafnBalloon";
    public const string PluginId = "Dropoff.VehicleMod";
    /// <summary>
    /// ZDO key for the player id of whoever spawned a car or balloon. Recall, store, finding a
    /// vehicle again and the driver-seat check all compare against it.
    /// </summary>
    internal const string CreatorKey = PluginId + ".Creator";
    internal const string LightsKey = PluginId + ".Lights";
    internal static GameObject BalloonPrefab;
    readonly Harmony harmony = new Harmony(PluginId);

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    static class RegisterBalloon
    {
        static void Prefix(ZNetScene __instance)
        {
            // Adds the balloon only if it was built and no prefab of that name is in the list yet.
            // ZNetScene.Awake runs again for each new scene, so without this check the balloon
            // would be added twice.
            if (BalloonPrefab && !__instance.m_prefabs.Exists(p =>
                p && p.name == BalloonPrefabName)) __instance.m_prefabs.Add(BalloonPrefab);
        }
    }

    internal static ConfigEntry<KeyCode> BalloonSpawnKey, BalloonDespawnKey;
    internal static ConfigEntry<KeyCode> BalloonUpKey, BalloonDownKey;
    internal static ConfigEntry<KeyCode> BalloonAnchorKey;
    internal static ConfigEntry<float> BalloonWindScale;
    /// <summary>
    /// These hold last frame's key state so Pressed can detect a key going down. They are kept
    /// apart from the car's flags because each key needs its own state.
    /// </summary>
    bool balloonSpawnHeld, balloonDespawnHeld;
    /// <summary>
    /// Cached balloon of the local player. If it is null or destroyed, UpdateBalloonControls
    /// searches the loaded objects again.
    /// </summary>
    GameObject spawnedBalloon;

    void InitializeBalloon()
    {
        BalloonSpawnKey = Config.Bind("Balloon", "Spawn", KeyCode.Pause,
            "Spawn or recall your unoccupied hot air balloon.");
        BalloonDespawnKey = Config.Bind("Balloon", "Despawn", KeyCode.Delete,
            "Store your empty balloon. Personal cargo is preserved.");
        BalloonUpKey = Config.Bind("Balloon", "Ascend", KeyCode.PageUp,
            "Hold to climb while in the pilot seat.");
        BalloonDownKey = Config.Bind("Balloon", "Descend", KeyCode.PageDown,
            "Hold to descend while in the pilot seat.");
        BalloonAnchorKey = Config.Bind("Balloon", "Anchor", KeyCode.F10,
            "Drop or retrieve the anchor as pilot, or as the creator beside the basket.");
        // The range limits the wind setting to 0 through 2, so a value typed outside it is not
        // used as it stands.
        BalloonWindScale = Config.Bind("Balloon", "WindInfluence", 1f,
            new ConfigDescription(
                "Gentle wind drift: 1 is at most 0.18 m/s in full wind; 0 disables drift, 2 doubles this small effect.",
                new AcceptableValueRange<float>(0f, 2f)));
        try
        {
            BalloonPrefab = new GameObject(BalloonPrefabName);
            // The template stays inactive while components are added, so none of their Awake
            // methods run on the template itself. It also sits under the inactive templateRoot, so
            // it is still inactive in the hierarchy after BalloonPrefab.SetActive(true) below.
            BalloonPrefab.SetActive(false);
            BalloonPrefab.transform.SetParent(templateRoot.transform, false);
            // BalloonModel.Build must create the balloon_seat_0 to balloon_seat_3 children before
            // the seat loop runs, because the loop looks them up by name.
            BalloonPrefab.layer = LayerMask.NameToLayer("piece"); BalloonModel.Build(BalloonPrefab);
            var body = BalloonPrefab.AddComponent<Rigidbody>();
            body.mass = 600f; body.useGravity = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.constraints = RigidbodyConstraints.None; body.maxAngularVelocity = 1.5f;
            body.solverIterations = 12; body.solverVelocityIterations = 8;
            // The centre of mass is 0.3 m above the pivot, and depenetration is capped at 3 m/s,
            // which stops the body being pushed out of overlaps at high speed.
            body.centerOfMass = new Vector3(0, .3f, 0); body.maxDepenetrationVelocity = 3f;
            var nv = BalloonPrefab.AddComponent<ZNetView>();
            nv.m_persistent = false; nv.m_type = ZDO.ObjectType.Prioritized; nv.m_distant = false;
            var sync = BalloonPrefab.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = sync.m_syncRotation = sync.m_syncBodyVelocity = true;
            BalloonPrefab.AddComponent<BalloonFlight>();
            BalloonPrefab.AddComponent<BalloonTrunk>();
            BalloonPrefab.AddComponent<BalloonAnchor>();
            BalloonPrefab.AddComponent<BalloonBurner>();
            // Seat indices 0 to 3 are stored on each seat. BalloonMovement only takes movement
            // from a rider in seat 0.
            for (int i = 0; i < 4; i++)
            {
                var anchor = BalloonPrefab.transform.Find("balloon_seat_" + i);
                if (!anchor) throw new InvalidOperationException("Balloon seat anchor missing: " + i);
                var seat = anchor.gameObject.AddComponent<BalloonSeat>(); seat.Index = i;
                var area = anchor.gameObject.AddComponent<BoxCollider>();
                // Each seat gets a trigger box sized from that anchor's entry in
                // BalloonModel.Anchors, centred 0.12 m below the anchor. Being a trigger, it
                // detects overlap but does not push bodies away.
                area.isTrigger = true; area.size = BalloonModel.Anchors[anchor.name].size;
                area.center = new Vector3(0, -.12f, 0);
            }
            BalloonPrefab.SetActive(true);
            LogInfo("Hrafn balloon ready: original Blender mesh, 4 fixed seats and separate cargo.");
        }
        catch (Exception e)
        {
            // On any failure the half-built template is destroyed and set to null. Everything else
            // checks BalloonPrefab before use, so the balloon is then switched off while the car
            // keeps working.
            if (BalloonPrefab) Destroy(BalloonPrefab); BalloonPrefab = null;
            BalloonModel.Release();
            LogError("Balloon initialization failed: " + e);
        }
    }

    void UpdateBalloonControls()
    {
        // Returns early until InitializeBalloon has bound the key settings.
        if (BalloonSpawnKey == null || BalloonDespawnKey == null) return;
        // Both keys are sampled before any early return, so the held state follows the key on
        // every frame. Without this, a key held while input is blocked would count as a fresh
        // press once the block ends. Update does the same for the car.
        var spawn = Pressed(BalloonSpawnKey.Value, ref balloonSpawnHeld);
        var despawn = Pressed(BalloonDespawnKey.Value, ref balloonDespawnHeld);
        // Spawning and storing need the template, a running scene, open input and a fresh press of
        // at least one of the two keys.
        if (!BalloonPrefab || !ZNetScene.instance || InputBlocked() || (!spawn && !despawn)) return;
        var player = Player.m_localPlayer;
        if (!player || player.IsDead() || player.IsTeleporting()) return;
        // If nothing is cached, this scans the loaded balloons for a valid one created by this
        // player, so a balloon spawned in an earlier session can be found again.
        if (!spawnedBalloon)
            foreach (var balloon in FindObjectsByType<BalloonFlight>(FindObjectsSortMode.None))
                if (balloon.Valid && balloon.Creator == player.GetPlayerID())
                {
                    spawnedBalloon = balloon.gameObject;
                    break;
                }
        if (spawnedBalloon)
        {
            // A balloon that is found handles both keys itself: true asks it to be stored, false
            // asks it to be recalled.
            spawnedBalloon.GetComponent<BalloonFlight>().RequestTransport(despawn);
            return;
        }
        // With no loaded balloon, the despawn key has nothing to act on.
        if (despawn) return;
        if (player.IsAttached()) { player.Message(MessageHud.MessageType.Center, "Сначала покиньте транспорт"); return; }
        // A balloon that exists in the world but is not loaded near the player blocks a new spawn,
        // so each player keeps at most one balloon.
        if (HasUnloadedBalloon(player.GetPlayerID()))
        { player.Message(MessageHud.MessageType.Center, "Ваш шар далеко или ещё загружается. Вернитесь к нему для вызова или удаления."); return; }
        Vector3 p;
        if (!BalloonSpawnPosition(player, null, out p))
        { player.Message(MessageHud.MessageType.Center, "Для шара нужна открытая площадка без крыши и деревьев"); return; }
        spawnedBalloon = Instantiate(BalloonPrefab, p, Quaternion.Euler(0, player.transform.eulerAngles.y, 0));
        var spawnedNv = spawnedBalloon.GetComponent<ZNetView>();
        // A copy without a valid network view cannot carry the creator id, so it is destroyed at
        // once and not kept as an unowned balloon.
        if (!spawnedNv || !spawnedNv.IsValid()) { Destroy(spawnedBalloon); spawnedBalloon = null; LogError("Balloon spawn has no valid network view."); return; }
        // Writing the creator id here is what lets the later scans and HasUnloadedBalloon
        // recognise this balloon as the player's own.
        spawnedNv.GetZDO().Set(CreatorKey, player.GetPlayerID());
        player.Message(MessageHud.MessageType.Center, "Воздушный шар: E — занять место, " + BalloonAnchorKey.Value + " — поднять якорь, Page Up / Down — высота");
    }
    /// <summary>
    /// Walks through every ZDO of the balloon prefab, loaded or not, and returns true when one has
    /// the given creator id.
    /// </summary>
    static bool HasUnloadedBalloon(long creator)
    {
        if (ZDOMan.instance == null) return false;
        var zdos = new List<ZDO>(); int sector = 0, index = 0; bool done;
        do
        {
            // Each call adds more results to zdos and moves sector forward. index continues from
            // where the last pass ended, so each ZDO is checked once. The loop ends when the call
            // reports it is done, and stops early on the first match.
            done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(BalloonPrefabName, zdos, ref sector);
            for (; index < zdos.Count; index++)
                if (zdos[index].IsValid() && zdos[index].GetLong(CreatorKey, 0) == creator) return true;
        } while (!done);
        return false;
    }
    /// <summary>
    /// Finds an open place near the player. ignore allows an existing balloon to be left out of the
    /// check when it is being recalled.
    /// </summary>
    internal static bool BalloonSpawnPosition(Player player, GameObject ignore, out Vector3 position)
        => BalloonPlacement.Find(player, BalloonPrefab, ignore, out position);

    internal static ConfigEntry<KeyCode> SpawnKey;
    internal static ConfigEntry<KeyCode> BrakeKey;
    internal static ConfigEntry<KeyCode> FlipKey;
    internal static ConfigEntry<KeyCode> LightKey;
    internal static ConfigEntry<KeyCode> DespawnKey;
    /// <summary>
    /// Set only by Awake and cleared by OnDestroy. It stays null if loading fails, and that turns
    /// spawning off.
    /// </summary>
    public static GameObject VehiclePrefab { get; private set; }
    GameObject spawnedVehicle;
    AssetBundle bundle;
    GameObject templateRoot;
    /// <summary>
    /// Static logging helpers and the Harmony patches use this. It is null before Awake and after
    /// OnDestroy.
    /// </summary>
    static BepInExPlugin instance;
    bool spawnHeld, despawnHeld;

    void Awake()
    {
        instance = this;
        SpawnKey = Config.Bind("Controls", "Spawn", KeyCode.Home, "Spawn or recall your vehicle.");
        BrakeKey = Config.Bind("Controls", "Brake", KeyCode.Y, "Hold to brake.");
        FlipKey = Config.Bind("Controls", "Flip", KeyCode.Insert, "Right the vehicle while in the driver seat.");
        LightKey = Config.Bind("Controls", "Headlights", KeyCode.H, "Toggle headlights while in the driver seat.");
        DespawnKey = Config.Bind("Controls", "Despawn", KeyCode.End, "Store your unoccupied vehicle; trunk items are kept with the character.");
        var controlsVersion = Config.Bind("Compatibility", "ControlsVersion", 0,
            "Internal migration version. Leave this value unchanged.");
        // This runs before any loading, so key settings are upgraded even when the bundle later
        // fails to load.
        MigrateLegacyControls(SpawnKey, DespawnKey, FlipKey, controlsVersion);

        try
        {
            // Load the AssetBundle from embedded resources
            bundle = GetAssetBundleFromResources("greenwood");
            // Anything thrown in this block is caught below, which logs the error and disables the
            // component so Update never runs.
            if (!bundle)
                throw new InvalidOperationException("Could not load the embedded vehicle AssetBundle.");

            // Load the original 1.2.1 vehicle prefab.
            GameObject orig = bundle.LoadAsset<GameObject>("Assets/ValheimVehicles/greenwood/greenwood.prefab");
            if (!orig)
                throw new InvalidOperationException("Original vehicle framework is missing.");

            // Keep loaded sources in an inactive DontDestroyOnLoad template.
            templateRoot = new GameObject("ValheimVehicle_Templates");
            templateRoot.SetActive(false); DontDestroyOnLoad(templateRoot);
            // The copy is made under the inactive root so its scripts do not start. Its name is
            // reset to the asset name, dropping "(Clone)", so the name lookup in RegisterVehicle and the
            // scene's prefab lookup by name can match it.
            VehiclePrefab = Instantiate(orig, templateRoot.transform, false);
            VehiclePrefab.name = orig.name;
            if (!VehiclePrefab || !VehiclePrefab.GetComponent<RearWheelDrive>() ||
                !VehiclePrefab.GetComponent<ZNetView>())
                throw new InvalidOperationException("Vehicle prefab or its required scripts are missing.");
            // The collision changes are made while the template is still inactive, before
            // SetActive(true).
            VehicleCollisionGeometry.Apply(VehiclePrefab);
            VehiclePrefab.SetActive(true);
            // Every car seat, including inactive ones, is marked as inside a ship.
            foreach (var seat in VehiclePrefab.GetComponentsInChildren<Chair>(true)) seat.m_inShip = true;
            // VehicleTrunk also marks a car for FindOwnedVehicle, which looks for cars by this
            // component.
            VehiclePrefab.AddComponent<VehicleTrunk>();
            // This must run after templateRoot is created above, because the balloon
            // template is parented to it.
            InitializeBalloon();
            // Patching happens only after both templates exist, so the ZNetScene.Awake patches
            // have prefabs to add.
            harmony.PatchAll(typeof(BepInExPlugin).Assembly);
            gameObject.AddComponent<VehicleRadio>().Initialize(this);
            Logger.LogInfo("Original Greenwood model from 1.2.1 ready; Radio X available in vehicle.");
            Logger.LogInfo("ValheimVehicle 1.7.1 loaded for Valheim " + Version.GetVersionString(false) + "; Unity " + Application.unityVersion);
        }
        catch (Exception exception)
        {
            Logger.LogError("Vehicle initialization failed: " + exception);
            enabled = false;
        }
    }

    internal static void MigrateLegacyControls(ConfigEntry<KeyCode> spawn, ConfigEntry<KeyCode> despawn,
        ConfigEntry<KeyCode> flip, ConfigEntry<int> version)
    {
        // Runs only once per config file. After that a user can choose T, G or F on purpose
        // without it being changed back. Example: with version 0 and spawn set to T, spawn becomes
        // Home and the version becomes 1.
        if (version.Value >= 1) return;
        if (spawn.Value == KeyCode.T) spawn.Value = KeyCode.Home;
        if (despawn.Value == KeyCode.G) despawn.Value = KeyCode.End;
        if (flip.Value == KeyCode.F) flip.Value = KeyCode.Insert;
        version.Value = 1;
    }

    /// <summary>
    /// These do nothing while no plugin instance is alive, so code that runs after OnDestroy cannot
    /// use a released logger.
    /// </summary>
    internal static void LogInfo(string text) { if (instance) instance.Logger.LogInfo(text); }
    internal static void LogError(string text) { if (instance) instance.Logger.LogError(text); }
    internal static void LogWarning(string text) { if (instance) instance.Logger.LogWarning(text); }

    public static AssetBundle GetAssetBundleFromResources(string fileName)
    {
        var execAssembly = Assembly.GetExecutingAssembly();
        // Single throws if no resource name, or more than one, ends in "." plus fileName. For
        // "greenwood", a name ending in ".greenwood" matches. Awake catches that error.
        var resourceName = execAssembly.GetManifestResourceNames()
            .Single(str => str.EndsWith("." + fileName, StringComparison.Ordinal));

        using var stream = execAssembly.GetManifestResourceStream(resourceName);
        // The resource is copied into a byte array because LoadFromMemory takes bytes, not a
        // stream. Both streams are closed when the method returns.
        using var memoryStream = new MemoryStream(); stream.CopyTo(memoryStream);
        return AssetBundle.LoadFromMemory(memoryStream.ToArray());
    }

    public static bool InputBlocked()
    {
        // True when there is no local player or when chat, a menu, the console, text input,
        // inventory, the radial menu, the store, the map or a text viewer is open.
        return !(Player.m_localPlayer && !(Chat.instance && Chat.instance.HasFocus()) &&
                 !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() &&
                 !InventoryGui.IsVisible() && !Hud.InRadial() && !StoreGui.IsVisible() &&
                 !Minimap.IsOpen() && !(TextViewer.instance && TextViewer.instance.IsVisible()));
    }

    internal static bool Pressed(KeyCode key, ref bool wasHeld)
    {
        // This is edge detection: it is true only on the frame the key goes down. Example: key
        // held, last state false, so it returns true and stores true. The next frame it is still
        // held, so it returns false.
        bool held = ZInput.GetKey(key); bool pressed = held && !wasHeld; wasHeld = held; return pressed;
    }

    void Update()
    {
        // The balloon keys are handled first and keep their own held state, separate from the car
        // keys below.
        UpdateBalloonControls();
        bool spawnTransport = Pressed(SpawnKey.Value, ref spawnHeld);
        bool despawnTransport = Pressed(DespawnKey.Value, ref despawnHeld);
        if (InputBlocked()) return;
        // Spawning needs the car template, but storing does not, so a car already in the world can
        // still be stored.
        if (VehiclePrefab && ZNetScene.instance && spawnTransport) SpawnOrRecall();
        if (ZNetScene.instance && despawnTransport) Despawn();
    }

    public GameObject SpawnOrRecall()
    {
        var player = Player.m_localPlayer;
        if (!player || !VehiclePrefab || !ZNetScene.instance || player.IsTeleporting() || player.IsAttached() || player.IsDead()) return null;

        // The car is spawned or recalled 5 m in front of the player and 4 m above, and is turned
        // 90 degrees left of the player's facing.
        var pos = player.transform.position + player.transform.forward * 5 + Vector3.up * 4;
        var rot = player.transform.rotation * Quaternion.Euler(0, -90, 0);
        // If nothing is cached, the loaded cars are searched by creator id before a new one is
        // made, so each player keeps one car.
        if (!spawnedVehicle) spawnedVehicle = FindOwnedVehicle(player.GetPlayerID());
        if (!spawnedVehicle)
        {
            spawnedVehicle = Instantiate(VehiclePrefab, pos, rot);
            // The creator id is stored on the ZDO, which is what FindOwnedVehicle and the
            // driver-seat check read. The Piece creator is also set if the car has a Piece
            // component.
            spawnedVehicle.GetComponent<ZNetView>().GetZDO().Set(CreatorKey, player.GetPlayerID());
            var piece = spawnedVehicle.GetComponent<Piece>();
            if (piece) piece.SetCreator(player.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            return spawnedVehicle;
        }

        // A car with anyone seated in it, found by an attach point under its transform, is not
        // moved.
        foreach (var user in Player.GetAllPlayers())
            if (user.IsAttached() && user.GetAttachPoint() && user.GetAttachPoint().IsChildOf(spawnedVehicle.transform))
            { player.Message(MessageHud.MessageType.Center, "Vehicle is occupied"); return spawnedVehicle; }
        var vehicleNv = spawnedVehicle.GetComponent<ZNetView>();
        // Ownership is taken first, so this client's new position, rotation and zeroed velocity
        // are the values that sync. The position goes to both the body and the ZDO.
        vehicleNv.ClaimOwnership();
        var body = spawnedVehicle.GetComponent<Rigidbody>();
        body.position = pos; vehicleNv.GetZDO().SetPosition(pos);
        body.rotation = rot; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; body.WakeUp();
        return spawnedVehicle;
    }

    static GameObject FindOwnedVehicle(long creator)
    {
        // GetLong with no default is compared directly, so a car without the key only matches a
        // creator id equal to that default.
        foreach (var t in FindObjectsByType<VehicleTrunk>(FindObjectsSortMode.None))
        {
            var nv = t.GetComponent<ZNetView>();
            if (nv && nv.IsValid() && nv.GetZDO().GetLong(CreatorKey) == creator) return t.gameObject;
        }
        return null;
    }

    public bool Despawn()
    {
        var player = Player.m_localPlayer;
        if (!player || !ZNetScene.instance) return false;
        if (!spawnedVehicle) spawnedVehicle = FindOwnedVehicle(player.GetPlayerID());
        if (!spawnedVehicle) return false;

        // Storing is refused while any player is seated in the car, just as recall is.
        foreach (var user in Player.GetAllPlayers())
            if (user.IsAttached() && user.GetAttachPoint() && user.GetAttachPoint().IsChildOf(spawnedVehicle.transform))
            { player.Message(MessageHud.MessageType.Center, "Сначала все должны выйти из машины"); return false; }
        // The trunk contents are saved before the car is destroyed, and ownership is taken so this
        // client owns the networked object when it asks the scene to destroy it.
        var trunk = spawnedVehicle.GetComponent<VehicleTrunk>(); if (trunk) trunk.CloseAndPersist();
        spawnedVehicle.GetComponent<ZNetView>().ClaimOwnership();
        ZNetScene.instance.Destroy(spawnedVehicle);
        spawnedVehicle = null;
        return true;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class BalloonMovement
    {
        static void Prefix(Player __instance, ref Vector3 movedir, ref bool run, ref bool autoRun,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool crouch, ref bool dodge, bool jump)
        {
            // Only the local player seated in a balloon is affected. Any other attach point leaves
            // the controls untouched.
            if (__instance != Player.m_localPlayer || !__instance.IsAttached()) return;
            var flight = __instance.GetAttachPoint() ? __instance.GetAttachPoint().GetComponentInParent<BalloonFlight>() : null;
            if (!flight) return;
            // Only the rider in seat 0 steers. Their movement is replaced with zero while jump is
            // held or input is blocked.
            if (flight.AttachedSeat(__instance) == 0)
                flight.SetMovement(InputBlocked() || jump ? Vector3.zero : movedir);
            // Movement, running, auto-run, attacking, blocking, crouching and dodging are cleared
            // for every balloon seat, so riders cannot walk or fight from the basket.
            movedir = Vector3.zero;
            run = autoRun = false; __instance.m_autoRun = false;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = crouch = dodge = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class DriverMovementPatch
    {
        static void Prefix(Player __instance, ref Vector3 movedir, ref bool run, ref bool autoRun, bool jump)
        {
            if (__instance != Player.m_localPlayer || !__instance.IsAttached()) return;
            var vehicle = __instance.GetAttachPoint() ? __instance.GetAttachPoint().GetComponentInParent<RearWheelDrive>() : null;
            // Only the local driver's input goes to the car. Passengers keep their normal
            // controls.
            if (!vehicle || !vehicle.IsLocalDriver()) return;
            vehicle.SetMovementInput(InputBlocked() || jump ? Vector3.zero : movedir);
            movedir = Vector3.zero; run = autoRun = false; __instance.m_autoRun = false;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    static class RegisterVehicle
    {
        static void Prefix(ZNetScene __instance)
        {
            if (!VehiclePrefab) return;
            // An existing prefab with the same name but a different object counts as a conflict,
            // and the car is not added in that case.
            var existing = __instance.m_prefabs.Find(p => p && p.name == VehiclePrefab.name);
            if (existing && existing != VehiclePrefab)
            { instance.Logger.LogError("A different mod already registered prefab " + VehiclePrefab.name); return; }
            var impact = VehiclePrefab.GetComponent<ImpactEffect>();
            // The impact effect's prefabs are found by name in this scene's list. Names that are
            // not found are dropped, so the list may end up empty.
            if (impact) impact.m_hitEffect.m_effectPrefabs = new[] { "vfx_HitSparks" }
                .Select(name => __instance.m_prefabs.Find(p => p && p.name == name))
                .Where(p => p).Select(p => new EffectList.EffectData { m_prefab = p }).ToArray();
            // ZNetScene.Awake runs again for each new scene, so the prefab is added only when it
            // is not already present. RegisterBalloon guards the balloon in the same way.
            if (!existing) __instance.m_prefabs.Add(VehiclePrefab);
        }
    }

    [HarmonyPatch(typeof(Chair), nameof(Chair.Interact))]
    static class VehicleSeats
    {
        /// <summary>
        /// This is shared by all car seats, so after sitting anywhere in a car the player must wait
        /// 2 s before using any car seat again.
        /// </summary>
        static float lastSitTime = -10;
        static bool Prefix(Chair __instance, Humanoid human, bool hold, ref bool __result)
        {
            var vehicle = __instance.GetComponentInParent<RearWheelDrive>();
            if (!vehicle) return true;
            // For chairs inside a car, the original Interact is always skipped by returning false,
            // and the result is reported as false.
            __result = false;
            if (hold || !(human is Player player) || !__instance.m_attachPoint ||
                player.IsEncumbered() || Time.time - lastSitTime < 2f ||
                Vector3.Distance(player.transform.position, __instance.m_attachPoint.position) >= __instance.m_useDistance) return false;
            if (__instance.IsInUse()) { player.Message(MessageHud.MessageType.Center, "$msg_blocked"); return false; }
            var nv = vehicle.GetComponent<ZNetView>();
            if (!nv || !nv.IsValid()) return false;
            if (__instance.m_attachPoint.name == "attachpoint_driver")
            {
                // Only the creator may take the driver seat, and doing so makes them the owner of
                // the car's network object.
                if (nv.GetZDO().GetLong(CreatorKey) != player.GetPlayerID())
                { player.Message(MessageHud.MessageType.Center, "Only the player who spawned this vehicle can drive it"); return false; }
                nv.ClaimOwnership();
            }
            // The player is attached with the car as the parent object, using the chair's own
            // animation and detach offset.
            player.AttachStart(__instance.m_attachPoint, vehicle.gameObject, false, false, true, __instance.m_attachAnimation, __instance.m_detachOffset);
            lastSitTime = Time.time; return false;
        }
    }

    void OnDestroy()
    {
        // Patches are removed first, so they stop running before the templates they use are
        // destroyed.
        harmony.UnpatchAll(PluginId);
        if (templateRoot) Destroy(templateRoot);
        VehicleCollisionGeometry.Release();
        BalloonModel.Release();
        BalloonPrefab = null;
        // Unload(false) frees the bundle but keeps objects already loaded from it.
        if (bundle) bundle.Unload(false);
        VehiclePrefab = null;
        instance = null;
    }
}
