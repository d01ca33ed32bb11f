/*
 * Runs a ship-mounted machine gun that one player at a time can man, with the same component live
 * on every client. BuildPrefab assembles the parts and trigger before Start runs; Start then
 * places the gun on the roof, wires the game's inputs and, on the host, loads the saved round
 * count. The host owns the seat (gunner) and the real round count (hostAmmo): it answers mount,
 * dismount, shot and load messages with State broadcasts that every client applies in OnState. The
 * local gunner drives aim, fire rate, hitscan and heat in LateUpdate, counts rounds locally and
 * reports them in batches, while onlookers ease toward broadcast aim and replay the fire effects.
 * Instance is the shared static handle through which other code reaches the gun.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace M2Browning
{
    // The M2 mounted on the ship roof by the door, manned by one player at a time.
    public class M2Turret : MonoBehaviour
    {
        /// <summary>
        /// Passed as the hit-id argument on every enemy hit this gun deals, for big enemies and
        /// ordinary ones alike.
        /// </summary>
        public const int HitId = 50050;

        // muzzle position in the pitch frame
        public static readonly Vector3 MuzzleLocal = new Vector3(0f, 0.06f, 1.52f);
        /// <summary>
        /// Height of the yaw pivot above the mount root; BeginLocalGunner adds it to the muzzle
        /// height and EyeAboveBore to decide how low the gunner stands.
        /// </summary>
        public const float PivotHeight = 1.55f;
        const float EyeAboveBore = 0.3f;
        /// <summary>
        /// Pitch limits in degrees for the gunner's aim; positive is up because ApplyAim negates
        /// pitch for the X rotation.
        /// </summary>
        const float MinPitch = -35f;
        const float MaxPitch = 65f;
        /// <summary>
        /// ES3 key, stored in the current save file, that keeps the host's round count between
        /// sessions.
        /// </summary>
        const string SaveKey = "M2Browning_Ammo";

        /// <summary>
        /// Claimed in Awake and again in Start, and cleared in OnDestroy only while it still points
        /// at this object; IsLocalGunner reads it.
        /// </summary>
        public static M2Turret Instance { get; private set; }

        // Refs filled by BuildPrefab.
        public Transform yawPart, pitchPart, muzzle, manSpot;
        public MeshRenderer barrelRenderer;
        public AudioSource fireAudio, sfxAudio;
        public Light flashLight;
        public MeshRenderer flashRenderer;
        /// <summary>
        /// ManSpot trigger; Start hooks OnTriggerInteract to its onInteract event and UpdateTrigger
        /// rewrites its tips and interactable flag every frame.
        /// </summary>
        public InteractTrigger trigger;

        // ---------------- network state ----------------
        public int gunner = -1;       // player index, -1 = free
        /// <summary>
        /// Rounds as this client sees them: on the gunner it runs ahead of the host by the
        /// unflushed shots, elsewhere it mirrors the last State message.
        /// </summary>
        public int ammo;
        public float heat;             // 0..1
        /// <summary>
        /// Set when heat reaches 1 while firing and cleared in Update only once heat is back at 0,
        /// so firing stays blocked through the whole cool-down.
        /// </summary>
        public bool overheated;

        /// <summary>
        /// True while the fire loop, flash and heat build-up run on this client; changed only
        /// through SetFiringVisual.
        /// </summary>
        bool firingVisual;
        /// <summary>
        /// Angles in degrees in the mount's own frame; the gunner writes cur directly, onlookers
        /// lerp cur toward target, which Aim messages set.
        /// </summary>
        float curYaw, curPitch, targetYaw, targetPitch;
        /// <summary>
        /// Time of mounting; LateUpdate ignores the interact key for 0.4 s after it so the press
        /// that mounted you does not also dismount you.
        /// </summary>
        float mountedAt;
        /// <summary>
        /// Accumulators for fire rate, shot flushing, aim sends, HUD refresh, enemy noise, screen
        /// shake and onlooker tracers.
        /// </summary>
        float shotTimer, sendTimer, aimTimer, hudTimer, noiseTimer, shakeTimer, visualShotTimer;
        /// <summary>
        /// Rounds fired locally but not yet reported; FlushShots sends the count to the host and
        /// zeroes it.
        /// </summary>
        int pendingShots;
        /// <summary>
        /// Running round count on this client: every even value draws a tracer and, in debug mode,
        /// every tenth is logged.
        /// </summary>
        int shotCount;
        /// <summary>
        /// How far below the usual standing height the gunner is placed, 0 to 0.6 m, set once per
        /// mount.
        /// </summary>
        float feetDrop;
        InputAction fireAction, interactAction;
        /// <summary>
        /// Authoritative round count, meaningful only on the host; State messages carry it and
        /// HostSaveAmmo writes it.
        /// </summary>
        int hostAmmo;
        /// <summary>
        /// Host timer for the Sync broadcast sent every 2 s.
        /// </summary>
        float hostSyncTimer;
        /// <summary>
        /// First shared material of the barrel; UpdateVisuals drives its emission from heat.
        /// </summary>
        Material barrelMat;
        /// <summary>
        /// Static, so one tracer material is created lazily and then shared.
        /// </summary>
        static Material tracerMat;
        /// <summary>
        /// Tracer pool that grows to six line renderers and is then reused in turn, with tracerNext
        /// as the rotating index.
        /// </summary>
        readonly List<LineRenderer> tracers = new List<LineRenderer>();
        int tracerNext;
        /// <summary>
        /// Trigger box on the ManSpot, fetched lazily by UpdateTrigger and switched on only when
        /// the local player is in place to mount.
        /// </summary>
        BoxCollider spotBox;
        string lastHitName = "";
        /// <summary>
        /// When set along with the DebugKeys option, LateUpdate steers the gunner's view onto the
        /// nearest target each frame.
        /// </summary>
        public bool debugTrack;

        /// <summary>
        /// True only for the local player object while it is manning the gun; false with no
        /// instance or a null player.
        /// </summary>
        public static bool IsLocalGunner(PlayerControllerB p)
        {
            return Instance != null && Instance.localGunning && p != null && p == Net.Local;
        }

        // --- prefab construction ---
        public static GameObject BuildPrefab(GameObject root)
        {
            // Builds root (mount mesh) -> Yaw at PivotHeight -> Pitch (gun and barrel meshes) ->
            // Muzzle, so yaw turns everything above the mount and pitch tilts gun and muzzle
            // together.
            var t = root.AddComponent<M2Turret>();

            Mesh(root.transform, "Mount", ModAssets.Mount, Vector3.zero, false);
            t.yawPart = new GameObject("Yaw").transform;
            t.yawPart.SetParent(root.transform, false);
            t.yawPart.localPosition = new Vector3(0f, PivotHeight, 0f);

            t.pitchPart = new GameObject("Pitch").transform;
            t.pitchPart.SetParent(t.yawPart, false);
            Mesh(t.pitchPart, "Gun", ModAssets.Gun, Vector3.zero, false);
            // The barrel is the only part built with unique set; Start later reads its first
            // shared material and drives its emission.
            t.barrelRenderer = Mesh(t.pitchPart, "Barrel", ModAssets.Barrel, Vector3.zero, true);

            t.muzzle = new GameObject("Muzzle").transform;
            t.muzzle.SetParent(t.pitchPart, false);
            // MuzzleLocal is in the pitch frame, so the muzzle follows both yaw and pitch.
            t.muzzle.localPosition = MuzzleLocal;

            // --- fire effects ---
            t.flashLight = t.muzzle.gameObject.AddComponent<Light>();
            t.flashLight.type = LightType.Point;
            t.flashLight.color = new Color(1f, 0.72f, 0.35f);
            t.flashLight.range = 9f;
            // The flash light starts dark and disabled; UpdateVisuals flickers it only while
            // firingVisual is true.
            t.flashLight.intensity = 0f;
            t.flashLight.enabled = false;

            var flash = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The cube's collider is removed at once so the flash never blocks rays or players.
            Object.DestroyImmediate(flash.GetComponent<Collider>());
            flash.name = "Flash";
            flash.transform.SetParent(t.muzzle, false);
            // The flash sits slightly ahead of the muzzle and is stretched along the barrel axis.
            flash.transform.localPosition = new Vector3(0f, 0f, 0.12f);
            flash.transform.localScale = new Vector3(0.16f, 0.16f, 0.34f);
            t.flashRenderer = flash.GetComponent<MeshRenderer>();
            t.flashRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            t.flashRenderer.enabled = false;

            t.fireAudio = t.muzzle.gameObject.AddComponent<AudioSource>();
            // Gunfire stays audible out to 160 m, while clunks and hisses on the yaw part fade out
            // by 30 m.
            Setup3D(t.fireAudio, 4f, 160f);

            t.sfxAudio = t.yawPart.gameObject.AddComponent<AudioSource>();
            Setup3D(t.sfxAudio, 2f, 30f);


            // --- player trigger ---
            var ms = new GameObject("ManSpot");
            // Setting an undefined tag throws in Unity, so a failure is swallowed and the trigger
            // keeps its default tag.
            ms.layer = Content.LayerInteractable;
            try { ms.tag = "InteractTrigger"; } catch { }
            ms.transform.SetParent(root.transform, false);
            var col = ms.AddComponent<BoxCollider>();
            col.isTrigger = true;
            // The box covers the standing area by the door; UpdateTrigger enables it only when the
            // local player is close and looking up.
            col.size = new Vector3(2.6f, 1.8f, 1.4f);
            t.manSpot = ms.transform;

            // Any hand state may use the trigger; the player must hold for 0.5 s, and a 0.6 s
            // cooldown follows each use.
            var tr = ms.AddComponent<InteractTrigger>();
            tr.hoverTip = "Man the M2 : [E]";
            tr.disabledHoverTip = "M2 in use";
            tr.interactable = true;
            tr.oneHandedItemAllowed = true;
            tr.twoHandedItemAllowed = true;
            tr.interactCooldown = true;
            tr.cooldownTime = 0.6f;
            tr.timeToHold = 0.5f;
            tr.disableTriggerMesh = true;
            // Every event gets a fresh empty instance; only onInteract later receives a listener,
            // in Start.
            tr.onInteract = new InteractEvent();
            tr.onInteractEarly = new InteractEvent();
            tr.onInteractEarlyOtherClients = new InteractEvent();
            tr.onStopInteract = new InteractEvent();
            tr.onCancelAnimation = new InteractEvent();
            tr.holdingInteractEvent = new InteractEventFloat();
            t.trigger = tr;

            // A scan node on the yaw part labels the gun.
            Content.AddScanNode(t.yawPart, "M2 Browning", "Man it at the ship door", 0, 0, 0.6f);

            return root;
        }

        /// <summary>
        /// Adds a named child with a mesh filter and renderer at pos; with a null model it still
        /// returns a renderer, but with no mesh and no MaterialBinder.
        /// </summary>
        static MeshRenderer Mesh(Transform parent, string name, AlviriaModel model, Vector3 pos, bool unique)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            if (model != null)
            {
                mf.sharedMesh = model.Mesh;
                var mb = go.AddComponent<MaterialBinder>();
                mb.modelName = model.Name;
                mb.unique = unique;
            }
            return mr;
        }

        /// <summary>
        /// Makes a source fully 3D with linear roll-off from min to max metres and no doppler pitch
        /// shift; playOnAwake is off so sounds come only from explicit calls.
        /// </summary>
        static void Setup3D(AudioSource s, float min, float max)
        {
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = min;
            s.maxDistance = max;
            s.dopplerLevel = 0f;
        }

        // --- lifecycle ---

        void Awake()
        {
            // Claims Instance as soon as the object exists; Start claims it again once the prefab
            // parts are in place.
            var no = GetComponent<NetworkObject>();
            Instance = this;
            Plugin.Log.LogInfo($"M2 object created (host {Net.IsHost}, spawned {no != null && no.IsSpawned})");
        }

        // Start (not Awake) so BuildPrefab has run
        void Start()
        {
            Instance = this;
            // A failed placement is only logged, and the rest of Start still runs.
            try { Place(); } catch (System.Exception ex) { Plugin.Log.LogError("Could not place the M2: " + ex); }

            // Emission is switched on for the barrel material so the heat glow set in
            // UpdateVisuals shows up.
            barrelMat = barrelRenderer != null && barrelRenderer.sharedMaterials.Length > 0 ? barrelRenderer.sharedMaterials[0] : null;
            if (barrelMat != null) ModAssets.EnableEmission(barrelMat);
            if (flashRenderer != null) flashRenderer.sharedMaterial = ModAssets.EmissiveUnlit(new Color(1f, 0.75f, 0.3f), 60f);

            if (trigger != null)
            {
                if (trigger.onInteract == null) trigger.onInteract = new InteractEvent();
                // Adds the listener even if the event was missing, so an interaction always
                // reaches OnTriggerInteract.
                trigger.onInteract.AddListener(OnTriggerInteract);
                // borrow the terminal's hover icon
                var term = FindObjectOfType<Terminal>();
                var tref = term != null ? term.GetComponent<InteractTrigger>() : null;
                // The terminal's hover icon is used for both the enabled and disabled states; with
                // no terminal the icons are left as they are.
                if (tref != null) trigger.hoverIcon = trigger.disabledHoverIcon = tref.hoverIcon;
            }

            // The game's own fire/interact inputs
            var actions = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null
                ? IngamePlayerSettings.Instance.playerInput.actions : null;
            // The game's own actions are used, so rebinding fire or interact in its settings also
            // changes the gun's keys; if either is missing, firing or dismounting by key does
            // nothing.
            fireAction = actions?.FindAction("ActivateItem");
            interactAction = actions?.FindAction("Interact");
            if (fireAction == null || interactAction == null)
                Plugin.Log.LogError("Could not find the game's fire/interact inputs");

            // Only the host reads the save: it starts from the configured starting rounds, takes
            // the saved value when the key exists, then sends a Sync so every client's ammo
            // matches.
            if (Net.IsHost)
            {
                hostAmmo = ModConfig.StartingRounds.Value;
                try
                {
                    var save = GameNetworkManager.Instance.currentSaveFileName;
                    if (ES3.KeyExists(SaveKey, save)) hostAmmo = ES3.Load<int>(SaveKey, save, hostAmmo);
                }
                catch (System.Exception ex) { Plugin.Log.LogWarning("Could not read saved M2 ammo: " + ex.Message); }
                ammo = hostAmmo;
                HostBroadcast(StateReason.Sync);
            }

            Plugin.Log.LogInfo($"M2 ready on the roof (ammo {ammo})");
        }

        void OnDestroy()
        {
            // Passing null frees the player's movement without teleporting them.
            if (localGunning) ReleaseLocalPlayer(null);
            if (Instance == this) Instance = null;
        }

        // --- placing ---

        void Place()
        {
            // Parents the mount to the ship keeping its world pose, then builds a flat frame from
            // the ship's middle toward the door.
            var sor = StartOfRound.Instance;
            var ship = sor.elevatorTransform;
            var doorNode = sor.shipDoorNode;

            transform.SetParent(ship, worldPositionStays: true);
            Vector3 toDoor = doorNode.position - sor.middleOfShipNode.position;
            toDoor.y = 0f;
            // back points out the door; with the door node 5 m along +x from the middle, back is
            // (1,0,0) and right = Cross(up, back) = (0,0,-1). Nodes that nearly coincide fall back
            // to -ship.forward.
            Vector3 back = toDoor.sqrMagnitude > 0.01f ? toDoor.normalized : -ship.forward;
            Vector3 right = Vector3.Cross(Vector3.up, back);

            Vector3 o = ModConfig.V3(ModConfig.MountOffset.Value); // x = right, y = up, z = out the door
            // Starts MountInset metres inside the door node, then moves o.x along right and o.z
            // outward; o.y is applied afterwards as height above the found roof.
            Vector3 guess = doorNode.position - back * ModConfig.MountInset.Value + right * o.x + back * o.z;

            // Find the roof with a downward ray; fall back to a fixed height above the door node
            if (Physics.Raycast(guess + Vector3.up * 15f, Vector3.down, out RaycastHit rh, 30f, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                && rh.point.y > doorNode.position.y + 1.2f)
            {
                // The ray runs from 15 m above the guess to 15 m below it, ignoring triggers; a
                // hit counts as roof only if it is over 1.2 m above the door node, which rejects
                // floor and ground.
                transform.position = rh.point + Vector3.up * o.y;
            }
            else
            {
                // With no usable hit the mount sits 3.4 m above the door node plus o.y.
                transform.position = new Vector3(guess.x, doorNode.position.y + 3.4f, guess.z) + Vector3.up * o.y;
                // rh keeps its default when the ray misses, hence the null-conditional collider
                // name.
                Plugin.Log.LogWarning($"Roof not found by raycast (hit {rh.collider?.name} at {rh.point}); using a fixed height");
            }
            transform.rotation = Quaternion.LookRotation(back, Vector3.up); // default aim = straight out the door

            // the man-spot sits by the door node
            Vector3 t = ModConfig.V3(ModConfig.TriggerOffset.Value);
            // The man spot uses the same right/up/back frame but is anchored to the door node, not
            // the roof, so players can reach it from the ground.
            manSpot.position = doorNode.position + right * t.x + Vector3.up * t.y + back * t.z;
            manSpot.rotation = transform.rotation;

            Plugin.Log.LogInfo($"M2 placed: roof {transform.position} (door node {doorNode.position}, roof hit {rh.collider?.name}), man spot {manSpot.position}");
        }

        // --- interactions ---

        void OnTriggerInteract(PlayerControllerB p)
        {
            // Only the client whose own player interacted acts; the host then decides.
            if (p == null || p != Net.Local) return;
            var held = p.currentlyHeldObjectServer;
            // Holding an ammo can turns the interaction into a reload instead of a mount.
            if (held is AmmoCanItem)
            {
                // The full check uses this client's ammo, which may lag the host slightly; the
                // host clamps at MaxRounds anyway.
                if (ammo >= ModConfig.MaxRounds.Value)
                {
                    HUDManager.Instance.DisplayTip("M2 full", $"It already holds {ammo} rounds.");
                    return;
                }
                // The can's id is read before it is removed. A can in a slot is destroyed and
                // synced; otherwise it is dropped, and its id is sent so the host can despawn it.
                ulong dropId = held.NetworkObjectId;
                int slot = System.Array.IndexOf(p.ItemSlots, held);
                if (slot >= 0) p.DestroyItemInSlotAndSync(slot);
                else p.DiscardHeldObject();
                // LoadAmmo carries the player index, then the id of a dropped can to despawn,
                // where 0 means none.
                var w = Net.Begin(Op.LoadAmmo);
                int who = Net.PlayerIndex(p);
                w.WriteValueSafe(in who);
                ulong dropCanId = slot >= 0 ? 0UL : dropId;  // already despawned, nothing left to find in the scene
                w.WriteValueSafe(in dropCanId);
                Net.SendToHost(w);
            }
            else if (CanMountNow(p))
            {
                // The client only asks; the seat is given only when the host's State broadcast
                // names this player.
                var w = Net.Begin(Op.MountRequest);
                int who = Net.PlayerIndex(p);
                w.WriteValueSafe(in who);
                Net.SendToHost(w);
            }
        }

        /// <summary>
        /// Mounting is allowed only for a living, controlled player while the ship is landed, not
        /// leaving and not in the ship phase; a null player fails.
        /// </summary>
        static bool CanMountNow(PlayerControllerB p)
        {
            var sor = StartOfRound.Instance;
            return p != null && !p.isPlayerDead && p.isPlayerControlled
                && sor.shipHasLanded && !sor.shipIsLeaving && !sor.inShipPhase;
        }

        /// <summary>
        /// Called every frame from Update on all clients; sets the trigger box, the interactable
        /// flag and the tips for the local player.
        /// </summary>
        void UpdateTrigger()
        {
            if (trigger == null) return;
            var local = Net.Local;

            // Only open the ManSpot cube while you are near the door and looking up at the gun.
            if (spotBox == null) spotBox = manSpot.GetComponent<BoxCollider>();
            if (spotBox != null)
            {
                // Open only for a living local player who is not already gunning and stands within
                // 4.5 m of the door node, looking up with camera forward y above 0.2, about 11.5
                // degrees.
                bool atGun = local != null && !local.isPlayerDead && !localGunning
                    && Vector3.Distance(local.transform.position, StartOfRound.Instance.shipDoorNode.position) < 4.5f;
                spotBox.enabled = atGun && local.gameplayCamera.transform.forward.y > 0.2f;
            }

            bool landed = StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving;
            // A held ammo can takes priority over every other state, even before landing; the full
            // check happens in OnTriggerInteract.
            if (local != null && local.currentlyHeldObjectServer is AmmoCanItem)
            {
                trigger.interactable = true;
                trigger.hoverTip = $"Load ammo can ({ammo} rds) : [E]";
            }
            else if (!landed)
            {
                trigger.interactable = false;
                trigger.disabledHoverTip = "M2 (land first)";
            }
            else if (gunner >= 0 && gunner != Net.PlayerIndex(local))
            {
                trigger.interactable = false;
                trigger.disabledHoverTip = "M2 in use";
            }
            else
            {
                // The gunner's own trigger is disabled, since dismounting goes through the
                // interact key in LateUpdate.
                trigger.interactable = !localGunning;
                trigger.hoverTip = ammo > 0 ? $"Man the M2 ({ammo} rds) : [E]" : "Man the M2 (no ammo) : [E]";
            }
        }

        // --- host side: roster + ammo ---

        public void HostOnMountRequest(int p)
        {
            // Grants the seat when the requester may mount and the seat is free, already theirs,
            // or held by a player who is no longer controlled or alive. A refusal still sends a
            // Sync so the requester's view is refreshed.
            var who = Net.Player(p);
            bool free = gunner < 0 || gunner == p || !GunnerValid(Net.Player(gunner));
            if (CanMountNow(who) && free)
            {
                gunner = p;
                // Mounted is the reason that makes the named client call BeginLocalGunner in
                // OnState.
                HostBroadcast(StateReason.Mounted);
                return;
            }
            HostBroadcast(StateReason.Sync);
        }

        public void HostOnDismount(int p)
        {
            // Ignores a dismount from anyone but the current gunner, such as one arriving after
            // the seat was handed on.
            if (gunner != p) return;
            gunner = -1;
            // Clears the host's own firing state so its heat starts cooling.
            firingVisual = false;
            HostBroadcast(StateReason.Dismounted);
        }

        public void HostOnShots(int n)
        {
            // Counts of zero or less are ignored.
            if (n <= 0) return;
            if (ModConfig.DebugKeys.Value)
                Plugin.Log.LogInfo($"[debug] host: gunner {gunner} fired {n} rounds");
            // Clamps at zero. Only running dry broadcasts at once, e.g. 3 left and 5 reported
            // gives 0 and an Ammo message; smaller drops reach clients through the 2 s Sync.
            hostAmmo = Mathf.Max(0, hostAmmo - n);
            if (hostAmmo == 0) HostBroadcast(StateReason.Ammo); // let the shooter know they are out
        }

        public void HostOnLoadAmmo(int p, ulong dropCanId)
        {
            // A non-zero id names a can the client dropped; it is despawned after a short wait.
            if (dropCanId != 0) Runner.Run(DespawnDroppedCan(dropCanId)); // let the client's drop land first
            // Adds a can's rounds up to the cap, e.g. with a cap of 500, 450 rounds plus a
            // 100-round can gives 500.
            hostAmmo = Mathf.Min(ModConfig.MaxRounds.Value, hostAmmo + ModConfig.RoundsPerCan.Value);
            Plugin.Log.LogInfo($"Player {p} loaded an ammo can: {hostAmmo} rounds");
            HostBroadcast(StateReason.Loaded);
        }

        static IEnumerator DespawnDroppedCan(ulong id)
        {
            // Waits 0.6 s, then despawns only if the can is still spawned and nobody has picked it
            // up in the meantime.
            yield return new WaitForSeconds(0.6f);
            var can = Net.Find<AmmoCanItem>(id);
            if (can != null && can.playerHeldBy == null && can.NetworkObject.IsSpawned)
                can.NetworkObject.Despawn(true);
        }

        void HostBroadcast(StateReason reason)
        {
            // Writes gunner, ammo, heat, overheated and the reason as a byte, the same order as
            // OnState's parameters.
            var w = Net.Begin(Op.State);
            w.WriteValueSafe(in gunner);
            w.WriteValueSafe(in hostAmmo);
            w.WriteValueSafe(in heat);
            w.WriteValueSafe(in overheated);
            byte r = (byte)reason;
            w.WriteValueSafe(in r);
            Net.SendToAll(w);
        }

        /// <summary>
        /// A gunner counts as valid only while non-null, controlled and alive.
        /// </summary>
        static bool GunnerValid(PlayerControllerB p) => p != null && p.isPlayerControlled && !p.isPlayerDead;

        public void HostSaveAmmo()
        {
            // Writes the host count into the current save file; a failure is only logged.
            try { ES3.Save(SaveKey, hostAmmo, GameNetworkManager.Instance.currentSaveFileName); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Could not save M2 ammo: " + e.Message); }
        }

        /// <summary>
        /// The local gunner is put inside the ship, and the host frees the seat and tells everyone.
        /// </summary>
        public void OnShipLeaving()
        {
            if (localGunning) ReleaseLocalPlayer(intoShip: true);
            if (Net.IsHost && gunner >= 0)
            {
                gunner = -1;
                HostBroadcast(StateReason.Dismounted);
            }
        }

        // --- everyone: messages ---

        public void OnState(int newGunner, int hostAmmo, float hostHeat, bool hostOverheated, StateReason reason)
        {
            var localIndex = Net.PlayerIndex(Net.Local);
            gunner = newGunner;
            // On the gunner, Loaded and Mounted take the host count minus unflushed shots, e.g.
            // 120 with 7 pending gives 113; any other reason can only lower the count, so an older
            // Sync never adds rounds back.
            if (localGunning)
            {
                // Don't fight our own shot messages: ammo can only be less than the host knows while we hold unflushed shots
                ammo = (reason == StateReason.Loaded || reason == StateReason.Mounted)
                    ? Mathf.Max(0, hostAmmo - pendingShots)
                    : Mathf.Min(ammo, hostAmmo);
                // The gunner hears the load clunk too, as its own reload lands.
                if (reason == StateReason.Loaded) PlaySfx(ModAssets.Clunk, 0.8f);
            }
            else
            {
                // Onlookers take the host count as is.
                ammo = hostAmmo;
                // while the gun fires, heat is simulated locally
                if (!firingVisual) { heat = hostHeat; overheated = hostOverheated; }
                if (reason == StateReason.Loaded) PlaySfx(ModAssets.Clunk, 0.8f);
            }

            // A free seat stops fire effects everywhere.
            if (gunner < 0) { SetFiringVisual(false); }

            // Mounting starts only on a Mounted message naming this client, so a Sync still
            // listing us after we left does not pull us back on.
            if (gunner == localIndex && localIndex >= 0 && !localGunning && reason == StateReason.Mounted)
                BeginLocalGunner();
            else if (localGunning && gunner != localIndex)
                ReleaseLocalPlayer(null); // stripped off (died or the host let go)
        }

        public void OnAim(float yaw, float pitch)
        {
            if (localGunning) return; // we drive it ourselves
            targetYaw = yaw;
            targetPitch = pitch;
        }

        /// <summary>
        /// Onlookers mirror the gunner's fire state; a stop arriving with heat at least 0.99 marks
        /// the gun overheated.
        /// </summary>
        public void OnFire(bool on, float syncedHeat)
        {
            if (localGunning) return;
            heat = syncedHeat;
            overheated = !on && syncedHeat >= 0.99f;
            if (overheated) PlaySfx(ModAssets.Hiss, 1f);
            SetFiringVisual(on);
        }

        /// <summary>
        /// Broadcast to all, but only the targeted, living local player takes the damage, pushed
        /// along the shot direction times 25.
        /// </summary>
        public static void OnHitPlayer(int target, int damage, Vector3 dir)
        {
            var local = Net.Local;
            if (local == null || Net.PlayerIndex(local) != target || local.isPlayerDead) return;
            local.DamagePlayer(damage, true, true, CauseOfDeath.Gunshots, 0, false, dir * 25f);
        }

        // --- gunner control ---

        bool localGunning, localFiring;
        /// <summary>
        /// Start far outside the pitch range, so the first aim check ever made always sends.
        /// </summary>
        float lastSentYaw = 999f, lastSentPitch = 999f;

        /// <summary>
        /// Takes over the local player: resets the fire timer and aim, lowers and teleports them
        /// behind the gun, and locks movement until ReleaseLocalPlayer.
        /// </summary>
        void BeginLocalGunner()
        {
            var me = Net.Local;
            if (me == null) return;
            localGunning = true;
            localFiring = false;
            mountedAt = Time.time;
            shotTimer = 1f / Mathf.Max(1f, ModConfig.RoundsPerSecond.Value); // first shot the moment you fire
            pendingShots = 0;
            // Aim resets to straight along the mount's forward, out the door.
            curYaw = targetYaw = 0f;
            curPitch = targetPitch = 0f;
            // Stand the gunner low enough that the eye sits just above the bore.
            var drop = me.gameplayCamera.transform.position.y - me.transform.position.y;
            // Example: eye 2.3 m above the feet gives 2.3 - (1.55 + 0.06 + 0.3) = 0.39 m lower; an
            // eye below 1.91 m gives 0.
            feetDrop = Mathf.Clamp(drop - (PivotHeight + MuzzleLocal.y + EyeAboveBore), 0f, 0.6f);
            Plugin.Log.LogInfo($"Gunner eye height {drop:F2} m, standing {feetDrop:F2} m low");
            // Places the player behind the gun at yaw 0; LateUpdate repositions them every frame
            // after this.
            me.TeleportPlayer(GunnerFeet(0f));
            me.inSpecialInteractAnimation = true; // nothing local moves you while this holds
            me.disableMoveInput = true;
            PlaySfx(ModAssets.Clunk, 1f);
            UpdateHud(true);
            Plugin.Log.LogInfo("You are on the M2");
        }

        /// <summary>
        /// Frees the local player. intoShip null leaves them in place, true moves them to the
        /// middle of the ship, false to the ground outside the door; a dead player is never moved.
        /// </summary>
        void ReleaseLocalPlayer(bool? intoShip)
        {
            var me = Net.Local;
            bool wasFiring = localFiring;
            localGunning = false;
            localFiring = false;
            // The stop message goes out before flushing so onlookers end the effects even when no
            // rounds are pending.
            if (wasFiring) { SetFiringVisual(false); SendFire(false); }
            // Reports every round still held locally so the host count is complete.
            FlushShots();
            if (me != null)
            {
                me.inSpecialInteractAnimation = false;
                me.disableMoveInput = false;
                // Fall gravity is reset after LateUpdate spent the mount zeroing the fall values.
                me.ResetFallGravity();
                if (intoShip.HasValue && !me.isPlayerDead)
                    me.TeleportPlayer(intoShip.Value ? StartOfRound.Instance.middleOfShipNode.position : GroundOutsideDoor());
            }
            if (HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
        }

        /// <summary>
        /// Reads the index before release, then tells the host; the host's Dismounted broadcast
        /// frees the seat for everyone.
        /// </summary>
        void LeaveGun(bool intoShip)
        {
            var localIndex = Net.PlayerIndex(Net.Local);
            ReleaseLocalPlayer(intoShip);
            var w = Net.Begin(Op.Dismount);
            w.WriteValueSafe(in localIndex);
            Net.SendToHost(w);
        }

        /// <summary>
        /// The feet sit GunnerDistance metres behind the mount along the current aim, 0.05 m up
        /// less feetDrop, so the body circles the pivot as yaw changes.
        /// </summary>
        Vector3 GunnerFeet(float yaw)
        {
            var dir = transform.rotation * Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            return transform.position - dir * ModConfig.GunnerDistance.Value + Vector3.up * (0.05f - feetDrop);
        }

        /// <summary>
        /// Finds the ground 1.8 m out from the door node with a ray from 2 m above reaching 8 m
        /// down, returning 0.1 m above the hit, or the raw spot when nothing is hit.
        /// </summary>
        Vector3 GroundOutsideDoor()
        {
            var sor = StartOfRound.Instance;
            var outside = transform.forward; // the mount faces out the door
            Vector3 spot = sor.shipDoorNode.position + outside * 1.8f;
            if (Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out var rh, 8f, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                return rh.point + Vector3.up * 0.1f;
            return spot;
        }

        // --- Update: ticks everywhere; the gunner's LateUpdate owns their own look ---

        void Update()
        {
            // Runs on every client, gunner included; the gunner's aim and firing live in
            // LateUpdate.
            float dt = Time.deltaTime;
            // A rate below 1 round per second is raised to 1, so the interval never exceeds 1 s.
            float rps = Mathf.Max(1f, ModConfig.RoundsPerSecond.Value);

            // Heat rises linearly while the fire effects run and falls otherwise, each over at
            // least 0.5 s; with 5 s to overheat, every 0.1 s adds 0.02.
            if (firingVisual)
                heat += dt / Mathf.Max(0.5f, ModConfig.SecondsToOverheat.Value);
            else
                heat -= dt / Mathf.Max(0.5f, ModConfig.SecondsToCool.Value);
            heat = Mathf.Clamp01(heat);
            // overheated clears only at zero heat, not as soon as heat dips below 1.
            if (heat <= 0f) overheated = false;

            if (!localGunning)
            {
                // LerpAngle takes the short way around for yaw; at a rate of 14 per second the
                // barrel settles within a fraction of a second.
                curYaw = Mathf.LerpAngle(curYaw, targetYaw, dt * 14f);
                curPitch = Mathf.Lerp(curPitch, targetPitch, dt * 14f);
                ApplyAim();

                // Onlookers draw a tracer every other round
                if (firingVisual)
                {
                    // Accumulates rounds at the fire rate, e.g. 10 per second with dt 0.25 gives
                    // two rounds and 0.05 s carried over; a tracer on every even round matches the
                    // gunner's rate.
                    visualShotTimer += dt;
                    while (visualShotTimer >= 1f / rps)
                    {
                        visualShotTimer -= 1f / rps;
                        if (++shotCount % 2 == 0) VisualTracer(pitchPart.forward);
                    }
                }
            }

            UpdateVisuals(dt);
            UpdateTrigger();

            if (Net.IsHost)
            {
                // The host drops a gunner who died, lost control or is on a ship that is leaving.
                if (gunner >= 0 && (!GunnerValid(Net.Player(gunner)) || StartOfRound.Instance.shipIsLeaving))
                {
                    gunner = -1;
                    HostBroadcast(StateReason.Dismounted);
                }
                hostSyncTimer += dt;
                // The 2 s Sync carries ammo drops that did not broadcast by themselves.
                if (hostSyncTimer > 2f) { hostSyncTimer = 0f; HostBroadcast(StateReason.Sync); }
            }
        }

        /// <summary>
        /// Runs after every Update, so the aim read from the camera and the forced body position
        /// are this frame's final values.
        /// </summary>
        void LateUpdate()
        {
            if (!localGunning) return;

            var me = Net.Local;
            var sor = StartOfRound.Instance;
            // A dead or uncontrolled gunner leaves without a teleport; a leaving or not-landed
            // ship puts them inside.
            if (me == null || me.isPlayerDead || !me.isPlayerControlled)
            {
                LeaveGun(false);
                return;
            }
            if (sor.shipIsLeaving || !sor.shipHasLanded)
            {
                LeaveGun(true);
                return;
            }
            bool menuOpen = (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen) || me.isTypingChat;
            // The interact key dismounts unless a menu or chat is open or the mount is under 0.4 s
            // old.
            if (!menuOpen && interactAction != null && interactAction.WasPressedThisFrame() && Time.time - mountedAt > 0.4f)
            {
                LeaveGun(false);
                return;
            }

            float dt = Time.deltaTime;
            // Debug tracking moves the camera first, so the aim below follows it this frame.
            if (debugTrack && ModConfig.DebugKeys.Value) DebugTrackTarget();
            // --- look: your camera direction -> the mount, in its own frame ---
            var local = transform.InverseTransformDirection(me.gameplayCamera.transform.forward);
            curYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            curPitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, MinPitch, MaxPitch);
            ApplyAim();

            // --- body lock: standing behind the gun, feet planted ---
            me.inSpecialInteractAnimation = true;
            me.disableMoveInput = true;
            me.transform.position = GunnerFeet(curYaw);
            me.fallValue = 0f;
            me.fallValueUncapped = 0f;

            // Aim goes out at most every 0.05 s and only after a change of more than 0.3 degrees;
            // DeltaAngle handles yaw wrap.
            aimTimer += dt;
            if (aimTimer > 0.05f && (Mathf.Abs(Mathf.DeltaAngle(curYaw, lastSentYaw)) > 0.3f || Mathf.Abs(curPitch - lastSentPitch) > 0.3f))
            {
                aimTimer = 0f;
                lastSentYaw = curYaw;
                lastSentPitch = curPitch;
                var w = Net.Begin(Op.Aim);
                w.WriteValueSafe(in curYaw);
                w.WriteValueSafe(in curPitch);
                Net.Broadcast(w);
            }

            // --- trigger ---
            float interval = 1f / Mathf.Max(1f, ModConfig.RoundsPerSecond.Value);
            // The trigger is ignored while a menu or chat is open.
            bool wantFire = !menuOpen && fireAction != null && fireAction.IsPressed();

            // Overheat blocks firing until heat has cooled to zero.
            if (wantFire && overheated)
            {
                if (localFiring) StopLocalFire();
            }
            else if (wantFire && ammo <= 0)
            {
                if (localFiring) StopLocalFire();
                // The dry click sounds only on the press frame, not for every held frame.
                if (fireAction.WasPressedThisFrame())
                    PlaySfx(ModAssets.DryClick, 1f);
            }
            else if (wantFire)
            {
                // The first firing frame starts the effects and tells onlookers.
                if (!localFiring)
                {
                    localFiring = true;
                    SetFiringVisual(true);
                    SendFire(true);
                }
                // A long frame can fire several rounds, e.g. interval 0.1 with the timer at 0.1
                // and dt 0.25 gives 0.35 and three rounds; firing stops when ammo runs out.
                shotTimer += dt;
                while (shotTimer >= interval && ammo > 0)
                {
                    shotTimer -= interval;
                    FireOneShot(me);
                }
                // Heat is checked after this frame's rounds, so the round that tips it over is
                // still fired.
                if (heat >= 1f)
                {
                    overheated = true;
                    StopLocalFire();
                    PlaySfx(ModAssets.Hiss, 1f);
                    HUDManager.Instance.DisplayTip("M2 OVERHEATED", "Let go of the trigger and let the barrel cool down.", true);
                }
                else if (ammo <= 0)
                {
                    StopLocalFire();
                    PlaySfx(ModAssets.DryClick, 1f);
                    HUDManager.Instance.DisplayTip("M2 out of ammo", "Load an ammo can at the ship door.", true);
                }
                // Every 0.4 s of firing makes a noise at the muzzle with a 60 m radius.
                noiseTimer += dt;
                if (noiseTimer > 0.4f)
                {
                    noiseTimer = 0f;
                    RoundManager.Instance.PlayAudibleNoise(muzzle.position, 60f, 1f);
                }
                shakeTimer += dt;
                if (shakeTimer > 0.22f)
                {
                    shakeTimer = 0f;
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
                }
            }
            else if (localFiring)
            {
                StopLocalFire();
            }
            if (!localFiring)
                shotTimer = Mathf.Min(shotTimer + dt, interval); // squeezing gets the next round on the very frame

            // --- periodic syncs ---
            sendTimer += dt;
            // Rounds go to the host in batches every 0.25 s, and also whenever firing stops.
            if (sendTimer > 0.25f)
            {
                sendTimer = 0f;
                FlushShots();
            }
            hudTimer += dt;
            // HUD refreshes every 0.15 s.
            if (hudTimer > 0.15f)
            {
                hudTimer = 0f;
                UpdateHud(false);
            }
        }

        /// <summary>
        /// Clears local firing, stops the effects, tells onlookers with the current heat and
        /// reports pending rounds, in that order.
        /// </summary>
        void StopLocalFire()
        {
            localFiring = false;
            SetFiringVisual(false);
            SendFire(false);
            FlushShots();
        }

        void SendFire(bool on)
        {
            var w = Net.Begin(Op.Fire);
            w.WriteValueSafe(in on);
            // Sends 1 when overheated so OnFire's 0.99 check marks onlookers overheated too.
            float h = overheated ? 1f : heat;
            w.WriteValueSafe(in h);
            Net.Broadcast(w);
        }

        void FlushShots()
        {
            if (pendingShots <= 0) return;
            var w = Net.Begin(Op.Shots);
            w.WriteValueSafe(in pendingShots);
            // The count is written before it is zeroed, so the message holds the full batch.
            pendingShots = 0;
            Net.SendToHost(w);
        }

        void UpdateHud(bool force)
        {
            if (HUDManager.Instance == null) return;
            // Heat shows as ten bars, e.g. heat 0.46 rounds to 5, giving #####-----; overheat
            // replaces the bars with text.
            int bars = Mathf.RoundToInt(heat * 10f);
            string barsStr = overheated ? "OVERHEATED" : new string('#', bars) + new string('-', 10 - bars);
            HUDManager.Instance.ChangeControlTipMultiple(
                new[] { "Fire : [LMB]", "Get off : [E]", $"Ammo : {ammo}", "Heat : " + barsStr }, false);
        }

        // --- shooting: one hitscan per scheduled round ---

        static readonly RaycastHit[] hitBuffer = new RaycastHit[48];

        void FireOneShot(PlayerControllerB shooter)
        {
            // Ammo drops locally at once; the host learns of the round through pendingShots.
            ammo--;
            pendingShots++;
            shotCount++;

            // The ray starts at the shooter's camera, not the muzzle, and its direction is the
            // gun's forward with spread applied.
            var cam = shooter.gameplayCamera.transform.position;
            // A random point in the unit circle scaled by Spread degrees: x turns around the gun's
            // up axis, y around its right axis.
            var sp = Random.insideUnitCircle * ModConfig.Spread.Value;
            var dir = (Quaternion.AngleAxis(sp.x, pitchPart.up) * Quaternion.AngleAxis(sp.y, pitchPart.right) * pitchPart.forward).normalized;

            float range = ModConfig.Range.Value;
            // Adds layers 19 and 3 to the game's collision mask; 3 is the player layer checked
            // below.
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << 19) | (1 << 3);
            // Triggers are included; the loop lets them pass unless they belong to an enemy or a
            // player.
            int count = Physics.RaycastNonAlloc(cam, dir, hitBuffer, range, mask, QueryTriggerInteraction.Collide);
            var end = cam + dir * range;
            bool hitSomething = false;
            // Results are sorted by distance, so the nearest blocking collider decides the hit.
            foreach (var h in hitBuffer.Take(count).Where(h => h.collider != null).OrderBy(h => h.distance))
            {
                // The shooter's own colliders never stop the shot.
                if (h.collider.transform.IsChildOf(shooter.transform)) continue;

                var det = h.collider.GetComponent<EnemyAICollisionDetect>();
                lastHitName = h.collider.name;
                if (det != null && det.mainScript != null)
                {
                    lastHitName = det.mainScript.enemyType.enemyName;
                    if (det.mainScript.isEnemyDead) continue;   // already-dead bodies: let the shot through
                    HitEnemy(det, dir, shooter);
                    end = h.point;
                    hitSomething = true;
                    break;
                }

                var pl = h.collider.GetComponentInParent<PlayerControllerB>();
                if (pl != null && pl != shooter && h.collider.gameObject.layer == 3) // 3 = Player
                {
                    // Players who are dead or uncontrolled, or any player while friendly fire is
                    // off, let the shot through.
                    if (!pl.isPlayerControlled || pl.isPlayerDead || !ModConfig.FriendlyFire.Value) continue;
                    // Player damage travels as a broadcast of index, damage and direction, applied
                    // by the target's own client in OnHitPlayer.
                    var w = Net.Begin(Op.HitPlayer);
                    int idx = Net.PlayerIndex(pl); int dmg = ModConfig.PlayerDamagePerBullet.Value;
                    w.WriteValueSafe(in idx); w.WriteValueSafe(in dmg); w.WriteValueSafe(in dir);
                    Net.Broadcast(w);
                    end = h.point;
                    hitSomething = true;
                    break;
                }

                // walls and floors stop the shot; triggers do not
                if (!h.collider.isTrigger)
                {
                    end = h.point;
                    hitSomething = true;
                    break;
                }
            }

            // Debug log of every tenth round's hit.
            if (ModConfig.DebugKeys.Value && shotCount % 10 == 0)
                Plugin.Log.LogInfo($"[debug] shot {shotCount}: hit {(hitSomething ? lastHitName : "nothing")} at {end}");

            // Even rounds draw a tracer from the muzzle to the hit point or to full range.
            if (shotCount % 2 == 0) Tracer(muzzle.position, end);
            if (hitSomething) Runner.Run(ImpactFlash(end));
        }

        // Debug: aim gun and camera square at whatever big enemy is closest (else the nearest player)
        void DebugTrackTarget()
        {
            // Picks the nearest living big enemy, else the nearest other living player, aiming 1.2
            // m above their feet.
            var me = Net.Local;
            var target = FindObjectsOfType<EnemyAI>()
                .Where(e => e != null && !e.isEnemyDead && BigGame.IsBig(e))
                .OrderBy(e => Vector3.Distance(e.transform.position, me.transform.position))
                .FirstOrDefault();
            if (target == null)
            {
                var pl = StartOfRound.Instance.allPlayerScripts
                    .Where(p => p != null && p != me && p.isPlayerControlled && !p.isPlayerDead)
                    .OrderBy(p => Vector3.Distance(p.transform.position, me.transform.position))
                    .FirstOrDefault();
                if (pl != null) DebugAimAt(pl.transform.position + Vector3.up * 1.2f, false);
                return;
            }
            // Aims at the centre of the enemy's hit collider, or 3 m above its origin when it has
            // none.
            var det = target.GetComponentInChildren<EnemyAICollisionDetect>();
            var col = det?.GetComponent<Collider>();
            DebugAimAt(col != null ? col.bounds.center : target.transform.position + Vector3.up * 3f, false);
        }

        // Debug: snap the gunner's body and camera onto a world point
        public void DebugAimAt(Vector3 target, bool log = true)
        {
            // Points the gunner's body yaw and camera pitch at a world point, so LateUpdate then
            // aims the gun there.
            var me = Net.Local;
            if (!localGunning || me == null) return;
            var d = target - me.gameplayCamera.transform.position;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // Pitch is negated because a positive camera X angle looks down in Unity.
            float pitch = -Mathf.Asin(Mathf.Clamp(d.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            me.thisPlayerBody.rotation = Quaternion.Euler(0f, yaw, 0f);
            // cameraUp is set through Traverse alongside the camera angles.
            Traverse.Create(me).Field("cameraUp").SetValue(pitch);
            var euler = me.gameplayCamera.transform.localEulerAngles;
            me.gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0f, euler.z);
            if (log) Plugin.Log.LogInfo($"[debug] aiming at {target} (yaw {yaw:F0}, pitch {pitch:F0})");
        }

        void HitEnemy(EnemyAICollisionDetect det, Vector3 dir, PlayerControllerB shooter)
        {
            // Big enemies take a zero-damage local hit plus a BigHit of 1 sent to the host; all
            // others take the configured damage directly through IHittable.
            var e = det.mainScript;
            if (BigGame.IsBig(e))
            {
                e.HitEnemyOnLocalClient(0, dir, shooter, true, HitId);
                var w = Net.Begin(Op.BigHit);
                ulong id = e.NetworkObjectId; int dmg = 1;
                w.WriteValueSafe(in id); w.WriteValueSafe(in dmg);
                Net.SendToHost(w);
            }
            else
            {
                ((IHittable)det).Hit(ModConfig.EnemyDamagePerBullet.Value, dir, shooter, true, HitId);
            }
        }

        // --- visuals ---

        void ApplyAim()
        {
            // Yaw turns the yaw part about Y; pitch is negated because a positive X rotation tips
            // forward down, so positive pitch raises the barrel.
            yawPart.localRotation = Quaternion.Euler(0f, curYaw, 0f);
            pitchPart.localRotation = Quaternion.Euler(-curPitch, 0f, 0f);
        }

        void SetFiringVisual(bool on)
        {
            // Repeated calls with the same state do nothing; each change resets the onlooker round
            // timer.
            if (firingVisual == on) return;
            firingVisual = on;
            visualShotTimer = 0f;
            if (on)
            {
                // The fire loop restarts from the beginning each time firing starts, at the
                // configured volume.
                if (ModAssets.FireLoop != null)
                {
                    fireAudio.clip = ModAssets.FireLoop;
                    fireAudio.loop = true;
                    fireAudio.volume = ModConfig.FireVolume.Value;
                    fireAudio.time = 0f;
                    fireAudio.Play();
                }
            }
            else
            {
                // Stopping ends the loop, plays the tail once if present, and hides the light and
                // flash.
                fireAudio.Stop();
                fireAudio.loop = false;
                if (ModAssets.FireTail != null) fireAudio.PlayOneShot(ModAssets.FireTail, ModConfig.FireVolume.Value);
                if (flashLight != null) flashLight.enabled = false;
                if (flashRenderer != null) flashRenderer.enabled = false;
            }
        }

        void UpdateVisuals(float dt)
        {
            if (firingVisual)
            {
                // The flash is on for the first 45% of each round period, e.g. at 10 rounds per
                // second 0.045 s of every 0.1 s, with random brightness and roll.
                bool on = Time.time * ModConfig.RoundsPerSecond.Value % 1f < 0.45f;
                flashLight.enabled = on;
                flashLight.intensity = on ? Random.Range(18f, 30f) : 0f;
                flashRenderer.enabled = on;
                flashRenderer.transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            }
            if (barrelMat != null)
            {
                // Glow starts at heat 0.35 and rises as a square, e.g. heat 0.675 gives 0.5, then
                // 0.25, times 2.2.
                float glow = Mathf.Clamp01((heat - 0.35f) / 0.65f);
                glow *= glow;
                barrelMat.SetColor("_EmissiveColor", new Color(1f, 0.16f, 0.02f) * (glow * 2.2f));
            }
        }

        // non-gunner bullet FX: visual-only ray from the muzzle
        void VisualTracer(Vector3 dir)
        {
            // Onlookers trace from the muzzle along the barrel with the game's mask and triggers
            // ignored, so their tracers can stop somewhere other than the gunner's real hits.
            var from = muzzle.position;
            Vector3 to = from + dir * ModConfig.Range.Value;
            if (Physics.Raycast(from, dir, out var h, ModConfig.Range.Value, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                to = h.point;
            Tracer(from, to);
        }

        void Tracer(Vector3 from, Vector3 to)
        {
            // The shared tracer material is created on the first tracer.
            if (tracerMat == null) tracerMat = ModAssets.EmissiveUnlit(new Color(1f, 0.55f, 0.15f), 25f);
            // New renderers are added until there are six; after that each tracer reuses the next
            // one in turn.
            if (tracers.Count < 6)
            {
                var go = new GameObject("M2_Tracer");
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.positionCount = 2;
                lr.material = tracerMat;
                lr.useWorldSpace = true;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.numCapVertices = 2;
                tracers.Add(lr);
            }
            Runner.Run(TracerRoutine(tracers[tracerNext++ % tracers.Count], from, to));
        }

        /// <summary>
        /// Head moves at 900 m/s with a tail 14 m behind, ending once the tail passes the end; a 90
        /// m shot lasts about (90 + 14) / 900 = 0.116 s.
        /// </summary>
        static IEnumerator TracerRoutine(LineRenderer lr, Vector3 from, Vector3 to)
        {
            if (lr == null) yield break;
            lr.enabled = true;
            float len = Vector3.Distance(from, to);
            var dir = (to - from) / Mathf.Max(0.01f, len);
            float t = 0f;
            while (lr != null && t * 900f < len + 14f)
            {
                float headD = Mathf.Min(len, t * 900f);
                float tailD = Mathf.Max(0f, headD - 14f);
                lr.SetPosition(0, from + dir * tailD);
                lr.SetPosition(1, from + dir * headD);
                lr.startWidth = 0.025f; lr.endWidth = 0.05f;
                t += Time.deltaTime;
                yield return null;
            }
            if (lr != null) lr.enabled = false;
        }

        /// <summary>
        /// A point light at the hit fades linearly from 30 to zero over 0.07 s, then is destroyed.
        /// </summary>
        static IEnumerator ImpactFlash(Vector3 at)
        {
            var go = new GameObject("M2_Impact");
            go.transform.position = at;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.7f, 0.35f);
            l.range = 2.5f;
            float t = 0f;
            while (t < 0.07f) { l.intensity = 30f * (1f - t / 0.07f); t += Time.deltaTime; yield return null; }
            Destroy(go);
        }

        /// <summary>
        /// Plays nothing when the clip or the source is missing.
        /// </summary>
        void PlaySfx(AudioClip clip, float vol)
        {
            if (clip != null && sfxAudio != null) sfxAudio.PlayOneShot(clip, vol);
        }
    }

}
