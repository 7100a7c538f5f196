using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.SkillTree {
    /// <summary>
    /// Rift 클리어 보상 동전을 소환한다. 로컬 플레이어가 보상 주인이고 해당 tier를 아직 받지 않았으며
    /// 같은 tier의 동전이 남아 있지 않을 때만, 임베디드 번들의 동전 프리팹을 지면 위 하늘에 생성한다.
    /// TryDropDuoPair는 SP 동전과 카드 선택 동전을 나란히 떨어뜨린다.
    /// 드랍 중 예외는 모두 false로 닫는다.
    /// </summary>
    public static class RiftCoinReward {
        private const string BundleSuffix = ".skillpoint_coin";
        private const string PrefabName = "SkillPoint_Coin";
        private const float SkyHeight = 13.5f; // 떨어지기 시작하는 높이
        private const float MaxGroundMismatch = 3f; // 이보다 멀리 떨어진 지면 히트는 믿지 않는다

        private static AssetBundle _bundle;
        private static GameObject _prefab;
        private static bool _loadAttempted;
        private static bool _shadersFixed;

        /// <summary>아직 보상 동전이 남아 있는지.</summary>
        public static bool IsDropActive { get { return ActiveCoins.Count > 0; } }

        internal static readonly List<RiftCoinPickup> ActiveCoins = new List<RiftCoinPickup>();

        /// <param name="floorCenter">동전을 떨어뜨릴 월드 위치. 지면은 이 점 기준으로 찾는다.</param>
        /// <param name="tierId">보상 tier. 이미 받은 tier면 false.</param>
        /// <param name="ownerPlayerId">보상 주인의 플레이어 ID. 로컬 플레이어와 같을 때만 드랍한다.</param>
        public static bool TryDrop(Vector3 floorCenter, string tierId, long ownerPlayerId) {
            return TryDrop(floorCenter, tierId, ownerPlayerId, RiftCoinPoints.RewardPoints);
        }

        public static bool TryDrop(Vector3 floorCenter, string tierId, long ownerPlayerId, int points) {
            return TryDrop(floorCenter, tierId, ownerPlayerId, points, 0f, 0f, 0f);
        }

        public static bool TryDrop(Vector3 floorCenter, string tierId, long ownerPlayerId, int points, float cardHp, float cardSp, float cardEitr) {
            try {
                if (points <= 0) return false; // 포인트가 없는 보상은 동전을 만들지 않는다
                Player player = Player.m_localPlayer;
                if (player == null || string.IsNullOrEmpty(tierId)) return false;
                // An owner id of 0 never drops a coin.
                if (ownerPlayerId == 0L || player.GetPlayerID() != ownerPlayerId) return false;
                if (RiftCoinPoints.HasClaimed(player, tierId)) {
                    Plugin.Log.LogInfo("[RiftCoin] 동전 생략 - 이미 수령한 보상: tier=" + tierId);
                    return false;
                }
                // Destroyed coins compare equal to null in Unity, so stale entries are dropped
                // before the duplicate check.
                ActiveCoins.RemoveAll(c => c == null); // 이미 파괴된 동전 정리
                if (ActiveCoins.Exists(c => c.TierId == tierId)) {
                    Plugin.Log.LogInfo("[RiftCoin] 동전 생략 - 같은 보상의 동전이 아직 남아 있음: tier=" + tierId);
                    return false;
                }
                GameObject prefab = LoadPrefab();
                if (prefab == null) return false;
                Vector3 ground = FindGround(floorCenter);
                GameObject coin = UnityEngine.Object.Instantiate(prefab, ground + Vector3.up * SkyHeight, Quaternion.identity);
                coin.name = "JaldaRel_RiftCoin";
                // Shaders are repaired before the pickup is added, so the coin's first frame
                // renders with the fixed materials.
                FixShaders(coin);
                RiftCoinPickup pickup = coin.AddComponent<RiftCoinPickup>();
                pickup.Init(ground, tierId, ownerPlayerId, points, cardHp, cardSp, cardEitr);
                // Registered only after Init succeeds. OnDestroy removes it again.
                ActiveCoins.Add(pickup);
                Plugin.Log.LogInfo($"[RiftCoin] 동전 드랍: tier={tierId} owner={ownerPlayerId} points={points} ground={ground}");
                return true;
            } catch (Exception e) {
                Plugin.Log.LogError("[RiftCoin] 동전 드랍 실패: " + e.Message);
                return false;
            }
        }

        /// <summary>SP 동전과 카드 선택 동전이 각각 떨어진다(서로 다른 tier라 각자 받는다).</summary>
        public static bool TryDropDuoPair(Vector3 floorCenter, string tier, long ownerPlayerId, int points) {
            return TryDropDuoPair(floorCenter, tier, ownerPlayerId, points, 0f, 0f, 0f);
        }

        public static bool TryDropDuoPair(Vector3 floorCenter, string tier, long ownerPlayerId, int points, float cardHp, float cardSp, float cardEitr) {
            Vector3 offset = Vector3.right * 1.5f; // 두 동전이 같은 자리에서 겹쳐 떨어지지 않게
            // Suffixing the tier gives each coin its own claim key and duplicate slot. Both drops
            // are attempted even if the first fails.
            bool sp = TryDrop(floorCenter - offset, tier + "_duosp", ownerPlayerId, points);
            // The card coin also takes points, so points of 0 or less block this coin too.
            bool card = TryDrop(floorCenter + offset, tier + "_duo", ownerPlayerId, points, cardHp, cardSp, cardEitr);
            // True if at least one coin dropped.
            return sp || card;
        }

        private static Vector3 FindGround(Vector3 p) {
            // A ground hit is used only within 3 units of the requested height. With p.y 20, a hit
            // at 18.5 is used, but one at 10 falls back to p unchanged.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h, 5) && Mathf.Abs(h - p.y) <= MaxGroundMismatch) {
                return new Vector3(p.x, h, p.z);
            }
            return p;
        }

        /// <summary>DLL에 임베디드된 번들에서 동전 프리팹을 한 번만 로드한다.</summary>
        private static GameObject LoadPrefab() {
            // After the first attempt, the cached result is returned whether it succeeded or
            // failed. A failed load is not retried.
            if (_loadAttempted) return _prefab;
            _loadAttempted = true;
            try {
                Assembly asm = typeof(Plugin).Assembly;
                string resource = null;
                foreach (string name in asm.GetManifestResourceNames()) {
                    // The first resource whose name ends with the suffix is used.
                    if (name.EndsWith(BundleSuffix)) { resource = name; break; }
                }
                if (resource == null) {
                    Plugin.Log.LogWarning("[RiftCoin] 'skillpoint_coin' 임베디드 리소스를 찾을 수 없음");
                    return null;
                }
                byte[] data;
                using (Stream s = asm.GetManifestResourceStream(resource)) {
                    if (s == null) return null;
                    // LoadFromMemory takes a byte array, so the stream is copied out fully first.
                    using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
                }
                _bundle = AssetBundle.LoadFromMemory(data);
                if (_bundle == null) {
                    Plugin.Log.LogWarning("[RiftCoin] skillpoint_coin AssetBundle 로드 실패");
                    return null;
                }
                _prefab = _bundle.LoadAsset<GameObject>(PrefabName);
                if (_prefab == null) {
                    Plugin.Log.LogWarning("[RiftCoin] 번들에 'SkillPoint_Coin' 프리팹이 없음");
                }
                return _prefab;
            } catch (Exception e) {
                Plugin.Log.LogWarning("[RiftCoin] 번들 로드 실패: " + e.Message);
                return null;
            }
        }

        /// <summary>번들 머티리얼의 셰이더를 게임에 로드된 같은 이름의 셰이더로 다시 연결한다. 찾을 수 없거나
        /// 지원되지 않는 셰이더(InternalErrorShader 포함)는 Sprites/Default로 바꾸고, _TintColor 값은 유지한다.
        /// 지원되는 Rift/* 셰이더는 건드리지 않는다. 공유 머티리얼이므로 한 번만 수행한다.</summary>
        private static void FixShaders(GameObject root) {
            // Materials are shared, so the first coin fixes them for every later coin. The fix
            // runs once per session.
            if (_shadersFixed) return;
            _shadersFixed = true;
            Shader fallback = Shader.Find("Sprites/Default");
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) {
                foreach (Material m in r.sharedMaterials) {
                    if (m == null || m.shader == null) continue;
                    string requestedShaderName = m.shader.name;
                    if (requestedShaderName.StartsWith("Rift/", StringComparison.Ordinal) && m.shader.isSupported) continue;
                    bool usedTint = m.HasProperty("_TintColor");
                    // The tint is read before the swap because the new shader may not have that
                    // property.
                    Color tintColorToRestore = usedTint ? m.GetColor("_TintColor") : Color.white;
                    Shader requestedShader = Shader.Find(requestedShaderName);
                    // A missing or unsupported shader, or the error shader, falls back to
                    // Sprites/Default. Otherwise the same-name shader found in the game replaces
                    // the bundled one.
                    bool fallbackLost = requestedShader == null
                                        || !requestedShader.isSupported
                                        || requestedShaderName.Contains("InternalErrorShader");
                    if (!fallbackLost) {
                        m.shader = requestedShader;
                    } else if (fallback != null) {
                        m.shader = fallback;
                    }
                    if (usedTint) {
                        if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", tintColorToRestore);
                        else if (m.HasProperty("_Color")) {
                            // When only _Color exists, tint alpha is doubled and clamped. 0.3
                            // becomes 0.6, and 0.5 or more becomes 1.
                            m.SetColor("_Color", new Color(tintColorToRestore.r, tintColorToRestore.g, tintColorToRestore.b,
                                Mathf.Clamp01(tintColorToRestore.a * 2f)));
                        }
                    }
                    Plugin.Log.LogInfo($"[RiftCoin] shader '{requestedShaderName}' -> '{m.shader.name}' (material={m.name}, tint={tintColorToRestore})");
                }
            }
        }
    }
}
