using UnityEngine;

namespace JaldaRel;

// The hotkey poller: one per game, created by Plugin; skill casts run on it (their coroutines stop with it on death).
public class SkillTreeInputListener : MonoBehaviour
{
    public static SkillTreeInputListener Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}
