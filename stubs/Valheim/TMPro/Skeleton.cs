namespace TMPro
{
    public partial class TMP_FontAsset : UnityEngine.Object { }
    public partial class TMP_Text : UnityEngine.MonoBehaviour { }
    public partial class TextMeshPro : TMP_Text { }
}
