// Stands in for the engine's UI package (UnityEngine.UI): RectMask2D keeping its padding and the rect it clips to.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class RectMask2D : UIBehaviour
    {
        [SerializeField] private Vector4 m_Padding;

        public Vector4 padding
        {
            get => m_Padding;
            set => m_Padding = value;
        }

        public Rect canvasRect
        {
            get
            {
                RectTransform rect = GetComponent<RectTransform>();
                return rect != null ? rect.rect : default;
            }
        }
    }
}
