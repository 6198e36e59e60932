// Stand-in do motor (UnityEngine) para a fila da live do 003: os limites da máscara de sprite (a área
// do painel da direita do menu, onde o painel da live se encaixa) saem do sprite dela.
namespace UnityEngine
{
    public partial class SpriteMask
    {
        protected override Bounds LimitesLocais() => sprite != null ? sprite.bounds : default;
    }
}
