// Stand-in for the HUD widgets the grit gauge uses: UnityEngine.UI's Image and LayoutElement and
// TextMeshPro's TextMeshProUGUI. They keep what is set on them; nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical }
        public enum OriginHorizontal { Left, Right }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod;
        public int fillOrigin;
        public float fillAmount = 1f;
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : Behaviour
    {
        public string text = "";
        public float alpha = 1f;
    }
}
