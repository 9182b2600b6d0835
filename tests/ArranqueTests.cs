/*
 * Runs the robot executable through the shared Entorno helpers to check three startup modes:
 * --install against the configured browser folder, --estado against queue rows and a Portal
 * instance, and --smoke against the repository's HTML fixtures. Each test asserts on the exit code
 * and on the console text or the files written into its own fresh folder.
 */
using Xunit;
using static GarteTo.Tests.Entorno;

namespace GarteTo.Tests;

public class ArranqueTests
{
    [Fact]
    public void Install_encuentra_el_chromium_y_falla_sin_el()
    {
        var dir = NuevaCarpeta();
        var ok = Ejecutar(dir, null, "--install");
        Assert.Equal(0, ok.Codigo);
        Assert.Contains("chrome.exe OK", ok.Texto);

        var vacia = Directory.CreateDirectory(Path.Combine(dir, "vacia")).FullName;
        // Pointing the browser folder variable at an empty folder must make the install fail with
        // a non-zero code and a clear message.
        var ko = EjecutarCon(dir, null, Robot, new() { ["LORNEREL_PLAYWRIGHT_BROWSERS"] = vacia }, "--install");
        Assert.NotEqual(0, ko.Codigo);
        Assert.Contains("Fallo instalando Chromium", ko.Texto);
    }

    [Fact]
    public void Estado_sin_sesion_arranca_resume_la_cola_y_sale_5()
    {
        var dir = NuevaCarpeta();
        Fila("009");
        Fila("013");
        // The expected summary follows from these rows: three authorized (009, 013, 014), one
        // uploaded (015), and of the authorized ones two on RT and one on VT.
        Fila("014", end: "VT");
        Fila("015", estado: "SUBIDO");
        using var portal = new Portal(Portal.Datos(new[] { Portal.Weld("009") }));

        var r = Ejecutar(dir, portal, "--estado");

        // Even with a weld in the portal data, the session is reported as expired and the run
        // exits with 5.
        Assert.Equal(5, r.Codigo);
        Assert.Matches(@"AUTORIZADO\s+: 3", r.Texto);
        Assert.Matches(@"SUBIDO\s+: 1", r.Texto);
        Assert.Matches(@"RT\s+:\s+2\s+\(soportado -> pestaña RT\)", r.Texto);
        Assert.Contains("VT         :     1  (NO soportado", r.Texto);
        Assert.Contains("SESIÓN: CADUCADA", r.Texto);
        // Arranque: log, estado del arranque, actualización comprobada (servidor por defecto inalcanzable) y Chromium.
        var log = Directory.GetFiles(Ruta(dir, "logs"), "estado_*.log").Single();
        Assert.Contains("Versión local: 1.0.0", File.ReadAllText(log));
        Assert.Contains("(chrome.exe OK)", r.Texto);
        // No update URL is set here, so the default server is tried, fails to connect, and the run
        // continues.
        Assert.Contains("Actualización no comprobada (https://descargas.example/GarteTo/)", r.Texto);
        // The startup status file must record the log path.
        Assert.Contains("\"log\":", File.ReadAllText(Ruta(dir, "estado", "ultimo_arranque.json")));
    }

    [Fact]
    public void Smoke_valida_los_fixtures_y_falla_si_falta_uno()
    {
        var dir = NuevaCarpeta();
        var fixtures = Path.Combine(Repo, "simulacion");
        // Carpeta relativa a la del robot, como en `bash stubs/garteto.sh --smoke ../simulacion`.
        var ok = Ejecutar(dir, null, "--smoke", Path.GetRelativePath(dir, fixtures));
        // A full fixture folder exits with 0 and reports no failed selector.
        Assert.Equal(0, ok.Codigo);
        Assert.DoesNotContain("[SMOKE FALLO]", ok.Texto);
        Assert.Contains("SMOKE OFFLINE: todos los selectores validados contra los HTML reales.", ok.Texto);

        var incompleta = Directory.CreateDirectory(Path.Combine(dir, "sim")).FullName;
        // Copies every fixture except one, so the smoke run must exit with 1 and name the missing
        // file.
        foreach (var f in Directory.GetFiles(fixtures).Where(f => !f.EndsWith("BatchStatus_3.html")))
            File.Copy(f, Path.Combine(incompleta, Path.GetFileName(f)));
        var ko = Ejecutar(dir, null, "--smoke", "sim");
        Assert.Equal(1, ko.Codigo);
        Assert.Contains("[SMOKE FALLO] no existe el fixture", ko.Texto);
        Assert.Contains("PSM_PRFB_07_BatchStatus_3.html", ko.Texto);
    }
}
