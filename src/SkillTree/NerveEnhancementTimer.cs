using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// On the player: counts the 30 s after a counter-attack dodge and gives the node's dodge
    /// share back when they are over.
    /// </summary>
    public class NerveEnhancementTimer : MonoBehaviour
    {
        private Player _player;
        private bool _running;
        private float _end;

        public void ResetTimer(Player p)
        {
            _player = p;
            _running = true;
            _end = Time.time + NerveEnhancementSystem.CounterLockSeconds;
        }

        private void Update()
        {
            if (!_running || _player == null || Time.time < _end) return;
            _running = false;
            SkillEffect.UpdateDefenseDodgeRate(_player);
        }
    }
}
