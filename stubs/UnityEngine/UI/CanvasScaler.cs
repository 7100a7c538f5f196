// Stand-in for UnityEngine.UI's CanvasScaler and GraphicRaycaster: scaling settings kept; no raycasts are made.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;

        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>
    /// Returns no raycast hits, unlike Unity's GraphicRaycaster, which hits UI graphics.
    /// </summary>
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
