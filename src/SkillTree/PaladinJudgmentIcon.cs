using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// Embedded icon for the Paladin Judgment skill (paladin_judgment.png as an EmbeddedResource).
    /// </summary>
    public static class PaladinJudgmentIcon
    {
        /// <summary>
        /// Manifest name follows the default namespace and folder path, so moving or renaming the
        /// file changes it.
        /// </summary>
        private const string ResourceName = "JaldaRel.asset.Resources.paladin_judgment.png";

        public static Sprite GetSprite()
        {
            return JaldaRel.Gui.ActiveSkillHUD.GetEmbeddedHudSprite(ResourceName);
        }
    }
}
