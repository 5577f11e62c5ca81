// The namespace that KurulumPenceresi.xaml.cs names; it holds no type of its own.
namespace ALMERO.Veri.Servisler
{
}
