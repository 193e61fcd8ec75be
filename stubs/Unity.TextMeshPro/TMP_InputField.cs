// Stands in for the engine's text package (TMPro): TMP_InputField keeping its text and showing it on its text component.
using UnityEngine;
using UnityEngine.EventSystems;

namespace TMPro
{
    public class TMP_InputField : UIBehaviour
    {
        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private string m_Text = string.Empty;

        public TMP_Text textComponent
        {
            get => m_TextComponent;
            set => m_TextComponent = value;
        }

        public string text
        {
            get => m_Text;
            set
            {
                m_Text = value ?? string.Empty;
                if (m_TextComponent != null) m_TextComponent.text = m_Text;
            }
        }
    }
}
