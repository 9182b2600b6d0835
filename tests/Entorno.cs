/*
 * Shared test environment: it finds the repository, creates a new working folder for each test,
 * empties the database, and runs the compiled robot as a child process. Every test inserts queue
 * rows through Fila, launches the robot with Ejecutar, and then checks row states and the log
 * text. Portal starts a separate dotnet process that serves the JSON data for that test on a free
 * loopback port; its state can be read back to see what the robot wrote. While the robot runs, the
 * polling loop in EjecutarCon reads the MFA state file and approves each new number on that
 * portal. Tests share one database and NuevaCarpeta empties its tables every time, so parallel
 * test runs are disabled for the whole assembly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarteTo.Tests;

/// <summary>Lo que comparten las pruebas: repo, BD, carpeta de trabajo, portal stand-in y el robot compilado.</summary>
public static class Entorno
{
    /// <summary>
    /// On a Unix host the backslashes are ordinary name characters, so Path.Combine treats this as
    /// one relative directory under each working folder; the robot's log lines quote it followed by
    /// forward-slash subpaths.
    /// </summary>
    public const string Raiz = "C:\\Solvirel_dodom\\lornerel_robot";
    /// <summary>
    /// Default isometric for Fila, Weld and BatchAbierto, so queue rows and portal welds match
    /// unless a test passes another one.
    /// </summary>
    public const string Iso = "VO20R-VO-LFL-26101_01";

    /// <summary>
    /// Computed once when the type is initialised; the robot binary path and every .stubs path are
    /// built from it.
    /// </summary>
    public static readonly string Repo = BuscarRepo();
    public static string Robot => Path.Combine(Repo, "src", "bin", "Debug", "net10.0", "GarteTo");

    private static string BuscarRepo()
    {
        // Starts in the test output directory and walks up through the parents until one contains
        // src/GarteTo.csproj.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "src", "GarteTo.csproj"))) d = d.Parent!;
        return d.FullName;
    }

    /// <summary>Carpeta de trabajo nueva (la raíz del robot cuelga de ella) y BD vacía.</summary>
    public static string NuevaCarpeta(bool credencialesLocales = true)
    {
        // A GUID in "N" format (32 hex digits, no hyphens) makes each folder unique, so no run
        // sees files from an earlier test.
        var dir = Path.Combine(Path.GetTempPath(), "garteto_pruebas", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, Raiz));
        // Passing false leaves the robot without a local credentials file, for the tests that
        // expect the no-credentials exit. The JSON holds the only user defined in Portal.Datos and
        // the key phrase that PortalTests.CredencialesBd encrypts with.
        if (credencialesLocales)
            File.WriteAllText(Path.Combine(dir, Raiz, "credentials.local.json"),
                """{"entries":{"lornerel.web":{"username":"robot@solvirel.example","password":"Clave-1"},"lornerel.crypto":{"key":"frase-de-prueba"}}}""");
        // Every new folder also starts with empty tables, so Fila ids and row counts depend only
        // on the current test.
        VaciarBd();
        return dir;
    }

    /// <summary>
    /// Resolves under the robot root, e.g. Ruta(dir, "estado", "mfa_estado.json") gives
    /// dir/Raiz/estado/mfa_estado.json.
    /// </summary>
    public static string Ruta(string dir, params string[] partes) => Path.Combine(new[] { dir, Raiz }.Concat(partes).ToArray());

    // ------------------------------------------------------------------ BD

    public static string Conexion => new MySqlConnectionStringBuilder
    {
        Server = "localhost", Port = 3306, UserID = "robot.usuario", Password = "<DB_PASSWORD>",
        Database = "intranet", SslMode = MySqlSslMode.Required, AllowUserVariables = true,
    }.ConnectionString;

    /// <summary>
    /// All DELETE statements run as one semicolon-joined batch on one connection.
    /// </summary>
    public static void VaciarBd() => Sql(string.Join(";", new[]
    {
        "DodoM_lornerel_cola_subida", "gstpr_wm_end_informes", "gstpr_wm_datos_caracteristicas_end_informe", "gstpr_wm_uniones",
        "gstpr_wm_datos_produccion_union", "gstpr_wm_datos_caracteristicas_union_bridada_generales",
        "CalveTix_lornerel_credenciales_usuario", "CalveTix_lornerel_sobrescritura",
    }.Select(t => "DELETE FROM " + t)));

    /// <summary>
    /// Opens a fresh connection for each call and returns the affected row count; a null value is
    /// sent as DBNull, so the column gets SQL NULL.
    /// </summary>
    public static int Sql(string sql, params (string, object?)[] ps)
    {
        using var c = new MySqlConnection(Conexion);
        c.Open();
        using var cmd = new MySqlCommand(sql, c);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns ExecuteScalar's result: null when no row comes back and DBNull when the value is
    /// NULL.
    /// </summary>
    public static object? Valor(string sql, params (string, object?)[] ps)
    {
        using var c = new MySqlConnection(Conexion);
        c.Open();
        using var cmd = new MySqlCommand(sql, c);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }

    /// <summary>Fila de la cola; devuelve id_cola.</summary>
    public static int Fila(string weld, string estado = "AUTORIZADO", string end = "RT", string informe = "RT-0001",
        string? fecha = "2026-03-05", string spool = "S01", string iso = Iso, string? batch = null,
        int asunto = 1, int? crear = null, int? autorizar = null, int idUnion = 0, int idInforme = 0)
    {
        // intentos always starts at 0; null batch, fecha, crear and autorizar become NULL columns
        // through Sql.
        Sql(@"INSERT INTO DodoM_lornerel_cola_subida (id_asunto,id_union,id_informe,cod_union,cod_tramo,cod_isometrico,cod_end,
              cod_batch,cod_informe,fecha_informe,intentos,estado,e_crear,e_autorizar)
              VALUES (@a,@u,@i,@w,@s,@iso,@end,@b,@inf,@f,0,@e,@c,@au)",
            ("@a", asunto), ("@u", idUnion), ("@i", idInforme), ("@w", weld), ("@s", spool), ("@iso", iso), ("@end", end), ("@b", batch),
            ("@inf", informe), ("@f", fecha), ("@e", estado), ("@c", crear), ("@au", autorizar));
        // The largest id is the row just inserted, because tables start empty and tests never run
        // concurrently.
        return Convert.ToInt32(Valor("SELECT MAX(id_cola) FROM DodoM_lornerel_cola_subida"));
    }

    public static string EstadoFila(int id) => (string)Valor("SELECT estado FROM DodoM_lornerel_cola_subida WHERE id_cola=@id", ("@id", id))!;
    /// <summary>
    /// A missing row or a NULL result becomes "", so Contains and StartsWith assertions always get
    /// a string.
    /// </summary>
    public static string ResultadoFila(int id) => Valor("SELECT resultado_subida FROM DodoM_lornerel_cola_subida WHERE id_cola=@id", ("@id", id)) as string ?? "";

    // ------------------------------------------------------------------ robot

    public sealed record Salida(int Codigo, string Texto);

    /// <summary>Ejecuta el robot compilado como un usuario, en <paramref name="dir"/>; con portal, aprueba el MFA
    /// con el número que el robot publica en mfa_estado.json.</summary>
    public static Salida Ejecutar(string dir, Portal? portal, params string[] args) => EjecutarCon(dir, portal, Robot, null, args);

    public static Salida EjecutarCon(string dir, Portal? portal, string exe, Dictionary<string, string>? env, params string[] args)
    {
        // The working directory is the test folder, so the robot's relative root resolves inside
        // it.
        var psi = new ProcessStartInfo(exe) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["LORNEREL_PLAYWRIGHT_BROWSERS"] = Path.Combine(Repo, ".stubs", "ms-playwright");
        psi.Environment["LD_LIBRARY_PATH"] = Path.Combine(Repo, ".stubs", "user32");
        // Set only when a portal is given; the extra variables below are applied last and can
        // override all three.
        if (portal != null) psi.Environment["LORNEREL_PORTAL_PORT"] = portal.Puerto.ToString();
        foreach (var (k, v) in env ?? new()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        // Both pipes are drained asynchronously before waiting, so a full stdout or stderr buffer
        // cannot block the child while the loop polls.
        var salida = p.StandardOutput.ReadToEndAsync();
        var errores = p.StandardError.ReadToEndAsync();
        string? aprobado = null;
        // Polls every 500 ms and carries the last approved number forward, so the same MFA number
        // is never posted twice.
        while (!p.WaitForExit(500))
            if (portal != null) aprobado = AprobarMfa(dir, portal, aprobado);
        // Result waits for both streams to close; stdout text comes before stderr text.
        return new Salida(p.ExitCode, salida.Result + errores.Result);
    }

    /// <summary>El «móvil»: si mfa_estado.json publica un número nuevo, lo aprueba en el Authenticator del stand-in.</summary>
    public static string? AprobarMfa(string dir, Portal portal, string? aprobado)
    {
        var mfa = Ruta(dir, "estado", "mfa_estado.json");
        try
        {
            // A missing file, partly written JSON or an absent "numero" property throws and is
            // swallowed below.
            var numero = JsonDocument.Parse(File.ReadAllText(mfa)).RootElement.GetProperty("numero").GetString() ?? "";
            // Only an all-digit number that differs from the last one is approved; if "42" was
            // already approved and the file still shows "42", nothing is posted.
            if (Regex.IsMatch(numero, @"^\d+$") && numero != aprobado) { portal.Aprobar(numero); return numero; }
        }
        catch (Exception) { /* sin fichero, a medio escribir o sin número */ }
        return aprobado;
    }

    public static int PuertoLibre()
    {
        // Port 0 lets the OS choose; the listener is stopped right away so the portal process can
        // bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }
}

