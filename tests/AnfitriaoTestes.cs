/*
 * Drives the host through its text commands against a plugin folder under the temp path. It checks
 * that frames advance the frame count, that the scene tree prints to the StringWriter, and that an
 * unknown command is rejected.
 */
using System.IO;
using Xunit;

namespace Testes;

[Collection("cena")]
public class AnfitriaoTestes
{
    [Fact]
    public void CarregaOsPluginsRodaQuadrosEMostraACena()
    {
        var saida = new StringWriter();
        var a = new Anfitriao.Anfitriao(saida);
        a.Carregar(Path.Combine(Path.GetTempPath(), "anfitriao-testes", "BepInEx"));
        int antes = UnityEngine.Time.frameCount;
        Assert.True(a.Executar("quadros 60"));
        Assert.Equal(antes + 60, UnityEngine.Time.frameCount);
        var o = new UnityEngine.GameObject("Raiz");
        new UnityEngine.GameObject("Filho").transform.SetParent(o.transform);
        o.transform.position = new UnityEngine.Vector3(1, 2, 0);
        Assert.True(a.Executar("mostrar Raiz"));
        Assert.Contains("Raiz/Filho  pos=(1.00, 2.00, 0.00)", saida.ToString());
        Assert.False(a.Executar("voar"));
        // The root is destroyed and one more frame is run before the test ends, so later tests in
        // the "cena" collection do not find these objects.
        UnityEngine.Object.Destroy(o);
        a.Executar("quadros 1");
    }
}
