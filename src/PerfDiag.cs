/*
 * Provides a console-toggled performance log for the running game. Enabling it creates a hidden
 * persistent GameObject whose runner component sums unscaled frame times every frame. Once per
 * interval, the runner logs the frame average and maximum, scene object counts, managed memory and
 * the growth of SimpleVFX counters, then resets its frame totals. A Harmony postfix on
 * FejdStartup.Awake registers the command at most once.
 */
using System;
using System.Diagnostics;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JaldaRel
{
    // Periodic performance diagnostic. `cstperf on` / `cstperf off` toggles a log line
    // every 60s (minute-scale). Line format: frame_avg_ms, frame_max_ms,
    // ParticleSystem/AudioSource/ZDO counts, managed memory (MB), plus deltas of
    // SimpleVFX internal counters since the last line.
    public static class PerfDiag
    {
        private const float IntervalSeconds = 60f;
        private static GameObject _runnerGo;

        /// <summary>
        /// Whether the runner object exists is the only on/off state, so the console command reads
        /// it from here too.
        /// </summary>
        public static bool IsOn => _runnerGo != null;

        public static void SetEnabled(bool on)
        {
            // Repeated on or off requests return before logging, so a second runner is never
            // created.
            if (on == IsOn) return;
            if (on)
            {
                _runnerGo = new GameObject("CST_PerfDiag");
                // Keeps the sampler alive across scene loads until it is switched off.
                UnityEngine.Object.DontDestroyOnLoad(_runnerGo);
                _runnerGo.AddComponent<PerfDiagRunner>();
            }
            else
            {
                UnityEngine.Object.Destroy(_runnerGo);
                _runnerGo = null;
            }
            Plugin.Log.LogInfo($"[PerfDiag] {(on ? "ON" : "OFF")}");
        }

        private class PerfDiagRunner : MonoBehaviour
        {
            private float _nextLog;
            private float _sum;
            private float _max;
            private int _frames;

            private int _lastScanCount;
            private long _lastScanTicks;
            private int _lastRpc;
            private int _minute;

            private void Start()
            {
                _nextLog = Time.unscaledTime + IntervalSeconds;
            }

            private void Update()
            {
                // Unscaled time makes the sampling independent of Time.timeScale.
                float dt = Time.unscaledDeltaTime;
                _sum += dt;
                if (dt > _max) _max = dt;
                _frames++;

                if (Time.unscaledTime < _nextLog) return;
                // The next deadline is set from the current time, so a long stall produces one
                // late line rather than several catch-up lines.
                _nextLog = Time.unscaledTime + IntervalSeconds;
                _minute++;

                try { LogOnce(); }
                catch (Exception e) { Plugin.Log.LogWarning($"[PerfDiag] log failed: {e.Message}"); }

                // The frame totals reset even when LogOnce threw, so each line covers only one
                // interval.
                _sum = 0f;
                _max = 0f;
                _frames = 0;
            }

            private void LogOnce()
            {
                // Example: 3600 frames summing 60 s give 60 / 3600 * 1000 ≈ 16.7 ms. With zero
                // frames the average is 0.
                float avgMs = _frames > 0 ? _sum / _frames * 1000f : 0f;
                int particles = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Length;
                int audio = UnityEngine.Object.FindObjectsOfType<AudioSource>().Length;
                // A value of -1 means no ZDOMan instance exists.
                int zdo = ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects() : -1;
                // Passing false skips a forced collection, and integer division truncates, so 1.9
                // MB logs as 1.
                long memMb = GC.GetTotalMemory(false) / (1024L * 1024L);

                int dScan = SimpleVFX.ScanCount - _lastScanCount;
                // Converts the tick delta using Stopwatch.Frequency. Example: 20,000,000 ticks at
                // 10,000,000 Hz give 2000 ms.
                double dScanMs = (SimpleVFX.ScanTicks - _lastScanTicks) * 1000.0 / Stopwatch.Frequency;
                int dRpc = SimpleVFX.RpcRecvCount - _lastRpc;
                // On a new runner these baselines start at zero, so its first line reports the
                // counters' full totals.
                _lastScanCount = SimpleVFX.ScanCount;
                _lastScanTicks = SimpleVFX.ScanTicks;
                _lastRpc = SimpleVFX.RpcRecvCount;

                Plugin.Log.LogInfo(
                    $"[PerfDiag] t={_minute}min frame_avg={avgMs:F1}ms frame_max={_max * 1000f:F0}ms " +
                    $"particles={particles} audio={audio} zdo={zdo} mem={memMb}MB " +
                    $"prefab_scans={dScan} scan_ms={dScanMs:F1} vfx_rpc_recv={dRpc}");
            }
        }
    }

    // Console: cstperf on | cstperf off
    public class PerfDiagConsoleCommand : ConsoleCommand
    {
        public override string Name => "cstperf";
        public override string Help => "CST perf log (60s interval): cstperf on|off";
        public override bool IsCheat => false;

        public override System.Collections.Generic.List<string> CommandOptionList()
            => new System.Collections.Generic.List<string> { "on", "off" };

        public override void Run(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                Console.instance.Print("cstperf: " + (PerfDiag.IsOn ? "ON" : "OFF") + " (usage: cstperf on|off)");
                return;
            }
            // Any argument other than exactly "on", including "ON", turns the log off.
            PerfDiag.SetEnabled(args[0] == "on");
            Console.instance.Print("cstperf: " + (PerfDiag.IsOn ? "ON" : "OFF"));
        }
    }

    // Register on FejdStartup.Awake (before any world/console interaction).
    [HarmonyLib.HarmonyPatch(typeof(FejdStartup), "Awake")]
    public static class PerfDiagCommandRegister
    {
        private static bool _registered;

        private static void Postfix()
        {
            // If Awake runs again, the flag prevents a duplicate command. After a failure the flag
            // stays false, so a later Awake retries.
            if (_registered) return;
            try
            {
                CommandManager.Instance.AddConsoleCommand(new PerfDiagConsoleCommand());
                _registered = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[PerfDiag] command register failed: {e.Message}");
            }
        }
    }
}
