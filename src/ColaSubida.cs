/*
 * Manages a MySQL-backed upload queue. Rows move from PENDIENTE to AUTORIZADO, either through the
 * auto-authorization update or some other way. Workers read authorized rows filtered by supported
 * cod_end codes. Each row is claimed with a conditional update to EN_PROCESO and then closed as
 * SUBIDO or ERROR, and the close only succeeds after a claim. The summary queries and the
 * production check on a union are read-only. Every method opens its own connection, so the
 * connection string is the only state the methods share.
 */
using MySqlConnector;

namespace GarteTo;

public sealed class ColaSubida
{
    /// <summary>
    /// Built once in the constructor and reused by every method to open a fresh connection per
    /// call.
    /// </summary>
    private readonly string _connectionString;

    public ColaSubida()
    {
        // With SslMode Preferred, TLS is used when the server offers it. Keepalive sends a TCP
        // keepalive probe every 60 seconds on open connections.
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
            Keepalive = 60
        }.ConnectionString;
    }

    /// <summary>Cola de una identidad de subida: el validador (e_autorizar) o, si no hay, el creador.</summary>
    private const string FiltroUsuarioCola =
        " AND COALESCE(c.e_autorizar, c.e_crear) = @auth_up";

    /// <summary>
    /// Returns up to max authorized, non-deleted rows whose cod_end is in the supported set. Rows
    /// are ordered by upload identity first, so one identity's rows come out together. An optional
    /// filter is applied only for values above zero; null, zero or a negative value disables it.
    /// </summary>
    public async Task<List<ColaItem>> LeerAutorizadosAsync(
        int max,
        IReadOnlyCollection<string> codEndsSoportados,
        int? soloAuthUploadId = null,
        int? soloAsunto = null)
    {
        // One placeholder per code: two codes give "@e0,@e1". The values are bound below, never
        // spliced into the SQL.
        var inList = string.Join(",", codEndsSoportados.Select((_, i) => $"@e{i}"));
        var filtroUsuario = soloAuthUploadId is > 0 ? FiltroUsuarioCola : "";
        var filtroAsunto = soloAsunto is > 0 ? " AND c.id_asunto = @asunto" : "";
        // Braces are doubled because this is an interpolated string, so {{4}} reaches MySQL as
        // {4}. The report date comes from the newest non-deleted value of characteristic 91 that
        // parses as yyyy-mm-dd (prefix match), d/m/yyyy or d-m-yyyy with a year above 1, read day
        // first in the slash and dash forms. If there is no such value, it falls back to the
        // queue's own fecha_informe. cod_informe likewise falls back to the joined report's code
        // when the queue value is null or empty.
        var sql = $@"
SELECT c.id_cola, c.id_asunto, c.id_union, c.id_informe,
       IFNULL(c.cod_union,'') cod_union, IFNULL(c.cod_tramo,'') cod_tramo,
       IFNULL(c.cod_isometrico,'') cod_isometrico, IFNULL(c.cod_end,'') cod_end,
       IFNULL(c.cod_batch,'') cod_batch,
       IFNULL(NULLIF(CONVERT(c.cod_informe USING latin1), ''),
              IFNULL(CONVERT(inf.cod_end_informe USING latin1), '')) cod_informe,
       IFNULL((
         SELECT CASE
           WHEN TRIM(d.valor) REGEXP '^[0-9]{{4}}-[0-9]{{2}}-[0-9]{{2}}' THEN STR_TO_DATE(TRIM(d.valor), '%Y-%m-%d')
           WHEN TRIM(d.valor) REGEXP '^[0-9]{{1,2}}/[0-9]{{1,2}}/[0-9]{{4}}$' THEN STR_TO_DATE(TRIM(d.valor), '%d/%m/%Y')
           WHEN TRIM(d.valor) REGEXP '^[0-9]{{1,2}}-[0-9]{{1,2}}-[0-9]{{4}}$' THEN STR_TO_DATE(TRIM(d.valor), '%d-%m-%Y')
           ELSE NULL END
         FROM gstpr_wm_datos_caracteristicas_end_informe d
         WHERE d.f_eliminar IS NULL AND d.id_caracteristica = 91
           AND d.id_end_informe = c.id_informe
           AND NULLIF(TRIM(d.valor), '') IS NOT NULL
           AND CASE
             WHEN TRIM(d.valor) REGEXP '^[0-9]{{4}}-[0-9]{{2}}-[0-9]{{2}}' THEN STR_TO_DATE(TRIM(d.valor), '%Y-%m-%d')
             WHEN TRIM(d.valor) REGEXP '^[0-9]{{1,2}}/[0-9]{{1,2}}/[0-9]{{4}}$' THEN STR_TO_DATE(TRIM(d.valor), '%d/%m/%Y')
             WHEN TRIM(d.valor) REGEXP '^[0-9]{{1,2}}-[0-9]{{1,2}}-[0-9]{{4}}$' THEN STR_TO_DATE(TRIM(d.valor), '%d-%m-%Y')
             ELSE NULL END IS NOT NULL
           AND YEAR(CASE
             WHEN TRIM(d.valor) REGEXP '^[0-9]{{4}}-[0-9]{{2}}-[0-9]{{2}}' THEN STR_TO_DATE(TRIM(d.valor), '%Y-%m-%d')
             WHEN TRIM(d.valor) REGEXP '^[0-9]{{1,2}}/[0-9]{{1,2}}/[0-9]{{4}}$' THEN STR_TO_DATE(TRIM(d.valor), '%d/%m/%Y')
             WHEN TRIM(d.valor) REGEXP '^[0-9]{{1,2}}-[0-9]{{1,2}}-[0-9]{{4}}$' THEN STR_TO_DATE(TRIM(d.valor), '%d-%m-%Y')
             ELSE NULL END) > 1
         ORDER BY d.id_datos_caracteristicas_end_informe DESC LIMIT 1
       ), c.fecha_informe) AS fecha_informe,
       IFNULL(c.resultado,'') resultado, c.intentos,
       c.e_crear, c.e_autorizar
FROM DodoM_lornerel_cola_subida c
LEFT JOIN gstpr_wm_end_informes inf ON inf.id_end_informe = c.id_informe AND inf.f_eliminar IS NULL
WHERE c.estado = 'AUTORIZADO' AND c.f_eliminar IS NULL
  AND c.cod_end IN ({inList}){filtroUsuario}{filtroAsunto}
ORDER BY COALESCE(c.e_autorizar, c.e_crear), c.cod_isometrico, c.cod_end, c.cod_tramo, c.cod_union
LIMIT @max";
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        // Binds values in the same enumeration order used to build the placeholders, so @eN gets
        // the Nth code.
        var idx = 0;
        foreach (var cod in codEndsSoportados)
            cmd.Parameters.AddWithValue($"@e{idx++}", cod);
        cmd.Parameters.AddWithValue("@max", max);
        // Each optional parameter is added only when its filter text was put into the SQL above;
        // the two must stay paired.
        if (soloAuthUploadId is > 0)
            cmd.Parameters.AddWithValue("@auth_up", soloAuthUploadId.Value);
        if (soloAsunto is > 0)
            cmd.Parameters.AddWithValue("@asunto", soloAsunto.Value);

        var items = new List<ColaItem>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // The ordinals follow the SELECT column order, so reordering the SELECT breaks this
            // mapping. Text columns are wrapped in IFNULL, so GetString never meets NULL. Only
            // fecha_informe, e_crear and e_autorizar are nullable here.
            items.Add(new ColaItem(
                r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3),
                r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7),
                r.GetString(8), r.GetString(9),
                r.IsDBNull(10) ? null : r.GetDateTime(10),
                r.GetString(11), r.GetInt32(12),
                r.IsDBNull(13) ? null : r.GetInt32(13),
                r.IsDBNull(14) ? null : r.GetInt32(14)));
        }
        return items;
    }

    /// <summary>
    /// Auto-activa los pendientes en cola creados por el empleado cuyo informe se creó después de
    /// <see cref="RobotConfig.AutoAuthFechaCorteExclusiva"/>.
    /// </summary>
    public async Task<int> AutoAutorizarPendientesUsuarioAsync(int codEmpleado)
    {
        // A non-positive employee code returns 0 without touching the database.
        if (codEmpleado <= 0) return 0;
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        // Sets e_autorizar to the creator, so the row's upload identity COALESCE(e_autorizar,
        // e_crear) stays that employee. The comparison is strictly after the cutoff day, so
        // reports created on the cutoff day itself stay PENDIENTE. Returns the number of affected
        // rows.
        await using var cmd = new MySqlCommand(@"
UPDATE DodoM_lornerel_cola_subida c
INNER JOIN gstpr_wm_end_informes inf ON inf.id_end_informe = c.id_informe
SET c.estado='AUTORIZADO', c.e_autorizar=@e
WHERE c.estado='PENDIENTE' AND c.f_eliminar IS NULL AND c.e_crear=@e
  AND DATE(inf.f_crear) > @corte", conn);
        cmd.Parameters.AddWithValue("@e", codEmpleado);
        // The cutoff is sent as a yyyy-MM-dd string to compare against DATE(inf.f_crear).
        cmd.Parameters.AddWithValue("@corte", RobotConfig.AutoAuthFechaCorteExclusiva.ToString("yyyy-MM-dd"));
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Lists the distinct upload identities among authorized rows in scope, in ascending order,
    /// skipping rows where both e_autorizar and e_crear are null. It uses the same COALESCE
    /// expression as FiltroUsuarioCola, so each id returned can be passed as soloAuthUploadId to
    /// LeerAutorizadosAsync.
    /// </summary>
    public async Task<List<int>> ListarIdentidadesUploadAutorizadasAsync(IReadOnlyCollection<string> codEndsSoportados, int? soloAsunto = null)
    {
        var inList = string.Join(",", codEndsSoportados.Select((_, i) => $"@e{i}"));
        var filtroAsunto = soloAsunto is > 0 ? " AND id_asunto = @asunto" : "";
        var sql = $@"
SELECT DISTINCT COALESCE(e_autorizar, e_crear) AS auth_up
FROM DodoM_lornerel_cola_subida
WHERE estado='AUTORIZADO' AND f_eliminar IS NULL
  AND cod_end IN ({inList}){filtroAsunto}
  AND COALESCE(e_autorizar, e_crear) IS NOT NULL
ORDER BY auth_up";
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        var idx = 0;
        foreach (var cod in codEndsSoportados)
            cmd.Parameters.AddWithValue($"@e{idx++}", cod);
        if (soloAsunto is > 0)
            cmd.Parameters.AddWithValue("@asunto", soloAsunto.Value);
        var ids = new List<int>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            ids.Add(r.GetInt32(0));
        return ids;
    }

    /// <summary>
    /// Counts non-deleted rows per state. FIELD returns 0 for a state not in its list, so any such
    /// state sorts before AUTORIZADO.
    /// </summary>
    public async Task<List<(string Estado, int Total)>> ResumenEstadosAsync()
    {
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(@"SELECT estado, COUNT(*) n FROM DodoM_lornerel_cola_subida
WHERE f_eliminar IS NULL GROUP BY estado
ORDER BY FIELD(estado,'AUTORIZADO','EN_PROCESO','ERROR','PENDIENTE','SUBIDO')", conn);
        var resultado = new List<(string, int)>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) resultado.Add((r.GetString(0), r.GetInt32(1)));
        return resultado;
    }

    public async Task<List<(string CodEnd, int Total)>> ResumenAutorizadosPorEndAsync()
    {
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        // Rows with a NULL cod_end are grouped and reported under an empty string.
        await using var cmd = new MySqlCommand(@"SELECT IFNULL(cod_end,'') cod_end, COUNT(*) n FROM DodoM_lornerel_cola_subida
WHERE estado='AUTORIZADO' AND f_eliminar IS NULL GROUP BY cod_end ORDER BY n DESC", conn);
        var resultado = new List<(string, int)>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) resultado.Add((r.GetString(0), r.GetInt32(1)));
        return resultado;
    }

    public async Task<List<(string CodEnd, int Total)>> ResumenAutorizadosFueraDeAlcanceAsync(IReadOnlyCollection<string> codEndsSoportados)
    {
        var inList = string.Join(",", codEndsSoportados.Select((_, i) => $"@e{i}"));
        // Under NOT IN, rows with a NULL cod_end evaluate to NULL rather than true, so they are
        // not counted here.
        var sql = "SELECT IFNULL(cod_end,'') cod_end, COUNT(*) n FROM DodoM_lornerel_cola_subida\r\n" +
                  $"WHERE estado='AUTORIZADO' AND f_eliminar IS NULL AND cod_end NOT IN ({inList})\r\n" +
                  "GROUP BY cod_end ORDER BY n DESC";
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        var idx = 0;
        foreach (var cod in codEndsSoportados)
            cmd.Parameters.AddWithValue($"@e{idx++}", cod);
        var resultado = new List<(string, int)>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) resultado.Add((r.GetString(0), r.GetInt32(1)));
        return resultado;
    }

    /// <summary>
    /// Consulta si la unión está producida en NewDodo. Devuelve (producida, descripción).
    /// Una fila existe pero sin fecha_soldado/soldador1 es producción parcial → false.
    /// </summary>
    public async Task<(bool Producida, string Descripcion)> ProduccionUnionAsync(int idUnion)
    {
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        // Bridadas: cuenta el embridado o el apriete.
        await using var cmd = new MySqlCommand(@"
SELECT
  (CASE WHEN bg.id_union IS NOT NULL THEN
      (p.id_union IS NOT NULL AND (
             (p.fecha_embridado IS NOT NULL AND YEAR(IFNULL(p.fecha_embridado, '1900-01-01')) > 1)
          OR (p.fecha_apriete   IS NOT NULL AND YEAR(IFNULL(p.fecha_apriete,   '1900-01-01')) > 1)))
   ELSE
      (p.id_union IS NOT NULL
       AND p.fecha_soldado IS NOT NULL
       AND YEAR(IFNULL(p.fecha_soldado, '1900-01-01')) > 1
       AND IFNULL(p.soldador1, 0) > 0)
   END) AS producida,
  (p.id_union IS NOT NULL) AS tiene_fila,
  (bg.id_union IS NOT NULL) AS es_bridada,
  p.fecha_soldado, IFNULL(p.soldador1, 0) AS soldador1,
  p.fecha_embridado, p.fecha_apriete
FROM gstpr_wm_uniones u
LEFT JOIN gstpr_wm_datos_produccion_union p ON p.id_union = u.id_union AND p.f_eliminar IS NULL
LEFT JOIN gstpr_wm_datos_caracteristicas_union_bridada_generales bg
  ON bg.id_union = u.id_union AND bg.f_eliminar IS NULL
WHERE u.id_union = @id AND u.f_eliminar IS NULL", conn);
        // A flanged union, one that has a row in the flange general-characteristics table, counts
        // as produced with a flange-up or tightening date. Other unions need a weld date and a
        // soldador1 above zero. YEAR(...) > 1 rejects dates whose year is 0 or 1. If the joins
        // yield several rows, only the first one read is used.
        cmd.Parameters.AddWithValue("@id", idUnion);
        await using var r = await cmd.ExecuteReaderAsync();
        // No row means the union is missing or soft-deleted.
        if (!await r.ReadAsync())
            return (false, "unión no encontrada en NewDodo");
        // The boolean expressions come back as numbers, so they are converted rather than read
        // with GetBoolean.
        var producida = Convert.ToBoolean(r.GetValue(r.GetOrdinal("producida")));
        var tieneFila = Convert.ToBoolean(r.GetValue(r.GetOrdinal("tiene_fila")));
        var esBridada = Convert.ToBoolean(r.GetValue(r.GetOrdinal("es_bridada")));
        if (producida)
        {
            if (esBridada) return (true, "bridada con fecha embridado/apriete en NewDodo");
            var fs = r.IsDBNull(r.GetOrdinal("fecha_soldado")) ? (DateTime?)null : r.GetDateTime(r.GetOrdinal("fecha_soldado"));
            return (true, $"soldada en NewDodo el {fs:yyyy-MM-dd}, soldador {r.GetValue(r.GetOrdinal("soldador1"))}");
        }
        // The checks run in order: missing production row, then flanged without dates. For a
        // welded union, a missing weld date is reported before a missing welder.
        if (!tieneFila) return (false, "sin fila de producción en NewDodo");
        if (esBridada) return (false, "bridada sin fecha de embridado/apriete en NewDodo");
        return (false, r.IsDBNull(r.GetOrdinal("fecha_soldado")) ? "sin fecha_soldado en NewDodo" : "sin soldador en NewDodo");
    }

    /// <summary>true si esta instancia se la lleva (el UPDATE condicionado ganó la carrera).</summary>
    public async Task<bool> ReclamarAsync(int idCola)
    {
        // The state condition makes the claim exclusive: when two instances race, one update
        // affects 1 row and the other 0. Every successful claim increments intentos.
        const string sql = @"UPDATE DodoM_lornerel_cola_subida
SET estado='EN_PROCESO', intentos=intentos+1
WHERE id_cola=@id AND estado='AUTORIZADO' AND f_eliminar IS NULL";
        // Passes null because this SQL has no @msg parameter.
        return await EjecutarAsync(sql, idCola, null) == 1;
    }

    /// <summary>
    /// Affects only rows in EN_PROCESO, so it does nothing on a row that was never claimed. The
    /// affected count is discarded, so that no-op is silent.
    /// </summary>
    public Task MarcarSubidoAsync(int idCola, string mensaje) => EjecutarAsync(@"UPDATE DodoM_lornerel_cola_subida
SET estado='SUBIDO', f_subida=NOW(), resultado_subida=@msg
WHERE id_cola=@id AND estado='EN_PROCESO'", idCola, mensaje);

    /// <summary>
    /// Same guard as MarcarSubidoAsync, but f_subida is left untouched.
    /// </summary>
    public Task MarcarErrorAsync(int idCola, string mensaje) => EjecutarAsync(@"UPDATE DodoM_lornerel_cola_subida
SET estado='ERROR', resultado_subida=@msg
WHERE id_cola=@id AND estado='EN_PROCESO'", idCola, mensaje);

    private async Task<int> EjecutarAsync(string sql, int idCola, string? mensaje)
    {
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", idCola);
        if (mensaje != null)
            cmd.Parameters.AddWithValue("@msg", mensaje.Length > 60000 ? mensaje[..60000] : mensaje);
        return await cmd.ExecuteNonQueryAsync();
    }
}
