using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;

namespace GarteTo;

/// <summary>Slots leídos de la cola de sobrescritura (autorizados y no caducados),
/// en el orden de ejecución detectado: isométrico → end → tramo → unión.</summary>
public sealed class SobrescrituraCola
{
    private readonly string _connectionString;

    public SobrescrituraCola()
    {
        _connectionString = new MySqlConnectionStringBuilder
        {
            Server = RobotConfig.DbHost,
            Port = RobotConfig.DbPort,
            UserID = "robot.usuario",
            Password = "<DB_PASSWORD>",
            Database = "intranet",
            AllowUserVariables = true,
            AllowPublicKeyRetrieval = true,
            SslMode = MySqlSslMode.Preferred,
            Keepalive = 60,
        }.ConnectionString;
    }

    /// <summary>Slots autorizados y vivos (propietario operativo = robot). Puro lectura/propuesta.</summary>
    public async Task<List<SobrescrituraItem>> LeerAutorizadasAsync(int max, IReadOnlyCollection<string> codEndsSoportados, int? soloAsunto = null)
    {
        // With no supported codes the IN list would be empty and the SQL invalid, so an empty list
        // is returned without touching the database.
        if (codEndsSoportados == null || codEndsSoportados.Count == 0)
        {
            return new List<SobrescrituraItem>();
        }
        // El filtrado de códigos se hace en la BD: traer las primeras N autorizadas y descartar después
        // dejaría la cola bloqueada por el primer grupo ya procesado (o sin procesar).
        var placeholders = string.Join(",", codEndsSoportados.Select((_, i) => $"@e{i}"));
        // An asunto of zero or below means no filter, and the parameter is bound only when the
        // clause is present.
        var filtroAsunto = soloAsunto.HasValue && soloAsunto.Value > 0 ? " AND c.id_asunto = @asunto" : "";
        var sql = $@"
SELECT s.id_sobre, s.rep_esperado, IFNULL(s.fecha_esperada,'') fecha_esperada,
       s.motivo, s.origen_valor, s.f_valor, s.f_caducidad,
       s.e_autorizar AS e_autoriza_sobre,
       c.id_cola, c.id_asunto, c.id_union, c.id_informe,
       IFNULL(c.cod_union,'') cod_union, IFNULL(c.cod_tramo,'') cod_tramo,
       IFNULL(c.cod_isometrico,'') cod_isometrico, IFNULL(c.cod_end,'') cod_end,
       IFNULL(c.cod_batch,'') cod_batch,
       IFNULL(NULLIF(CONVERT(s.rep_nuevo USING latin1), ''), '') cod_informe,
       s.fecha_nueva,
       IFNULL(c.resultado,'') resultado, c.intentos,
       c.e_crear AS e_crea_cola, c.e_autorizar AS e_autoriza_cola
FROM CalveTix_lornerel_sobrescritura s
INNER JOIN DodoM_lornerel_cola_subida c ON c.id_cola = s.id_cola
WHERE s.estado = 'AUTORIZADA'
  AND c.estado = 'SOBRESCRIBIR' AND c.f_eliminar IS NULL
  AND s.f_caducidad > NOW()
  AND c.cod_end IN ({placeholders}){filtroAsunto}
ORDER BY c.cod_isometrico, c.cod_end, c.cod_tramo, c.cod_union
LIMIT @max";

        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        int i = 0;
        foreach (var c in codEndsSoportados)
        {
            cmd.Parameters.AddWithValue($"@e{i++}", c);
        }
        cmd.Parameters.AddWithValue("@max", max);
        if (soloAsunto.HasValue && soloAsunto.Value > 0)
        {
            cmd.Parameters.AddWithValue("@asunto", soloAsunto.Value);
        }
        var items = new List<SobrescrituraItem>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var cola = new ColaItem(
                r.GetInt32("id_cola"), r.GetInt32("id_asunto"), r.GetInt32("id_union"), r.GetInt32("id_informe"),
                r.GetString("cod_union"), r.GetString("cod_tramo"), r.GetString("cod_isometrico"), r.GetString("cod_end"),
                r.GetString("cod_batch"), r.GetString("cod_informe"),
                r.IsDBNull(r.GetOrdinal("fecha_nueva")) ? null : r.GetDateTime("fecha_nueva"),
                r.GetString("resultado"), r.GetInt32("intentos"),
                r.IsDBNull(r.GetOrdinal("e_crea_cola")) ? null : r.GetInt32("e_crea_cola"),
                r.IsDBNull(r.GetOrdinal("e_autoriza_cola")) ? null : r.GetInt32("e_autoriza_cola"));
            items.Add(new SobrescrituraItem(
                cola, r.GetInt32("id_sobre"), r.GetString("rep_esperado"), r.GetString("fecha_esperada"),
                r.GetString("motivo"), r.GetString("origen_valor"),
                r.IsDBNull(r.GetOrdinal("f_valor")) ? null : r.GetDateTime("f_valor"),
                r.GetDateTime("f_caducidad"), r.GetInt32(r.GetOrdinal("e_autoriza_sobre"))));
        }
        // The query only reads rows. Nothing is locked here, so each item still has to be claimed
        // before it is worked on.
        return items;
    }

    /// <summary>Cola SOBRESCRIBIR → EN_PROCESO (bloqueo contra el botón manual del SP; todos los que
    /// encadenan a la sobrescritura son SOBRESCRIBIR). Cada reclamación cuenta como un intento.</summary>
    public async Task<bool> ReclamarAsync(int idCola)
    {
        const string sql = @"UPDATE DodoM_lornerel_cola_subida
SET estado='EN_PROCESO', intentos=intentos+1
WHERE id_cola=@id AND estado='SOBRESCRIBIR' AND f_eliminar IS NULL";
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", idCola);
        // Exactly one affected row means this caller won the claim. Zero means the row was already
        // claimed, deleted or moved out of SOBRESCRIBIR, so the slot must be skipped. Every
        // successful claim raises the attempt counter by one, even if the run later fails.
        return await cmd.ExecuteNonQueryAsync() == 1;
    }

    /// <summary>Cierre de un slot de sobrescritura: estado final, resultado y capturas en el registro de la sobrescritura.</summary>
    public async Task CerrarAsync(int idSobre, string estadoFinal, string resultado, string? capturaAntes, string? capturaDespues)
    {
        // The estado='AUTORIZADA' guard makes the close apply once: a slot already closed or
        // expired is left untouched and no error is raised. COALESCE keeps any screenshot already
        // stored when null is passed.
        const string sql = @"UPDATE CalveTix_lornerel_sobrescritura
SET estado=@estado, resultado=@res, f_ejecucion=NOW(),
    captura_antes=COALESCE(@antes, captura_antes),
    captura_despues=COALESCE(@despues, captura_despues)
WHERE id_sobre=@id AND estado='AUTORIZADA'";
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", idSobre);
        cmd.Parameters.AddWithValue("@estado", estadoFinal);
        // Long results are cut to their first 60000 characters, so a 70000-character log is stored
        // truncated.
        cmd.Parameters.AddWithValue("@res", resultado.Length > 60000 ? resultado.Substring(0, 60000) : resultado);
        cmd.Parameters.AddWithValue("@antes", (object?)capturaAntes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@despues", (object?)capturaDespues ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Cierra (CADUCADA) las autorizadas a plazo vencido, para que el dashboard no las muestre
    /// como pendientes y un robot parado no vuelva a intentar un slot fuera de tiempo.
    /// Devuelve nº de sobrescrituras caducadas. Además desbloquea las colas SOBRESCRIBIR:
    /// el SP vigente pone SOBRESCRIBIR en estos códigos igual que con un informe contenido y espera
    /// siempre a que se autorice, así que si caduca la autorización la cola quedaría bloqueada para
    /// siempre (ni el canal SP ni el robot vuelven a tocarla). Tanto si era de un caducado ahora como
    /// si su registro se caducó en un ciclo anterior sin tocar la cola.</summary>
    public async Task<int> CaducarVencidasAsync()
    {
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        // The authorization rows are expired first, so the next statement already treats them as
        // missing. The queue rows whose latest authorization has expired are then moved to ERROR,
        // or they would stay in SOBRESCRIBIR with nothing that ever picks them up again. A row
        // still waiting for its authorization stays in SOBRESCRIBIR.
        await using (var cmd = new MySqlCommand(
            @"UPDATE CalveTix_lornerel_sobrescritura
SET estado='CADUCADA', resultado='Autorización fuera de plazo: no se ejecutó a tiempo'
WHERE estado='AUTORIZADA' AND f_caducidad <= NOW()", conn))
        {
            var n = await cmd.ExecuteNonQueryAsync();
            await using var cmd2 = new MySqlCommand(
                @"UPDATE DodoM_lornerel_cola_subida c
LEFT JOIN CalveTix_lornerel_sobrescritura s
  ON s.id_cola = c.id_cola AND s.estado = 'AUTORIZADA' AND s.f_caducidad > NOW()
SET c.estado='ERROR',
    c.resultado_subida='Sobrescritura autorizada caducada sin ejecutarse: hay que volver a autorizarla'
WHERE c.estado='SOBRESCRIBIR' AND c.f_eliminar IS NULL AND s.id_sobre IS NULL
  AND (SELECT x.estado FROM CalveTix_lornerel_sobrescritura x WHERE x.id_cola = c.id_cola
       ORDER BY x.id_sobre DESC LIMIT 1) = 'CADUCADA'", conn);
            await cmd2.ExecuteNonQueryAsync();
            // Only the expired authorizations are counted. The queue rows moved to ERROR are not
            // part of the return value.
            return n;
        }
    }

    /// <summary>Pendientes de ejecutar AHORA (autorizadas y vivas) — para la cabecera del dashboard.</summary>
    public async Task<int> ContarAutorizadasAsync()
    {
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            @"SELECT COUNT(*) FROM CalveTix_lornerel_sobrescritura s
INNER JOIN DodoM_lornerel_cola_subida c ON c.id_cola = s.id_cola
WHERE s.estado='AUTORIZADA' AND s.f_caducidad > NOW()
  AND c.estado='SOBRESCRIBIR' AND c.f_eliminar IS NULL", conn);
        // COUNT(*) always returns a row, so the fallback to 0 only guards against a null scalar.
        var o = await cmd.ExecuteScalarAsync() ?? 0;
        return Convert.ToInt32(o);
    }
}
