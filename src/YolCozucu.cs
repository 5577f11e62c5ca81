/*
 * Turns an SVG path data string into a WPF PathGeometry in one forward pass, with a cursor index
 * into the string. Calistir reads each command letter and its repeated argument groups, reading
 * numbers through Sayi and Nokta. It appends segments through Cizgi, Bezier, Kuadratik and Yay,
 * and each of these goes through Sekil so that a figure exists before a segment is added. Shared
 * fields hold the current point, the figure start used by Z, and the last control point and
 * command used by S/T reflection. An instance is used once, and Coz creates a fresh one per call.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ALMERO.Arayuz;

/// <summary>
/// SVG path "d" dizgisini bir <see cref="PathGeometry"/>ye çözen küçük çözücü.
/// Desteklenen komutlar: M/L/H/V/C/S/Q/T/A/Z, hem mutlak hem göreli biçimde.
/// S/T için önceki kontrol noktası yansıtılır. Üslü ve bitişik sayı biçimleri okunur.
/// Desteklenmeyen harf sessizce atlanır; çıktı asla <see langword="null"/> olmaz.
/// </summary>
internal sealed class YolCozucu
{
    private readonly string _d;
    private readonly PathGeometry _geo = new() { FillRule = FillRule.Nonzero };
    /// <summary>
    /// Read cursor into _d, moved forward by every reading helper and never moved back except for
    /// the exponent backtrack in Sayi.
    /// </summary>
    private int _i;
    private PathFigure? _sekil;
    /// <summary>
    /// _sonKontrol is stored as an absolute point, so reflection still works after relative
    /// commands.
    /// </summary>
    private Point _simdiki, _baslangic, _sonKontrol;
    private char _sonKomut;
    /// <summary>
    /// Starts true, so a segment drawn before any M opens a figure at (0,0) through Sekil.
    /// </summary>
    private bool _yeniSekilGerekli = true;

    private YolCozucu(string d) => _d = d;

    /// <summary>
    /// <c>d</c> dizgisini bir <see cref="PathGeometry"/>ye çözer.
    /// Çözülemeyen kısımlar atlanır; hiçbir şey çözülemezse boş geometri döner.
    /// </summary>
    public static PathGeometry Coz(string d) => new YolCozucu(d).Calistir();

    private PathGeometry Calistir()
    {
        while (true)
        {
            BosluguAtla();
            // An empty or all-whitespace string ends here and returns the empty geometry.
            if (_i >= _d.Length) break;
            char c = _d[_i];
            // Harf olmayan karakterler ve sayı üssü olarak kalan E/e komut sayılmaz, atlanır.
            if (!char.IsLetter(c) || c == 'E' || c == 'e')
            {
                // Skipping one character at a time guarantees progress, so stray digits or symbols
                // cannot cause an endless loop.
                _i++;
                continue;
            }

            _i++;
            // This is true for a lowercase letter, and every point or H/V value
            // read under it is added to the current point.
            bool goreli = char.IsLower(c);
            char kom = char.ToUpperInvariant(c);
            switch (kom)
            {
                case 'M':
                {
                    // Each M adds a new figure, so "M0 0 M5 5" yields two figures and the first
                    // one is empty.
                    Point baslangic = Nokta(goreli);
                    SekilBaslat(baslangic);
                    _sonKomut = 'M';
                    while (SayiVar())
                    {
                        Cizgi(Nokta(goreli));
                        // Extra pairs after M are implicit line-tos, and each relative pair is
                        // offset from the point just drawn. Marking them 'L' stops a following S
                        // or T from reflecting.
                        _sonKomut = 'L';
                    }

                    break;
                }
                case 'L':
                    // The do-while reads at least one group even when no number follows. Sayi then
                    // yields 0, so a bare "L" draws to (0,0).
                    do
                    {
                        Cizgi(Nokta(goreli));
                    } while (SayiVar());

                    _sonKomut = 'L';
                    break;
                case 'H':
                    do
                    {
                        double x = Sayi();
                        // For example, with the current point at (10,5), "h3" draws to (13,5) and
                        // "H3" draws to (3,5).
                        Cizgi(new Point(goreli ? _simdiki.X + x : x, _simdiki.Y));
                    } while (SayiVar());

                    _sonKomut = 'L';
                    break;
                case 'V':
                    do
                    {
                        double y = Sayi();
                        Cizgi(new Point(_simdiki.X, goreli ? _simdiki.Y + y : y));
                    } while (SayiVar());

                    _sonKomut = 'L';
                    break;
                case 'C':
                    do
                    {
                        // All three relative points are offset from the same start, because
                        // _simdiki only changes inside Bezier.
                        Point k1 = Nokta(goreli);
                        Point k2 = Nokta(goreli);
                        Point p = Nokta(goreli);
                        Bezier(k1, k2, p);
                        _sonKontrol = k2;
                        _sonKomut = 'C';
                    } while (SayiVar());

                    break;
                case 'S':
                    do
                    {
                        // For example, with the current point at (10,10) and the last control
                        // point at (8,6), the reflection is (12,14). After any other command, the
                        // first control point is the current point.
                        Point k1 = _sonKomut is 'C' or 'S' ? Yansit(_sonKontrol) : _simdiki;
                        Point k2 = Nokta(goreli), p = Nokta(goreli);
                        Bezier(k1, k2, p);
                        _sonKontrol = k2;
                        _sonKomut = 'S';
                    } while (SayiVar());

                    break;
                case 'Q':
                    do
                    {
                        Point k = Nokta(goreli), p = Nokta(goreli);
                        Kuadratik(k, p);
                        _sonKontrol = k;
                        _sonKomut = 'Q';
                    } while (SayiVar());

                    break;
                case 'T':
                    do
                    {
                        Point k = _sonKomut is 'Q' or 'T' ? Yansit(_sonKontrol) : _simdiki;
                        Point p = Nokta(goreli);
                        Kuadratik(k, p);
                        // The reflected control point is stored, so a chain of T commands keeps
                        // reflecting from the previous implied control point.
                        _sonKontrol = k;
                        _sonKomut = 'T';
                    } while (SayiVar());

                    break;
                case 'A':
                    do
                    {
                        // Negative radii are taken as positive. The angle goes straight to
                        // ArcSegment as degrees.
                        double rx = Math.Abs(Sayi()), ry = Math.Abs(Sayi()), aci = Sayi();
                        bool buyuk = Bayrak(), saatYonu = Bayrak();
                        Point p = Nokta(goreli);
                        Yay(rx, ry, aci, buyuk, saatYonu, p);
                        _sonKomut = 'A';
                    } while (SayiVar());

                    break;
                case 'Z':
                    // The null check covers a Z that comes before any figure exists.
                    if (_sekil != null) _sekil.IsClosed = true;
                    _simdiki = _baslangic;
                    // A drawing command after Z without an M starts a new figure at the old start
                    // point through Sekil.
                    _yeniSekilGerekli = true;
                    _sonKomut = 'Z';
                    break;
                default:
                    // Desteklenmeyen harf: ardından gelen sayılar okunup atlanır.
                    while (SayiVar())
                    {
                        Sayi();
                    }

                    break;
            }
        }

        return _geo;
    }

    /// <summary>
    /// Mirrors k through the current point.
    /// </summary>
    private Point Yansit(Point k) => new(2 * _simdiki.X - k.X, 2 * _simdiki.Y - k.Y);

    private void SekilBaslat(Point p)
    {
        // Figures are filled, as in SVG; a line icon drawn without a fill brush stays an outline.
        _sekil = new PathFigure { StartPoint = p, IsClosed = false, IsFilled = true };
        _geo.Figures.Add(_sekil);
        _simdiki = _baslangic = p;
        _yeniSekilGerekli = false;
    }

    private PathFigure Sekil()
    {
        // Reopens a figure at the current point when no figure exists yet or when a Z has closed
        // the last one.
        if (_sekil == null || _yeniSekilGerekli) SekilBaslat(_simdiki);
        return _sekil!;
    }

    private void Cizgi(Point p)
    {
        Sekil().Segments.Add(new LineSegment(p, true));
        _simdiki = p;
    }

    private void Bezier(Point k1, Point k2, Point p)
    {
        Sekil().Segments.Add(new BezierSegment(k1, k2, p, true));
        _simdiki = p;
    }

    private void Kuadratik(Point k, Point p)
    {
        Sekil().Segments.Add(new QuadraticBezierSegment(k, p, true));
        _simdiki = p;
    }

    // SVG yayı doğrudan WPF ArcSegment'e aktarılır; yarıçaplardan biri sıfırsa düz çizgi çizilir.
    private void Yay(double rx, double ry, double aci, bool buyuk, bool saatYonu, Point p)
    {
        // A zero radius cannot form an ellipse, so a straight line is drawn to the end point
        // instead.
        if (rx < 1e-9 || ry < 1e-9)
        {
            Cizgi(p);
            return;
        }

        Sekil().Segments.Add(new ArcSegment(p, new Size(rx, ry), aci, buyuk,
            saatYonu ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
        _simdiki = p;
    }

    private Point Nokta(bool goreli)
    {
        double x = Sayi(), y = Sayi();
        return goreli ? new Point(_simdiki.X + x, _simdiki.Y + y) : new Point(x, y);
    }

    private void BosluguAtla()
    {
        while (_i < _d.Length && (char.IsWhiteSpace(_d[_i]) || _d[_i] == ',')) _i++;
    }

    private bool SayiVar()
    {
        BosluguAtla();
        // A letter ends the repeated-argument loops. 'e' is not counted here, so no number can
        // start with it.
        return _i < _d.Length && (char.IsDigit(_d[_i]) || _d[_i] == '+' || _d[_i] == '-' || _d[_i] == '.');
    }

    // Yay bayrakları ayırıcısız tek hane olarak yazılabilir ("01"); bu durumda tek karakter okunur.
    private bool Bayrak()
    {
        BosluguAtla();
        // For "01", the '0' is read here and the '1' is read on the next call. For "1.5", only the
        // '1' is taken, and ".5" is left for the next value.
        if (_i < _d.Length && (_d[_i] == '0' || _d[_i] == '1')) return _d[_i++] == '1';
        // Any other form falls back to a full number, where any nonzero value means true.
        return Sayi() != 0;
    }

    /// <summary>Bir SVG sayısı okur: isteğe bağlı işaret, tek ondalık nokta ve üslü biçim (1E2).
    /// İkinci nokta yeni bir sayı başlatır (".5.5" iki sayıdır). Okunamazsa 0 döner.</summary>
    private double Sayi()
    {
        BosluguAtla();
        int bas = _i;
        if (_i < _d.Length && (_d[_i] == '+' || _d[_i] == '-')) _i++;
        // The second dot ends the number, so ".5.5" reads as 0.5 and then 0.5.
        bool noktavar = false;
        while (_i < _d.Length)
        {
            char z = _d[_i];
            if (char.IsDigit(z)) _i++;
            else if (z == '.' && !noktavar)
            {
                noktavar = true;
                _i++;
            }
            else
            {
                break;
            }
        }

        if (_i < _d.Length && (_d[_i] == 'E' || _d[_i] == 'e'))
        {
            int eKonumu = _i;
            _i++;
            if (_i < _d.Length && (_d[_i] == '+' || _d[_i] == '-')) _i++;
            bool es = false;
            while (_i < _d.Length && char.IsDigit(_d[_i]))
            {
                _i++;
                es = true;
            }

            // With no exponent digits, the cursor moves back to the 'E'. For "2e", this returns 2,
            // and Calistir then skips the 'e'.
            if (!es) _i = eKonumu;
        }

        // When nothing is consumed, the cursor stays put, so callers inside loops rely on SayiVar
        // to avoid spinning. A lone "-" moves the cursor past the sign, TryParse fails, and 0 is
        // returned.
        if (_i == bas) return 0;
        return double.TryParse(_d.AsSpan(bas, _i - bas), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v
            : 0;
    }
}
