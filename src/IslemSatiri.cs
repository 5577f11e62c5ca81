/*
 * Holds one display row of the operation list: the underlying Kayit plus pre-formatted strings for
 * time, user, operation with its colour, record type and description.
 */
namespace ALMERO.Arayuz;

using System.Windows;
using System.Windows.Controls;
using ALMERO.Belge;
using ALMERO.Veri;
using static ALMERO.Arayuz.Ui;

public sealed class IslemSatiri {
    public required Kayit Kayit { get; init; }
    public required string Zaman { get; init; }
    public required string Kullanici { get; init; }
    public required string Islem { get; init; }
    public required string IslemRengi { get; init; }
    public required string KayitTuru { get; init; }
    public required string Aciklama { get; init; }
}
