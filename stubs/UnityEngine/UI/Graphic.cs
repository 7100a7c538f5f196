// Stand-in for UnityEngine.UI's Graphic and MaskableGraphic: colour and raycast flag kept; the rect is the object's RectTransform.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        internal override void OnAttachedInternal()
        {
            gameObject.EnsureRectTransform();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }
}
