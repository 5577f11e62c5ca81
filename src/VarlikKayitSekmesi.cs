using System.Windows;
using System.Windows.Controls;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>Liste verisinin bir satırı: kimlik + her alanın ekranda biçimlenmiş metni + özel renkler.</summary>
public sealed class ListeSatiri
{
    public required Kayit Kayit { get; init; }
    /// <summary>
    /// Taken from the record itself rather than stored separately, so it always matches Kayit.
    /// </summary>
    public long Id => Kayit.Id;
    /// <summary>Kolon sırasında alan metinleri.</summary>
    public required string[] Metin { get; init; }
    /// <summary>Kolon sırasında renkler.</summary>
    public required string[] Renk { get; init; }
}

/// <summary>Liste parametresi: isteğe bağlı filtreler (alan anahtarı → ham değer) ve kayıt kimliği.</summary>
public sealed record ListeParametresi(
    IReadOnlyDictionary<string, string>? Filtreler = null,
    long? KayitId = null);
