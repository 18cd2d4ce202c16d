/*
 * Stand-in for the Unity engine's UI module (UnityEngine.UI) and its event delegates
 * (UnityEngine.Events).
 */
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Tiled }
        public Sprite sprite;
        public Type type = Type.Simple;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
