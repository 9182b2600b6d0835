using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GarteTo
{
    /// <summary>
    /// Orquesta el camino crítico del item: reclamar → abrir la fila en LorneRel → (preparación del
    /// batch si la celda está bloqueada) → rellenar → Save → verificar. Devuelve el item a la cola en
    /// SUBIDO/ERROR con el detalle y la ruta de la captura como evidencia.
    /// </summary>
    public sealed class Procesador
    {
        /// <summary>
        /// Resultado de la comprobación de idempotencia antes de rellenar una fila.
        /// </summary>
        private enum IdempotenciaInforme
        {
            /// <summary>La celda está vacía: se escribe el informe de la cola.</summary>
            Libre,

            /// <summary>La web ya tiene EXACTAMENTE el informe y fecha de la cola: item resuelto.</summary>
            YaIgual,

            /// <summary>La web tiene OTRO informe en la celda: NUNCA se sobrescribe.</summary>
            Distinto
        }

        // Resultado de intentar preparar una fila dentro de la pasada por pantalla-página.
        private enum PreparacionFila
        {
            // La fila queda rellena y pendiente del guardado de la página.
            Escrita,

            // Ya no necesita nada más (sin cambios, rechazada, error gestionado o no reclamada).
            Resuelta,

            // No es de camino limpio (celda bloqueada por batch, error de relleno): va al camino
            // individual completo, que ya sabe gestionarlo.
            Individual
        }

        private readonly RobotLogger _log;
        private readonly ColaSubida _cola;
        private readonly LorneRelWeb _web;
        private readonly bool _dryRun;

        // Cola de sobrescrituras. Se crea con la primera que aparece y se reutiliza después.
        private SobrescrituraCola? _sobre;

        // Contadores de la tanda actual.
        public int Subidos { get; private set; }
        public int Errores { get; private set; }
        public int Omitidos { get; private set; }

        public Procesador(RobotLogger log, ColaSubida cola, LorneRelWeb web, bool dryRun)
        {
            _log = log;
            _cola = cola;
            _web = web;
            _dryRun = dryRun;
        }

        /// <summary>
        /// Procesa un item: reclamar → abrir → rellenar → Save → verificar, con el
        /// resultado devuelto a la cola.
        /// </summary>
        /// <param name="item">Item a procesar.</param>
        /// <param name="yaReclamado">
        /// True si el item ya fue reclamado antes y por tanto no debe reclamarse de nuevo.
        /// </param>
        public async Task ProcesarAsync(ColaItem item, bool yaReclamado = false)
        {
            string etiqueta = Etiqueta(item);
            _log.Info($"--- Procesando {etiqueta} (dry-run={_dryRun}) ---");

            // 1) Payload incompleto en cola → ERROR legible sin reintento.
            if (PayloadIncompleto(item))
            {
                // En modo real hay que reclamar el item primero, salvo que ya esté reclamado.
                if (!_dryRun && !yaReclamado && !await _cola.ReclamarAsync(item.IdCola))
                {
                    Omitidos++;
                    _log.Aviso($"{etiqueta}: payload incompleto y ya no está AUTORIZADO; se omite.");
                    return;
                }
                await FinalizarAsync(item, ok: false,
                    "payload incompleto (cod_isometrico/cod_union/cod_informe/fecha_informe)",
                    rutaCaptura: null);
                return;
            }

            // 2) Tipo de END sin pestaña conocida → Omitidos SIN reclamar: el item queda
            //    AUTORIZADO en la cola.
            if (!RobotConfig.EndATab.TryGetValue(item.CodEnd, out string? tab))
            {
                Omitidos++;
                _log.Aviso($"{etiqueta}: tipo END no soportado: {item.CodEnd} " +
                    $"({RobotConfig.MotivoNoSoportado(item.CodEnd)}). " +
                    "Se deja AUTORIZADO sin tocar (no se marca ERROR ni EN_PROCESO).");
                return;
            }

            // 3) Reclamo: a partir de aquí el item queda en proceso.
            if (!_dryRun && !yaReclamado && !await _cola.ReclamarAsync(item.IdCola))
            {
                Omitidos++;
                _log.Aviso($"{etiqueta}: no se pudo reclamar (ya no está AUTORIZADO); se omite.");
                return;
            }

            // El finally devuelve siempre la pantalla Progress a su estado limpio.
            try
            {
                // 4) Abrir la pestaña correcta, Filter y localizar la fila por weld (= cod_union).
                string? controlFila;
                try
                {
                    controlFila = await _web.AbrirFilaEnProgressAsync(
                        tab, item.CodIsometrico, item.CodTramo, item.CodUnion);
                    if (controlFila == null)
                    {
                        string motivoWeld = "weld no encontrada en LorneRel — " +
                            await DiagnosticoWeldNoEncontradaAsync(item);
                        string? rutaNf = await _web.CapturarAsync($"cola{item.IdCola}_weld_no_encontrada");
                        await FinalizarAsync(item, ok: false, motivoWeld, rutaNf);
                        return;
                    }

                    var estado = await _web.LeerFilaAsync(tab, controlFila);

                    // 4.bis) Idempotencia previa a todo contacto con el panel Edit: si la web YA
                    // tiene el informe de la cola, el item queda resuelto sin tocar nada; si tiene
                    // otro informe, se rechaza sin tocar nada — la celda nunca se sobrescribe.
                    if (await FinalizarSiInformeYaEnWebAsync(
                        item, estado, hitoCaptura: "conflicto_existente"))
                    {
                        return;
                    }

                    // 5) Fila bloqueada con cod_batch informado → preparación previa del batch y
                    //    reapertura de la fila.
                    if (!estado.Editable && !string.IsNullOrWhiteSpace(item.CodBatch))
                    {
                        if (!estado.CampoRepLocalizado)
                        {
                            _log.Aviso($"{etiqueta}: no se localizaron los campos de la fila " +
                                $"(W.Cat='{estado.WCat}'); se intenta la preparación igualmente.");
                        }

                        _log.Info(etiqueta + ": fila bloqueada, preparando batch " + item.CodBatch +
                            " en la matriz...");
                        ResultadoOperacion prep = await _web.PrepararBatchAsync(item, tab, _dryRun);
                        _log.Info(etiqueta + ": preparación de batch -> " + prep.Mensaje);
                        if (!prep.Ok)
                        {
                            await FinalizarAsync(item, ok: false,
                                "preparación previa: " + prep.Mensaje, prep.RutaCaptura);
                            return;
                        }
                        // In dry-run the batch preparation has not been saved, so the row would
                        // stay locked. The item stops here and is counted as Omitidos, not as a
                        // simulated result.
                        if (_dryRun)
                        {
                            Omitidos++;
                            _log.Info(etiqueta + ": [dry-run] preparación validada; el relleno de Progress " +
                                "requiere el Save previo. FIN dry-run del item.");
                            return;
                        }

                        // Reapertura de la fila y lectura del estado.
                        controlFila = await _web.AbrirFilaEnProgressAsync(
                            tab, item.CodIsometrico, item.CodTramo, item.CodUnion);
                        if (controlFila == null)
                        {
                            string motivoWeldP = "weld no encontrada tras la preparación previa — " +
                                await DiagnosticoWeldNoEncontradaAsync(item);
                            await FinalizarAsync(item, ok: false, motivoWeldP, rutaCaptura: null);
                            return;
                        }
                        estado = await _web.LeerFilaAsync(tab, controlFila);

                        // Nueva comprobación de idempotencia tras la preparación.
                        if (await FinalizarSiInformeYaEnWebAsync(
                            item, estado, hitoCaptura: "conflicto_tras_prep"))
                        {
                            return;
                        }

                        if (!estado.Editable)
                        {
                            string motivoPost = $"la fila sigue bloqueada tras la preparación previa " +
                                $"(W.Cat='{estado.WCat}', campos localizados={estado.CampoRepLocalizado})";
                            string? capturaPost = await _web.CapturarAsync(
                                $"cola{item.IdCola}_sigue_bloqueada");
                            await FinalizarAsync(item, ok: false, motivoPost, capturaPost);
                            return;
                        }
                    }
                    else if (!estado.Editable)
                    {
                        // Fila no editable y SIN cod_batch: se espera a que la celda se habilite por
                        // si hay un postback en curso; si no, se marca como bloqueada.
                        _log.Info(etiqueta + ": fila no editable SIN cod_batch (W.Cat='" + estado.WCat +
                            "'): se comprueba si es un postback en curso.");
                        // 5000 is the wait in milliseconds for a postback to enable the Rep cell.
                        // The same value is used in the page pass and in overwrites.
                        if (!await _web.EsperarRepEditableAsync(tab, controlFila, 5000))
                        {
                            string motivoRep = LorneRelWeb.MotivoCeldaBloqueada(tab) +
                                " (W.Cat='" + estado.WCat + "')";
                            string? capturaRep = await _web.CapturarAsync(
                                $"cola{item.IdCola}_celda_bloqueada");
                            await FinalizarAsync(item, ok: false, motivoRep, capturaRep);
                            return;
                        }

                        estado = await _web.LeerFilaAsync(tab, controlFila);

                        // Con el estado releído, se repite la idempotencia antes del relleno.
                        if (await FinalizarSiInformeYaEnWebAsync(
                            item, estado, hitoCaptura: "conflicto_tras_espera"))
                        {
                            return;
                        }
                    }

                    // Red de seguridad de la idempotencia: si la celda ya tiene un informe, no se
                    // rellena en ningún caso.
                    if (EvaluarIdempotenciaInforme(estado, item) !=
                        IdempotenciaInforme.Libre)
                    {
                        await FinalizarSiInformeYaEnWebAsync(
                            item, estado, hitoCaptura: "conflicto_pre_relleno");
                        return;
                    }

                    // Aviso en el log cuando el informe es de técnica PAUT.
                    if (RobotConfig.InformeEsTecnicaPaut(item.CodInforme))
                    {
                        _log.Info(etiqueta + ": técnica PAUT (pestaña RT; informe «" +
                            item.CodInforme.Trim() + "»).");
                    }

                    // 6) Relleno de la fila de la pestaña correcta.
                    await _web.RellenarFilaAsync(tab, controlFila, item.CodInforme.Trim(), item.FechaInforme!.Value);
                    string pre = await _web.CapturarAsync($"cola{item.IdCola}_pre_save");

                    // The row is filled but not saved, and the pre_save capture is the only
                    // evidence. In dry-run the item counts as Omitidos, not Subidos.
                    if (_dryRun)
                    {
                        Omitidos++;
                        _log.Info(etiqueta + ": [dry-run] fila rellenada SIN guardar. Captura: " + pre);
                        return;
                    }

                    // 7) Guardado y verificación del acuse del propio postback.
                    var guardado = await _web.GuardarProgressAsync($"cola{item.IdCola}");
                    if (guardado.Ok)
                    {
                        await FinalizarAsync(item, ok: true, $"subido OK ({guardado.Mensaje})", guardado.RutaCaptura);
                    }
                    else
                    {
                        await FinalizarAsync(item, ok: false,
                            "sin confirmación de guardado: " + guardado.Mensaje, guardado.RutaCaptura);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"{etiqueta}: excepción: {ex.Message}");
                    string textoEx = "excepción del robot: " + ex.Message;
                    string? rutaEx = await _web.CapturarAsync($"cola{item.IdCola}_excepcion");
                    await FinalizarAsync(item, ok: false, textoEx, rutaEx);
                }
            }
            finally
            {
                // Devolver Progress al estado limpio al acabar el item (en cualquier camino de salida:
                // OK, error controlado, Omitidos o excepción).
                try
                {
                    await _web.PrepararSiguienteItemAsync();
                }
                catch (Exception exLimpieza)
                {
                    // No debe enmascarar el resultado del item ya registrado en la cola.
                    _log.Aviso($"{etiqueta}: limpieza post-item: {exLimpieza.Message}");
                }
            }
        }

        /// <summary>
        /// Camino por lote: agrupa los items por (isométrico, pestaña) y los resuelve en una
        /// sola pasada por pantalla. Los items con payload incompleto o tipo END no soportado,
        /// y los grupos de un solo item, van por el camino individual de siempre.
        /// </summary>
        public async Task ProcesarLoteAsync(IReadOnlyList<ColaItem> items)
        {
            // Reparto: lo que tiene payload y un END soportado entra en el agrupado por pantalla; el
            // resto va tal cual por la ruta individual.
            var porPantalla = new List<ColaItem>();
            var individuales = new List<ColaItem>();
            foreach (ColaItem item in items)
            {
                // This uses the same rules as steps 1 and 2 of ProcesarAsync, so the grouping key
                // below can index EndATab without a missing-key failure.
                if (PayloadIncompleto(item) || !RobotConfig.EndATab.ContainsKey(item.CodEnd))
                {
                    individuales.Add(item);
                }
                else
                {
                    porPantalla.Add(item);
                }
            }

            foreach (ColaItem item in individuales)
            {
                await ProcesarAsync(item);
            }

            // The isometric code is trimmed and upper-cased so that case or spacing differences in
            // the queue do not split one screen into several groups. The tab is part of the key
            // because each END type lives in its own grid.
            var grupos = porPantalla
                .GroupBy(i =>
                    (Iso: i.CodIsometrico.Trim().ToUpperInvariant(),
                     Tab: RobotConfig.EndATab[i.CodEnd]))
                .ToList();

            // Resumen para que el log muestre el aprovechamiento real (items por pantalla).
            _log.Info($"Lote: {porPantalla.Count} item(s) en {grupos.Count} pantalla(s) " +
                $"(media {(grupos.Count == 0 ? 0 : (double)porPantalla.Count / grupos.Count):N2} por pantalla).");

            foreach (var grupo in grupos)
            {
                var lista = grupo.ToList();
                // A one-item group gains nothing from the page pass, so it goes through the full
                // individual path with its batch and reopen handling.
                if (lista.Count == 1)
                {
                    // Solo uno para esa isométrica/pestaña: el camino individual es el mismo trabajo.
                    await ProcesarAsync(lista[0]);
                    continue;
                }
                await ProcesarPantallaAsync(lista, grupo.Key.Tab);
            }
        }

        /// <summary>
        /// Resuelve todos los items de UNA pantalla (una isométrica con su pestaña) en una sola
        /// pasada por pantalla y página: un Save por página con las filas escritas, cada item
        /// reclamado al preparar su fila y el efecto del guardado verificado por relectura del grid.
        /// Los que no encajan en el camino limpio (celda bloqueada por batch, error de relleno,
        /// guardado sin confirmación) se redirigen al camino individual de <see cref="ProcesarAsync"/>.
        /// </summary>
        private async Task ProcesarPantallaAsync(List<ColaItem> grupo, string tab)
        {
            string iso = grupo[0].CodIsometrico.Trim();
            _log.Info($"===== Pantalla {iso} · {tab} · {grupo.Count} item(s) en una pasada " +
                $"(dry-run={_dryRun}) =====");

            // Pendientes por weld (= cod_union). Si dos items del grupo tienen la MISMA unión, el
            // primero gana y el resto se difiere al camino individual.
            var pendientes = new Dictionary<string, ColaItem>(StringComparer.OrdinalIgnoreCase);
            var individuales = new List<(ColaItem Item, bool YaReclamado)>();
            foreach (ColaItem item in grupo)
            {
                string union = item.CodUnion.Trim();
                if (pendientes.ContainsKey(union))
                {
                    individuales.Add((item, false));
                    continue;
                }
                pendientes[union] = item;
            }

            // Items que han llegado a reclamarse dentro de la pasada: si acaban en el camino
            // individual, no se vuelven a reclamar.
            var reclamados = new HashSet<int>();

            // Items de la página en curso que ya salieron de pendientes sin quedar resueltos ni
            // apartados: si la pasada aborta, vuelven a pendientes para el camino individual.
            var enCurso = new List<ColaItem>();

            // Un fallo inesperado a mitad aborta la pasada, no la tanda: los pendientes siguen por
            // el camino individual.
            try
            {
                // Cambiar a la pestaña de la pantalla, pulsar Filter y leer la paginación.
                await _web.AbrirPantallaProgressAsync(tab, iso);

                // Math.Max forces at least one page, so an unpaginated grid or a reading of 0
                // still gets one pass. The loop stops early once every pending item has been
                // matched.
                int totalPaginas = Math.Max(await _web.TotalPaginasProgressAsync(tab), 1);
                for (int pagina = 1; pagina <= totalPaginas && pendientes.Count > 0; pagina++)
                {
                    enCurso.Clear();
                    // Si la pantalla perdió el contexto de la isométrica, se reabre antes de
                    // rellenar nada: escribir contra un grid que no es el pedido es inaceptable.
                    if (!await _web.PantallaProgressListaAsync(tab, iso))
                    {
                        _log.Aviso($"Pantalla {iso}/{tab}: se perdió el contexto tras el último Save; " +
                            "se reabre.");
                        await _web.AbrirPantallaProgressAsync(tab, iso);
                    }
                    await _web.IrAPaginaProgressAsync(tab, pagina);
                    await _web.EsperarGridEstableAsync();

                    var filas = await _web.LeerFilasPaginaAsync(tab);
                    var objetivos = new List<(LorneRelWeb.FilaGrid Fila, ColaItem Item)>();
                    foreach (var fila in filas)
                    {
                        // Filtering by weld is only a first pass. FilaCoincide below must also
                        // match the section and union, so a weld number that repeats on another
                        // section is skipped, and its item stays pending for the individual path.
                        if (!pendientes.TryGetValue(fila.Weld.Trim(), out ColaItem? item))
                        {
                            continue;
                        }
                        // Además del weld, la fila debe coincidir en tramo y unión.
                        if (!LorneRelWeb.FilaCoincide(fila, item.CodTramo, item.CodUnion))
                        {
                            continue;
                        }
                        objetivos.Add((fila, item));
                    }
                    if (objetivos.Count == 0)
                    {
                        continue;
                    }

                    _log.Info($"Pantalla {iso}/{tab} página {pagina}/{totalPaginas}: " +
                        $"{objetivos.Count} fila(s) del lote.");

                    var escritas = new List<(ColaItem Item, LorneRelWeb.FilaGrid FilaAntes)>();
                    foreach (var (fila, item) in objetivos)
                    {
                        // The item is removed from pendientes before preparation, so it is not
                        // matched again on a later page. It is re-queued by the pendientes loop
                        // after the pass only if the pass aborts before its outcome is settled.
                        pendientes.Remove(item.CodUnion.Trim());
                        enCurso.Add(item);

                        PreparacionFila preparacion = await PrepararFilaAsync(item, tab, fila, reclamados);
                        if (preparacion != PreparacionFila.Escrita)
                        {
                            enCurso.Remove(item);
                        }
                        switch (preparacion)
                        {
                            case PreparacionFila.Escrita:
                                escritas.Add((item, fila));
                                break;
                            case PreparacionFila.Individual:
                                individuales.Add((item, true));
                                break;
                        }
                    }
                    // Pages where every row was resolved or diverted have nothing to save, so no
                    // Save is sent.
                    if (escritas.Count == 0)
                    {
                        continue;
                    }

                    // Rows are left filled without a Save. The next page navigation or the final
                    // cleanup is left to deal with the unsaved edits.
                    if (_dryRun)
                    {
                        foreach (var (item, _) in escritas)
                        {
                            Omitidos++;
                            _log.Info(Etiqueta(item) + ": [dry-run] fila rellenada SIN guardar.");
                        }
                        continue;
                    }

                    // Un único Save con todas las filas escritas de la página.
                    var guardado = await _web.GuardarProgressAsync($"pantalla_{tab}_p{pagina}");
                    if (!guardado.Ok)
                    {
                        // Sin confirmación de guardado, cada ítem se reintenta por su camino
                        // individual.
                        _log.Aviso($"Pantalla {iso}/{tab} página {pagina}: Save sin confirmación " +
                            $"({guardado.Mensaje}); se reintentan {escritas.Count} ítem(s) uno a uno.");
                        // These items are already claimed, so they go to the individual path
                        // flagged as claimed, and ProcesarAsync does not try ReclamarAsync again
                        // and skip them.
                        individuales.AddRange(escritas.Select(e => (e.Item, true)));
                        continue;
                    }

                    await ConfirmarEscriturasAsync(tab, escritas, guardado, enCurso);
                }
            }
            catch (Exception ex)
            {
                foreach (ColaItem item in enCurso)
                {
                    pendientes[item.CodUnion.Trim()] = item;
                }
                _log.Error($"Pantalla {iso}/{tab}: excepción en la pasada: {ex.Message}. " +
                    $"Los {pendientes.Count} ítem(s) sin resolver siguen por el camino individual.");
            }

            // Lo que no encontró su fila en el grid entra por el camino individual de siempre.
            foreach (ColaItem item in pendientes.Values)
            {
                // An item claimed before the exception that is still in pendientes, or was put back
                // there by the catch, is passed as already claimed, so its own claim does not fail.
                individuales.Add((item, reclamados.Contains(item.IdCola)));
            }

            // Individual items run only after the whole pass, so their reopen and reset of the
            // Progress screen cannot disturb the grid the pass was working on.
            foreach (var (item, yaReclamado) in individuales)
            {
                await ProcesarAsync(item, yaReclamado);
            }

            // Limpieza de la pantalla compartida al acabar la pasada.
            try
            {
                await _web.PrepararSiguienteItemAsync();
            }
            catch (Exception ex)
            {
                _log.Aviso($"Pantalla {iso}/{tab}: limpieza final: {ex.Message}");
            }
        }

        /// <summary>
        /// Reclama el item y prepara su fila ya leída del grid: idempotencia, espera de la celda
        /// y relleno, pendiente del guardado de página que hace el llamador.
        /// </summary>
        private async Task<PreparacionFila> PrepararFilaAsync(
            ColaItem item, string tab, LorneRelWeb.FilaGrid fila, HashSet<int> reclamados)
        {
            string etiqueta = Etiqueta(item);

            // Reclamo propio del item.
            if (!_dryRun && !await _cola.ReclamarAsync(item.IdCola))
            {
                Omitidos++;
                _log.Aviso($"{etiqueta}: no se pudo reclamar (ya no está AUTORIZADO); se omite.");
                return PreparacionFila.Resuelta;
            }
            // This is recorded even in dry-run. From here on, any return value other than
            // Resuelta-by-claim-failure means the caller owns a claimed item.
            reclamados.Add(item.IdCola);

            LorneRelWeb.EstadoFila estado = await _web.LeerFilaAsync(tab, fila.Ctl);

            // Idempotencia previa: «ya igual» resuelve el item y «informe distinto» lo rechaza sin
            // contacto con el panel Edit.
            if (await FinalizarSiInformeYaEnWebAsync(item, estado, hitoCaptura: "conflicto_existente"))
            {
                return PreparacionFila.Resuelta;
            }

            if (!estado.Editable)
            {
                // Fila bloqueada con cod_batch: camino individual, que hace la preparación del batch.
                if (!string.IsNullOrWhiteSpace(item.CodBatch))
                {
                    _log.Info(etiqueta + ": fila bloqueada con batch " + item.CodBatch +
                        "; se aparta de la pasada.");
                    return PreparacionFila.Individual;
                }

                // Bloqueada SIN batch: se espera por si un postback en curso la habilita.
                if (!await _web.EsperarRepEditableAsync(tab, fila.Ctl, 5000))
                {
                    string motivoRep = LorneRelWeb.MotivoCeldaBloqueada(tab) +
                        " (W.Cat='" + estado.WCat + "')";
                    string? capturaRep = await _web.CapturarAsync($"cola{item.IdCola}_celda_bloqueada");
                    await FinalizarAsync(item, ok: false, motivoRep, capturaRep);
                    return PreparacionFila.Resuelta;
                }

                estado = await _web.LeerFilaAsync(tab, fila.Ctl);
                if (await FinalizarSiInformeYaEnWebAsync(item, estado, hitoCaptura: "conflicto_tras_espera"))
                {
                    return PreparacionFila.Resuelta;
                }
            }

            // Red de idempotencia: si la celda ya tiene un informe, nunca se regraba por encima.
            if (EvaluarIdempotenciaInforme(estado, item) != IdempotenciaInforme.Libre)
            {
                await FinalizarSiInformeYaEnWebAsync(item, estado, hitoCaptura: "conflicto_pre_relleno");
                return PreparacionFila.Resuelta;
            }

            if (RobotConfig.InformeEsTecnicaPaut(item.CodInforme))
            {
                _log.Info(etiqueta + ": técnica PAUT (pestaña RT; informe «" +
                    item.CodInforme.Trim() + "»).");
            }

            try
            {
                await _web.RellenarFilaAsync(tab, fila.Ctl, item.CodInforme.Trim(), item.FechaInforme!.Value);
            }
            catch (Exception ex)
            {
                // Error al rellenar esta fila: solo este ítem se reintenta por la ruta individual.
                _log.Aviso(etiqueta + ": no se pudo rellenar en la pasada (" + ex.Message +
                    "); se reintenta individualmente.");
                return PreparacionFila.Individual;
            }

            _log.Info(etiqueta + ": rellenada, pendiente del Save de la página.");
            return PreparacionFila.Escrita;
        }

        /// <summary>
        /// Confirmación de efecto de las filas guardadas en el mismo Save de página: se relee la
        /// página y cada fila escrita queda OK si su Rep es el informe de la cola, o en error si no.
        /// Si la relectura falla o la fila no se encuentra, el item queda OK según el acuse del Save,
        /// indicándolo en el mensaje. Cada item cerrado sale de <paramref name="enCurso"/>.
        /// </summary>
        private async Task ConfirmarEscriturasAsync(
            string tab, List<(ColaItem Item, LorneRelWeb.FilaGrid FilaAntes)> escritas, ResultadoOperacion guardado,
            List<ColaItem> enCurso)
        {
            List<LorneRelWeb.FilaGrid> filasAhora;
            try
            {
                filasAhora = await _web.LeerFilasPaginaAsync(tab);
            }
            catch
            {
                filasAhora = new List<LorneRelWeb.FilaGrid>();
            }

            foreach (var (item, _) in escritas)
            {
                var ahora = filasAhora.FirstOrDefault(
                    f => LorneRelWeb.FilaCoincide(f, item.CodTramo, item.CodUnion));
                // Not finding the row after the Save gives OK on trust in the acknowledgement, and
                // the message notes "sin relectura" so this case can be told apart from a verified
                // row.
                if (ahora == null)
                {
                    await FinalizarAsync(item, ok: true,
                        $"subido OK ({guardado.Mensaje}; Save de página con {escritas.Count} fila(s), sin relectura)",
                        guardado.RutaCaptura);
                    enCurso.Remove(item);
                    continue;
                }
                var estadoAhora = await _web.LeerFilaAsync(tab, ahora.Ctl);
                // Only the report code is verified here. The date is logged but not compared.
                if (string.Equals(estadoAhora.RepActual?.Trim(), item.CodInforme.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    await FinalizarAsync(item, ok: true,
                        $"subido OK ({guardado.Mensaje}; verificado en la fila: rep='{estadoAhora.RepActual}', " +
                        $"fecha='{estadoAhora.FechaActual}')",
                        guardado.RutaCaptura);
                }
                else
                {
                    await FinalizarAsync(item, ok: false,
                        $"el Save se confirmó pero la fila no quedó con el informe (rep='{estadoAhora.RepActual}', " +
                        $"fecha='{estadoAhora.FechaActual}'): se reintentará al reautorizar",
                        guardado.RutaCaptura);
                }
                enCurso.Remove(item);
            }
        }

        /// <summary>
        /// True si al item le falta algún dato obligatorio: isométrico, unión, informe o fecha.
        /// </summary>
        private static bool PayloadIncompleto(ColaItem item)
        {
            return string.IsNullOrWhiteSpace(item.CodIsometrico)
                || string.IsNullOrWhiteSpace(item.CodUnion)
                || string.IsNullOrWhiteSpace(item.CodInforme)
                || item.FechaInforme == null;
        }

        private static string Etiqueta(ColaItem item)
        {
            return $"cola{item.IdCola} {item.CodIsometrico} {item.CodTramo}/{item.CodUnion} {item.CodEnd} {item.CodInforme}";
        }

        /// <summary>
        /// Diagnóstico de «weld no encontrada» según la producción registrada de la unión.
        /// </summary>
        private async Task<string> DiagnosticoWeldNoEncontradaAsync(ColaItem item)
        {
            try
            {
                // The flag from ProduccionUnionAsync chooses between two wordings of the likely
                // cause. It does not change the ERROR outcome.
                var (producida, descripcion) = await _cola.ProduccionUnionAsync(item.IdUnion);
                return producida
                    ? "unión posiblemente SIN PRODUCCIÓN EN LORNEREL (" + descripcion + "): subir el " +
                      "fichero de producción a LorneRel primero; si ya está subida, posible re-weld " +
                      "no registrada por el cliente"
                    : "causa probable: unión SIN PRODUCCIÓN en NewDodo (" + descripcion + "); LorneRel " +
                      "no admite ENDs sin producción: registrar producción y subir el fichero antes de reintentar";
            }
            catch (Exception ex)
            {
                // Sin consulta posible, se anuncia el residual sin afirmar la causa.
                _log.Aviso($"cola{item.IdCola}: no se pudo consultar la producción en NewDodo: {ex.Message}");
                return "posible re-weld no registrada por el cliente o producción no subida a LorneRel " +
                    "(no se pudo verificar la producción en NewDodo)";
            }
        }

        /// <summary>
        /// Compara lo que la web tiene en la fila con lo que pide la cola antes de rellenar: si la
        /// web ya tiene exactamente nuestro informe, el item es idempotente; si tiene OTRO distinto,
        /// no se sobrescribe. Una fecha vacía en la web no se interpreta como distinta.
        /// </summary>
        private static IdempotenciaInforme EvaluarIdempotenciaInforme(
            LorneRelWeb.EstadoFila estado, ColaItem item)
        {
            // Any non-blank Rep, even one that belongs to another report, takes the row out of
            // Libre. From then on the item can only be resolved or rejected, never written.
            if (string.IsNullOrWhiteSpace(estado.RepActual))
            {
                return IdempotenciaInforme.Libre;
            }

            // An empty date in the web counts as a match. Only a non-empty date has to equal
            // FormatearFecha of the queue date, ignoring case. Example: Rep equal and date empty
            // gives YaIgual; Rep equal but a different date gives Distinto.
            bool fechaIgualONula = string.IsNullOrWhiteSpace(estado.FechaActual)
                || (item.FechaInforme != null &&
                    string.Equals(estado.FechaActual, LorneRelWeb.FormatearFecha(item.FechaInforme.Value),
                        StringComparison.OrdinalIgnoreCase));

            // RepActual is compared untrimmed against the trimmed queue code. A web value with
            // surrounding spaces therefore counts as Distinto, and the row is rejected rather than
            // overwritten.
            bool repIgual = string.Equals(estado.RepActual, item.CodInforme.Trim(),
                StringComparison.OrdinalIgnoreCase);

            return repIgual && fechaIgualONula
                ? IdempotenciaInforme.YaIgual
                : IdempotenciaInforme.Distinto;
        }

        /// <summary>
        /// Si la fila ya contiene exactamente el informe y la fecha enviados (reintento idempotente),
        /// deja el item resuelto SIN tocar nada y devuelve true; si contiene otro informe, lo
        /// rechaza y devuelve true.
        /// </summary>
        private async Task<bool> FinalizarSiInformeYaEnWebAsync(
            ColaItem item, LorneRelWeb.EstadoFila estado, string hitoCaptura)
        {
            switch (EvaluarIdempotenciaInforme(estado, item))
            {
                case IdempotenciaInforme.YaIgual:
                    string textoIgual =
                        $"ya estaba registrado en LorneRel (idempotente): rep='{estado.RepActual}', " +
                        $"fecha='{estado.FechaActual}'";
                    string? capturaIgual = await _web.CapturarAsync($"cola{item.IdCola}_ya_registrado");
                    await FinalizarAsync(item, ok: true, textoIgual, capturaIgual);
                    return true;
                case IdempotenciaInforme.Distinto:
                    string textoConflicto =
                        $"la web ya tiene un informe DISTINTO: rep='{estado.RepActual}', " +
                        $"fecha='{estado.FechaActual}' (no se toca)";
                    string? capturaConflicto = await _web.CapturarAsync($"cola{item.IdCola}_{hitoCaptura}");
                    await FinalizarAsync(item, ok: false, textoConflicto, capturaConflicto);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Camino sobrescritura: sustituye el informe de una fila que ya tiene uno, solo si la web
        /// muestra exactamente lo autorizado. Deja capturas del antes y del después.
        /// </summary>
        public async Task ProcesarSobrescrituraAsync(SobrescrituraItem so)
        {
            // Cola de sobrescrituras compartida de la pasada.
            _sobre ??= new SobrescrituraCola();

            ColaItem item = so.Item;
            string etiqueta = Etiqueta(item);
            _log.Info($"--- Sobrescribiendo {etiqueta} (dry-run={_dryRun}) ---");
            _log.Info($"{etiqueta}: autorizado por {so.EAutorizar}, motivo «{so.Motivo}». " +
                $"Debe encontrar rep='{so.RepEsperado}'" +
                (string.IsNullOrWhiteSpace(so.FechaEsperada) ? "" : $", fecha='{so.FechaEsperada}'") +
                $" (origen {so.OrigenValor}" +
                (so.FValor == null ? "" : $" del {so.FValor.Value:yyyy-MM-dd HH:mm}") + ").");

            // Unlike ProcesarAsync, this checks the payload with the overwrite queue's claim. The
            // item is closed as RECHAZADA in the authorisation as well as ERROR in the upload
            // queue.
            if (PayloadIncompleto(item))
            {
                if (!_dryRun && !await _sobre.ReclamarAsync(item.IdCola))
                {
                    Omitidos++;
                    _log.Aviso($"{etiqueta}: payload incompleto y ya no está en SOBRESCRIBIR; se omite.");
                    return;
                }
                await CerrarSobrescrituraAsync(so, ok: false, "RECHAZADA",
                    "payload incompleto (cod_isometrico/cod_union/rep_nuevo/fecha_nueva)",
                    capturaAntes: null, capturaDespues: null);
                return;
            }

            // As with normal items, an unsupported END leaves the authorisation unclaimed and
            // untouched.
            if (!RobotConfig.EndATab.TryGetValue(item.CodEnd, out string? tab))
            {
                Omitidos++;
                _log.Aviso($"{etiqueta}: tipo END no soportado: {item.CodEnd}. Se deja la autorización sin tocar.");
                return;
            }

            // En modo real el reclamo va ANTES de tocar la web.
            if (!_dryRun && !await _sobre.ReclamarAsync(item.IdCola))
            {
                Omitidos++;
                _log.Aviso($"{etiqueta}: no se pudo reclamar (ya no está en SOBRESCRIBIR); se omite.");
                return;
            }

            string? capturaAntes = null;
            try
            {
                string? controlFila;
                try
                {
                    controlFila = await _web.AbrirFilaEnProgressAsync(
                        tab, item.CodIsometrico, item.CodTramo, item.CodUnion);
                    if (controlFila == null)
                    {
                        string motivoWeld = "weld no encontrada en LorneRel — " +
                            await DiagnosticoWeldNoEncontradaAsync(item);
                        string? rutaNf = await _web.CapturarAsync($"sobre{so.IdSobre}_weld_no_encontrada");
                        await CerrarSobrescrituraAsync(so, false, "RECHAZADA", motivoWeld, rutaNf, null);
                        return;
                    }

                    // Celda no editable: se espera por si un postback en curso la habilita.
                    var estado = await _web.LeerFilaAsync(tab, controlFila);
                    if (!estado.Editable &&
                        !await _web.EsperarRepEditableAsync(tab, controlFila, 5000))
                    {
                        string motivoRep = LorneRelWeb.MotivoCeldaBloqueada(tab) +
                            " (W.Cat='" + estado.WCat + "')";
                        string? capturaRep = await _web.CapturarAsync($"sobre{so.IdSobre}_celda_bloqueada");
                        await CerrarSobrescrituraAsync(so, false, "RECHAZADA", motivoRep, capturaRep, null);
                        return;
                    }

                    // The state is re-read unconditionally, because the wait may have enabled the
                    // cell and MotivoParaNoSobrescribir must judge what the web shows now.
                    estado = await _web.LeerFilaAsync(tab, controlFila);
                    string? motivoNo = MotivoParaNoSobrescribir(estado, so);
                    if (motivoNo != null)
                    {
                        string? capturaNo = await _web.CapturarAsync($"sobre{so.IdSobre}_no_coincide");
                        await CerrarSobrescrituraAsync(so, false, "RECHAZADA", motivoNo, capturaNo, null);
                        return;
                    }

                    // The "before" capture is taken only after every check has passed, so it shows
                    // exactly the value that is about to be replaced.
                    capturaAntes = await _web.CapturarAsync($"sobre{so.IdSobre}_antes");
                    _log.Info($"{etiqueta}: la web tiene lo autorizado; se sustituye por «{item.CodInforme.Trim()}» " +
                        $"({LorneRelWeb.FormatearFecha(item.FechaInforme!.Value)}). Captura previa: {capturaAntes}");

                    await _web.SobrescribirFilaAsync(
                        tab, controlFila, item.CodInforme.Trim(), item.FechaInforme!.Value);

                    // The dry-run exit comes after the rewrite, so the cell is left modified but
                    // unsaved. The final cleanup deals with the unsaved edit.
                    if (_dryRun)
                    {
                        Omitidos++;
                        _log.Info($"{etiqueta}: [dry-run] fila reescrita SIN guardar. Captura: {capturaAntes}");
                        return;
                    }

                    var guardado = await _web.GuardarProgressAsync($"sobre{so.IdSobre}");
                    if (!guardado.Ok)
                    {
                        await CerrarSobrescrituraAsync(so, false, "RECHAZADA",
                            "sin confirmación de guardado: " + guardado.Mensaje, capturaAntes, guardado.RutaCaptura);
                        return;
                    }

                    // Verificación por relectura de la fila tras el Save.
                    var controlDespues = await _web.AbrirFilaEnProgressAsync(
                        tab, item.CodIsometrico, item.CodTramo, item.CodUnion);
                    // If the row cannot be reopened after the Save, repFinal is empty and the
                    // check below always rejects, even when the Save may have taken effect.
                    string repFinal = controlDespues == null
                        ? "" : (await _web.LeerFilaAsync(tab, controlDespues)).RepActual;
                    string? despues = await _web.CapturarAsync($"sobre{so.IdSobre}_despues");
                    if (!MismoTexto(repFinal, item.CodInforme))
                    {
                        await CerrarSobrescrituraAsync(so, false, "RECHAZADA",
                            $"guardado sin efecto: tras el Save la web sigue mostrando rep='{repFinal}'",
                            capturaAntes, despues);
                        return;
                    }

                    await CerrarSobrescrituraAsync(so, true, "HECHA",
                        $"sobrescrito OK: '{so.RepEsperado}' → '{item.CodInforme.Trim()}' " +
                        $"({guardado.Mensaje})",
                        capturaAntes, despues);
                }
                catch (Exception ex)
                {
                    _log.Error($"{etiqueta}: excepción sobrescribiendo: {ex.Message}");
                    string textoEx = "excepción del robot: " + ex.Message;
                    // capturaAntes is null if the exception happened before the "before" capture,
                    // so the record keeps whatever evidence exists.
                    string? rutaEx = await _web.CapturarAsync($"sobre{so.IdSobre}_excepcion");
                    await CerrarSobrescrituraAsync(so, false, "RECHAZADA", textoEx, capturaAntes, rutaEx);
                }
            }
            finally
            {
                try
                {
                    await _web.PrepararSiguienteItemAsync();
                }
                catch (Exception exLimpieza)
                {
                    _log.Aviso($"{etiqueta}: limpieza post-item: {exLimpieza.Message}");
                }
            }
        }

        // Null si la fila está en condiciones de sobrescribir; si no, la frase que explica el
        // rechazo.
        private static string? MotivoParaNoSobrescribir(LorneRelWeb.EstadoFila estado, SobrescrituraItem so)
        {
            if (string.IsNullOrWhiteSpace(estado.RepActual))
            {
                return "la celda de LorneRel está vacía: no hay nada que sobrescribir, hay que autorizarla por la vía normal de la cola";
            }
            // A '/' in Rep is read as several reports sharing one cell. This check comes before
            // the comparison with RepEsperado, so a cell holding "A/B" is refused even when the
            // authorisation expected exactly "A/B".
            if (estado.RepActual.Contains('/'))
            {
                return $"la celda acumula varios informes ('{estado.RepActual}'): " +
                    "sobrescribirla borraría referencias que no son nuestras, así que no se toca";
            }
            // AccActual is trimmed without a null guard, so this relies on LeerFilaAsync always
            // returning a non-null Acc value.
            if (string.Equals(estado.AccActual.Trim(), "R", StringComparison.OrdinalIgnoreCase))
            {
                return $"la fila está marcada como rechazada en LorneRel (Acc='{estado.AccActual}'): no se sobrescribe un rechazo";
            }
            if (!MismoTexto(estado.RepActual, so.RepEsperado))
            {
                return $"el informe de LorneRel ha cambiado desde que se autorizó: se autorizó sustituir " +
                    $"'{so.RepEsperado}' y ahora hay '{estado.RepActual}' (no se toca)";
            }
            // An empty FechaEsperada skips the date check, so only the report code has to match.
            if (!string.IsNullOrWhiteSpace(so.FechaEsperada) && !MismoTexto(estado.FechaActual, so.FechaEsperada))
            {
                return $"la fecha de LorneRel ha cambiado desde que se autorizó: se autorizó sobre " +
                    $"'{so.FechaEsperada}' y ahora hay '{estado.FechaActual}' (no se toca)";
            }
            return null;
        }

        // Compara textos sin distinguir mayúsculas y normalizando los espacios.
        private static bool MismoTexto(string? a, string? b)
        {
            return string.Equals(Normalizar(a), Normalizar(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string? Normalizar(string? s)
        {
            return string.Join(' ', (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        /// <summary>
        /// Cierre de una sobrescritura: resultado en la cola de subida y estado de la autorización
        /// con las capturas del antes y del después. No reintenta.
        /// </summary>
        private async Task CerrarSobrescrituraAsync(
            SobrescrituraItem so, bool ok, string estadoAutorizacion,
            string mensaje, string? capturaAntes, string? capturaDespues)
        {
            _sobre ??= new SobrescrituraCola();

            // Only the "after" capture is appended to the upload-queue text. The "before" capture
            // goes only to the authorisation record through CerrarAsync.
            string texto = capturaDespues == null
                ? mensaje
                : $"{mensaje} | captura: {capturaDespues}";

            // In dry-run only the counters move, and neither queue is written. This mirrors
            // FinalizarAsync.
            if (_dryRun)
            {
                if (ok) Subidos++; else Errores++;
                _log.Info($"sobre{so.IdSobre}: [dry-run] resultado simulado {estadoAutorizacion}: {texto}");
                return;
            }

            if (ok)
            {
                Subidos++;
                await _cola.MarcarSubidoAsync(so.Item.IdCola, texto);
                _log.Info($"sobre{so.IdSobre}: HECHA — {texto}");
            }
            else
            {
                Errores++;
                await _cola.MarcarErrorAsync(so.Item.IdCola, texto);
                _log.Error($"sobre{so.IdSobre}: {estadoAutorizacion} — {texto}");
            }

            // This is written after the upload-queue mark. If that mark throws, the authorisation
            // is never closed.
            await _sobre.CerrarAsync(so.IdSobre, estadoAutorizacion, texto, capturaAntes, capturaDespues);
        }

        /// <summary>
        /// This is the only place that moves a normal item to SUBIDO or ERROR and increments
        /// Subidos or Errores. In dry-run it just counts and logs.
        /// </summary>
        private async Task FinalizarAsync(ColaItem item, bool ok, string mensaje, string? rutaCaptura)
        {
            string texto = rutaCaptura == null
                ? mensaje
                : $"{mensaje} | captura: {rutaCaptura}";

            if (_dryRun)
            {
                if (ok) Subidos++; else Errores++;
                _log.Info($"cola{item.IdCola}: [dry-run] resultado simulado {(ok ? "SUBIDO" : "ERROR")}: {texto}");
                return;
            }

            if (ok)
            {
                Subidos++;
                await _cola.MarcarSubidoAsync(item.IdCola, texto);
                _log.Info($"cola{item.IdCola}: SUBIDO — {texto}");
            }
            else
            {
                Errores++;
                await _cola.MarcarErrorAsync(item.IdCola, texto);
                _log.Error($"cola{item.IdCola}: ERROR — {texto}");
            }
        }
    }
}
