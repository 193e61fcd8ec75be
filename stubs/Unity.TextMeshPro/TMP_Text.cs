// Stands in for the engine's text package (TMPro): TMP_Text and its components keeping the state set on them, with text info filled from the text.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = string.Empty;
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private bool m_enableWordWrapping = true;
        [SerializeField] private bool m_isRichText = true;
        [SerializeField] private int m_maxVisibleCharacters = 99999;

        [SerializeField] private Vector4 m_margin;
        [SerializeField] private Material m_sharedMaterial;
        [SerializeField] private bool m_enableAutoSizing;
        [SerializeField] private float m_fontSizeMin;
        [SerializeField] private float m_fontSizeMax = 72f;
        [SerializeField] private float m_lineSpacing;
        [SerializeField] private float m_characterSpacing;
        [SerializeField] private float m_paragraphSpacing;

        private TMP_TextInfo m_textInfo;

        public bool havePropertiesChanged;

        public event Action<TMP_TextInfo> OnPreRenderText = delegate { };

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == value) return;
                m_text = value ?? string.Empty;
                havePropertiesChanged = true;
            }
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                m_fontAsset = value;
                havePropertiesChanged = true;
            }
        }

        public float fontSize
        {
            get => m_fontSize;
            set
            {
                m_fontSize = value;
                havePropertiesChanged = true;
            }
        }

        public FontStyles fontStyle
        {
            get => m_fontStyle;
            set
            {
                m_fontStyle = value;
                havePropertiesChanged = true;
            }
        }

        public TextAlignmentOptions alignment
        {
            get => m_textAlignment;
            set
            {
                m_textAlignment = value;
                havePropertiesChanged = true;
            }
        }

        public TextOverflowModes overflowMode
        {
            get => m_overflowMode;
            set
            {
                m_overflowMode = value;
                havePropertiesChanged = true;
            }
        }

        public bool enableWordWrapping
        {
            get => m_enableWordWrapping;
            set
            {
                m_enableWordWrapping = value;
                havePropertiesChanged = true;
            }
        }

        public bool richText
        {
            get => m_isRichText;
            set
            {
                m_isRichText = value;
                havePropertiesChanged = true;
            }
        }

        public int maxVisibleCharacters
        {
            get => m_maxVisibleCharacters;
            set => m_maxVisibleCharacters = value;
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public Vector4 margin
        {
            get => m_margin;
            set
            {
                m_margin = value;
                havePropertiesChanged = true;
            }
        }

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial;
            set => m_sharedMaterial = value;
        }

        public bool enableAutoSizing
        {
            get => m_enableAutoSizing;
            set
            {
                m_enableAutoSizing = value;
                havePropertiesChanged = true;
            }
        }

        public float fontSizeMin
        {
            get => m_fontSizeMin;
            set => m_fontSizeMin = value;
        }

        public float fontSizeMax
        {
            get => m_fontSizeMax;
            set => m_fontSizeMax = value;
        }

        public float lineSpacing
        {
            get => m_lineSpacing;
            set
            {
                m_lineSpacing = value;
                havePropertiesChanged = true;
            }
        }

        public float characterSpacing
        {
            get => m_characterSpacing;
            set
            {
                m_characterSpacing = value;
                havePropertiesChanged = true;
            }
        }

        public float paragraphSpacing
        {
            get => m_paragraphSpacing;
            set
            {
                m_paragraphSpacing = value;
                havePropertiesChanged = true;
            }
        }

        public void SetCharArray(char[] sourceText, int start, int length)
            => text = new string(sourceText, start, length);

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null) ForceMeshUpdate();
                return m_textInfo;
            }
        }

        /// Rebuilds the text info from the current text: one entry per shown character, vertices left at zero.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            m_textInfo = TMP_TextInfo.Parse(m_text, m_isRichText, color);
            havePropertiesChanged = false;
            OnPreRenderText(m_textInfo);
        }

        /// <summary>
        /// Does nothing in this stub; TMP's UpdateVertexData pushes the changed meshInfo vertex and
        /// color arrays to the rendered mesh, so edits to meshInfo have no visible effect here.
        /// </summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }

        /// <summary>
        /// Empty here, whereas TMP recomputes the padding from the font material.
        /// </summary>
        public virtual void UpdateMeshPadding() { }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        /// A plain estimate with no glyph metrics: every shown character is half the font size wide, lines
        /// wrap at the given width when word wrapping is on, and each line is the font size plus line spacing high.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            TMP_TextInfo parsed = TMP_TextInfo.Parse(text ?? string.Empty, m_isRichText, color);
            // Take fontSize 36 with zero spacing and margins: the advance is 18 and the line
            // height is 36. For "abcd" at width 50, the third character would reach 54, which is
            // past 50, so it wraps. The lines are 36 wide each, and the result is (36, 72). The
            // line > 0f test keeps a character that is wider than the room on its own line instead
            // of looping. A '\n' starts a new line but adds no width.
            float advance = m_fontSize * 0.5f + m_characterSpacing * 0.01f * m_fontSize;
            float lineHeight = m_fontSize * (1f + m_lineSpacing * 0.01f);
            float room = width - m_margin.x - m_margin.z;
            float widest = 0f, line = 0f;
            int lines = parsed.characterCount > 0 ? 1 : 0;
            for (int i = 0; i < parsed.characterCount; i++)
            {
                if (parsed.characterInfo[i].character == '\n')
                {
                    lines++;
                    line = 0f;
                    continue;
                }
                if (m_enableWordWrapping && line > 0f && line + advance > room)
                {
                    lines++;
                    line = 0f;
                }
                line += advance;
                widest = Mathf.Max(widest, line);
            }
            return new Vector2(widest + m_margin.x + m_margin.z, lines * lineHeight + m_margin.y + m_margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
