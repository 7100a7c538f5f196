/*
 * Asks the local player to accept or reject being summoned to a portal position, with a countdown
 * that rejects on its own when it runs out. Show ignores new requests while one prompt is open,
 * and Init saves the minimap mode, switches the map to large and builds the bottom-of-screen box.
 * Each frame, Update counts the time down and refreshes the number. ESC, the reject button or time
 * running out all go to Reject. Accept teleports the player next to the portal. Every path ends in
 * Close, which restores the saved map mode and destroys the prompt.
 */
using JaldaRel.Localization;
using JaldaRel.SkillTree;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.Gui
{
    // 스킬 포탈: "파티원이 이 포탈로 당신을 소환하려 합니다" — 수락/거절. Producer_Config.ProducerSkillPortal_SummonTimeoutValue 안에 응답 없으면 거절 처리.
    // 수락 시 포탈 위치 근처로 순간이동.
    public class PartySummonPromptUI : MonoBehaviour
    {
        /// <summary>
        /// The open prompt; while it is set, Show drops further summon requests instead of
        /// replacing this one.
        /// </summary>
        private static PartySummonPromptUI _instance;
        private Vector3 _portalPos;
        /// <summary>
        /// Seconds left before the automatic reject, starting from the configured timeout and
        /// reduced by Time.deltaTime each frame.
        /// </summary>
        private float _remaining;
        private Text _countdownText;
        /// <summary>
        /// Captured in Init before the switch to the large map, so Close can put back whatever mode
        /// the player had.
        /// </summary>
        private Minimap.MapMode _previousMapMode;
        private bool _resolved;

        public static void Show(string requesterName, Vector3 portalPos)
        {
            // The first request wins; a later request made while this prompt is open is discarded
            // without any reply.
            if (_instance != null) return;
            var go = new GameObject("PartySummonPromptUI");
            DontDestroyOnLoad(go);
            var ui = go.AddComponent<PartySummonPromptUI>();
            ui.Init(requesterName, portalPos);
        }

        private void Init(string requesterName, Vector3 portalPos)
        {
            _instance = this;
            _portalPos = portalPos;
            _remaining = Producer_Config.ProducerSkillPortal_SummonTimeoutValue;
            // Falls back to Small when there is no minimap, but nothing is switched or restored in
            // that case because both calls are null-guarded.
            _previousMapMode = Minimap.instance != null ? Minimap.instance.m_mode : Minimap.MapMode.Small;
            // 소환 대기 팝업이 떠 있는 동안 미니맵을 전체맵으로 전환한다. 닫히면 Close()에서 원래 모드로 복원.
            if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            BuildUI(requesterName);
        }

        // 화면 하단에 배치
        private void BuildUI(string requesterName)
        {
            var canvasGo = new GameObject("PartySummonCanvas");
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Lower than the party confirm prompt's 1100, so a confirm prompt covers this one.
            canvas.sortingOrder = 500;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

        var box = new GameObject("Box");
        box.transform.SetParent(canvasGo.transform, false);
        var boxRt = box.AddComponent<RectTransform>();
        boxRt.anchorMin = new Vector2(0.5f, 0f);
        boxRt.anchorMax = new Vector2(0.5f, 0f);
        boxRt.pivot = new Vector2(0.5f, 0f);
        // Anchored and pivoted at the bottom centre, so the box's lower edge sits 160 reference
        // units above the bottom of the screen.
        boxRt.anchoredPosition = new Vector2(0, 160);
        boxRt.sizeDelta = new Vector2(560, 170);
        var img = box.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.85f);

            CreateText(box.transform, L.Get("skillportal_summon_prompt", requesterName), new Vector2(0, 55), new Vector2(520, 60), 18, Color.white);
            // Keeps a reference so Update can rewrite only the number; a 9.2-second timeout first
            // shows 10.
            _countdownText = CreateText(box.transform, Mathf.CeilToInt(_remaining).ToString(), new Vector2(0, 12), new Vector2(520, 26), 15, Color.yellow);

            CreateButton(box.transform, L.Get("skillportal_summon_accept"), new Vector2(-130, -50), new Color(0.15f, 0.45f, 0.15f), OnAccept);
            CreateButton(box.transform, L.Get("skillportal_summon_reject"), new Vector2(130, -50), new Color(0.45f, 0.15f, 0.15f), OnReject);
        }

        private static Text CreateText(Transform parent, string content, Vector2 pos, Vector2 size, int fontSize, Color color)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var t = go.AddComponent<Text>();
            t.text = content;
            t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = fontSize;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = color;
            return t;
        }

        private void CreateButton(Transform parent, string label, Vector2 pos, Color bg, UnityEngine.Events.UnityAction onClick)
        {
            GuildFancyButton.Create(parent, "Btn_" + label, label, pos, new Vector2(190, 52), bg, this, onClick, 17, new Vector2(0.5f, 0.5f));
        }

        private void Update()
        {
            if (_resolved) return;
            // ESC는 거절로 처리.
            if (Input.GetKeyDown(KeyCode.Escape)) { Reject(); return; }
            _remaining -= Time.deltaTime;
            // The clamp matters when a long frame overshoots: _remaining at -1.5 would show -1
            // through CeilToInt, but it shows 0 instead.
            if (_countdownText != null) _countdownText.text = Mathf.CeilToInt(Mathf.Max(0f, _remaining)).ToString();
            // Checked after the display update, so the last frame shows 0 before Reject closes the
            // prompt.
            if (_remaining <= 0f) Reject();
        }

        private void OnAccept()
        {
            if (_resolved) return;
            // Set before teleporting, so a second click or an ESC in the same frame cannot run the
            // teleport twice.
            _resolved = true;
            var player = Player.m_localPlayer;
            if (player != null)
            {
                // 착지 지점: 포탈 중심에서 플레이어 쪽 방향으로 3m 떨어진 곳.
                Vector3 direction = player.transform.position - _portalPos;
                direction.y = 0f;
                // A player within 0.1 m horizontally of the portal gives a near-zero vector that
                // cannot be normalised, so a fixed forward direction is used instead.
                if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
                direction.Normalize();
                // A player at (4, y, 3) relative to a portal at the origin gives direction (0.8,
                // 0, 0.6) and a target at (2.4, y, 1.8).
                Vector3 target = _portalPos + direction * 3f;
                // The target is placed 1 m above the ground height; without a ZoneSystem it keeps
                // the portal's height.
                if (ZoneSystem.instance != null) target.y = ZoneSystem.instance.GetGroundHeight(target) + 1f;
                player.TeleportTo(target, player.transform.rotation, true);
            }
            // Runs even with no local player, so the prompt still closes without a teleport.
            Close();
        }

        private void OnReject()
        {
            Reject();
        }

        private void Reject()
        {
            if (_resolved) return;
            _resolved = true;
            Close();
        }

        private void Close()
        {
            // 모든 종료 경로가 거치는 곳이라 미니맵 모드 복원을 여기서 한다. Minimap 인스턴스가 없을 수 있어 null 가드.
            if (Minimap.instance != null) Minimap.instance.SetMapMode(_previousMapMode);
            // Only clears the slot if it still refers to this prompt.
            if (_instance == this) _instance = null;
            Destroy(gameObject);
        }
    }
}
