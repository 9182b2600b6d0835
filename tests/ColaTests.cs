/*
 * Tests the queue, overwrite and credential classes directly against the database, calling them as
 * Program does. The constructor moves the current directory to a fresh folder. Each test seeds
 * rows through the Fila and Sql helpers and asserts on what ColaSubida, SobrescrituraCola,
 * CredencialesBd and CredencialesLocales return, checking written state with EstadoFila,
 * ResultadoFila and Valor.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static GarteTo.Tests.Entorno;

namespace GarteTo.Tests;

/// <summary>Reglas de la cola, sobrescrituras y credenciales contra MariaDB, a través de las clases como las usa Program.</summary>
public class ColaTests
{
    /// <summary>
    /// Passed as the supported filter, so rows whose end is outside these keys, such as VT in these
    /// tests, are left out of reads and listed as out of scope.
    /// </summary>
    private static readonly string[] Soportados = RobotConfig.EndATab.Keys.ToArray();

    /// <summary>
    /// xUnit creates one instance per test, so every test starts in its own empty current
    /// directory.
    /// </summary>
    public ColaTests() => Directory.SetCurrentDirectory(NuevaCarpeta());

    [Fact]
    public async Task Fecha_de_informe_sale_de_la_caracteristica_91_o_de_la_cola()
    {
        // Each case holds the characteristic 91 value, whether that row is marked deleted, and the
        // expected date. The three accepted forms are ISO, day/month/year and day-month-year, and
        // an all-zero date, free text, a deleted row or no row fall back to the queue row's own
        // date.
        var casos = new (string? Valor, bool Borrada, string Esperada)[]
        {
            ("2024-03-07", false, "2024-03-07"),
            ("7/3/2024", false, "2024-03-07"),
            ("07-03-2024", false, "2024-03-07"),
            ("00/00/0000", false, "2026-01-15"),
            ("mañana", false, "2026-01-15"),
            ("2024-03-07", true, "2026-01-15"),
            (null, false, "2026-01-15"),
        };
        for (int i = 0; i < casos.Length; i++)
        {
            // Row i gets a three-digit cod_union and report id 100+i, which links it to its
            // characteristic row.
            var id = Fila($"{i:000}", fecha: "2026-01-15", idInforme: 100 + i);
            if (casos[i].Valor != null)
                Sql("INSERT INTO gstpr_wm_datos_caracteristicas_end_informe (id_end_informe,id_caracteristica,valor,f_eliminar) VALUES (@i,91,@v,@b)",
                    ("@i", 100 + i), ("@v", casos[i].Valor), ("@b", casos[i].Borrada ? DateTime.Now : null));
        }
        // La más reciente válida gana sobre una anterior.
        Sql("INSERT INTO gstpr_wm_datos_caracteristicas_end_informe (id_end_informe,id_caracteristica,valor) VALUES (100,91,'2024-05-01')");
        // Sin cod_informe en la cola, el del informe.
        Sql("UPDATE DodoM_lornerel_cola_subida SET cod_informe=NULL WHERE cod_union='001'");
        // Combined with clearing cod_informe on row 001, this report code for id 101 is what the
        // reader must return for that row.
        Sql("INSERT INTO gstpr_wm_end_informes (id_end_informe,cod_end_informe) VALUES (101,'RT-INF-101')");

        var items = await new ColaSubida().LeerAutorizadosAsync(20, Soportados);

        // Case 0 is checked apart because its second, later value must win over the table entry.
        Assert.Equal("2024-05-01", items.Single(x => x.CodUnion == "000").FechaInforme!.Value.ToString("yyyy-MM-dd"));
        for (int i = 1; i < casos.Length; i++)
            Assert.Equal(casos[i].Esperada, items.Single(x => x.CodUnion == $"{i:000}").FechaInforme!.Value.ToString("yyyy-MM-dd"));
        Assert.Equal("RT-INF-101", items.Single(x => x.CodUnion == "001").CodInforme);
    }

    [Fact]
    public async Task Lectura_filtra_por_identidad_asunto_end_y_max()
    {
        // Identity 7 matches as authorizer on 001 and as creator on 002. Row 004 drops out on end
        // and 005 on state, and 003 is picked only by asunto 2.
        Fila("001", autorizar: 7, crear: 3);
        Fila("002", crear: 7);
        Fila("003", crear: 3, asunto: 2);
        Fila("004", autorizar: 7, end: "VT");
        Fila("005", autorizar: 7, estado: "PENDIENTE");
        Fila("006");
        var cola = new ColaSubida();

        var de7 = await cola.LeerAutorizadosAsync(10, Soportados, 7);
        Assert.Equal(new[] { "001", "002" }, de7.Select(x => x.CodUnion).OrderBy(x => x));
        Assert.Equal(new[] { "003" }, (await cola.LeerAutorizadosAsync(10, Soportados, null, 2)).Select(x => x.CodUnion));
        // Without a filter, the four authorized rows on a supported end are returned: 001, 002,
        // 003 and 006.
        Assert.Equal(4, (await cola.LeerAutorizadosAsync(10, Soportados)).Count);
        // The max argument caps the result, here at one row.
        Assert.Single(await cola.LeerAutorizadosAsync(1, Soportados));
        // The distinct identities come back in ascending order, and asunto 2 narrows them to 3.
        Assert.Equal(new[] { 3, 7 }, await cola.ListarIdentidadesUploadAutorizadasAsync(Soportados));
        Assert.Equal(new[] { 3 }, await cola.ListarIdentidadesUploadAutorizadasAsync(Soportados, 2));
    }

    [Fact]
    public async Task Reclamar_una_sola_vez_y_marcar_solo_lo_reclamado()
    {
        var cola = new ColaSubida();
        var a = Fila("001");
        var b = Fila("002");

        // Marking an unclaimed row changes nothing, so a row has to be claimed before it can be
        // marked.
        await cola.MarcarSubidoAsync(a, "sin reclamar");
        Assert.Equal("AUTORIZADO", EstadoFila(a));
        Assert.True(await cola.ReclamarAsync(a));
        // The second claim on the same row fails, so only one worker can take it.
        Assert.False(await cola.ReclamarAsync(a));
        await cola.MarcarSubidoAsync(a, "subido OK");
        Assert.Equal("SUBIDO", EstadoFila(a));
        Assert.Equal("subido OK", ResultadoFila(a));
        // An error after the row is uploaded does not overwrite SUBIDO.
        await cola.MarcarErrorAsync(a, "tarde");
        Assert.Equal("SUBIDO", EstadoFila(a));

        Assert.True(await cola.ReclamarAsync(b));
        await cola.MarcarErrorAsync(b, "fallo");
        Assert.Equal("ERROR", EstadoFila(b));
        // A claimed row that fails becomes ERROR with its attempt counter at one.
        Assert.Equal(1, Convert.ToInt32(Valor("SELECT intentos FROM DodoM_lornerel_cola_subida WHERE id_cola=@i", ("@i", b))));
    }

    [Fact]
    public async Task Auto_autorizacion_solo_tras_el_corte_y_del_creador()
    {
        var corte = RobotConfig.AutoAuthFechaCorteExclusiva;
        // Report 1 was created the day after the cutoff and report 2 late on the cutoff day, so
        // the cutoff day itself is excluded.
        Sql("INSERT INTO gstpr_wm_end_informes (id_end_informe,f_crear) VALUES (1,@a),(2,@b)",
            ("@a", corte.AddDays(1).AddHours(9)), ("@b", corte.AddHours(23)));
        var despues = Fila("001", estado: "PENDIENTE", crear: 7, idInforme: 1);
        var elDiaDelCorte = Fila("002", estado: "PENDIENTE", crear: 7, idInforme: 2);
        var deOtro = Fila("003", estado: "PENDIENTE", crear: 8, idInforme: 1);

        // Only the creator-7 row on report 1 qualifies. It is authorized with e_autorizar set to
        // 7, and the row of creator 8 stays pending.
        Assert.Equal(1, await new ColaSubida().AutoAutorizarPendientesUsuarioAsync(7));
        Assert.Equal("AUTORIZADO", EstadoFila(despues));
        Assert.Equal(7, Convert.ToInt32(Valor("SELECT e_autorizar FROM DodoM_lornerel_cola_subida WHERE id_cola=@i", ("@i", despues))));
        Assert.Equal("PENDIENTE", EstadoFila(elDiaDelCorte));
        Assert.Equal("PENDIENTE", EstadoFila(deOtro));
        // User 0 authorizes nothing.
        Assert.Equal(0, await new ColaSubida().AutoAutorizarPendientesUsuarioAsync(0));
    }

    [Fact]
    public async Task Resumenes_de_la_cola()
    {
        Fila("001");
        Fila("002");
        Fila("003", end: "VT");
        Fila("004", end: "VT");
        Fila("005", estado: "ERROR");
        // A null cod_end is summarized under an empty string.
        Sql("UPDATE DodoM_lornerel_cola_subida SET cod_end=NULL WHERE cod_union='004'");
        var cola = new ColaSubida();

        // The state summary counts the four authorized rows, including both VT rows, separately
        // from the error row.
        Assert.Equal(new[] { ("AUTORIZADO", 4), ("ERROR", 1) }, await cola.ResumenEstadosAsync());
        Assert.Equal(new[] { ("RT", 2), ("", 1), ("VT", 1) }, (await cola.ResumenAutorizadosPorEndAsync()).OrderByDescending(x => x.Total).ThenBy(x => x.CodEnd));
        // Only the VT row counts as out of scope, and the row with an empty end is not listed.
        Assert.Equal(new[] { ("VT", 1) }, await cola.ResumenAutorizadosFueraDeAlcanceAsync(Soportados));
    }

    [Fact]
    public async Task Veredictos_de_produccion_de_la_union()
    {
        Sql("INSERT INTO gstpr_wm_uniones (id_union) VALUES (1),(2),(3),(4),(5),(6)");
        // Union 2 is welded with welder 44, 3 has welder 0, 4 has no weld date, 5 and 6 are
        // flanged with and without a date, and 1 has no production row.
        Sql(@"INSERT INTO gstpr_wm_datos_produccion_union (id_union,fecha_soldado,soldador1,fecha_embridado) VALUES
              (2,'2026-02-03',44,NULL),(3,'2026-02-03',0,NULL),(4,NULL,44,NULL),(5,NULL,NULL,'2026-02-04'),(6,NULL,NULL,NULL)");
        Sql("INSERT INTO gstpr_wm_datos_caracteristicas_union_bridada_generales (id_union) VALUES (5),(6)");
        var cola = new ColaSubida();

        // A union without a production row and a union that does not exist (99) give different
        // messages.
        Assert.Equal((false, "sin fila de producción en NewDodo"), await cola.ProduccionUnionAsync(1));
        Assert.Equal((true, "soldada en NewDodo el 2026-02-03, soldador 44"), await cola.ProduccionUnionAsync(2));
        // A welder of 0 counts as no welder.
        Assert.Equal((false, "sin soldador en NewDodo"), await cola.ProduccionUnionAsync(3));
        Assert.Equal((false, "sin fecha_soldado en NewDodo"), await cola.ProduccionUnionAsync(4));
        // Unions that have a flanged characteristic row are judged on the flanging date instead of
        // the weld fields.
        Assert.Equal((true, "bridada con fecha embridado/apriete en NewDodo"), await cola.ProduccionUnionAsync(5));
        Assert.Equal((false, "bridada sin fecha de embridado/apriete en NewDodo"), await cola.ProduccionUnionAsync(6));
        Assert.Equal((false, "unión no encontrada en NewDodo"), await cola.ProduccionUnionAsync(99));
    }

    [Fact]
    public async Task Sobrescrituras_leer_reclamar_cerrar_y_caducar()
    {
        // Three rows waiting for an overwrite, all authorized by identity 9. The second expired a
        // minute ago and the third is on VT.
        var viva = Fila("001", estado: "SOBRESCRIBIR", informe: "RT-1");
        var vencida = Fila("002", estado: "SOBRESCRIBIR", informe: "RT-2");
        var otra = Fila("003", estado: "SOBRESCRIBIR", informe: "RT-3", end: "VT");
        void Sobre(int cola, string caduca) => Sql($@"INSERT INTO CalveTix_lornerel_sobrescritura (id_cola,estado,rep_esperado,fecha_esperada,rep_nuevo,
              fecha_nueva,motivo,origen_valor,f_caducidad,e_autorizar) VALUES (@c,'AUTORIZADA','RT-OLD',NULL,'RT-NEW','2026-04-01','m','Esperado',{caduca},9)", ("@c", cola));
        Sobre(viva, "NOW() + INTERVAL 1 DAY");
        Sobre(vencida, "NOW() - INTERVAL 1 MINUTE");
        Sobre(otra, "NOW() + INTERVAL 1 DAY");
        var s = new SobrescrituraCola();

        // The count skips the expired overwrite but not the VT one, which is why it reads 2 both
        // before and after expiry.
        Assert.Equal(2, await s.ContarAutorizadasAsync());
        // Expiry moves the overwrite to CADUCADA and its queue row to ERROR.
        Assert.Equal(1, await s.CaducarVencidasAsync());
        Assert.Equal("ERROR", EstadoFila(vencida));
        Assert.Equal("CADUCADA", (string)Valor("SELECT estado FROM CalveTix_lornerel_sobrescritura WHERE id_cola=@c", ("@c", vencida))!);
        Assert.Equal(2, await s.ContarAutorizadasAsync());

        // Only the unexpired overwrite on a supported end is read.
        var item = Assert.Single(await s.LeerAutorizadasAsync(10, Soportados));
        // A null expected date reads as an empty string, and the new report code and date become
        // the item's CodInforme and FechaInforme.
        Assert.Equal(("RT-OLD", "", "RT-NEW", 9), (item.RepEsperado, item.FechaEsperada, item.Item.CodInforme, item.EAutorizar));
        Assert.Equal(new DateTime(2026, 4, 1), item.Item.FechaInforme);

        Assert.True(await s.ReclamarAsync(viva));
        Assert.False(await s.ReclamarAsync(viva));
        // After the claim, only the VT overwrite remains counted.
        Assert.Equal(1, await s.ContarAutorizadasAsync());
        await new ColaSubida().MarcarSubidoAsync(viva, "sobrescrito");
        Assert.Equal("SUBIDO", EstadoFila(viva));
        await s.CerrarAsync(item.IdSobre, "HECHA", "ok", "antes.png", "despues.png");
        // A second close must leave the first close's state, result and captures untouched.
        await s.CerrarAsync(item.IdSobre, "RECHAZADA", "segundo cierre", null, null);
        Assert.Equal("HECHA|ok|antes.png|despues.png", (string)Valor(
            "SELECT CONCAT_WS('|',estado,resultado,captura_antes,captura_despues) FROM CalveTix_lornerel_sobrescritura WHERE id_sobre=@i", ("@i", item.IdSobre))!);
    }

    [Fact]
    public async Task Credenciales_de_bd_se_descifran_con_la_clave_local()
    {
        // Builds the stored form that the reader must accept: the key is the SHA-256 of the UTF-8
        // passphrase, the IV is random, and the output is base64 of the IV followed by the
        // ciphertext.
        static string Cifrar(string texto, string frase)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(frase));
            aes.GenerateIV();
            var cifrado = aes.CreateEncryptor().TransformFinalBlock(Encoding.UTF8.GetBytes(texto), 0, Encoding.UTF8.GetByteCount(texto));
            return Convert.ToBase64String(aes.IV.Concat(cifrado).ToArray());
        }
        void Cred(int emp, string pass, int? activo, int auto = 0) => Sql(
            "INSERT INTO CalveTix_lornerel_credenciales_usuario (cod_empleado,ep_username,ep_password_enc,activo,auto_autorizar_15min) VALUES (@e,'u@x',@p,@a,@au)",
            ("@e", emp), ("@p", pass), ("@a", activo), ("@au", auto));
        // Only rows encrypted with frase-de-prueba decrypt, so that is the passphrase the reader
        // is expected to use here.
        Cred(1, Cifrar("Secreta-1", "frase-de-prueba"), 1, auto: 1);
        Cred(2, Cifrar("Secreta-2", "frase-de-prueba"), 0, auto: 1);
        Cred(3, Cifrar("Secreta-3", "otra-frase"), null);
        Cred(4, "no-es-base64", 1);
        Cred(5, Cifrar("Secreta-5", "frase-de-prueba"), null);

        Assert.Equal(new CredencialWeb("u@x", "Secreta-1"), await CredencialesBd.LeerPorEmpleadoAsync(1));
        // Employee 2 is inactive, 3 was encrypted with another passphrase, and 4 is not base64, so
        // all three read as null.
        Assert.Null(await CredencialesBd.LeerPorEmpleadoAsync(2));
        Assert.Null(await CredencialesBd.LeerPorEmpleadoAsync(3));
        Assert.Null(await CredencialesBd.LeerPorEmpleadoAsync(4));
        // A null activo counts as active.
        Assert.Equal("Secreta-5", (await CredencialesBd.LeerPorEmpleadoAsync(5))!.Password);
        // An employee without a row reads as null.
        Assert.Null(await CredencialesBd.LeerPorEmpleadoAsync(6));
        // Employee 2 also has the auto-authorize flag but is inactive, so only 1 is listed.
        Assert.Equal(new[] { 1 }, await CredencialesBd.ListarUsuariosAutoAuthAsync());
    }

    [Fact]
    public void Credenciales_locales_por_orden_de_campos()
    {
        // Entry a has a non-string username, so the email and token are used. Entry b has a blank
        // password and is rejected, and c uses the plain username and password fields.
        File.WriteAllText(RobotConfig.CredencialesJsonPath, """
            {"entries":{"a":{"username":7,"email":"e@x","token":"t"},"b":{"user":"u@x","password":" "},"c":{"username":"n@x","password":"p"}}}
            """);
        Assert.Equal(new CredencialWeb("e@x", "t"), CredencialesLocales.LeerEntrada("a"));
        Assert.Null(CredencialesLocales.LeerEntrada("b"));
        Assert.Equal(new CredencialWeb("n@x", "p"), CredencialesLocales.LeerEntrada("c"));
        Assert.Null(CredencialesLocales.LeerEntrada("d"));
        // Once the file is deleted, even a known entry reads as null.
        File.Delete(RobotConfig.CredencialesJsonPath);
        Assert.Null(CredencialesLocales.LeerEntrada("c"));
    }
}
