/*
 * Runs the robot binary against a local portal process, with queue rows and credentials placed in
 * the database, and checks exit codes, log text, row states and the progress stored by the portal.
 * CredencialesBd stores a password encrypted with a key derived from the phrase in
 * credentials.local.json, so the robot logs in only by decrypting it with that key. Each test
 * covers one robot mode (login and session reuse, upload, missing project, dry run and batch
 * limits, auto-authorization, overwriting), and the tests depend on shared state only through
 * Entorno.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static GarteTo.Tests.Entorno;

namespace GarteTo.Tests;

/// <summary>Modos que abren LorneRel, contra el portal stand-in, como los lanza un usuario.</summary>
public class PortalTests
{
    /// <summary>Credenciales en BD del empleado, con la password cifrada con la clave de credentials.local.json.</summary>
    internal static void CredencialesBd(int empleado, int auto = 0)
    {
        // Aes.Create generates a random IV; SHA-256 of the phrase gives a 32-byte key, so this is
        // AES-256 with the .NET defaults of CBC mode and PKCS7 padding.
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("frase-de-prueba"));
        var claro = Encoding.UTF8.GetBytes("Clave-1");
        // The stored value is base64 of the 16-byte IV followed by the ciphertext; the 7-byte
        // password pads to one 16-byte block, so 32 bytes become 44 base64 characters.
        var enc = Convert.ToBase64String(aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(claro, 0, claro.Length)).ToArray());
        // The account is active (activo=1); auto sets the flag that the auto-authorization test
        // turns on.
        Sql("INSERT INTO CalveTix_lornerel_credenciales_usuario (cod_empleado,ep_username,ep_password_enc,activo,auto_autorizar_15min) VALUES (@e,'robot@solvirel.example',@p,1,@a)",
            ("@e", empleado), ("@p", enc), ("@a", auto));
    }

    [Fact]
    public void Login_con_mfa_deja_una_sesion_que_reutiliza_la_siguiente_ejecucion()
    {
        var sinCredenciales = NuevaCarpeta(credencialesLocales: false);
        using var portal = new Portal(Portal.Datos(new[] { Portal.Weld("009") }));
        var rechazado = Ejecutar(sinCredenciales, portal, "--login");
        // Exit code 3 is the --login refusal when neither a local file nor the database has
        // credentials.
        Assert.Equal(3, rechazado.Codigo);
        Assert.Contains("Sin credenciales LorneRel (BD CalveTix_lornerel_credenciales_usuario", rechazado.Texto);

        // Employee 8 authorized this row but has no database credentials, so the upload exits with
        // 7 and the row stays AUTORIZADO.
        int sinCred = Fila("009", autorizar: 8);
        var subida = Ejecutar(sinCredenciales, portal, "--skip-nde100");
        Assert.Equal(7, subida.Codigo);
        Assert.Contains("Sin credenciales LorneRel para identidad 8", subida.Texto);
        Assert.Equal("AUTORIZADO", EstadoFila(sinCred));

        var dir = NuevaCarpeta();
        // Overwrites the file so it keeps only the crypto key; the login must then come from the
        // database credentials of employee 7.
        File.WriteAllText(Ruta(dir, "credentials.local.json"), """{"entries":{"lornerel.crypto":{"key":"frase-de-prueba"}}}""");
        CredencialesBd(7);
        var login = Ejecutar(dir, portal, "--login", "--ciclo-usuario", "7");
        Assert.Equal(0, login.Codigo);
        Assert.Contains("Email y contraseña enviados (una sola vez).", login.Texto);
        Assert.Matches(@"MFA number matching detectado: \d\d", login.Texto);
        Assert.Contains("Login OK. Perfil: C:\\Solvirel_dodom\\lornerel_robot/perfil_chromium_7", login.Texto);
        // After a successful login the MFA state file is gone.
        Assert.False(File.Exists(Ruta(dir, "estado", "mfa_estado.json")));

        // The second run must find the saved session alive without waiting for MFA.
        var estado = Ejecutar(dir, portal, "--estado", "--ciclo-usuario", "7");
        Assert.Equal(0, estado.Codigo);
        Assert.Contains("SESIÓN: VIVA (usuario Robot Solvirel)", estado.Texto);
        Assert.DoesNotContain("Esperando MFA", estado.Texto);
    }

    [Fact]
    public void Subida_por_identidad_con_escudo_resuelve_cada_fila_segun_la_web()
    {
        // A second isometric with twelve welds, all in one full batch; the row for weld 011 is
        // found only on the second of two pages, as the logged attempt shows.
        const string iso2 = "VO20R-VO-LFL-26102_01";
        var dir = NuevaCarpeta();
        CredencialesBd(7);
        // "{i:000}" pads to three digits: 1 becomes "001" and 12 becomes "012".
        var welds2 = Enumerable.Range(1, 12).Select(i => $"{i:000}").ToArray();
        using var portal = new Portal(Portal.Datos(
            new[] { Portal.Weld("009"), Portal.Weld("013"), Portal.Weld("016", rep: "RT-0016", date: "07-Mar-2026", acc: "A"),
                    Portal.Weld("020", rep: "RT-9999", date: "01-Jan-2026", acc: "A"), Portal.Weld("030") }
                .Concat(welds2.Select(w => Portal.Weld(w, iso: iso2))),
            new[] { Portal.BatchAbierto("13114", "009", "013", "016", "020"),
                    Portal.Batch("13120", 12, welds2.Select(w => $"{iso2}|S01|{w}").ToArray(), welds2.Select(w => $"{iso2}|S01|{w}").ToArray()) }));
        // Union 55 has production data but weld 099 is not on the portal, so the error text
        // includes its welding date.
        Sql("INSERT INTO gstpr_wm_uniones (id_union) VALUES (55)");
        Sql("INSERT INTO gstpr_wm_datos_produccion_union (id_union,fecha_soldado,soldador1) VALUES (55,'2026-02-03',44)");
        // Rows a and b have empty cells on the portal and go straight in; the queue date must
        // appear on the portal in day-month-year form with acc "A".
        int a = Fila("009", autorizar: 7, informe: "RT-0001", fecha: "2026-03-05");
        int b = Fila("013", autorizar: 7, informe: "RT-0002", fecha: "2026-03-06");
        // Same rep already on the web, so the row ends SUBIDO and is marked idempotent; "distinto"
        // meets another rep and must leave the web untouched.
        int igual = Fila("016", autorizar: 7, informe: "RT-0016", fecha: "2026-03-07");
        int distinto = Fila("020", autorizar: 7, informe: "RT-0020");
        int noEsta = Fila("099", autorizar: 7, idUnion: 55);
        // Weld 030 is in no batch, so its cell stays locked; VT rows are not processed by this
        // run, and a null fecha gives "payload incompleto".
        int bloqueada = Fila("030", autorizar: 7);
        int vt = Fila("031", autorizar: 7, end: "VT");
        int incompleta = Fila("032", autorizar: 7, fecha: null);
        int pagina2 = Fila("011", autorizar: 7, iso: iso2, informe: "RT-0011", fecha: "2026-03-11");

        var r = Ejecutar(dir, portal, "--skip-nde100");

        // Exit code 1 goes with rows that ended in ERROR, as in the next test.
        Assert.Equal(1, r.Codigo);
        Assert.Contains("Escudo: ventana bloqueada", r.Texto);
        Assert.Contains("Escudo liberado", r.Texto);
        Assert.Contains("Chromium perfil: C:\\Solvirel_dodom\\lornerel_robot/perfil_chromium_7", r.Texto);
        foreach (var id in new[] { a, b })
        {
            Assert.Equal("SUBIDO", EstadoFila(id));
            Assert.Contains("verificado en la fila", ResultadoFila(id));
            Assert.Contains("| captura: ", ResultadoFila(id));
        }
        Assert.Equal(("RT-0001", "05-Mar-2026", "A"), portal.Progreso("009"));
        Assert.Equal(("RT-0002", "06-Mar-2026", "A"), portal.Progreso("013"));
        Assert.Equal("SUBIDO", EstadoFila(pagina2));
        Assert.Equal(("RT-0011", "11-Mar-2026", "A"), portal.Progreso("011", iso2));
        Assert.Contains("(intento página 2/2", r.Texto);
        Assert.Equal("SUBIDO", EstadoFila(igual));
        Assert.Contains("idempotente", ResultadoFila(igual));
        Assert.Equal("ERROR", EstadoFila(distinto));
        Assert.Contains("la web ya tiene un informe DISTINTO: rep='RT-9999'", ResultadoFila(distinto));
        Assert.Equal(("RT-9999", "01-Jan-2026", "A"), portal.Progreso("020"));
        Assert.Equal("ERROR", EstadoFila(noEsta));
        Assert.Contains("weld no encontrada en LorneRel — unión posiblemente SIN PRODUCCIÓN EN LORNEREL (soldada en NewDodo el 2026-02-03", ResultadoFila(noEsta));
        Assert.Equal("ERROR", EstadoFila(bloqueada));
        Assert.Contains(LorneRelWeb.MotivoCeldaBloqueada("RT"), ResultadoFila(bloqueada));
        Assert.Equal(("", "", ""), portal.Progreso("030"));
        Assert.Equal("AUTORIZADO", EstadoFila(vt));
        Assert.Equal("ERROR", EstadoFila(incompleta));
        Assert.StartsWith("payload incompleto", ResultadoFila(incompleta));
    }

    [Fact]
    public void Subida_sin_el_proyecto_en_la_lista_cuenta_errores_y_cierra_con_resumen()
    {
        var dir = NuevaCarpeta();
        CredencialesBd(7);
        using var portal = new Portal(Portal.Datos(new[] { Portal.Weld("009") }, proyecto: "VO21X"));
        int fila = Fila("009", autorizar: 7);

        var r = Ejecutar(dir, portal, "--skip-nde100");

        // A project missing from the list counts as one error but leaves the row AUTORIZADO for a
        // later run.
        Assert.Equal(1, r.Codigo);
        Assert.Contains("Navegador identidad 7: «List of Projects» sin fila para 'VO20R'", r.Texto);
        Assert.Contains("ERRORES: 1", r.Texto);
        Assert.Contains("\"resultado\": \"errores\"", File.ReadAllText(Ruta(dir, "estado", "ultimo_arranque.json")));
        Assert.Equal("AUTORIZADO", EstadoFila(fila));
    }

    [Fact]
    public void Dry_run_tandas_una_tanda_y_asunto()
    {
        var dir = NuevaCarpeta();
        CredencialesBd(7);
        using var portal = new Portal(Portal.Datos(new[] { "009", "013", "016", "020" }.Select(w => Portal.Weld(w)),
            new[] { Portal.BatchAbierto("13114", "009", "013", "016", "020") }));
        // Two rows of asunto 2 and two of the default asunto 1, so --asunto can be checked to pick
        // only its own rows.
        int a1 = Fila("009", autorizar: 7, asunto: 2), a2 = Fila("013", autorizar: 7, asunto: 2);
        int b1 = Fila("016", autorizar: 7), b2 = Fila("020", autorizar: 7);

        // The dry run changes no row, no portal progress and no NDE100 flag, and does not write
        // the daily marker.
        var seco = Ejecutar(dir, portal, "--dry-run", "--ciclo-usuario", "7");
        Assert.Equal(0, seco.Codigo);
        Assert.Contains("[dry-run] fila rellenada SIN guardar.", seco.Texto);
        Assert.Contains("NDE100 masivo: categoría=All, páginas=1, marcadas=4", seco.Texto);
        Assert.All(new[] { a1, a2, b1, b2 }, id => Assert.Equal("AUTORIZADO", EstadoFila(id)));
        Assert.Equal(("", "", ""), portal.Progreso("009"));
        Assert.All(portal.Estado().GetProperty("welds").EnumerateArray(), w => Assert.False(w.GetProperty("nde100").GetBoolean()));
        Assert.False(File.Exists(RutaMarcador(dir)));

        // With --max 1 each tanda holds one row, so the two asunto 2 rows need two tandas; the
        // asunto 1 rows are left alone.
        var asunto = Ejecutar(dir, portal, "--headless", "--skip-nde100", "--ciclo-usuario", "7", "--asunto", "2", "--max", "1");
        Assert.Equal(0, asunto.Codigo);
        Assert.Contains("Identidad 7: cola vacía tras 2 tanda(s).", asunto.Texto);
        Assert.Equal(("SUBIDO", "SUBIDO", "AUTORIZADO", "AUTORIZADO"), (EstadoFila(a1), EstadoFila(a2), EstadoFila(b1), EstadoFila(b2)));

        // --una-tanda stops after one tanda even though b2 is still authorized.
        var una = Ejecutar(dir, portal, "--headless", "--skip-nde100", "--ciclo-usuario", "7", "--una-tanda", "--max", "1");
        Assert.Equal(0, una.Codigo);
        Assert.Contains("--una-tanda: quedan al menos 1 fila(s) AUTORIZADAS de la identidad 7", una.Texto);
        Assert.Equal(("SUBIDO", "AUTORIZADO"), (EstadoFila(b1), EstadoFila(b2)));

        // Exit code 6 when no asunto 2 rows are left.
        var vacia = Ejecutar(dir, portal, "--headless", "--skip-nde100", "--ciclo-usuario", "7", "--asunto", "2");
        Assert.Equal(6, vacia.Codigo);
    }

    /// <summary>
    /// Keeps only the file name from the configured marker path and places it under this folder's
    /// estado directory.
    /// </summary>
    internal static string RutaMarcador(string dir) => Ruta(dir, "estado", Path.GetFileName(RobotConfig.RutaMarcadorNde100Masivo));

    [Fact]
    public void Auto_auth_autoriza_lo_posterior_al_corte_y_lo_sube()
    {
        var dir = NuevaCarpeta();
        CredencialesBd(7, auto: 1);
        var corte = RobotConfig.AutoAuthFechaCorteExclusiva;
        // Report 2 falls 12 hours after the cutoff (the cutoff day itself) and report 1 two days
        // later; only the later one gets authorized, so the cutoff day is excluded.
        Sql("INSERT INTO gstpr_wm_end_informes (id_end_informe,f_crear) VALUES (1,@a),(2,@b)", ("@a", corte.AddDays(2)), ("@b", corte.AddHours(12)));
        using var portal = new Portal(Portal.Datos(new[] { Portal.Weld("009"), Portal.Weld("013") }, new[] { Portal.BatchAbierto("13114", "009", "013") }));
        int nueva = Fila("009", estado: "PENDIENTE", crear: 7, idInforme: 1);
        int delCorte = Fila("013", estado: "PENDIENTE", crear: 7, idInforme: 2);

        var r = Ejecutar(dir, portal, "--auto-auth-y-subir", "--skip-nde100");

        Assert.Equal(0, r.Codigo);
        Assert.Contains("Auto-auth usuario 7: 1 PENDIENTE→AUTORIZADO", r.Texto);
        Assert.Equal("SUBIDO", EstadoFila(nueva));
        // The row's creator (7) is recorded as the authorizer.
        Assert.Equal(7, Convert.ToInt32(Valor("SELECT e_autorizar FROM DodoM_lornerel_cola_subida WHERE id_cola=@i", ("@i", nueva))));
        Assert.Equal("RT-0001", portal.Progreso("009").Rep);
        Assert.Equal("PENDIENTE", EstadoFila(delCorte));
    }

    [Fact]
    public void Sobrescribir_solo_donde_la_web_tiene_lo_autorizado()
    {
        var dir = NuevaCarpeta();
        using var portal = new Portal(Portal.Datos(new[]
        {
            Portal.Weld("009", rep: "RT-0001", date: "05-Mar-2026", acc: "A"), Portal.Weld("013", rep: "RT-0777", date: "05-Mar-2026", acc: "A"),
            Portal.Weld("016", rep: "RT-1/RT-2", date: "05-Mar-2026", acc: "A"), Portal.Weld("020", rep: "RT-0020", date: "05-Mar-2026", acc: "R"),
            Portal.Weld("030", rep: "RT-0030", date: "05-Mar-2026", acc: "A"),
        }, new[] { Portal.BatchAbierto("13114", "009", "013", "016", "020", "030") }));
        // Creates a SOBRESCRIBIR queue row and an AUTORIZADA overwrite that expects rep and date
        // on the web; the expiry is a SQL expression, so it is spliced into the text instead of
        // being bound as a parameter.
        int Sobre(string weld, string esperado, string caduca)
        {
            int cola = Fila(weld, estado: "SOBRESCRIBIR", informe: "RT-OLD");
            Sql($@"INSERT INTO CalveTix_lornerel_sobrescritura (id_cola,estado,rep_esperado,fecha_esperada,rep_nuevo,fecha_nueva,motivo,origen_valor,
                   f_caducidad,e_autorizar) VALUES (@c,'AUTORIZADA',@r,'05-Mar-2026','RT-NEW','2026-04-01','corrección','Esperado',{caduca},0)", ("@c", cola), ("@r", esperado));
            return cola;
        }
        int ok = Sobre("009", "RT-0001", "NOW() + INTERVAL 1 DAY");
        // Scenarios: expected RT-0002 but the web shows RT-0777, the web holds several reports,
        // the web shows acc R, and the authorization expired a minute ago.
        int otro = Sobre("013", "RT-0002", "NOW() + INTERVAL 1 DAY");
        int varios = Sobre("016", "RT-1/RT-2", "NOW() + INTERVAL 1 DAY");
        int rechazo = Sobre("020", "RT-0020", "NOW() + INTERVAL 1 DAY");
        int caducada = Sobre("030", "RT-0030", "NOW() - INTERVAL 1 MINUTE");
        // A row without an overwrite record is left in SOBRESCRIBIR.
        int esperando = Fila("031", estado: "SOBRESCRIBIR", informe: "RT-OLD");
        string EstadoSobre(int cola) => (string)Valor("SELECT estado FROM CalveTix_lornerel_sobrescritura WHERE id_cola=@c", ("@c", cola))!;

        var r = Ejecutar(dir, portal, "--sobrescribir", "--skip-nde100");

        Assert.Equal(1, r.Codigo);
        Assert.Contains("1 autorización(es) de sobrescritura caducadas", r.Texto);
        Assert.Equal(("HECHA", "SUBIDO"), (EstadoSobre(ok), EstadoFila(ok)));
        Assert.Equal(("RT-NEW", "01-Apr-2026", "A"), portal.Progreso("009"));
        // Each IS NOT NULL counts 1, so 2 means both the before and after screenshots were stored.
        Assert.Equal(2L, Convert.ToInt64(Valor("SELECT (captura_antes IS NOT NULL) + (captura_despues IS NOT NULL) FROM CalveTix_lornerel_sobrescritura WHERE id_cola=@c", ("@c", ok))));
        foreach (var (cola, weld, rep, motivo) in new[] { (otro, "013", "RT-0777", "ha cambiado desde que se autorizó"), (varios, "016", "RT-1/RT-2", "acumula varios informes"),
                                                          (rechazo, "020", "RT-0020", "marcada como rechazada") })
        {
            Assert.Equal(("RECHAZADA", "ERROR"), (EstadoSobre(cola), EstadoFila(cola)));
            Assert.Contains(motivo, ResultadoFila(cola));
            Assert.Equal(rep, portal.Progreso(weld).Rep);
        }
        Assert.Equal(("CADUCADA", "ERROR"), (EstadoSobre(caducada), EstadoFila(caducada)));
        Assert.Equal("RT-0030", portal.Progreso("030").Rep);
        Assert.Equal("SOBRESCRIBIR", EstadoFila(esperando));
    }
}
