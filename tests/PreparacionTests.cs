/*
 * Runs the robot's daily NDE 100% routine and its batch preparation against the portal, then
 * checks flags and batch selections read back from the portal state. One test instead drives
 * LorneRelWeb in-process, setting the current directory and environment variables, and approves
 * MFA from a background task.
 */
using Xunit;
using static GarteTo.Tests.Entorno;

namespace GarteTo.Tests;

/// <summary>NDE 100 % y preparación de batches contra el portal stand-in.</summary>
public class PreparacionTests
{
    private static bool[] Nde100(Portal portal) =>
        portal.Estado().GetProperty("welds").EnumerateArray().Select(w => w.GetProperty("nde100").GetBoolean()).ToArray();

    [Fact]
    public void Rutina_nde100_una_vez_al_dia_salvo_forzada()
    {
        var dir = NuevaCarpeta();
        // Welds 001 and 002 start flagged, so 10 get marked across two pages, with one save per
        // page (saves_ok=2).
        using var portal = new Portal(Portal.Datos(Enumerable.Range(1, 12).Select(i => Portal.Weld($"{i:000}", nde100: i <= 2))));

        var r = Ejecutar(dir, portal, "--solo-nde100");
        Assert.Equal(0, r.Codigo);
        Assert.Contains("NDE100 masivo: categoría=All, páginas=2, marcadas=10", r.Texto);
        Assert.Contains("saves_ok=2, saves_ko=0", r.Texto);
        Assert.All(Nde100(portal), Assert.True);
        Assert.True(File.Exists(PortalTests.RutaMarcador(dir)));

        // The marker written by the first run makes a second run on the same day exit with 1;
        // forcing it runs again but finds nothing to mark.
        var hoy = Ejecutar(dir, portal, "--solo-nde100", "--headless");
        Assert.Equal(1, hoy.Codigo);
        Assert.Contains("NDE100 masivo ya ejecutado hoy", hoy.Texto);

        var forzada = Ejecutar(dir, portal, "--solo-nde100", "--headless", "--forzar-nde100");
        Assert.Equal(0, forzada.Codigo);
        Assert.Contains("marcadas=0", forzada.Texto);
    }

    [Fact]
    public void Preparacion_de_batch_segun_el_color_de_la_celda()
    {
        var dir = NuevaCarpeta();
        string C(string w) => $"{Iso}|S01|{w}";
        using var portal = new Portal(Portal.Datos(
            new[] { "009", "013", "016", "024", "025", "026", "031", "040", "041" }.Select(w => Portal.Weld(w)),
            new[]
            {
                Portal.Batch("13114", 3, new[] { C("009"), C("013"), C("016") }, new[] { C("009"), C("013") }),
                Portal.Batch("13116", 2, new[] { C("024"), C("025"), C("026") }, new[] { C("024"), C("025") }),
                Portal.Batch("13117", 2, new[] { C("031") }, Array.Empty<string>(), completo: true),
                Portal.Batch("13119", 2, new[] { C("041") }, Array.Empty<string>()),
            }));
        // Batch 13114 has room (2 of 3 selected), so 016 is added; 13116 is full, so one weld is
        // deselected to make room for 026 and the count stays 2.
        int rojo = Fila("016", batch: "13114", informe: "RT-0016");
        int naranja = Fila("026", batch: "13116", informe: "RT-0026");
        // 13117 is complete, 13118 does not exist on the portal and 041 sits in 13119 while the
        // queue says 99999; all three end in ERROR.
        int verde = Fila("031", batch: "13117");
        int vacia = Fila("040", batch: "13118");
        int otro = Fila("041", batch: "99999");
        // Keeps the last three characters of each key, e.g. "iso|S01|009" gives "009".
        string Seleccion(string batch) => string.Join(",", portal.Estado().GetProperty("batches").EnumerateArray()
            .First(b => b.GetProperty("numero").GetString() == batch).GetProperty("seleccionadas").EnumerateArray().Select(x => x.GetString()![^3..]));

        // The dry run validates the preparation but leaves every selection and row unchanged.
        var seco = Ejecutar(dir, portal, "--dry-run", "--skip-nde100");
        Assert.Contains("[dry-run] preparación validada", seco.Texto);
        Assert.All(new[] { rojo, naranja, verde, vacia, otro }, id => Assert.Equal("AUTORIZADO", EstadoFila(id)));
        Assert.Equal("009,013", Seleccion("13114"));

        var r = Ejecutar(dir, portal, "--headless", "--skip-nde100");

        Assert.Equal(1, r.Codigo);
        Assert.Equal("SUBIDO", EstadoFila(rojo));
        Assert.Equal("009,013,016", Seleccion("13114"));
        Assert.Equal("RT-0016", portal.Progreso("016").Rep);
        Assert.Equal("SUBIDO", EstadoFila(naranja));
        Assert.Contains("batch naranja → deseleccionada weld", r.Texto);
        Assert.Equal(2, Seleccion("13116").Split(',').Length);
        Assert.Contains("026", Seleccion("13116"));
        Assert.Equal("RT-0026", portal.Progreso("026").Rep);
        Assert.Equal("ERROR", EstadoFila(verde));
        Assert.Contains("celda batch verde (completo)", ResultadoFila(verde));
        Assert.Equal("ERROR", EstadoFila(vacia));
        Assert.Contains("no tiene nº de batch", ResultadoFila(vacia));
        Assert.Equal("ERROR", EstadoFila(otro));
        Assert.Contains("batch de la celda (13119) no coincide con cod_batch de la cola (99999)", ResultadoFila(otro));
        Assert.Equal("", Seleccion("13119"));
    }

    [Fact]
    public async Task Activar_end100_de_una_weld_por_lornerelweb()
    {
        var dir = NuevaCarpeta();
        using var portal = new Portal(Portal.Datos(new[] { Portal.Weld("009"), Portal.Weld("013") }));
        // These settings are process-wide, so the in-process web object resolves its files and
        // portal port the same way the child robot does.
        Directory.SetCurrentDirectory(dir);
        Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", Path.Combine(Repo, ".stubs", "ms-playwright"));
        Environment.SetEnvironmentVariable("LORNEREL_PORTAL_PORT", portal.Puerto.ToString());
        using var log = new RobotLogger("prueba");
        await using var web = new LorneRelWeb(log);
        await web.InicializarAsync(headless: true);
        using var fin = new CancellationTokenSource();
        // Plays the role of the Ejecutar polling loop until the login finishes, then is cancelled
        // and awaited.
        var movil = Task.Run(async () =>
        {
            string? aprobado = null;
            while (!fin.IsCancellationRequested) { aprobado = AprobarMfa(dir, portal, aprobado); await Task.Delay(500); }
        });
        Assert.True(await web.AsegurarSesionAsync(new CredencialWeb("robot@solvirel.example", "Clave-1")));
        fin.Cancel();
        await movil;
        var item = new ColaItem(1, 1, 1, 1, "013", "S01", Iso, "RT", "", "RT-0013", DateTime.Today, "", 0);

        var r = await web.ActivarEnd100Async(item, "RT", dryRun: false);
        Assert.True(r.Ok, r.Mensaje);
        // Only the second weld in portal order, 013, gets flagged.
        Assert.Equal(new[] { false, true }, Nde100(portal));

        // A second call on an already flagged weld still reports success, with an explanatory
        // message.
        var otra = await web.ActivarEnd100Async(item, "RT", dryRun: false);
        Assert.Equal((true, "modo NDE100: la weld ya estaba activada"), (otra.Ok, otra.Mensaje));
    }
}
