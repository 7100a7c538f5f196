/*
 * A MonoBehaviour for a reward coin. It drops from its spawn point to hover above the ground,
 * bobs, and spins while facing the camera. Once it has landed and its owner comes within a small
 * cylinder, it either grants permanent skill points or opens a card choice UI. That UI's callbacks
 * drive a looped music section. Update destroys the coin when there is no local player, or when it
 * is too old or too far away, but not while a card is being chosen. RiftCoinPoints keeps the point
 * total and per-tier claim flags as strings in the player's m_customData, and treats an older
 * single claim key as the "meadows" tier.
 */
using System;
using System.Collections.Generic;
using JaldaRel.Gui;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.SkillTree {
    /// <summary>
    /// Rift 클리어 보상 동전. 하늘에서 떨어져 지면 위에 떠 돌고, 주인이 다가가면 스킬 포인트를 영구 지급하거나
    /// (카드 동전이면) HP/스태미나/에이트르 카드 선택 UI를 연다.
    /// </summary>
    public class RiftCoinPickup : MonoBehaviour {
        /// <summary>
        /// Init derives the fall speed so the descent takes about this long. For example, a coin
        /// spawned 13.5 units above ground must fall 13.5 - 0.5 = 13 units to its hover floor,
        /// which gives 13 / 9.8 ≈ 1.33 units per second.
        /// </summary>
        private const float FallSeconds = 9.8f;
        private const float SpinSpeed = 150f;
        private const float HoverHeight = 0.5f;
        private const float BobAmplitude = 0.08f;
        /// <summary>
        /// Pickup needs both a horizontal distance within this radius and a height difference
        /// within PickupVerticalRange, which makes a vertical cylinder around the coin.
        /// </summary>
        private const float PickupRadius = 2.2f;
        private const float PickupVerticalRange = 4f;
        /// <summary>
        /// Abandonment limits: the coin is destroyed beyond 100 units from the local player or
        /// after 600 seconds, unless a card choice is open.
        /// </summary>
        private const float AbandonDistance = 100f;
        private const float MaxLifetime = 600f;
        private const float MessageSeconds = 5f;
        private const float MusicVolume = 0.35f;

        private Transform _coin;
        private AudioSource _music;
        private Vector3 _ground;
        private string _tierId;
        private long _ownerPlayerId;
        /// <summary>
        /// Overwritten by Init with the drop's point count.
        /// </summary>
        private int _points = 2;
        private float _fallSpeed;
        private bool _landed;
        private float _spin;
        private float _age;
        private bool _isDuo;
        /// <summary>
        /// True while the card UI belongs to this coin. It blocks abandonment and lets
        /// UpdateCardMusic run.
        /// </summary>
        private bool _choosing;
        /// <summary>
        /// Time.time before which OpenCardChoice refuses to reopen after the UI was closed without
        /// a pick.
        /// </summary>
        private float _retryAt;
        /// <summary>
        /// Last valid facing, reused when the camera is almost straight above the coin.
        /// </summary>
        private Quaternion _facing = Quaternion.identity;

        /// <summary>이 동전이 표시하는 보상의 tier — 같은 tier 동전의 중복 판정용.</summary>
        internal string TierId { get { return _tierId; } }

        /// <summary>드랍 때 확정된 카드 수치 — 0이면 기본값을 쓴다.</summary>
        private float _cardHp;
        private float _cardSp;
        private float _cardEitr;

        /// <summary>카드 선택 중 BGM 구간(초). 빌드업 루프, 적중 지점, 정착 루프와 각 페이드 길이.</summary>
        private const float BuildLoopStart = 2.5f;
        private const float BuildLoopEnd = 8.6f;
        private const float ImpactSeekTime = 9.6f;
        private const float PostLoopStart = 12.8f;
        private const float PostLoopEnd = 16.4f;
        private const float BuildFadeSeconds = 1.6f;
        private const float PostFadeSeconds = 1.2f;
        private const float ReturnFadeSeconds = 0.6f;
        /// <summary>
        /// Music state: whether the settle loop is active, elapsed fade-in time, and the return
        /// fade and its timer.
        /// </summary>
        private bool _musicPost;
        private float _loopFadeInT;
        private bool _musicReturning;
        private float _returnT;

        /// <summary>설정된 카드 값. 없으면 RiftCardBonus 기본값으로 폴백한다.</summary>
        private float CardValue(RiftCardKind kind) {
            // A stored value of 0 or less falls back to the default. For example, with _cardSp 0
            // and kind Stamina, ValuePerCard(Stamina) is returned.
            float v = kind == RiftCardKind.Hp ? _cardHp : (kind == RiftCardKind.Stamina ? _cardSp : _cardEitr);
            return v > 0f ? v : RiftCardBonus.ValuePerCard(kind);
        }

        internal void Init(Vector3 ground, string tierId, long ownerPlayerId, int points,
                           float cardHp = 0f, float cardSp = 0f, float cardEitr = 0f) {
            _cardHp = cardHp; _cardSp = cardSp; _cardEitr = cardEitr;
            _ground = ground;
            _tierId = tierId;
            _ownerPlayerId = ownerPlayerId;
            _points = points;
            _coin = transform.Find("Coin");
            // Clamped to at least 0.1 so that a coin spawned at or below the floor still moves and
            // can reach the landing state.
            _fallSpeed = Mathf.Max(0.1f, (transform.position.y - (ground.y + HoverHeight)) / FallSeconds);
            // Beam and ring stay hidden until touchdown; Animate turns them on.
            SetLandingEffects(false);
            SetupMusic();
            _isDuo = RiftCardBonus.IsDuoTier(tierId);
            if (_isDuo) gameObject.AddComponent<RiftCoinColorCycler>().Init();
        }

        private void SetupMusic() {
            Transform t = transform.Find("Music");
            if (t == null) return;
            _music = t.GetComponent<AudioSource>();
            if (_music == null) return;
            _music.volume = MusicVolume;
            if (AudioMan.instance != null && AudioMan.instance.m_guiMixer != null) _music.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
            RiftCoinBgmDucker.Begin(_music);
        }

        private void Update() {
            _age += Time.deltaTime;
            Player local = Player.m_localPlayer;
            // A missing local player always destroys the coin. Lifetime and distance destroy it
            // only when no card choice is open.
            if (local == null || (!_choosing && (_age > MaxLifetime || Vector3.Distance(local.transform.position, transform.position) > AbandonDistance))) {
                Destroy(gameObject);
                return;
            }
            Animate();
            // Pickup is only checked after landing, so a coin still falling cannot be collected.
            if (_landed) TryPickup(local);
            // Runs every frame but returns at once unless a card choice is open and music exists.
            UpdateCardMusic();
        }

        private void Animate() {
            float floor = _ground.y + HoverHeight;
            Vector3 p = transform.position;
            if (!_landed) {
                // MoveTowards never overshoots, so the height ends exactly at the floor and the
                // Approximately check below succeeds.
                p.y = Mathf.MoveTowards(p.y, floor, _fallSpeed * Time.deltaTime);
                transform.position = p;
                if (Mathf.Approximately(p.y, floor)) {
                    _landed = true;
                    SetLandingEffects(true);
                }
            } else {
                // Bob is sin(age·2)·0.08, one cycle every π ≈ 3.14 seconds, ±0.08 around the hover
                // floor.
                p.y = floor + Mathf.Sin(_age * 2f) * BobAmplitude;
                transform.position = p;
            }
            if (_coin != null) {
                _spin += SpinSpeed * Time.deltaTime;
                // Yaw toward the camera first, then spin about the coin's local X axis.
                _coin.rotation = FacingCamera() * Quaternion.Euler(_spin, 0f, 0f);
            }
        }

        private Quaternion FacingCamera() {
            Camera cam = Camera.main;
            if (cam != null) {
                Vector3 toPlayer = transform.position - cam.transform.position;
                // The vertical part is dropped so the coin only turns about the Y axis. A squared
                // length under 0.01 (0.1 units) keeps the old facing and avoids LookRotation on a
                // near-zero vector.
                toPlayer.y = 0f;
                if (toPlayer.sqrMagnitude > 0.01f) _facing = Quaternion.LookRotation(toPlayer.normalized, Vector3.up);
            }
            return _facing;
        }

        /// <summary>동전 주인이 가까이 오면 보상을 지급한다(카드 동전은 선택 UI를 연다).</summary>
        private void TryPickup(Player player) {
            // Only the owner can collect. Other players' coins just float until abandoned.
            if (player.GetPlayerID() != _ownerPlayerId) return;
            Vector3 pp = player.transform.position;
            if (HorizontalDistance(pp) > PickupRadius) return;
            if (Mathf.Abs(pp.y - transform.position.y) > PickupVerticalRange) return;
            if (_isDuo) {
                OpenCardChoice();
            } else if (RiftCoinPoints.Grant(player, _tierId, _points)) {
                RiftCoinMessage.Show(JaldaRel.Localization.L.Get("rift_coin_sp_gain", _points), MessageSeconds);
                // Detached before Destroy so the music is not destroyed together with the coin.
                DetachMusic();
                Destroy(gameObject);
            } else {
                Destroy(gameObject);
            }
        }

        private void OpenCardChoice() {
            // TryPickup calls this every frame while the owner stands in range. The guards stop
            // reopening while this or another coin's UI is open, or during the cooldown after a
            // close.
            if (_choosing || RiftCardPickUI.IsOpen || Time.time < _retryAt) return;
            _choosing = true;
            StartCardMusicLoop();
            // The UI reports back through these callbacks: confirm, close, value lookup, card
            // settled and card released.
            RiftCardPickUI.Open(OnCardConfirmed, OnCardClosed, CardValue, OnCardSettledMusic, OnCardReturnMusic);
        }

        /// <summary>카드 선택이 열리면 BGM을 처음부터 재생하고, 이후 빌드업 구간을 루프한다.</summary>
        private void StartCardMusicLoop() {
            if (_music == null) return;
            _musicPost = false;
            _musicReturning = false;
            _loopFadeInT = 0f;
            _music.volume = 0f; // 페이드인이 0에서 시작하도록
            _music.loop = false; // 루프는 UpdateCardMusic이 관리
            _music.time = 0f;
            _music.Play();
            RiftCoinBgmDucker.Begin(_music);
            // Paired with Hold(false) in StopCardMusic.
            RiftCoinBgmDucker.Hold(true);
        }

        /// <summary>카드가 정착하면 적중 지점으로 건너뛰고 정착 루프로 넘어간다.</summary>
        private void OnCardSettledMusic() {
            if (_music == null) return;
            _musicPost = true;
            _musicReturning = false;
            // Setting fade-in time to its full length makes fadeIn 1 at once, so the impact plays
            // at full volume with no ramp.
            _loopFadeInT = PostFadeSeconds;
            _music.volume = MusicVolume;
            _music.time = ImpactSeekTime;
            if (!_music.isPlaying) _music.Play();
        }

        /// <summary>선택이 다시 풀리면 짧게 페이드아웃한 뒤 빌드업 루프로 돌아간다.</summary>
        private void OnCardReturnMusic() {
            if (_music == null) return;
            _musicReturning = true;
            _returnT = 0f;
        }

        /// <summary>매 프레임 현재 구간의 루프 경계 페이드를 적용하고, 구간 끝에서 시작점으로 되감는다.
        /// 재생이 멈춰 있으면 다시 재생한다.</summary>
        private void UpdateCardMusic() {
            if (!_choosing || _music == null) return;
            // The clip is not looping, so playback can stop at the clip end. It is restarted and
            // the volume is left alone for this frame.
            if (!_music.isPlaying) {
                _music.Play();
                return;
            }
            // 복귀 페이드가 끝나면 빌드업 루프 시작점으로 되돌린다.
            if (_musicReturning) {
                // Unscaled time keeps the fades moving even when Time.timeScale is changed.
                _returnT += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(_returnT / ReturnFadeSeconds);
                _music.volume = MusicVolume * (1f - Mathf.SmoothStep(0f, 1f, k));
                // After the fade-out ends, the build-up loop is reentered from its start with a
                // fresh fade-in from silence.
                if (k >= 1f) { _musicReturning = false; _musicPost = false; _music.time = BuildLoopStart; _loopFadeInT = 0f; }
                return;
            }
            float loopStart = _musicPost ? PostLoopStart : BuildLoopStart;
            float loopEnd = _musicPost ? PostLoopEnd : BuildLoopEnd;
            float fadeSeconds = _musicPost ? PostFadeSeconds : BuildFadeSeconds;
            _loopFadeInT += Time.unscaledDeltaTime;
            float fadeIn = Mathf.Clamp01(_loopFadeInT / fadeSeconds);
            // Fade-out ramps down toward the loop end. For example, in the build loop at time 7.8
            // the value is (8.6 - 7.8) / 1.6 = 0.5, SmoothStep gives 0.5, and the volume is 0.175.
            float fadeOut = Mathf.Clamp01((loopEnd - _music.time) / fadeSeconds);
            _music.volume = MusicVolume * Mathf.SmoothStep(0f, 1f, Mathf.Min(fadeIn, fadeOut));
            // Rewinding 0.03 seconds before the end avoids crossing the loop end between frames.
            // Resetting the fade-in makes the volume rise again after the wrap.
            if (_music.time >= loopEnd - 0.03f) { _music.time = loopStart; _loopFadeInT = 0f; }
        }

        private void StopCardMusic(bool destroySource) {
            RiftCoinBgmDucker.Hold(false);
            if (_music == null) return;
            AudioSource bgm = _music;
            // Clearing _music when the source will be destroyed stops UpdateCardMusic and
            // DetachMusic from touching it afterwards.
            if (destroySource) _music = null;
            RiftCoinBgmDucker.FadeOut(bgm, 0.5f, destroySource, MusicVolume);
        }

        private void OnCardConfirmed(RiftCardKind kind) {
            Player player = Player.m_localPlayer;
            float value = CardValue(kind);
            // The message only appears when the grant succeeds. Music stop and coin destruction
            // happen either way.
            if (player != null && RiftCardBonus.Grant(player, _tierId, kind, value)) {
                string key = kind == RiftCardKind.Hp ? "rift_card_gain_hp" : (kind == RiftCardKind.Stamina ? "rift_card_gain_stamina" : "rift_card_gain_eitr");
                // The format "0.##" prints 12.5 as "12.5" and 10 as "10".
                RiftCoinMessage.Show(JaldaRel.Localization.L.Get(key, value.ToString("0.##")), MessageSeconds);
            }
            StopCardMusic(true);
            Destroy(gameObject);
        }

        private void OnCardClosed() {
            StopCardMusic(false); // 동전은 남겨 두어 다시 고를 수 있게 한다
            _choosing = false;
            // A 3-second cooldown, because the owner is probably still in range and TryPickup
            // would reopen the UI on the next frame.
            _retryAt = Time.time + 3f;
        }

        /// <summary>보상 지급 후 동전이 사라져도 재생 중인 음악은 떼어 내 끝까지 들려 준다.</summary>
        private void DetachMusic() {
            if (_music == null || !_music.isPlaying) return;
            // Time left in the clip, so the detached object lives just past the end of playback.
            float remainder = Mathf.Max(0f, _music.clip.length - _music.time);
            // Unparenting with world position kept lets the sound outlive the coin's Destroy.
            _music.transform.SetParent(null, true);
            Destroy(_music.gameObject, remainder + 0.5f);
            _music = null;
        }

        private float HorizontalDistance(Vector3 other) {
            Vector3 d = other - transform.position;
            d.y = 0f;
            return d.magnitude;
        }

        /// <summary>
        /// Child objects looked up by name. Missing children are skipped.
        /// </summary>
        private static readonly string[] LandingEffects = { "LightBeam", "GroundRing" };

        private void SetLandingEffects(bool active) {
            foreach (string effect in LandingEffects) {
                Transform t = transform.Find(effect);
                if (t != null) t.gameObject.SetActive(active);
            }
        }

        private void OnDestroy() {
            // Keeps ActiveCoins in step so another coin of the same tier can drop once this one is
            // gone.
            RiftCoinReward.ActiveCoins.Remove(this);
        }
    }

    public static class RiftCoinPoints {
        /// <summary>
        /// Keys in m_customData: the point total, and one claim flag per tier formed as prefix plus
        /// tier id.
        /// </summary>
        public const string PointsKey = "JaldaRel_RiftCoinPoints";
        public const string ClaimedKeyPrefix = "JaldaRel_RiftCoinClaimed_";
        public const int RewardPoints = 2;
        private const string LegacyClaimedKey = "JaldaRel_RiftCoinClaimed";
        private const string LegacyTierId = "meadows";

        public static int GetPermanentPoints(Player player) {
            try {
                if (player == null || player.m_customData == null) return 0;
                // A missing or unparsable value counts as 0, and negative stored values are
                // clamped to 0.
                if (player.m_customData.TryGetValue(PointsKey, out string raw) && int.TryParse(raw, out int points)) return Math.Max(0, points);
                return 0;
            } catch (Exception e) {
                Plugin.Log.LogError("[RiftCoin] 영구 포인트 읽기 실패: " + e.Message);
                return 0;
            }
        }

        public static bool HasClaimed(Player player, string tierId) {
            if (player == null || player.m_customData == null || string.IsNullOrEmpty(tierId)) return false;
            if (player.m_customData.ContainsKey(ClaimedKeyPrefix + tierId)) return true;
            // The old prefixless key counts as a claim only for the "meadows" tier.
            return tierId == LegacyTierId && player.m_customData.ContainsKey(LegacyClaimedKey);
        }

        public static List<string> GetClaimedTiers(Player player) {
            List<string> tiers = new List<string>();
            if (player == null || player.m_customData == null) return tiers;
            foreach (string key in player.m_customData.Keys)
                if (key.StartsWith(ClaimedKeyPrefix, StringComparison.Ordinal)) tiers.Add(key.Substring(ClaimedKeyPrefix.Length));
            // Lists the legacy claim once, even if a prefixed "meadows" key already exists.
            if (player.m_customData.ContainsKey(LegacyClaimedKey) && !tiers.Contains(LegacyTierId)) tiers.Add(LegacyTierId);
            return tiers;
        }

        internal static void ResetForTest(Player player) {
            if (player == null || player.m_customData == null) return;
            // Keys are collected first and removed afterwards, because changing a Dictionary while
            // enumerating its Keys throws.
            List<string> remove = new List<string> { PointsKey, LegacyClaimedKey };
            foreach (string key in player.m_customData.Keys)
                if (key.StartsWith(ClaimedKeyPrefix, StringComparison.Ordinal)) remove.Add(key);
            foreach (string key in remove) player.m_customData.Remove(key);
            RiftCardBonus.ResetForTest(player);
        }

        internal static void SaveNow() {
            try {
                if (Game.instance != null && Player.m_localPlayer != null) Game.instance.SavePlayerProfile(false, false);
            } catch (Exception e) {
                Plugin.Log.LogWarning("[RiftCoin] 보상 직후 캐릭터 저장 실패(다음 자동 저장 때 기록됨): " + e.Message);
            }
        }

        internal static bool Grant(Player player, string tierId, int amount) {
            try {
                // A claimed tier returns false before anything is written, so the same tier never
                // adds points twice.
                if (player == null || player.m_customData == null || string.IsNullOrEmpty(tierId) || HasClaimed(player, tierId)) return false;
                // The claim flag is written before the total, and the total is read back through
                // GetPermanentPoints. For example, a stored "3" plus amount 2 stores "5".
                player.m_customData[ClaimedKeyPrefix + tierId] = "1";
                player.m_customData[PointsKey] = (GetPermanentPoints(player) + amount).ToString();
                Plugin.Log.LogInfo($"[RiftCoin] 스킬포인트 +{amount} 지급: {player.GetPlayerName()} tier={tierId} (영구 합계 {GetPermanentPoints(player)})");
                SaveNow(); // 크래시로 보상을 잃지 않도록
                return true;
            } catch (Exception e) {
                Plugin.Log.LogError("[RiftCoin] 포인트 지급 실패: " + e.Message);
                return false;
            }
        }
    }
}
