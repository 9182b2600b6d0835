/*
 * Disables every visible top-level window whose title contains the marker, repeating the sweep
 * each second, and later re-enables exactly the windows it disabled. A thread-pool timer calls
 * Bloquear, which enumerates windows under the lock and records in a set each handle it switched
 * off. Liberar stops the timer, re-enables the recorded handles, empties the set and sets a flag
 * so that any later tick does nothing. An object created with activar false has no timer, and
 * releasing it only sets the flag.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GarteTo;

/// <summary>
/// Escudo de interacción: mientras el robot trabaja con ventana, deshabilita (user32 EnableWindow)
/// las ventanas visibles cuyo título lleva la marca del robot, de modo que el teclado y el ratón del
/// usuario se ignoran; la entrada por DevTools del robot sigue funcionando.
/// </summary>
public sealed class EscudoInteraccion : IDisposable
{
    /// <summary>
    /// Matched as an ordinal, case-sensitive substring anywhere in the window title.
    /// </summary>
    private const string MarcaTitulo = "ROBOT SOLVIREL";

    private readonly RobotLogger _log;
    private readonly Timer? _timer;
    private readonly object _sync = new();
    /// <summary>
    /// Holds only the handles this object disabled, so a window that was already disabled
    /// beforehand is never re-enabled by Liberar.
    /// </summary>
    private readonly HashSet<IntPtr> _bloqueadas = new();
    private bool _liberado;

    private EscudoInteraccion(RobotLogger log, bool activar)
    {
        _log = log;
        if (!activar) return;
        _log.Info($"Escudo de interacción activo: se bloquean las ventanas «{MarcaTitulo}».");
        // A due time of zero makes the first sweep run at once, and the one-second period catches
        // marked windows that open later.
        _timer = new Timer(_ => Bloquear(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    public static EscudoInteraccion Crear(RobotLogger log, bool activar) => new(log, activar);

    /// <summary>Alguna ventana bloqueada por el escudo sigue deshabilitada.</summary>
    public bool EstaBloqueando()
    {
        // True only while at least one recorded window is still disabled. It turns false if
        // something else re-enabled them, and after release, which empties the set.
        lock (_sync)
            return _bloqueadas.Any(h => !IsWindowEnabled(h));
    }

    public void Liberar()
    {
        _timer?.Dispose();
        lock (_sync)
        {
            // Makes release idempotent, so Dispose after Liberar, or a second call, returns here
            // without touching any window.
            if (_liberado) return;
            _liberado = true;
            foreach (var h in _bloqueadas)
                EnableWindow(h, true);
            if (_bloqueadas.Count > 0)
                _log.Info($"Escudo liberado: {_bloqueadas.Count} ventana(s) vuelven a responder.");
            _bloqueadas.Clear();
        }
    }

    public void Dispose() => Liberar();

    private void Bloquear()
    {
        try
        {
            lock (_sync)
            {
                // A timer callback can still run after the timer is disposed, and this flag keeps
                // such a tick from disabling windows once the shield is released.
                if (_liberado) return;
                EnumWindows((h, _) =>
                {
                    if (!IsWindowVisible(h)) return true;
                    var titulo = new StringBuilder(512);
                    // The title is read into a 512-character buffer, so a very long title is cut
                    // before the marker test.
                    GetWindowTextW(h, titulo, titulo.Capacity);
                    if (!titulo.ToString().Contains(MarcaTitulo, StringComparison.Ordinal)) return true;
                    // Windows that are already disabled are skipped and never recorded. Add
                    // returns false for a handle seen before, so each window is logged only once.
                    if (IsWindowEnabled(h))
                    {
                        EnableWindow(h, false);
                        if (_bloqueadas.Add(h))
                            _log.Info($"Escudo: ventana bloqueada «{titulo}».");
                    }
                    // Returning true keeps the enumeration going over every remaining window.
                    return true;
                }, IntPtr.Zero);
            }
        }
        catch (Exception ex)
        {
            // Any failure becomes a warning, so the exception never escapes the timer callback and
            // the next tick tries again.
            _log.Aviso($"Escudo: no se pudo enumerar ventanas ({ex.Message}).");
        }
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(IntPtr hWnd);
}
