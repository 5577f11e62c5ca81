// The namespace that KurulumPenceresi.xaml.cs names. A namespace exists only through a type, so it
// holds this one marker and nothing else.
namespace ALMERO.Veri.Servisler;

internal static class Servisler;
