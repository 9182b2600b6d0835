/*
 * Writes each message as one line with a local timestamp and a level tag, to the console and to a
 * per-run log file. Both writes happen under one lock, so lines from different threads stay whole
 * and appear in the same order in both outputs.
 */
using System.Globalization;

namespace GarteTo;

/// <summary>Log del robot: cada línea con hora y nivel, a consola y a logs/&lt;modo&gt;_&lt;fecha&gt;.log.</summary>
public sealed class RobotLogger : IDisposable
{
    private readonly object _sync = new();
    private readonly StreamWriter _fichero;

    public string RutaFichero { get; }

    public RobotLogger(string modo)
    {
        Directory.CreateDirectory(RobotConfig.DirLogs);
        // The name carries the mode and the start time to the second, so two runs of the same mode
        // started in the same second share a file, and Append mode keeps the earlier lines.
        RutaFichero = Path.Combine(RobotConfig.DirLogs, $"{modo}_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        _fichero = new StreamWriter(new FileStream(RutaFichero, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
        {
            AutoFlush = true
        };
    }

    public void Info(string mensaje) => Escribir("INFO", mensaje);
    public void Aviso(string mensaje) => Escribir("AVISO", mensaje);
    public void Error(string mensaje) => Escribir("ERROR", mensaje);

    private void Escribir(string nivel, string mensaje)
    {
        var linea = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} [{nivel}] {mensaje}";
        lock (_sync)
        {
            Console.WriteLine(linea);
            // After Dispose the line still reaches the console, and only the file write is
            // dropped.
            try { _fichero.WriteLine(linea); } catch (ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        lock (_sync) _fichero.Dispose();
    }
}
