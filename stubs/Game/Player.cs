// Stand-in for the game's players and the things they hold and use: PlayerControllerB (health, item
// slots, teleport, look input), grabbable items, interact triggers, scan nodes and the quick menu.
using System;
using System.Runtime.CompilerServices;
using Stubs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerDead, isPlayerControlled, inSpecialInteractAnimation, disableMoveInput, isTypingChat, inTerminalMenu;
        public float fallValue, fallValueUncapped;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public Camera gameplayCamera;
        public Transform thisPlayerBody;
        public QuickMenuManager quickMenuManager;
        // This frame's look input (degrees right, degrees up), which the game reads from its input actions.
        public Vector2 lookInput;
        float cameraUp;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (!inSpecialInteractAnimation) PlayerLookInput();
        }

        void PlayerLookInput()
        {
            // lookInput is applied as degrees just as it stands; the game first scales what it
            // reads by the player's look sensitivity.
            thisPlayerBody.rotation = Quaternion.Euler(0f, thisPlayerBody.eulerAngles.y + lookInput.x, 0f);
            cameraUp = Mathf.Clamp(cameraUp - lookInput.y, -80f, 60f);
            gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, 0f, 0f);
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) thisPlayerBody.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Math.Max(0, health - damageNumber);
            Engine.Print($"{playerUsername} took {damageNumber} damage ({causeOfDeath}), health {health}");
            if (health > 0) return;
            isPlayerDead = true;
            Engine.Print($"{playerUsername} died ({causeOfDeath})");
        }

        public void ResetFallGravity()
        {
            fallValue = 0f;
            fallValueUncapped = 0f;
        }

        public void DestroyItemInSlotAndSync(int slot)
        {
            var item = ItemSlots[slot];
            ItemSlots[slot] = null;
            if (item == currentlyHeldObjectServer) currentlyHeldObjectServer = null;
            if (item != null) item.NetworkObject.Despawn();
        }

        public void DiscardHeldObject()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            int slot = Array.IndexOf(ItemSlots, item);
            if (slot >= 0) ItemSlots[slot] = null;
            currentlyHeldObjectServer = null;
            item.playerHeldBy = null;
            item.transform.SetParent(StartOfRound.Instance.propsContainer, true);
            item.transform.position = transform.position;
        }
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable, grabbableToEnemies;
    public MeshRenderer mainObjectRenderer;
    public float fallTime = 1f;
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;
}

public class PhysicsProp : GrabbableObject { }

public class InteractEvent : UnityEvent<GameNetcodeStuff.PlayerControllerB> { }
public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "Interact", disabledHoverTip = "";
    public Sprite hoverIcon, disabledHoverIcon;
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, interactCooldown = true, disableTriggerMesh;
    public float cooldownTime = 1f, timeToHold = 0.5f;
    public InteractEvent onInteract, onInteractEarly, onInteractEarlyOtherClients, onStopInteract, onCancelAnimation;
    public InteractEventFloat holdingInteractEvent;

    public void Interact(Transform playerTransform)
    {
        // Only interactable is checked and no cooldown starts, so every call fires onInteract; the
        // game's trigger also waits out cooldownTime when interactCooldown is set.
        if (!interactable) return;
        onInteract?.Invoke(playerTransform.GetComponent<GameNetcodeStuff.PlayerControllerB>());
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, scrapValue, minRange, maxRange, creatureScanID;
    public bool requiresLineOfSight;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
