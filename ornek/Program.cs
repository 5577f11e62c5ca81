using ALMERO.Arayuz;

namespace ALMERO.Ornek;

/// <summary>Örnek sektör paketinin giriş noktası.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args) => Baslat.Calistir(new OrnekSektor(), args);
}
