using System.Globalization;
using System.Text;
using System.Text.Json;

namespace GarteTo;

/// <summary>Guarda en JSON el estado del último arranque del robot.</summary>
public static class ArranqueEstado
{
    public static string RutaFichero =>
        Path.Combine(RobotConfig.DirEstado, "ultimo_arranque.json");

    private static readonly object Sync = new();

    /// <summary>
    /// CamelCase turns the property names into keys such as "exitCode" and "timestampUtc".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Escribe el JSON del último arranque (éxito o fallo).
    /// Se escribe primero en un .tmp y luego se copia sobre el fichero final.
    /// </summary>
    public static void Escribir(string resultado, int exitCode, string mensaje, string? logPath = null)
    {
        // The lock keeps two calls in this process from writing the same .tmp file at once.
        lock (Sync)
        {
            try
            {
                // This does nothing when the directory already exists.
                Directory.CreateDirectory(RobotConfig.DirEstado);
                var payload = new Payload
                {
                    Resultado = resultado,
                    ExitCode = exitCode,
                    Mensaje = mensaje,
                    EntornoBd = RobotConfig.EtiquetaEntornoBd,
                    Log = logPath,
                    Pid = Environment.ProcessId,
                    TimestampUtc = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                };
                var tmp = RutaFichero + ".tmp";
                var json = JsonSerializer.Serialize(payload, JsonOpts);
                // UTF8Encoding(false) writes no byte order mark, so readers get plain JSON from
                // the first byte.
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                File.Copy(tmp, RutaFichero, overwrite: true);
                // A .tmp left behind is harmless, since the next call overwrites it.
                try { File.Delete(tmp); } catch { /* ignorar */ }
            }
            catch
            {
                // No bloqueamos el arranque por un fallo en el fichero de estado.
            }
        }
    }

    public sealed class Payload
    {
        /// <summary>
        /// Escribir always sets Resultado, so "running" only remains when a Payload is built
        /// elsewhere.
        /// </summary>
        public string Resultado { get; set; } = "running";
        public int ExitCode { get; set; }
        public string? Mensaje { get; set; }
        public string? EntornoBd { get; set; }
        public string? Log { get; set; }
        public int? Pid { get; set; }
        public string? TimestampUtc { get; set; }
    }
}
