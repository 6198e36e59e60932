// Stand-in da Unity para o 001 (tela de personalizar, aba do guarda-roupa): o modelo (prefab) que o jogo guarda
// carregado fora de cena. Um objeto cuja raiz é modelo não está em cena nenhuma: `scene` não vale.
namespace UnityEngine
{
    public partial class GameObject
    {
        /// <summary>
        /// Raiz de um modelo carregado (asset), fora de cena: ativo, mas sem mensagens nem buscas de cena
        /// (activeInHierarchy falso), e a troca de cena não o leva; a cópia (Instantiate) nasce em cena.
        /// </summary>
        public bool ForaDeCena;
    }
}
