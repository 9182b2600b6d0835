/*
 * Writes or deletes a small JSON status file for one MFA attempt, whose state is pending (with
 * number and expiry), ok, error or timeout, so that another program can read it. Every writer
 * builds a Payload, and Escribir stamps the current UTC time, serializes it camelCase and indented
 * to a .tmp file, and copies that over the final path. All of this, and deletion, run under one
 * static lock, so concurrent writers cannot interleave.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace GarteTo;

/// <summary>
/// Fichero de estado del MFA (mfa_estado.json) para que la app de NewDodo muestre el número de
/// Authenticator. Se escribe como <see cref="ArranqueEstado"/>: .tmp y copia sobre el final.
/// </summary>
public static class MfaEstado
{
    /// <summary>
    /// Recomputed on every access from the configured state directory.
    /// </summary>
    public static string RutaFichero => Path.Combine(RobotConfig.DirEstado, "mfa_estado.json");

    private static readonly object Sync = new();

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static void EscribirPending(int authId, string numero, DateTimeOffset expira, string mensaje) =>
        Escribir(new Payload { Estado = "pending", AuthId = authId, Numero = numero, ExpiraUtc = Iso(expira), Mensaje = mensaje });

    public static void EscribirOk(int authId) =>
        Escribir(new Payload { Estado = "ok", AuthId = authId, Mensaje = "MFA confirmado" });

    public static void EscribirError(int authId, string mensaje) =>
        Escribir(new Payload { Estado = "error", AuthId = authId, Mensaje = mensaje });

    public static void EscribirTimeout(int authId, string mensaje) =>
        Escribir(new Payload { Estado = "timeout", AuthId = authId, Mensaje = mensaje });

    public static void Limpiar()
    {
        lock (Sync)
        {
            try { File.Delete(RutaFichero); } catch { /* ignorar */ }
        }
    }

    /// <summary>
    /// Round-trip format in UTC. For example, an expiry at 10:00 with offset +02:00 is written as
    /// 08:00 with offset +00:00 and seven fractional digits.
    /// </summary>
    private static string Iso(DateTimeOffset t) => t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    private static void Escribir(Payload payload)
    {
        lock (Sync)
        {
            try
            {
                // Created on every write, so the first write succeeds even if the state directory
                // does not exist yet.
                Directory.CreateDirectory(RobotConfig.DirEstado);
                payload.TimestampUtc = Iso(DateTimeOffset.UtcNow);
                var tmp = RutaFichero + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(payload, JsonOpts), new UTF8Encoding(false));
                // The payload is complete in .tmp before the final path is touched. A failed
                // serialization or write throws before this line and leaves the previous status
                // file as it was.
                File.Copy(tmp, RutaFichero, overwrite: true);
                // A leftover .tmp is harmless because the next write overwrites it.
                try { File.Delete(tmp); } catch { /* ignorar */ }
            }
            catch
            {
                // El fichero de estado no debe tumbar el login.
            }
        }
    }

    public sealed class Payload
    {
        /// <summary>
        /// One of pending, ok, error or timeout as set by the Escribir methods. Fields left null
        /// are still written as JSON nulls with these options.
        /// </summary>
        public string Estado { get; set; } = "";
        public int AuthId { get; set; }
        public string? Numero { get; set; }
        public string? ExpiraUtc { get; set; }
        public string? Mensaje { get; set; }
        public string? TimestampUtc { get; set; }
    }
}
