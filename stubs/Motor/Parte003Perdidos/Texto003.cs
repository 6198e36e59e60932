// Stand-in do texto no mundo do TextMesh Pro: como na Unity (RequireComponent), o MeshRenderer vem junto assim
// que o texto é posto no objeto, e GetComponent<MeshRenderer>() o acha.
namespace TMPro
{
    public partial class TextMeshPro
    {
        void Awake() => _ = renderer;
    }
}
