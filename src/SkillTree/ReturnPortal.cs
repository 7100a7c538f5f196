/*
 * Gives the player two ways back to a saved spawn point: a timed cast that teleports them
 * directly, and a placed portal that only its creator can step through. Both paths apply the same
 * non-teleportable-item rule, spend surtling cores and start one shared cooldown slot in
 * ActiveSkillCooldownRegistry. The instant cast runs as a coroutine hosted on Plugin.Instance. It
 * grants a ReturnBuff holding the departure point, and casting again while that buff exists
 * teleports back there at no cost. The portal prefab is cloned from portal_wood once vanilla
 * prefabs load, and carries ReturnPortalComponent for expiry and ReturnPortalTriggerComponent for
 * entry.
 */
using System;
using System.Collections;
using BepInEx;
using JaldaRel;
using JaldaRel.Localization;
using JaldaRel.VFX;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JaldaRel.SkillTree
{
    public static class ReturnPortal
    {
        internal const string PrefabName = "JaldaRel_ReturnPortal";

        private const string BasePrefabName = "portal_wood";

        internal const string CooldownSlot = "RETURN_PORTAL";

        /// <summary>
        /// Seconds a placed portal lives; passed to ReturnPortalComponent.Initialize, which stamps
        /// the expiry on the portal's network view.
        /// </summary>
        private const float PortalLifetime = 100f;

        private const string SurtlingCoreItemName = "$item_surtlingcore";

        internal const float CastTime = 3f;

        /// <summary>
        /// Longest wait, in seconds, for the player to finish teleporting before the arrival effect
        /// is played anyway.
        /// </summary>
        private const float TeleportWaitTimeout = 15f;

        /// <summary>
        /// Time.time until which a new instant cast is refused; set when a cast starts and reset to
        /// 0 in CastRoutine's finally block.
        /// </summary>
        private static float _castBusyUntil;

        /// <summary>
        /// Keeps RegisterPortalPrefabSubscription from adding the handler more than once.
        /// </summary>
        private static bool _subscribed;

        private static float CooldownSeconds => SkillTreeConfig.ReturnCooldownSecondsValue;

        private static int RequiredSurtlingCores => SkillTreeConfig.ReturnSurtlingCoreCostValue;

        internal static void ApplyCooldownConfigChange()
        {
            // Clamped to at least 0.01 s so a zero or negative configured cooldown still passes a
            // positive duration to the registry.
            ActiveSkillCooldownRegistry.RecalculateCooldown(CooldownSlot, Mathf.Max(CooldownSeconds, 0.01f));
        }

        /// <summary>
        /// True once the shared slot has no time left; both the instant cast and the placed portal
        /// set this slot, so using either one blocks the other.
        /// </summary>
        public static bool CanUse()
        {
            return ActiveSkillCooldownRegistry.GetCooldownRemaining(CooldownSlot) <= 0f;
        }

        public static float GetRemainingCooldownMinutes()
        {
            // The registry value is in seconds; e.g. 150 s remaining gives 2.5.
            return ActiveSkillCooldownRegistry.GetCooldownRemaining(CooldownSlot) / 60f;
        }

        internal static void RegisterPortalPrefabSubscription()
        {
            if (!_subscribed)
            {
                _subscribed = true;
                PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefab;
            }
        }

        /// <summary>
        /// Turns a portal_wood clone into a non-saved portal: strips the vanilla teleport logic,
        /// item drops and building damage, swaps the trigger for the owner-only one, and makes
        /// solid colliders non-blocking before registering the prefab.
        /// </summary>
        private static void RegisterPrefab()
        {
            // Unsubscribes first so the clone is attempted only once, even when an exception is
            // caught below.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefab;
            try
            {
                GameObject portal = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
                if (portal == null)
                {
                    Plugin.Log.LogError("[귀환포탈] portal_wood 클론 실패 — JaldaRel_ReturnPortal 등록 중단");
                    return;
                }
                TeleportWorld teleportWorld = portal.GetComponent<TeleportWorld>();
                TeleportWorldTrigger trigger = portal.GetComponentInChildren<TeleportWorldTrigger>(true);
                // Captured before the trigger component is destroyed so the replacement
                // ReturnPortalTriggerComponent lands on the same child object.
                GameObject triggerObject = ((trigger != null) ? trigger.gameObject : null);
                if (teleportWorld != null)
                {
                    // The object referenced by m_model stays after TeleportWorld is destroyed, so
                    // it is switched off here first.
                    if (teleportWorld.m_model != null)
                    {
                        teleportWorld.m_model.enabled = false;
                    }
                    Object.Destroy(teleportWorld);
                }
                if (trigger != null)
                {
                    Object.Destroy(trigger);
                    ((triggerObject != null) ? triggerObject : portal).AddComponent<ReturnPortalTriggerComponent>();
                }
                // Removing the drop handlers and WearNTear means the portal leaves no materials
                // behind and is not handled as a damageable build piece.
                DropOnDestroyed[] drops = portal.GetComponentsInChildren<DropOnDestroyed>(true);
                foreach (DropOnDestroyed drop in drops)
                {
                    Object.Destroy(drop);
                }
                WearNTear wearNTear = portal.GetComponent<WearNTear>();
                if (wearNTear != null)
                {
                    Object.Destroy(wearNTear);
                }
                portal.AddComponent<ReturnPortalComponent>();
                ZNetView netView = portal.GetComponent<ZNetView>();
                if (netView != null)
                {
                    // Not persistent, so the portal's network object is not saved with the world;
                    // within a session, its lifetime countdown removes it.
                    netView.m_persistent = false;
                }
                // Only solid colliders are disabled: the player can walk into the portal while
                // trigger colliders still fire OnTriggerEnter on ReturnPortalTriggerComponent.
                Collider[] colliders = portal.GetComponentsInChildren<Collider>(true);
                foreach (Collider collider in colliders)
                {
                    if (!collider.isTrigger)
                    {
                        collider.enabled = false;
                    }
                }
                PrefabManager.Instance.AddPrefab(portal);
                Plugin.Log.LogDebug("[귀환포탈] JaldaRel_ReturnPortal 프리팹 등록 완료 (portal_wood 클론)");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[귀환포탈] 프리팹 등록 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts the 3 s instant-return cast. With an active ReturnBuff, the cast goes back to the
        /// stored departure point and skips the cooldown and core checks. Otherwise it needs a
        /// finished cooldown and enough surtling cores, which are only spent when the cast
        /// completes.
        /// </summary>
        public static void TryCastInstantReturn(Player player)
        {
            if (player == null || player.IsDead())
            {
                return;
            }
            if (!SkillTreeConfig.ReturnEnabledValue)
            {
                return;
            }
            // Blocks a second cast while one is running or waiting on a teleport.
            if (Time.time < _castBusyUntil)
            {
                return;
            }
            if (RiftCoin.RiftZoneGuard.IsBlocked())
            {
                return;
            }
            if (HasNonTeleportableItems(player))
            {
                SkillEffect.ShowSkillEffectText(player, L.Get("return_blocked_ore"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                return;
            }
            // The return point itself is not used here; CastRoutine reads it again after the cast,
            // in case the buff is gone by then.
            bool returning = ReturnBuff.TryGetReturnPoint(player, out var _);
            if (!returning)
            {
                float cooldownRemaining = ActiveSkillCooldownRegistry.GetCooldownRemaining(CooldownSlot);
                if (cooldownRemaining > 0f)
                {
                    SkillEffect.ShowSkillEffectText(player, L.Get("cooldown_remaining", $"{cooldownRemaining:F0}"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                    return;
                }
                if (!HasRequiredCores(player))
                {
                    SkillEffect.ShowSkillEffectText(player, L.Get("return_portal_missing_surtling"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                    return;
                }
            }
            // A static class cannot run a coroutine, so the plugin's MonoBehaviour hosts it; with
            // no plugin instance nothing happens and no busy time is set.
            if (Plugin.Instance != null)
            {
                // The busy window covers the cast plus the full teleport wait plus 5 s, e.g. 3 +
                // 15 + 5 = 23 s; CastRoutine clears it earlier when it ends.
                _castBusyUntil = Time.time + CastTime + TeleportWaitTimeout + 5f;
                ReturnFxVFX.PlayDepart(player.transform.position, player.transform.eulerAngles.y);
                SkillEffect.ShowSkillEffectText(player, L.Get("ui_escape"), Color.white, SkillEffect.SkillEffectTextType.Standard);
                Plugin.Instance.StartCoroutine(CastRoutine(player, returning));
            }
        }

        /// <summary>
        /// True as soon as any item's shared data has m_teleportable off; a missing inventory
        /// counts as having no such items.
        /// </summary>
        internal static bool HasNonTeleportableItems(Player player)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_shared != null && !item.m_shared.m_teleportable)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsCastInterrupted(Player player, Vector3 startPos, bool startedGrounded)
        {
            Vector3 offset = player.transform.position - startPos;
            offset.y = 0f;
            // 0.09 is 0.3 squared, so moving more than 0.3 m horizontally cancels the cast;
            // vertical movement is ignored by zeroing y.
            if (offset.sqrMagnitude > 0.09f)
            {
                return true;
            }
            // Leaving the ground only counts if the cast began on the ground, so a cast started
            // mid-air is not cancelled at once.
            if (ZInput.GetButtonDown("Jump") || (startedGrounded && !player.IsOnGround()))
            {
                return true;
            }
            if (player.InAttack())
            {
                return true;
            }
            // Pressing any of the skill hotkeys this frame (R, G, H, Y and the hook key, or their
            // configured replacements) cancels the cast; with none pressed the result is false.
            if (!Input.GetKeyDown(SkillTreeConfig.GetHotKeyCode(SkillTreeConfig.HotKeyR, KeyCode.R)) && !Input.GetKeyDown(SkillTreeConfig.GetHotKeyCode(SkillTreeConfig.HotKeyG, KeyCode.G)) && !Input.GetKeyDown(SkillTreeConfig.GetHotKeyCode(SkillTreeConfig.HotKeyH, KeyCode.H)) && !Input.GetKeyDown(SkillTreeConfig.GetHotKeyCode(SkillTreeConfig.HotKeyY, KeyCode.Y)) && !Input.GetKeyDown(SkillTreeConfig.GetHotKeyCode(Hook_Config.HotKeyHook, KeyCode.CapsLock)))
            {
                return Input.GetKeyDown(SkillTreeConfig.GetHotKeyCode(Hook_Config.HotKeyHook, KeyCode.CapsLock));
            }
            return true;
        }

        /// <summary>
        /// A required count of zero or less passes without looking at the inventory; otherwise a
        /// missing inventory fails.
        /// </summary>
        private static bool HasRequiredCores(Player player)
        {
            int requiredSurtlingCores = RequiredSurtlingCores;
            if (requiredSurtlingCores <= 0)
            {
                return true;
            }
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }
            if (inventory.CountItems(SurtlingCoreItemName, -1, true) < requiredSurtlingCores)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the cast and the teleport for TryCastInstantReturn; the normal end and each yield
        /// break pass through the finally block that clears the busy window.
        /// </summary>
        private static IEnumerator CastRoutine(Player player, bool returning)
        {
            try
            {
                float castStart = Time.time;
                float end = castStart + CastTime;
                Vector3 startPos = player.transform.position;
                bool startedGrounded = player.IsOnGround();
                // Skips the frame the cast started in, so the GetKeyDown of the hotkey that
                // triggered it is not read by IsCastInterrupted as a cancel.
                yield return null;
                while (Time.time < end)
                {
                    // Stops silently if the player died or is no longer the local player.
                    if (player == null || player.IsDead() || player != Player.m_localPlayer)
                    {
                        ReturnFxVFX.CancelDepart();
                        yield break;
                    }
                    // Any damage time recorded by ReturnDamageInterrupt at or after the cast start
                    // cancels the cast, e.g. a hit at castStart + 1.2 s.
                    if (ReturnDamageInterrupt.LastDamageTime >= castStart)
                    {
                        ReturnFxVFX.CancelDepart();
                        SkillEffect.ShowSkillEffectText(player, L.Get("return_cancelled"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                        yield break;
                    }
                    if (IsCastInterrupted(player, startPos, startedGrounded))
                    {
                        ReturnFxVFX.CancelDepart();
                        SkillEffect.ShowSkillEffectText(player, L.Get("return_cancelled"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                        yield break;
                    }
                    yield return null;
                }
                if (player == null || player.IsDead() || player != Player.m_localPlayer)
                {
                    ReturnFxVFX.CancelDepart();
                    yield break;
                }
                // Items are checked again because the inventory may have changed during the 3 s
                // cast.
                if (HasNonTeleportableItems(player))
                {
                    ReturnFxVFX.CancelDepart();
                    SkillEffect.ShowSkillEffectText(player, L.Get("return_blocked_ore"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                    yield break;
                }
                Vector3 dest;
                if (returning)
                {
                    // The buff may have expired or been removed during the cast, so the return
                    // point is read again here.
                    if (!ReturnBuff.TryGetReturnPoint(player, out dest))
                    {
                        ReturnFxVFX.CancelDepart();
                        SkillEffect.ShowSkillEffectText(player, L.Get("return_cancelled"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                        yield break;
                    }
                    ReturnFxVFX.ReleaseDepart();
                    // The buff is removed before teleporting, so the next cast is an outbound one
                    // again.
                    ReturnBuff.Remove(player);
                    player.TeleportTo(dest, player.transform.rotation, true);
                    Plugin.Log.LogDebug($"[귀환] {player.GetPlayerName()} 복귀 → {dest}");
                }
                else
                {
                    // Cores are rechecked because they may have been dropped or used during the
                    // cast.
                    if (!HasRequiredCores(player))
                    {
                        ReturnFxVFX.CancelDepart();
                        SkillEffect.ShowSkillEffectText(player, L.Get("return_portal_missing_surtling"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                        yield break;
                    }
                    ReturnFxVFX.ReleaseDepart();
                    int cost = RequiredSurtlingCores;
                    if (cost > 0)
                    {
                        player.GetInventory().RemoveItem(SurtlingCoreItemName, cost, -1, true);
                    }
                    // Only the outbound trip starts the cooldown and spends cores; the trip back
                    // through the buff is free.
                    ActiveSkillCooldownRegistry.SetCooldown(CooldownSlot, CooldownSeconds);
                    // The position before teleporting becomes the buff's return point for the next
                    // cast.
                    Vector3 origin = player.transform.position;
                    dest = ProducerPortalTriggerComponent.GetSavedSpawnPoint();
                    ReturnBuff.Grant(player, origin);
                    player.TeleportTo(dest, player.transform.rotation, true);
                    Plugin.Log.LogDebug($"[귀환] {player.GetPlayerName()} 즉시 귀환 → {dest} (복귀 지점 {origin})");
                }
                ReturnFxVFX.PlayArriveSoundLocal();
                float tpStart = Time.time;
                Plugin.Log.LogInfo($"[귀환] 텔레포트 시작 returning={returning} → {dest}");
                yield return null;
                // After one skipped frame, IsTeleporting is polled each frame until it clears or
                // 15 s pass; the arrival effect plays in either case.
                float timeout = Time.time + TeleportWaitTimeout;
                while (player != null && player.IsTeleporting() && Time.time < timeout)
                {
                    yield return null;
                }
                // A destroyed or dead player gets no arrival effect.
                if (!(player == null || player.IsDead()))
                {
                    Plugin.Log.LogInfo($"[귀환] 텔레포트 대기 종료 {Time.time - tpStart:F1}초, 아직 로딩 중={player.IsTeleporting()}");
                    ReturnFxVFX.PlayArrive(player.transform.position, player.transform.eulerAngles.y);
                    yield break;
                }
            }
            finally
            {
                // Runs on the normal end and on every yield break above, so the next cast can
                // start at once.
                _castBusyUntil = 0f;
            }
        }

        /// <summary>
        /// Places a portal 2 m in front of the player that lasts PortalLifetime seconds and that
        /// only this player can use. Unlike the instant cast, it spends cores and starts the shared
        /// cooldown immediately.
        /// </summary>
        public static void TryCastReturnPortal(Player player)
        {
            if (player == null)
            {
                return;
            }
            if (RiftCoin.RiftZoneGuard.IsBlocked())
            {
                return;
            }
            if (HasNonTeleportableItems(player))
            {
                SkillEffect.ShowSkillEffectText(player, L.Get("return_blocked_ore"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                return;
            }
            float cooldownRemaining = ActiveSkillCooldownRegistry.GetCooldownRemaining(CooldownSlot);
            if (cooldownRemaining > 0f)
            {
                SkillEffect.ShowSkillEffectText(player, L.Get("cooldown_remaining", $"{cooldownRemaining:F0}"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                return;
            }
            Inventory inventory = player.GetInventory();
            // With RequiredSurtlingCores at 0 or below, this check passes for any inventory.
            if (inventory == null || inventory.CountItems(SurtlingCoreItemName, -1, true) < RequiredSurtlingCores)
            {
                SkillEffect.ShowSkillEffectText(player, L.Get("return_portal_missing_surtling"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                return;
            }
            // The prefab only exists if RegisterPrefab ran successfully.
            GameObject prefab = ((ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(PrefabName) : null);
            if (prefab == null)
            {
                Plugin.Log.LogError("[귀환포탈] 프리팹을 찾을 수 없음 — 등록 실패했을 가능성");
                return;
            }
            // Cores are removed only after the prefab is found, so a missing prefab costs nothing.
            inventory.RemoveItem(SurtlingCoreItemName, RequiredSurtlingCores, -1, true);
            Vector3 spawnPos = player.transform.position + player.transform.forward * 2f;
            GameObject portal = Object.Instantiate(prefab, spawnPos, player.transform.rotation);
            ReturnPortalComponent portalComponent = portal.GetComponent<ReturnPortalComponent>();
            // The owner is stored by player name; ReturnPortalTriggerComponent compares names on
            // entry.
            portalComponent?.Initialize(player.GetPlayerName(), PortalLifetime);
            ActiveSkillCooldownRegistry.SetCooldown(CooldownSlot, CooldownSeconds);
            VFXManager.PlayVFXAtPosition("fx_Fader_Spin", player.transform.position, 5f, 1f);
            SkillEffect.ShowSkillEffectText(player, L.Get("return_portal_name"), Color.white, SkillEffect.SkillEffectTextType.Standard);
            Plugin.Log.LogDebug($"[귀환포탈] {player.GetPlayerName()} 귀환 포탈 생성 → {spawnPos}");
        }
    }
    /// <summary>
    /// Lives on the portal root. It stamps and watches the expiry time, shows a seconds countdown
    /// above the portal, and destroys the network object when time runs out.
    /// </summary>
    internal class ReturnPortalComponent : MonoBehaviour, Hoverable
    {
        private ZNetView _nview;

        /// <summary>
        /// Set once expiry destruction begins, so CheckExpiry and ExpireAndDestroy do nothing
        /// afterwards.
        /// </summary>
        private bool _consumed;

        private Text _countdownText;

        public string GetHoverName()
        {
            return L.Get("return_portal_name");
        }

        public string GetHoverText()
        {
            // Only the name is shown on hover.
            return "";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        public void Initialize(string ownerName, float lifetime)
        {
            ReturnPortalTriggerComponent trigger = GetComponentInChildren<ReturnPortalTriggerComponent>(true);
            trigger?.SetOwner(ownerName);
            // Expiry is stored through ProducerPortal helpers on this portal's ZNetView and read
            // back each second by CheckExpiry.
            ProducerPortal.StampExpiry(_nview, lifetime);
        }

        private void Start()
        {
            // CheckExpiry runs every second, starting 1 s after Start.
            InvokeRepeating("CheckExpiry", 1f, 1f);
            // Falls back to a default ZDOID when the network view is missing or not valid.
            ZDOID connectedZdoId = (((_nview != null) && _nview.IsValid()) ? _nview.GetZDO().m_uid : default(ZDOID));
            EffectFade effectFade = GetComponentInChildren<EffectFade>(true);
            ProducerPortal.ActivateEffectFade(effectFade);
            ProducerPortal.PlayConnectedEffect(transform.position, transform.rotation, connectedZdoId);
            BuildCountdownDisplay();
        }

        /// <summary>
        /// Builds a world-space canvas 2.5 units above the portal; 200 × 60 scaled by 0.02 gives a
        /// 4 × 1.2 unit panel, and the text stretches to fill it.
        /// </summary>
        private void BuildCountdownDisplay()
        {
            GameObject root = new GameObject("ReturnPortalCountdown");
            root.transform.SetParent(transform, false);
            root.transform.localPosition = Vector3.up * 2.5f;
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.sizeDelta = new Vector2(200f, 60f);
            root.transform.localScale = Vector3.one * 0.02f;
            GameObject textObject = new GameObject("Text");
            textObject.transform.SetParent(root.transform, false);
            _countdownText = textObject.AddComponent<Text>();
            _countdownText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _countdownText.fontSize = 28;
            _countdownText.fontStyle = FontStyle.Bold;
            _countdownText.alignment = TextAnchor.MiddleCenter;
            _countdownText.color = new Color(0.6f, 0.9f, 1f);
            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
        }

        private void Update()
        {
            if (_countdownText != null && Camera.main != null)
            {
                // Turns the canvas (the text's parent) to match the camera's forward direction, so
                // the number faces the viewer.
                _countdownText.transform.parent.forward = Camera.main.transform.forward;
            }
        }

        private void CheckExpiry()
        {
            if (_consumed)
            {
                return;
            }
            int remainingSeconds = ProducerPortal.GetRemainingSeconds(_nview);
            // A negative value is skipped entirely: the text is left unchanged and nothing is
            // destroyed.
            if (remainingSeconds < 0)
            {
                return;
            }
            if (_countdownText != null)
            {
                _countdownText.text = remainingSeconds.ToString();
            }
            // Every client updates its countdown text, but only the ZNetView owner destroys the
            // portal once 0 seconds remain.
            if (remainingSeconds <= 0 && _nview.IsOwner())
            {
                ExpireAndDestroy();
            }
        }

        private void ExpireAndDestroy()
        {
            // The flag guards against a repeated call, and CancelInvoke stops further expiry
            // checks before the network destroy.
            if (!_consumed)
            {
                _consumed = true;
                CancelInvoke("CheckExpiry");
                _nview.Destroy();
            }
        }
    }
    /// <summary>
    /// Sits on the cloned trigger object and teleports the portal's owner to the saved spawn point
    /// on entry; other players only get a denial message.
    /// </summary>
    internal class ReturnPortalTriggerComponent : MonoBehaviour
    {
        private const float RetriggerCooldown = 2f;

        private const float DenyMessageCooldown = 3f;

        private string _ownerName;

        /// <summary>
        /// Starts far in the past so the first entry is never throttled.
        /// </summary>
        private float _lastTeleportTime = -999f;

        private float _lastDenyMessageTime = -999f;

        public void SetOwner(string ownerName)
        {
            _ownerName = ownerName;
        }

        private void OnTriggerEnter(Collider other)
        {
            Player player = other.GetComponent<Player>();
            // Only the local player reacts, and no more than once per RetriggerCooldown (2 s)
            // after a teleport.
            if (player != null && player == Player.m_localPlayer && Time.time - _lastTeleportTime >= RetriggerCooldown)
            {
                if (player.GetPlayerName() != _ownerName)
                {
                    // The denial text shows at most every 3 s, however often a non-owner walks in.
                    if (Time.time - _lastDenyMessageTime >= DenyMessageCooldown)
                    {
                        _lastDenyMessageTime = Time.time;
                        SkillEffect.ShowSkillEffectText(player, L.Get("return_portal_access_denied"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                    }
                }
                else
                {
                    // A blocked entry does not set _lastTeleportTime, so the message repeats on
                    // each new entry.
                    if (ReturnPortal.HasNonTeleportableItems(player))
                    {
                        SkillEffect.ShowSkillEffectText(player, L.Get("return_blocked_ore"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                        return;
                    }
                    Vector3 savedSpawnPoint = ProducerPortalTriggerComponent.GetSavedSpawnPoint();
                    _lastTeleportTime = Time.time;
                    player.TeleportTo(savedSpawnPoint, player.transform.rotation, true);
                }
            }
        }
    }
}