/// <summary>Portal LorneRel stand-in con datos propios de la prueba.</summary>
public sealed class Portal : IDisposable
{
    private readonly Process _proceso;
    private readonly HttpClient _http;
    public int Puerto { get; }

    public Portal(object datos)
    {
        Puerto = Entorno.PuertoLibre();
        // The data file is named after the port, so each portal instance reads its own data.
        var fichero = Path.Combine(Path.GetTempPath(), $"garteto_portal_{Puerto}.json");
        File.WriteAllText(fichero, JsonSerializer.Serialize(datos));
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(Entorno.Repo, ".stubs", "lornerel", "LorneRelStub.dll"), fichero, "--port", Puerto.ToString() })
            psi.ArgumentList.Add(a);
        _proceso = Process.Start(psi)!;
        // Blocks until the portal prints its first output line, so no request is sent before that.
        _proceso.StandardOutput.ReadLine();
        // The callback accepts any server certificate, so HTTPS calls work against whatever
        // certificate the local portal presents.
        _http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        { BaseAddress = new Uri($"https://127.0.0.1:{Puerto}") };
    }

    /// <summary>Datos del portal: el usuario de credentials.local.json y las welds dadas.</summary>
    public static object Datos(IEnumerable<object> welds, IEnumerable<object>? batches = null, string proyecto = "VO20R") => new
    {
        proyecto, clave = "PR00",
        usuarios = new[] { new { email = "robot@solvirel.example", password = "Clave-1", nombre = "Robot Solvirel" } },
        welds, batches = batches ?? Array.Empty<object>(),
    };

    /// <summary>
    /// Each weld has RT progress only; empty rep, date and acc mean an empty cell, which Progreso
    /// returns as ("", "", "").
    /// </summary>
    public static object Weld(string weld, string spool = "S01", string iso = Entorno.Iso, string[]? ends = null,
        bool nde100 = false, string rep = "", string date = "", string acc = "") => new
    {
        iso, spool, weld, wCat = "A", ends = ends ?? new[] { "RT" }, nde100,
        progreso = new Dictionary<string, object> { ["RT"] = new { rep, date, acc } },
    };

    /// <summary>
    /// Welds are keys of the form "iso|spool|weld"; seleccionadas lists the selected subset and
    /// completo marks a full batch.
    /// </summary>
    public static object Batch(string numero, int capacidad, string[] welds, string[] seleccionadas, bool completo = false, string end = "RT") =>
        new { numero, end, capacidad, completo, welds, seleccionadas };

    /// <summary>Batch guardado que deja editables (Rep/Date en RT) las welds dadas del ISO por defecto.</summary>
    public static object BatchAbierto(string numero, params string[] welds)
    {
        var claves = welds.Select(w => $"{Entorno.Iso}|S01|{w}").ToArray();
        // Capacity equals the weld count and every weld is selected, e.g. four welds give
        // capacidad 4 with all four selected.
        return Batch(numero, claves.Length, claves, claves);
    }

    /// <summary>
    /// Blocks until the approval POST completes.
    /// </summary>
    public void Aprobar(string numero) => _http.PostAsync($"/stub/authenticator?numero={numero}", null).Wait();

    /// <summary>
    /// Fetches the full state on every call; nothing is cached between assertions.
    /// </summary>
    public JsonElement Estado() => JsonDocument.Parse(_http.GetStringAsync("/stub/estado").Result).RootElement;

    /// <summary>Progreso RT (rep, date, acc) de una weld en el estado del stand-in.</summary>
    public (string Rep, string Date, string Acc) Progreso(string weld, string iso = Entorno.Iso)
    {
        // First throws if no weld matches both weld and iso.
        var w = Estado().GetProperty("welds").EnumerateArray().First(x => x.GetProperty("weld").GetString() == weld && x.GetProperty("iso").GetString() == iso);
        // A weld without an RT entry returns three empty strings instead of throwing.
        if (!w.GetProperty("progreso").TryGetProperty("RT", out var p)) return ("", "", "");
        return (p.GetProperty("rep").GetString()!, p.GetProperty("date").GetString()!, p.GetProperty("acc").GetString()!);
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored.
        try { _proceso.Kill(); } catch (InvalidOperationException) { }
        _proceso.Dispose();
        _http.Dispose();
    }
}
