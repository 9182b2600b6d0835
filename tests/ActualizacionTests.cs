/*
 * Exercises the update path end to end. Each test object gets a fresh folder and starts python3
 * http.server on a free port to serve a subfolder of it. The robot runs with the update URL
 * environment variable pointing at that server. Manifiesto writes version.json into the served
 * folder, and Publicar builds the sources with a chosen version and zips the output there.
 * Instalacion copies the current build, so that an applied update overwrites the copy and not the
 * real build output.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;
using static GarteTo.Tests.Entorno;

namespace GarteTo.Tests;

/// <summary>Auto-update contra una carpeta servida por python3 -m http.server, desde una copia de la salida del build.</summary>
public class ActualizacionTests : IDisposable
{
    private readonly string _dir = NuevaCarpeta();
    private readonly string _servida;
    private readonly Process _servidor;
    private readonly int _puerto = PuertoLibre();

    public ActualizacionTests()
    {
        _servida = Directory.CreateDirectory(Path.Combine(_dir, "servidor")).FullName;
        var psi = new ProcessStartInfo("python3") { WorkingDirectory = _servida, RedirectStandardError = true };
        foreach (var a in new[] { "-m", "http.server", _puerto.ToString(), "--bind", "127.0.0.1" }) psi.ArgumentList.Add(a);
        _servidor = Process.Start(psi)!;
        // Waits up to 50 tries of 100 ms, about five seconds, for the server to accept
        // connections. If it never does, the loop simply ends and the tests fail later on their
        // own assertions.
        for (int i = 0; i < 50 && !Escucha(); i++) Thread.Sleep(100);
    }

    private bool Escucha()
    {
        try { using var c = new System.Net.Sockets.TcpClient("127.0.0.1", _puerto); return true; }
        catch (System.Net.Sockets.SocketException) { return false; }
    }

    /// <summary>
    /// Kills the server process so that its port is freed after each test.
    /// </summary>
    public void Dispose() { _servidor.Kill(); _servidor.Dispose(); }

    /// <summary>Copia de la salida del build: la «instalación» que se actualiza.</summary>
    private string Instalacion()
    {
        var destino = Path.Combine(_dir, "instalacion", "bin");
        // Copies every file under the build folder, keeping relative paths, so the copy can run on
        // its own.
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(Robot)!, "*", SearchOption.AllDirectories))
        {
            var copia = Path.Combine(destino, Path.GetRelativePath(Path.GetDirectoryName(Robot)!, f));
            Directory.CreateDirectory(Path.GetDirectoryName(copia)!);
            File.Copy(f, copia);
        }
        // ChangeExtension on this path later finds the assembly's .dll next to it.
        return Path.Combine(destino, "GarteTo");
    }

    /// <summary>Compila los fuentes del robot con otra versión y publica su zip; devuelve su SHA-256.</summary>
    private string Publicar(string version)
    {
        var fuentes = Directory.CreateDirectory(Path.Combine(_dir, "fuentes")).FullName;
        // Only the top-level .cs and .csproj files are copied, so the build sees a flat project.
        foreach (var f in Directory.GetFiles(Path.Combine(Repo, "src")).Where(f => f.EndsWith(".cs") || f.EndsWith(".csproj")))
            File.Copy(f, Path.Combine(fuentes, Path.GetFileName(f)));
        var salida = Path.Combine(_dir, "nueva");
        // -p:Version sets the assembly version that LeerVersionLocal reads, so the zipped program
        // reports the published version.
        var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{fuentes}\" -p:Version={version} -o \"{salida}\" -nologo -v q") { RedirectStandardOutput = true })!;
        build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        // A failed build fails the test here, before any zip is published.
        Assert.Equal(0, build.ExitCode);
        var zip = Path.Combine(_servida, $"GarteTo_{version}.zip");
        ZipFile.CreateFromDirectory(salida, zip);
        // Hash of the exact bytes that are served, which the manifest must carry for the download
        // to be accepted.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
    }

    private void Manifiesto(string version, string sha) =>
        File.WriteAllText(Path.Combine(_servida, "version.json"), $$"""{"version":"{{version}}","zip":"GarteTo_{{version}}.zip","sha256":"{{sha}}"}""");

    private Salida Robot_(string exe, params string[] args) =>
        EjecutarCon(_dir, null, exe, new() { ["LORNEREL_URL_ACTUALIZACIONES"] = $"http://127.0.0.1:{_puerto}/" }, args);

    [Fact]
    public void Check_update_al_dia_disponible_e_inalcanzable()
    {
        // An empty hash is enough because --check-update stops before downloading. The build under
        // test is expected to be 1.0.0.
        Manifiesto("1.0.0", "");
        var aldia = Robot_(Robot, "--check-update");
        Assert.Equal(0, aldia.Codigo);
        Assert.Contains("versión 1.0.0 al día", aldia.Texto);

        Manifiesto("1.2.0", "");
        var nueva = Robot_(Robot, "--check-update");
        // An available update exits with 1, while up to date and unreachable both exit with 0.
        Assert.Equal(1, nueva.Codigo);
        Assert.Contains("Actualización disponible: 1.2.0", nueva.Texto);

        // No server listens on this newly chosen free port, so the check fails to connect, and the
        // robot still exits with 0.
        var caido = EjecutarCon(_dir, null, Robot, new() { ["LORNEREL_URL_ACTUALIZACIONES"] = $"http://127.0.0.1:{PuertoLibre()}/" }, "--check-update");
        Assert.Equal(0, caido.Codigo);
        Assert.Contains("Actualización no comprobada", caido.Texto);
    }

    [Fact]
    public void Version_nueva_se_aplica_y_relanza_con_los_mismos_argumentos()
    {
        var exe = Instalacion();
        var sha = Publicar("1.0.1");
        // This hash differs from the zip's, so the run must reject the download, exit with 6 and
        // mention the SHA-256 mismatch.
        Manifiesto("1.0.1", new string('0', 64));
        var mala = Robot_(exe, "--dry-run", "--skip-nde100");
        Assert.Equal(6, mala.Codigo);
        Assert.Contains("SHA-256 del zip", mala.Texto);

        Manifiesto("1.0.1", sha);
        // With the correct hash the same arguments are passed, so the relaunch has to reproduce
        // --dry-run --skip-nde100.
        var r = Robot_(exe, "--dry-run", "--skip-nde100");

        // The run that applies the update is expected to exit with 10.
        Assert.Equal(10, r.Codigo);
        // La salida del relanzado llega por la misma consola: arranca con la versión nueva y los mismos argumentos.
        Assert.Contains("Actualización 1.0.0 → 1.0.1", r.Texto);
        Assert.Contains("Versión local: 1.0.1", r.Texto);
        // The relaunched dry run writes its own log in the test folder, and that log must show the
        // new version.
        Assert.Contains(Directory.GetFiles(Ruta(_dir, "logs"), "dryrun_*.log"), f => File.ReadAllText(f).Contains("Versión local: 1.0.1"));
        Assert.Equal("1.0.1.0", FileVersionInfo.GetVersionInfo(Path.ChangeExtension(exe, ".dll")).FileVersion);
    }
}
