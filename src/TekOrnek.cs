using System;
using System.Threading;

namespace ALMERO.Arayuz;

/// <summary>
/// Uygulamanın oturum başına tek örnek çalışmasını sağlar. Adlandırılmış bir Mutex ile ilk süreç belirlenir.
/// Sonraki süreçler adlandırılmış bir olay üzerinden ilk sürece haber verir.
/// </summary>
sealed class TekOrnek : IDisposable
{
    readonly Mutex _mutex;
    readonly EventWaitHandle _olay;

    // Kapanırken dinleyici iş parçacığının döngüden çıkması için kullanılan bayrak.
    volatile bool _kapandi;

    /// <summary>
    /// The "Local\" prefix scopes both names to the current user session.
    /// </summary>
    public TekOrnek(string ad)
    {
        // Nesne adında harf, rakam ve '_' dışındaki karakterler '_' ile değiştirilir.
        var guvenliAd = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ad,
            c => char.IsLetterOrDigit(c) || c == '_' ? c : '_')));
        // Requesting initial ownership makes only the first process in this session the owner;
        // later processes get birinci false and never own the mutex.
        _mutex = new Mutex(true, @"Local\CY_" + guvenliAd, out var birinci);
        Ilk = birinci;
        // Every process opens the same named event; the first listens on it, later ones only Set
        // it.
        _olay = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\CY_" + guvenliAd + "_one_getir");
    }

    // true ise bu süreç ilk çalışandır.
    // false ise zaten çalışan örneğe haber verilip çıkılmalıdır.
    public bool Ilk { get; }

    // Zaten çalışan örneğe öne gelmesi için sinyal gönderir.
    public void DigerineHaberVer()
    {
        try { _olay.Set(); }
        catch (ObjectDisposedException) { /* zaten kapanıyor */ }
    }

    // Her sinyalde verilen eylemi arka plandaki bir iş parçacığında çalıştırır.
    public void Dinle(Action eylem)
    {
        new Thread(() =>
        {
            try
            {
                // AutoReset wakes one waiter per Set, so each signal runs the action once on this
                // thread, not on the UI thread.
                while (_olay.WaitOne())
                {
                    if (_kapandi) return;
                    eylem();
                }
            }
            catch (ObjectDisposedException) { /* kapanış sırasında olay sökülmüş; sessizce dur */ }
        })
        { IsBackground = true, Name = "TekOrnek" }.Start();
    }

    public void Dispose()
    {
        // The flag is set before the event is signaled, so the woken listener sees it and returns
        // instead of running the action.
        _kapandi = true;
        // İlk değilken Mutex bizde değildir, bırakmaya kalkmak ApplicationException atardı.
        try { if (Ilk) _mutex.ReleaseMutex(); }
        catch (ApplicationException) { /* zaten bırakılmış */ }
        _mutex.Dispose();
        // Bekleyen dinleyici uyanıp bayrağı görsün diye olay tetiklenir, ardından sökülür. Dinleyici
        // yalnız ilk süreçtedir; sonraki bir süreç tetiklerse ilk süreç eylemi bir kez daha çalıştırırdı.
        try { if (Ilk) _olay.Set(); }
        catch (ObjectDisposedException) { /* zaten sökülmüş */ }
        _olay.Dispose();
    }
}
