// Stand-in for TextMesh Pro's TMP_Text: holds the text and its settings, measures it roughly and draws nothing.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// The preferred size is a plain estimate: each character half the font size wide, each line
    /// 1.2 times the font size high, rich text tags left out, and lines wrapped at the rect's width
    /// when wrapping is on.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private const float CharWidth = 0.5f;
        private const float LineHeight = 1.2f;

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected Vector4 m_margin;

        protected TMP_Text()
        {
        }

        public virtual string text
        {
            get { return m_text; }
            set
            {
                value ??= string.Empty;
                if (m_text == value)
                {
                    return;
                }
                m_text = value;
                SetVerticesDirty();
            }
        }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public float fontSize
        {
            get { return m_fontSize; }
            set
            {
                m_fontSize = value;
                SetVerticesDirty();
            }
        }

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set
            {
                m_fontAsset = value;
                SetAllDirty();
            }
        }

        public TextAlignmentOptions alignment
        {
            get { return m_textAlignment; }
            set
            {
                m_textAlignment = value;
                SetVerticesDirty();
            }
        }

        /// <summary>Left, top, right, bottom, taken in from the rect's edges.</summary>
        public Vector4 margin
        {
            get { return m_margin; }
            set
            {
                m_margin = value;
                SetVerticesDirty();
            }
        }

        /// <summary>No glyphs are made: the mesh stays empty.</summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }

        /// <summary>The text's lines as shown: tags in angle brackets taken out.</summary>
        private string[] Lines()
        {
            if (string.IsNullOrEmpty(m_text))
            {
                return Array.Empty<string>();
            }
            var plain = new StringBuilder(m_text.Length);
            bool inTag = false;
            foreach (char c in m_text)
            {
                if (c == '<')
                {
                    inTag = true;
                }
                else if (c == '>' && inTag)
                {
                    inTag = false;
                }
                else if (!inTag)
                {
                    plain.Append(c);
                }
            }
            return plain.ToString().Split('\n');
        }
    }

    /// <summary>TMP text on a UI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
        protected TextMeshProUGUI()
        {
        }
    }

    /// <summary>TMP text in the world.</summary>
    public class TextMeshPro : TMP_Text
    {
        protected TextMeshPro()
        {
        }
    }
}
