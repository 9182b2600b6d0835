/*
 * Runs the robot in --test-escudo mode without a portal and checks that the window lock is logged,
 * that typing and clicking still work, that the lock is released afterwards, and that the startup
 * state file says ok.
 */
using Xunit;
using static GarteTo.Tests.Entorno;

namespace GarteTo.Tests;

public class EscudoTests
{
    [Fact]
    public void Test_escudo_bloquea_la_ventana_y_el_robot_sigue_por_devtools()
    {
        var dir = NuevaCarpeta();
        var r = Ejecutar(dir, null, "--test-escudo");

        Assert.Equal(0, r.Codigo);
        Assert.Contains("Título de la página: «Prueba escudo ─ ROBOT SOLVIREL»", r.Texto);
        Assert.Contains("Escudo: ventana bloqueada «Prueba escudo ─ ROBOT SOLVIREL", r.Texto);
        Assert.Contains("Ventana localizada y BLOQUEADA", r.Texto);
        Assert.Contains("El robot SÍ escribe y clica con la ventana bloqueada", r.Texto);
        // The release line must appear after the typing line in the combined output.
        Assert.True(r.Texto.IndexOf("Escudo liberado: 1 ventana(s)") > r.Texto.IndexOf("El robot SÍ escribe"));
        Assert.Contains("\"resultado\": \"ok\"", File.ReadAllText(Ruta(dir, "estado", "ultimo_arranque.json")));
    }
}
