using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace JaldaRel.MMO_System;

/// <summary>
/// 파티 주기 스윕 — 접속하지 않은 파티원 정리는 PartyManager.CheckMembersOnline에 맡긴다.
/// </summary>
internal static class PartyRegistry
{
    /// <summary>
    /// Members who are not online are removed inside CheckMembersOnline.
    /// </summary>
    internal static void SweepParties() => PartyManager.CheckMembersOnline();
}

/// <summary>
/// 파티 코루틴을 돌릴 러너. 씬 전환에도 남는 단일 인스턴스를 유지한다.
/// </summary>
internal sealed class PartyRuntime : MonoBehaviour
{
    private static PartyRuntime s_instance;

    /// <summary>씬에 남는 러너에서 코루틴을 실행한다(러너는 필요 시 자동 생성되고 씬 전환에도 유지됨).</summary>
    internal static void Run(IEnumerator routine)
    {
        // A destroyed runner compares equal to null and is recreated.
        if (s_instance == null)
        {
            GameObject go = new GameObject("CST_PartyRuntime");
            // Keeps the runner, and the coroutines it runs, alive through scene loads.
            DontDestroyOnLoad(go);
            s_instance = go.AddComponent<PartyRuntime>();
        }
        s_instance.StartCoroutine(routine);
    }
}
