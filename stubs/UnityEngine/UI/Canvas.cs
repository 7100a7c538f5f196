// Stand-in for UnityEngine's Canvas and CanvasGroup: render mode, order, alpha and flags kept so a host can tell what is shown.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public int sortingOrder { get; set; }

        public Camera worldCamera { get; set; }

        internal override bool DrivesScreenRect => renderMode != RenderMode.WorldSpace;

        internal override void OnAttachedInternal()
        {
            gameObject.EnsureRectTransform();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool blocksRaycasts { get; set; } = true;

        public bool interactable { get; set; } = true;
    }
}
