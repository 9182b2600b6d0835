/*
 * Checks a remote manifest for a newer version. When one exists and only checking was not
 * requested, it downloads the zip, verifies its SHA-256, extracts it next to the installation
 * folder and starts a detached script that copies it over the installation and restarts the
 * program. The script waits until this process has ended, so the copy and the relaunch happen only
 * after the caller exits. The result record says whether an update exists, whether it was applied
 * and whether a relaunch is pending. Every failure becomes a logged warning and a result with
 * nothing applied.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarteTo;

/// <summary>Resultado de la comprobación de actualización.</summary>
public sealed record ResultadoActualizacion(bool UpdateAvailable, bool Applied, bool RelaunchScheduled, string Mensaje);

/// <summary>
/// Auto-update: lee &lt;UrlActualizaciones&gt;version.json (version, zip, sha256) y, si hay versión
/// nueva, descarga el zip, comprueba su SHA-256, lo extrae junto a la instalación y deja un
/// relanzador que espera a que este proceso acabe, copia los ficheros y vuelve a arrancar el robot
/// con los mismos argumentos.
/// </summary>
public static class RobotUpdater
{
    public static string LeerVersionLocal() =>
        typeof(RobotUpdater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static async Task<ResultadoActualizacion> ComprobarYActualizarAsync(RobotLogger log, string[] args, bool soloComprobar)
    {
        var baseUrl = RobotConfig.UrlActualizaciones;
        // The trailing slash makes relative names resolve inside the base folder instead of
        // replacing its last path segment.
        if (!baseUrl.EndsWith('/')) baseUrl += "/";
        var local = LeerVersionLocal();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var manifiesto = JsonDocument.Parse(await http.GetStringAsync(baseUrl + "version.json"));
            var raiz = manifiesto.RootElement;
            var remota = raiz.GetProperty("version").GetString() ?? "";
            // Compared as System.Version, so 1.10.0 counts as newer than 1.9.0. An unparsable
            // value returns a warning result instead of throwing.
            if (!Version.TryParse(remota, out var vRemota) || !Version.TryParse(local, out var vLocal))
                return Sin($"Actualización: version.json con versión no válida ('{remota}').");
            // An equal or older remote version counts as no update available.
            if (vRemota <= vLocal)
                return new(false, false, false, $"Actualización: versión {local} al día (servidor {remota}).");
            if (soloComprobar)
                return new(true, false, false, $"Actualización disponible: {remota} (local {local}); no se aplica con --check-update.");

            var zip = raiz.GetProperty("zip").GetString() ?? "";
            var sha = (raiz.GetProperty("sha256").GetString() ?? "").Trim();
            log.Info($"Actualización {local} → {remota}: descargando {zip}…");
            // A relative zip name is resolved against the base URL, and an absolute URL in the
            // manifest is used as it is.
            var bytes = await http.GetByteArrayAsync(new Uri(new Uri(baseUrl), zip));
            // ToHexString produces uppercase hex, hence the case-insensitive comparison. On a
            // mismatch the result still reports an update as available, but not applied.
            var shaZip = Convert.ToHexString(SHA256.HashData(bytes));
            if (!string.Equals(shaZip, sha, StringComparison.OrdinalIgnoreCase))
                return Sin($"Actualización {remota} descartada: SHA-256 del zip ({shaZip}) no coincide con version.json.", true);

            // Trimming the trailing separator makes GetDirectoryName return the parent of the
            // installation, not the installation itself.
            var instalacion = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var nueva = Path.Combine(Path.GetDirectoryName(instalacion)!, $"GarteTo_update_{remota}");
            // Removes a folder left by an earlier attempt at the same version, because extracting
            // into existing files throws.
            if (Directory.Exists(nueva)) Directory.Delete(nueva, recursive: true);
            using (var ms = new MemoryStream(bytes))
                ZipFile.ExtractToDirectory(ms, nueva);
            LanzarRelanzador(nueva, instalacion, args);
            return new(true, true, true, $"Actualización {remota} aplicada: el robot se relanza.");
        }
        catch (Exception ex)
        {
            // Network errors, timeouts, a manifest property that is missing and extraction
            // failures all end here, and the caller carries on with the local version.
            return Sin($"Actualización no comprobada ({baseUrl}): {ex.Message}. Se continúa con la versión {local}.");
        }

        ResultadoActualizacion Sin(string mensaje, bool disponible = false)
        {
            log.Aviso(mensaje);
            return new(disponible, false, false, mensaje);
        }
    }

    /// <summary>Script que espera al fin de este proceso, copia la versión nueva y relanza con los mismos args.</summary>
    private static void LanzarRelanzador(string origen, string destino, string[] args)
    {
        var exe = Environment.ProcessPath ?? "";
        var lanzar = new List<string> { exe };
        // Under the dotnet host the relaunch needs the assembly path after the host executable,
        // while a native launcher is started directly.
        if (Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            lanzar.Add(typeof(RobotUpdater).Assembly.Location);
        lanzar.AddRange(args);
        int pid = Environment.ProcessId;
        string script;
        ProcessStartInfo psi;
        // The Windows script checks the PID every second until it is gone, copies the extracted
        // tree over the installation with xcopy, and starts the program with each argument in
        // double quotes.
        if (OperatingSystem.IsWindows())
        {
            script = Path.Combine(Path.GetTempPath(), $"garteto_relanzar_{pid}.cmd");
            File.WriteAllText(script,
                $":espera\r\ntasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 >nul & goto espera)\r\n" +
                $"xcopy /E /Y /Q \"{origen}\\*\" \"{destino}\\\"\r\n" +
                $"start \"\" {string.Join(" ", lanzar.Select(a => $"\"{a}\""))}\r\n");
            psi = new ProcessStartInfo("cmd.exe", $"/c \"{script}\"");
        }
        else
        {
            // The POSIX script polls with kill -0 until the PID exits, copies with cp -a and execs
            // the program with each argument in single quotes, where an embedded quote is written
            // as '\''.
            script = Path.Combine(Path.GetTempPath(), $"garteto_relanzar_{pid}.sh");
            File.WriteAllText(script,
                $"while kill -0 {pid} 2>/dev/null; do sleep 1; done\n" +
                $"cp -a '{origen}/.' '{destino}/'\n" +
                $"exec {string.Join(" ", lanzar.Select(a => "'" + a.Replace("'", "'\\''") + "'"))}\n");
            psi = new ProcessStartInfo("/bin/sh", script);
        }
        psi.UseShellExecute = false;
        psi.WorkingDirectory = Environment.CurrentDirectory;
        // The script is not awaited and outlives this process. It runs in the current working
        // directory, so relative paths resolve the same way in the relaunched run.
        Process.Start(psi);
    }
}
