// Stand-in for TextMesh Pro, written for this project (not TextMesh Pro's code).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Stores the text; nothing is drawn. Not abstract here, so the host can add it to UI objects.</summary>
    public class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = string.Empty;

        public string text
        {
            get { return m_text; }
            set { m_text = value; }
        }
    }
}
