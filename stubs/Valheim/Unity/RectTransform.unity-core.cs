// Stand-in for Unity's RectTransform: a Transform with a rectangle size (sizeDelta); a GameObject's Transform is
// replaced by it when it is added (TextMeshPro requires one).
namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new(100, 100);
    }
}
