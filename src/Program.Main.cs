/*
 * Entry point of a console robot that reads a database upload queue and drives a Playwright
 * Chromium session to push authorised rows to a web application. Main first fixes the browsers
 * folder and parses flags. It then runs one exclusive mode: install, update check, smoke, shield
 * test, status, login, or the upload run, which auto-auth also falls through to. Before the upload
 * run and the other modes except install and smoke, it applies updates and makes sure Chromium is
 * installed. The upload run handles each upload identity in turn with its own browser, optional
 * input shield, a once-a-day NDE100 routine and repeated batches. The integer it returns is the
 * process exit code and is also written to the startup state file.
 */
using GarteTo;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Chromium de Playwright fuera del .zip, en un directorio estable que sobrevive
        // a las actualizaciones. Va antes de cualquier uso de Playwright.
        EnsurePlaywrightBrowsersPath();

        // Every boolean flag is matched case-insensitively anywhere in args, so order does not
        // matter and unknown arguments are ignored.
        bool dryRun = args.Contains("--dry-run", StringComparer.OrdinalIgnoreCase);
        bool headless = args.Contains("--headless", StringComparer.OrdinalIgnoreCase);
        bool visibleArg = args.Contains("--visible", StringComparer.OrdinalIgnoreCase);
        string? uiVisibleEnv = Environment.GetEnvironmentVariable("LORNEREL_UI_VISIBLE");
        // The visible-UI switch is on when --visible is passed or when the environment variable is
        // "1" or "true" in any case; any other value, including "yes", leaves it off.
        bool uiVisible = visibleArg
            || string.Equals(uiVisibleEnv, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uiVisibleEnv, "true", StringComparison.OrdinalIgnoreCase);
        string? sinEscudoEnv = Environment.GetEnvironmentVariable("LORNEREL_SIN_ESCUDO");
        // Same pattern as the visible switch: the command-line flag or an environment value of
        // "1"/"true" disables the input shield.
        bool sinEscudo = args.Contains("--sin-escudo", StringComparer.OrdinalIgnoreCase)
            || string.Equals(sinEscudoEnv, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sinEscudoEnv, "true", StringComparison.OrdinalIgnoreCase);

        bool testEscudo = args.Contains("--test-escudo", StringComparer.OrdinalIgnoreCase);
        bool login = args.Contains("--login", StringComparer.OrdinalIgnoreCase);
        bool smoke = args.Contains("--smoke", StringComparer.OrdinalIgnoreCase);
        bool install = args.Contains("--install", StringComparer.OrdinalIgnoreCase);
        bool estado = args.Contains("--estado", StringComparer.OrdinalIgnoreCase);
        // This flag selects auto-auth mode, which authorises pending rows and then continues into
        // the normal upload run below.
        bool auto15 = args.Contains("--auto-auth-y-subir", StringComparer.OrdinalIgnoreCase);
        bool update = args.Contains("--check-update", StringComparer.OrdinalIgnoreCase);
        bool sobrescribir = args.Contains("--sobrescribir", StringComparer.OrdinalIgnoreCase);
        bool unaTanda = args.Contains("--una-tanda", StringComparer.OrdinalIgnoreCase);
        string? skipNde100Env = Environment.GetEnvironmentVariable("LORNEREL_SKIP_NDE100");
        // NDE100 can be skipped by flag or by environment variable; --forzar-nde100 and
        // --solo-nde100 below are command-line only.
        bool skipNde100 = args.Contains("--skip-nde100", StringComparer.OrdinalIgnoreCase)
            || string.Equals(skipNde100Env, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(skipNde100Env, "true", StringComparison.OrdinalIgnoreCase);
        bool forzarNde100Masivo = args.Contains("--forzar-nde100", StringComparer.OrdinalIgnoreCase);
        bool soloNde100 = args.Contains("--solo-nde100", StringComparer.OrdinalIgnoreCase);

        // Default batch size is 5 rows; the two optional values stay null when they are not given.
        int max = 5;
        int? cicloUsuario = null;
        int? soloAsunto = null;
        // The loop stops one short of the end because each option reads the next argument; a
        // trailing "--max" with no value is ignored. With "--max 10" max becomes 10, while "--max
        // 0" or "--max abc" keeps 5, because only positive integers are accepted. If an option
        // repeats, the last valid value wins.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--max", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[i + 1], out int m) && m > 0)
            {
                max = m;
            }
            if (string.Equals(args[i], "--ciclo-usuario", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[i + 1], out int ciclo) && ciclo > 0)
            {
                cicloUsuario = ciclo;
            }
            if (string.Equals(args[i], "--asunto", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[i + 1], out int asunto) && asunto > 0)
            {
                soloAsunto = asunto;
            }
        }

        // --- Modo install: instala Chromium de Playwright y comprueba que chrome.exe existe.
        if (install)
        {
            // The destination is whatever EnsurePlaywrightBrowsersPath left in
            // PLAYWRIGHT_BROWSERS_PATH at the start of Main.
            string destino = PlaywrightBrowsersPath();
            Console.WriteLine($"Instalando Chromium de Playwright en: {destino}");
            // A non-zero exit code from the Playwright installer is returned unchanged as this
            // process's exit code.
            int ins = PlaywrightCliInstall();
            if (ins != 0)
            {
                Console.WriteLine($"Fallo instalando Chromium (exit {ins}). ¿Red/proxy/antivirus?");
                return ins;
            }
            // A zero installer exit is not enough: BrowsersPathOk must also find a real
            // chrome.exe, otherwise the mode fails with exit code 2.
            if (!BrowsersOk())
            {
                Console.WriteLine(
                    $"AVISO CRÍTICO: install exit 0 pero chrome.exe NO está en {destino}." + Environment.NewLine +
                    "Causa habitual: carpeta chromium-* incompleta (INSTALLATION_COMPLETE sin exe) o antivirus." + Environment.NewLine +
                    "Ejecute: repair_lornerel_robot_chromium.cmd"
                );
                return 2;
            }
            Console.WriteLine($"Chromium instalado. Destino: {destino} · chrome.exe OK");
            return 0;
        }

        // --- El resto arranca logger y auto-update.
        string modo = smoke ? "smoke"
            : login ? "login"
            : estado ? "estado"
            : dryRun ? "dryrun"
            : auto15 ? "auto15"
            : update ? "update"
            : "run";
        // The log mode label is picked by a fixed precedence (smoke, login, estado, dry run,
        // auto-auth, update, then run), so with several flags only the first in that order names
        // the log.
        using var log = new RobotLogger(modo);

        log.Info($"GarteTo · log: {log.RutaFichero}");
        log.Info($"Versión local: {RobotUpdater.LeerVersionLocal()}");
        log.Info($"BD cola: {RobotConfig.EtiquetaEntornoBd} · host {RobotConfig.DbHost}");
        log.Info($"Playwright browsers: {PlaywrightBrowsersPath()}{(BrowsersOk() ? " (chrome.exe OK)" : " (chrome.exe AUSENTE)")}");
        if (uiVisible) log.Info("UI visible (demo): Chromium no headless (--visible / LORNEREL_UI_VISIBLE)");
        // The startup state file is set to "running" before any check can fail; each later exit
        // path overwrites it with its own state and code.
        ArranqueEstado.Escribir("running", 0, "Robot arrancado", log.RutaFichero);

        // --check-update solo comprueba; el resto de modos (salvo smoke) comprueba y
        // aplica la actualización al empezar.
        if (update)
        {
            // In check-only mode the exit code is 10 when a relaunch was scheduled, 1 when an
            // update exists but was not applied, and 0 otherwise.
            var check = await RobotUpdater.ComprobarYActualizarAsync(log, args, soloComprobar: true);
            log.Info(check.Mensaje);
            return check.RelaunchScheduled ? 10
                : (check.UpdateAvailable && !check.Applied) ? 1 : 0;
        }
        // Every mode that reaches this point except smoke checks for updates and applies them;
        // exit code 10 ends this run so the scheduled relaunch can take over.
        if (!smoke && !install)
        {
            var check = await RobotUpdater.ComprobarYActualizarAsync(log, args, soloComprobar: false);
            if (check.RelaunchScheduled) return 10;
        }

        // Sin Chromium bundled: el .zip va ligero y el robot lo instala al arrancar si falta.
        if (!TryAutoInstallBrowsers(log, forzarInstall: false))
        {
            // This runs before any browser mode, so smoke, status, login and upload all stop with
            // exit code 2 when Chromium is missing and cannot be installed.
            string falta = FaltaChromiumMensajeAutoInstalFallo();
            log.Error(falta);
            ArranqueEstado.Escribir("falta_chromium", 2, falta, log.RutaFichero);
            return 2;
        }

        // --- Modo smoke: simulación offline sobre la carpeta indicada (o la de por defecto).
        if (smoke)
        {
            string dirFixtures = SmokeOffline.DirFixturesPorDefecto;
            // The fixtures folder is the argument right after --smoke, unless it starts with "--";
            // "--smoke --max 3" therefore keeps the default folder.
            int j = Array.FindIndex(args, a => string.Equals(a, "--smoke", StringComparison.OrdinalIgnoreCase));
            if (j >= 0 && j + 1 < args.Length && !args[j + 1].StartsWith("--")) dirFixtures = args[j + 1];
            return await SmokeOffline.EjecutarAsync(log, dirFixtures);
        }

        // --- Modo test-escudo: abre una página local en un Chromium visible, bloquea la
        // ventana y comprueba que el robot sigue escribiendo y clicando por DevTools.
        if (testEscudo)
        {
            // The test page is written to the temp folder on every run and contains a text box, a
            // button that writes "CLIC OK" into the result heading, and that heading.
            string pagina = Path.Combine(Path.GetTempPath(), "lornerel_test_escudo.html");
            File.WriteAllText(pagina,
                "<html><head><meta charset='utf-8'><title>Prueba escudo</title></head>" +
                "<body style='font:16px Segoe UI;padding:24px'>" +
                "<h2>Prueba del escudo de interacción</h2>" +
                "<p>Con el escudo activo intenta escribir o clicar aquí: el sistema debe ignorarte.</p>" +
                "<input id='txt' style='font-size:18px;width:320px'><br><br>" +
                "<button id='btn' style='font-size:18px' onclick=\"document.getElementById('res').textContent='CLIC OK'\">Pulsar</button>" +
                "<h3 id='res'>sin clic</h3></body></html>");

            // The shield test always uses a visible window, because the shield has nothing to lock
            // in headless mode.
            await using var web = new LorneRelWeb(log);
            await web.InicializarAsync(headless: false);
            await web.Page.GotoAsync(new Uri(pagina).AbsoluteUri);
            await Task.Delay(1500);
            log.Info($"Título de la página: «{await web.Page.TitleAsync()}»");

            // The shield is created active; EstaBloqueando reports whether it actually found and
            // locked the window after the wait.
            using var escudo = EscudoInteraccion.Crear(log, activar: true);
            await Task.Delay(3000); // tiempo real para que el robot bloquee de verdad
            bool localizada = escudo.EstaBloqueando();
            log.Info(localizada
                ? "Ventana localizada y BLOQUEADA al teclado/ratón del usuario."
                : "AVISO: no se ha podido bloquear la ventana (¿título sin marcar?).");

            // Fill and Click go through the browser's DevTools protocol instead of OS keyboard and
            // mouse events, which is why they should still work while the window is locked.
            await web.Page.FillAsync("#txt", "escrito por el robot");          // por CDP: no usa el teclado
            await web.Page.ClickAsync("#btn");                                  // y tampoco el ratón
            string verTexto = await web.Page.InputValueAsync("#txt");
            string verClic = await web.Page.InnerTextAsync("#res");

            // The test passes only if the text box holds exactly the filled string and the result
            // heading contains "CLIC OK".
            bool interactua = verTexto == "escrito por el robot" && verClic.Contains("CLIC OK");
            log.Info(interactua
                ? "El robot SÍ escribe y clica con la ventana bloqueada (entrada por DevTools)."
                : $"FALLO: el robot no ha podido interactuar (texto='{verTexto}', clic='{verClic}').");

            // The 30-second pause leaves time for a person to confirm by hand that the window
            // ignores them before the shield is released.
            log.Info("30 s para que compruebes a mano que la ventana no responde…");
            await Task.Delay(30_000);
            escudo.Liberar();
            log.Info("Escudo liberado: la ventana vuelve a responder. Cerrando en 10 s…");
            await Task.Delay(10_000);
            // The exit code is 0 only when the window was locked and the robot could still
            // interact, and 1 otherwise.
            bool ok = localizada && interactua;
            ArranqueEstado.Escribir(ok ? "ok" : "error", ok ? 0 : 1, ok ? "Escudo verificado" : "Escudo NO verificado", log.RutaFichero);
            return ok ? 0 : 1;
        }

        // --- Modo estado: resumen de la cola y estado de la sesión web.
        if (estado)
        {
            // Status mode reports on two independent things: the queue, whose read errors are only
            // logged, and the web session, which decides the exit code.
            var cola = new ColaSubida();
            var soportados = RobotConfig.EndATab.Keys.ToArray();

            // Primero el recuento por estado y luego los AUTORIZADOS por tipo END.
            try
            {
                log.Info($"=============== COLA DodoM_lornerel_cola_subida ({RobotConfig.EtiquetaEntornoBd}) ===============");
                var porEstado = await cola.ResumenEstadosAsync();
                if (porEstado.Count == 0) log.Info("  (cola vacía)");
                foreach (var (estadoCola, n) in porEstado)
                    log.Info($"  {estadoCola,-10} : {n}");

                var autorizados = await cola.ResumenAutorizadosPorEndAsync();
                if (autorizados.Count > 0)
                {
                    log.Info("  AUTORIZADO por tipo END:");
                    foreach (var (end, n) in autorizados)
                    {
                        // Each END type with authorised rows is flagged as supported when it
                        // appears in the EndATab map, which also gives its tab; any other type
                        // gets the reason from MotivoNoSoportado.
                        string bandera = RobotConfig.EndATab.TryGetValue(end, out var tab)
                            ? $"soportado -> pestaña {tab}"
                            : $"NO soportado: {RobotConfig.MotivoNoSoportado(end)}";
                        log.Info($"    {end,-10} : {n,5}  ({bandera})");
                    }
                }
                log.Info($"  Tipos soportados por el robot: {string.Join(", ", soportados)}");
            }
            catch (Exception ex)
            {
                log.Error($"No se pudo leer la cola ({RobotConfig.EtiquetaEntornoBd}): {ex.Message}");
            }

            // --ciclo-usuario picks which identity's browser profile to check; without it, a null
            // profile id is passed.
            int authEstado = cicloUsuario ?? 0;
            log.Info("=============== SESIÓN WEB LORNEREL ===============");
            await using var web = new LorneRelWeb(log);
            // Browser start failures end status mode with exit code 2, split into missing Chromium
            // and any other launch error.
            try { await InicializarConReinstallAsync(web, headless: true, authEstado > 0 ? authEstado : null, log); }
            catch (Exception exNav)
            {
                if (EsErrorFaltaChromium(exNav))
                {
                    log.Error(FaltaChromiumMensaje(exNav));
                    ArranqueEstado.Escribir("falta_chromium", 2, FaltaChromiumMensaje(exNav), log.RutaFichero);
                    return 2;
                }
                log.Error($"No se pudo iniciar el navegador: {exNav.Message} (¿falta --install?)");
                ArranqueEstado.Escribir("error_navegador", 2, $"No se pudo iniciar el navegador: {exNav.Message}", log.RutaFichero);
                return 2;
            }
            // Confirming the project is only tried on a live session, and a failure there is a
            // warning that does not change the result.
            bool viva = await web.SesionValidaAsync();
            if (viva)
            {
                try { await web.AsegurarDentroDelProyectoAsync(); }
                catch (Exception ex) { log.Aviso($"Sesión viva pero no se pudo confirmar el proyecto: {ex.Message}"); }
            }
            string? usuario = viva ? await web.LeerUsuarioConectadoAsync() : null;
            await web.CapturarAsync("estado_sesion");
            if (viva)
            {
                log.Info($"SESIÓN: VIVA{(usuario == null ? "" : $" (usuario {usuario})")}");
                return 0;
            }
            log.Aviso("SESIÓN: CADUCADA — ejecuta --login (necesitarás el código del móvil).");
            // Exit code 5 means the session has expired and needs an interactive --login.
            return 5;
        }

        // The queue accessor and the supported END codes are shared by the local reader below and
        // by the upload run.
        var colaSubida = new ColaSubida();
        var codEndsSoportados = RobotConfig.EndATab.Keys.ToArray();

        // Filas AUTORIZADAS de una identidad de subida (0 = filas sin identidad asignada).
        async Task<List<ColaItem>> LeerAutorizadosUnaIdentidadAsync(int authId)
        {
            // A positive authId is passed to the query as its identity filter, while 0 queries
            // without one; the --asunto value, if any, narrows both.
            List<ColaItem> leidos = authId > 0
                ? await colaSubida.LeerAutorizadosAsync(max, codEndsSoportados, authId, soloAsunto)
                : await colaSubida.LeerAutorizadosAsync(max, codEndsSoportados, null, soloAsunto);
            // The result is filtered again here: a positive id keeps only its own rows, and 0
            // keeps only rows with a null or zero AuthUploadId, capped at max.
            return authId > 0
                ? leidos.Where(i => (i.AuthUploadId ?? 0) == authId).ToList()
                : leidos.Where(i => (i.AuthUploadId ?? 0) == 0).Take(max).ToList();
        }

        // --- Modo auto-auth: pasa a AUTORIZADO los PENDIENTES de los usuarios con
        // auto-autorización y sigue con la subida normal.
        if (auto15)
        {
            try
            {
                // The cut-off date is formatted as yyyy-MM-dd only for the log line; the actual
                // filtering happens in AutoAutorizarPendientesUsuarioAsync.
                string corteFecha = RobotConfig.AutoAuthFechaCorteExclusiva.ToString("yyyy-MM-dd");
                log.Info($"Auto-auth: solo informes con DATE(f_crear) > {corteFecha} (anteriores = autorización manual).");

                // Se autoriza por usuario autorizador (e_autorizar).
                List<int> usuarios;
                // --ciclo-usuario limits auto-authorisation to that single user instead of every
                // user listed in the database.
                if (cicloUsuario is > 0)
                {
                    // Con --ciclo-usuario se acota a un usuario concreto.
                    usuarios = new List<int> { cicloUsuario.Value };
                }
                else
                {
                    usuarios = await CredencialesBd.ListarUsuariosAutoAuthAsync();
                }
                // With no eligible users the run ends with exit code 0 and does not go on to the
                // upload run.
                if (usuarios.Count == 0)
                {
                    log.Aviso("Ningún usuario con auto_autorizar_15min=1 (y activo). Nada que hacer.");
                    ArranqueEstado.Escribir("sin_auto_auth", 0,
                        "Ningún usuario con auto_autorizar_15min activo. Nada que hacer.", log.RutaFichero);
                    return 0;
                }
                foreach (int u in usuarios)
                {
                    // Each user's pending rows are switched to authorised in their own call; the
                    // first exception stops the loop and ends the run with exit code 4.
                    int filas = await colaSubida.AutoAutorizarPendientesUsuarioAsync(u);
                    log.Info(
                        $"Auto-auth usuario {u}: {filas} PENDIENTE→AUTORIZADO (e_autorizar={u}, corte DATE(f_crear)>{corteFecha})");
                }
            }
            catch (Exception ex)
            {
                log.Error($"Auto-auth falló: {ex.Message}");
                return 4;
            }
        }

        // --- Modo login: login asistido con el perfil persistente de la identidad.
        if (login)
        {
            // Without --ciclo-usuario the login uses identity 0, which only ever gets local
            // credentials.
            int authLogin = cicloUsuario ?? 0;

            CredencialWeb? credsLogin = null;
            if (authLogin > 0)
            {
                // Credenciales por usuario, de la BD.
                credsLogin = await CredencialesBd.LeerPorEmpleadoAsync(authLogin);
            }
            // Database credentials take priority; local credentials are the fallback, and when
            // both are missing the login is still attempted by hand.
            credsLogin ??= CredencialesLocales.LeerEntrada(RobotConfig.CredencialWebKey);
            if (credsLogin == null)
                log.Aviso("Sin credenciales BD ni lornerel.web: login 100% manual.");

            await using var web = new LorneRelWeb(log);
            // Login always opens a visible window so the user can complete the phone code step.
            try { await InicializarConReinstallAsync(web, headless: false, authLogin > 0 ? authLogin : null, log); }
            catch (Exception exBrowsers)
            {
                if (EsErrorFaltaChromium(exBrowsers))
                {
                    log.Error(FaltaChromiumMensaje(exBrowsers));
                    ArranqueEstado.Escribir("falta_chromium", 2, FaltaChromiumMensaje(exBrowsers), log.RutaFichero);
                    return 2;
                }
                log.Error($"No se pudo iniciar el navegador: {exBrowsers.Message}");
                ArranqueEstado.Escribir("error_navegador", 2, $"No se pudo iniciar el navegador: {exBrowsers.Message}", log.RutaFichero);
                return 2;
            }
            // Exit code 0 means the login finished and the persistent profile now holds the
            // session; 3 means it did not finish.
            bool ok = await web.LoginAsistidoAsync(credsLogin, authLogin, navegarDeNuevo: true);
            if (ok)
            {
                await web.CapturarAsync("login_completado");
                log.Info($"Login OK. Perfil: {web.PerfilPath}");
                return 0;
            }
            log.Error("Login asistido NO completado.");
            return 3;
        }

        // ----- TANDA DE SUBIDA -----------------------------------------------------

        // --- Modo sobrescribir: solo las filas con sobrescritura autorizada en NewDodo.
        var sobrescritura = sobrescribir ? new SobrescrituraCola() : null;
        // In overwrite mode this list is the whole work set and is later split by EAutorizar;
        // otherwise it stays empty.
        var itemsSobrescribir = new List<SobrescrituraItem>();

        // Identidades (auth_id) a procesar, en orden.
        List<int> tandasAuth;
        // Every database read that decides which identities to process sits in this try, so any
        // failure ends the run with exit code 4.
        try
        {
            if (sobrescribir)
            {
                // Overdue overwrite authorisations are expired before reading, so only rows still
                // within their time window are picked up.
                int vencidas = await sobrescritura!.CaducarVencidasAsync();
                if (vencidas > 0)
                    log.Aviso($"{vencidas} autorización(es) de sobrescritura caducadas sin ejecutarse: " +
                              "su fila vuelve a ERROR y hay que autorizarla de nuevo.");
                // Overwrite mode reads at most max rows and ends with exit code 6 when none are
                // authorised.
                itemsSobrescribir = await sobrescritura.LeerAutorizadasAsync(max, codEndsSoportados, soloAsunto);
                if (itemsSobrescribir.Count == 0)
                {
                    log.Aviso("0 sobrescrituras autorizadas en plazo. Autorícelas en NewDodo desde la cola de subida.");
                    ArranqueEstado.Escribir("sin_autorizados", 6,
                        $"0 sobrescrituras autorizadas en {RobotConfig.EtiquetaEntornoBd}.", log.RutaFichero);
                    return 6;
                }
                log.Aviso("================================================================");
                log.Aviso($"MODO SOBRESCRITURA · {itemsSobrescribir.Count} fila(s) autorizadas.");
                log.Aviso("El robot va a PISAR datos que LorneRel ya tiene, uno a uno, solo donde la web");
                log.Aviso("siga teniendo exactamente el valor autorizado. Acc no se toca en ningún caso.");
                log.Aviso("================================================================");

                // Overwrite identities come from the rows' EAutorizar values, de-duplicated and
                // sorted, unless --ciclo-usuario forces a single identity.
                tandasAuth = cicloUsuario is > 0
                    ? new List<int> { cicloUsuario.Value }
                    : itemsSobrescribir.Select(s => s.EAutorizar).Distinct().OrderBy(x => x).ToList();
            }
            else if (cicloUsuario is > 0)
            {
                tandasAuth = new List<int> { cicloUsuario.Value };
            }
            else
            {
                // In normal mode the list of identities comes from the queue, narrowed by the
                // supported END codes and --asunto.
                tandasAuth = await colaSubida.ListarIdentidadesUploadAutorizadasAsync(codEndsSoportados, soloAsunto);
            }
            if (soloAsunto is > 0)
                log.Info($"Alcance: solo la cola del asunto {soloAsunto.Value}.");
            if (cicloUsuario is > 0)
                log.Info($"Alcance: solo las filas de la identidad de subida {cicloUsuario.Value}.");

            if (tandasAuth.Count == 0)
            {
                // When no identity is listed, a read without an identity filter tells apart an
                // empty queue from authorised rows that simply have no identity.
                var autorizados0 = await colaSubida.LeerAutorizadosAsync(max, codEndsSoportados, null, soloAsunto);
                if (autorizados0.Count == 0)
                {
                    // --solo-nde100 no depende de la cola: basta una identidad para abrir sesión.
                    if (soloNde100)
                    {
                        // --solo-nde100 only needs some identity to open a session, so the forced
                        // user or identity 0 is used even with an empty queue.
                        tandasAuth = cicloUsuario is > 0
                            ? new List<int> { cicloUsuario.Value }
                            : new List<int> { 0 };
                        log.Info($"--solo-nde100: sin AUTORIZADOS; se usa identidad {tandasAuth[0]} solo para abrir sesión y activar NDE100.");
                    }
                    else
                    {
                        log.Aviso("0 items AUTORIZADOS procesables. Autoriza en NewDodo o usa --auto-auth-y-subir.");
                        ArranqueEstado.Escribir("sin_autorizados", 6,
                            $"0 items AUTORIZADOS en {RobotConfig.EtiquetaEntornoBd}. En NewDodo: filtre cola por AUTORIZADO (o autorice PENDIENTE) y compruebe el entorno PRE/PRO.", log.RutaFichero);
                        return 6;
                    }
                }
                else
                {
                    // Authorised rows without an identity are processed as identity 0, which uses
                    // local credentials and the default profile.
                    tandasAuth = new List<int> { 0 };
                }
            }
        }
        catch (Exception ex)
        {
            log.Error($"No se pudo leer la cola ({RobotConfig.EtiquetaEntornoBd}): {ex.Message}");
            ArranqueEstado.Escribir("error_bd", 4,
                $"No se pudo leer la cola ({RobotConfig.EtiquetaEntornoBd}): {ex.Message}", log.RutaFichero);
            return 4;
        }

        // These totals add up across all identities and decide the final exit code.
        int totalSubidos = 0;
        int totalErrores = 0;
        int totalOmitidos = 0;
        bool algunaSinCredenciales = false;
        // This holds the result of the most recent NDE100 run; it stays false when the routine was
        // skipped or failed.
        bool ndeMasivoOk = false;

        // Each identity gets its own browser instance and profile, released at the end of the
        // iteration by await using, including on continue.
        foreach (var authId in tandasAuth)
        {
            var soloEstos = new List<SobrescrituraItem>();
            List<ColaItem> items;
            if (sobrescribir)
            {
                // In overwrite mode an identity of 0 collects every row whose EAutorizar is zero
                // or negative.
                soloEstos = authId > 0
                    ? itemsSobrescribir.Where(s => s.EAutorizar == authId).ToList()
                    : itemsSobrescribir.Where(s => s.EAutorizar <= 0).ToList();
                items = soloEstos.Select(s => s.Item).ToList();
            }
            else
            {
                items = await LeerAutorizadosUnaIdentidadAsync(authId);
            }
            // An identity with no rows is skipped, except under --solo-nde100, where the session
            // is still opened to run NDE100.
            if (items.Count == 0 && !soloNde100)
            {
                log.Info($"Identidad {authId}: 0 items; se omite.");
                continue;
            }
            if (items.Count == 0 && soloNde100)
                log.Info($"Identidad {authId}: --solo-nde100 sin items de cola; solo rutina NDE100.");

            log.Info($"----- Identidad upload {authId} · {items.Count} item(s)"
                + (sobrescribir ? "" : $" en la tanda 1 (--max {max})")
                + $" · perfil {RobotConfig.DirPerfilUsuario(authId > 0 ? authId : 0)} -----");

            // Credenciales de esta identidad desde la BD; si no hay, las locales.
            CredencialWeb? credsIdentidad = null;
            // Credentials are read the same way as in login mode: from the database for positive
            // ids, and otherwise from the local file.
            if (authId > 0)
                credsIdentidad = await CredencialesBd.LeerPorEmpleadoAsync(authId);
            credsIdentidad ??= CredencialesLocales.LeerEntrada(RobotConfig.CredencialWebKey);
            // Credentials count as usable only when both username and password are non-blank; a
            // record with an empty password falls back to the live-session-only path below.
            bool credencialesUsables = credsIdentidad != null
                && !string.IsNullOrWhiteSpace(credsIdentidad.Username)
                && !string.IsNullOrWhiteSpace(credsIdentidad.Password);
            if (!credencialesUsables)
                log.Aviso($"Sin credenciales usables para auth_id={authId} en {RobotConfig.EtiquetaEntornoBd} " +
                          "(¿guardadas en otro entorno PRE/PRO? ¿lornerel.crypto distinto?).");

            // The browser is created per identity so each one logs in with its own persistent
            // profile.
            await using var web = new LorneRelWeb(log);

            // --- Sesión: en headless o sin credenciales usables solo sirve una sesión viva;
            // con credenciales se entra con el flujo de login y MFA asistido.
            bool listoParaCola = false;
            // Visible UI takes precedence over --headless: passing both runs with a window.
            bool headlessEfectivo = headless && !uiVisible;
            try
            {
                // Passing null for identity 0 makes the browser use the default profile.
                await InicializarConReinstallAsync(web, headlessEfectivo, authId > 0 ? authId : null, log);
                if (headlessEfectivo)
                {
                    // Headless mode cannot complete the phone code step, so only an already valid
                    // session lets the identity go on; otherwise its rows count as skipped and the
                    // queue is left as it is.
                    bool viva = await web.SesionValidaAsync();
                    if (viva) { listoParaCola = true; }
                    else
                    {
                        log.Error($"Sin sesión (identidad {authId}) y --headless: no MFA posible. Cola sin tocar para este lote.");
                        totalOmitidos += items.Count;
                        continue;
                    }
                }
                else if (!credencialesUsables)
                {
                    // Without usable credentials, a valid saved session is still enough; otherwise
                    // the MFA state and startup state are set to the missing-credentials error and
                    // the identity is skipped.
                    bool viva = await web.SesionValidaAsync();
                    if (viva) { listoParaCola = true; }
                    else
                    {
                        string aviso =
                            $"Sin credenciales LorneRel para identidad {authId} ({RobotConfig.EtiquetaEntornoBd}). " +
                            "En NewDodo (mismo entorno PRE/PRO): Credenciales LorneRel… → guardar email/password. " +
                            "Si la password aparece «no descifrable», revise lornerel.crypto en credentials.local.json.";
                        log.Error(aviso);
                        MfaEstado.EscribirError(authId, "Sin credenciales LorneRel");
                        ArranqueEstado.Escribir("sin_credenciales", 7, aviso, log.RutaFichero);
                        algunaSinCredenciales = true;
                        totalOmitidos += items.Count;
                        continue;
                    }
                }
                else
                {
                    log.Aviso($"Asegurar sesión identidad {authId}: un solo flujo Entra/MFA (sin 2ª solicitud)…");
                    // With credentials and a window, AsegurarSesionAsync reuses a live session or
                    // runs a single login and MFA flow; a failure counts the identity's rows as
                    // skipped.
                    if (!await web.AsegurarSesionAsync(credsIdentidad!, authId))
                    {
                        log.Error($"Login no completado (identidad {authId}). Lote sin tocar.");
                        totalOmitidos += items.Count;
                        continue;
                    }
                    listoParaCola = true;
                }

                log.Info($"Sesión OK identidad {authId}: mismo Chromium (headless={web.EsHeadless}) " +
                         $"para los {items.Count} item(s).");

                // Both the NDE100 routine and the queue assume the page is already inside the
                // project; a failure to enter it is handled below like any other browser failure.
                await web.AsegurarDentroDelProyectoAsync();
            }
            catch (Exception exNav)
            {
                // A missing Chromium ends the whole run with exit code 2, since no later identity
                // could launch either.
                if (EsErrorFaltaChromium(exNav))
                {
                    log.Error(FaltaChromiumMensaje(exNav));
                    ArranqueEstado.Escribir("falta_chromium", 2, FaltaChromiumMensaje(exNav), log.RutaFichero);
                    return 2;
                }
                log.Error($"Navegador identidad {authId}: {exNav.Message}");
                // Any other browser or navigation failure counts this identity's rows as errors,
                // clears the MFA state, and moves to the next identity.
                totalErrores += items.Count;
                MfaEstado.Limpiar();
                continue;
            }

            // When this point is reached after the try, the session has been set up and the page
            // is inside the project.
            if (!listoParaCola)
                continue;

            // --- El bloqueo solo tiene sentido con ventana: en headless (o con --sin-escudo)
            // el escudo se crea sin activar.
            using (var escudo = EscudoInteraccion.Crear(log,
                activar: !web.EsHeadless && !sinEscudo))
            {
                // --- Rutina NDE100 masivo, una vez al día salvo --forzar-nde100.
                if (skipNde100 || !ShouldRunNde100Masivo(forzarNde100Masivo, log))
                {
                    // The routine runs when it is not skipped and ShouldRunNde100Masivo allows it,
                    // meaning no marker for today exists or --forzar-nde100 was given.
                    if (skipNde100)
                        log.Info("NDE100 masivo omitido (--skip-nde100 / LORNEREL_SKIP_NDE100).");
                }
                else
                {
                    log.Info("----- Rutina NDE100 masivo (Search sin filtros; no marcar filas azules) -----");
                    try
                    {
                        // In dry run the routine is called with dryRun set, and the daily marker
                        // is not written, so a real run later the same day still does the work.
                        var rutinaNde = await web.ActivarNde100MasivoPendientesAsync(dryRun: dryRun);
                        ndeMasivoOk = rutinaNde.Ok;
                        if (rutinaNde.Ok)
                        {
                            log.Info(rutinaNde.Mensaje);
                            // The marker is written only after a successful non-dry run; a failed
                            // routine leaves it unset so the next run tries again.
                            if (!dryRun) MarkNde100MasivoHoy();
                        }
                        else
                            log.Aviso($"{rutinaNde.Mensaje} (no se marca como hecho hoy; se reintentará).");
                        if (rutinaNde.RutaCaptura != null)
                            log.Info($"NDE100 masivo · captura: {rutinaNde.RutaCaptura}");
                    }
                    catch (Exception exNde)
                    {
                        // An exception from the routine is only a warning, and the upload queue is
                        // still processed.
                        log.Aviso($"NDE100 masivo falló (se continúa con la cola): {exNde.Message}");
                    }
                }

                // Under --solo-nde100, break leaves the identity loop entirely, so only the first
                // identity that gets a session runs the routine and no queue rows are processed.
                if (soloNde100)
                {
                    log.Info("--solo-nde100: no se procesa la cola de subida.");
                    break;
                }

                // One processor is used per identity and keeps counts across all of that
                // identity's batches, added to the totals once the loop ends.
                var proc = new Procesador(log, colaSubida, web, dryRun: dryRun);
                if (sobrescribir)
                {
                    // En modo sobrescritura se procesa el lote autorizado tal cual, sin tandas.
                    foreach (var item in soloEstos)
                        await proc.ProcesarSobrescrituraAsync(item);
                }
                else
                {
                    var loteActual = items;
                    // Tandas de --max filas hasta vaciar la cola de la identidad, cortando si se
                    // repite la misma tanda o se llega al tope.
                    int numeroTanda = 1;
                    // Batches repeat until the queue is empty, a re-read returns the same row ids,
                    // or 500 batches have run; each re-read picks up rows still authorised after
                    // the previous batch.
                    while (true)
                    {
                        await proc.ProcesarLoteAsync(loteActual);
                        if (unaTanda)
                        {
                            // --una-tanda processes one batch only and then re-reads just to
                            // report how many authorised rows are left; that count is limited by
                            // what the reader returns, hence the "at least".
                            int pendientes = (await LeerAutorizadosUnaIdentidadAsync(authId)).Count;
                            if (pendientes > 0)
                                log.Aviso($"--una-tanda: quedan al menos {pendientes} fila(s) AUTORIZADAS de la " +
                                          $"identidad {authId} sin subir. Vuelva a lanzar el robot.");
                            break;
                        }
                        // Dry run leaves the queue unchanged, so a second read would return the
                        // same rows and only one batch is run.
                        if (dryRun)
                        {
                            log.Info("[dry-run] no se toca la cola, así que no hay más tandas: la siguiente " +
                                     "leería exactamente las mismas filas.");
                            break;
                        }

                        var siguiente = await LeerAutorizadosUnaIdentidadAsync(authId);
                        if (siguiente.Count == 0) { log.Info($"Identidad {authId}: cola vacía tras {numeroTanda} tanda(s)."); break; }
                        // Processed rows leave the authorised set, so identical ids mean nothing
                        // was resolved; stopping here avoids an endless loop on rows that keep
                        // failing.
                        if (MismoConjuntoDeItems(loteActual, siguiente))
                        {
                            log.Aviso($"Identidad {authId}: la tanda {numeroTanda} ha devuelto las mismas {siguiente.Count} fila(s) sin resolver; se corta para no repetir en bucle."); break;
                        }
                        // The cap is 500 batches; the logged row figure is numeroTanda × max, so
                        // with max 5 the message reports 2500 rows.
                        if (numeroTanda >= 500)
                        {
                            log.Aviso($"Identidad {authId}: alcanzado el tope de 500 " +
                                      $"tandas ({numeroTanda * max} filas). Quedan {siguiente.Count} o más por subir; " +
                                      "vuelva a lanzar el robot.");
                            break;
                        }
                        numeroTanda++;
                        loteActual = siguiente;
                        log.Info($"----- Identidad upload {authId} · tanda {numeroTanda} · {loteActual.Count} item(s) -----");
                    }
                }

                totalSubidos += proc.Subidos;
                totalErrores += proc.Errores;
                totalOmitidos += proc.Omitidos;
            }
            // The MFA state is cleared after each identity whatever its outcome, and once more
            // after the summary.
            MfaEstado.Limpiar();
        }

        log.Info("==================== RESUMEN ====================");
        log.Info($"  {(dryRun ? "[DRY-RUN] OK" : "SUBIDOS")}: {totalSubidos}");
        log.Info($"  ERRORES: {totalErrores}");
        log.Info($"  Omitidos: {totalOmitidos}");
        // The NDE100 line appears only when that routine was requested alone or succeeded at least
        // once.
        if (soloNde100 || ndeMasivoOk) log.Info($"  NDE100 masivo: {(ndeMasivoOk ? "OK" : "fallo/omitido")}");
        log.Info($"  Capturas: {RobotConfig.DirCapturas}");
        MfaEstado.Limpiar();

        // In --solo-nde100 runs the exit code depends only on the routine: 0 on success and 1 on
        // failure or when it was skipped.
        if (soloNde100)
        {
            int exitNde = ndeMasivoOk ? 0 : 1;
            ArranqueEstado.Escribir(
                ndeMasivoOk ? "ok" : "error_nde100",
                exitNde,
                ndeMasivoOk ? "Fin OK · rutina NDE100 masivo" : "Fin con error · rutina NDE100 masivo",
                log.RutaFichero);
            return exitNde;
        }

        // All three totals at zero means every identity was skipped for having no rows, so the run
        // reports exit code 6 as an empty queue.
        if (totalSubidos == 0 && totalErrores == 0 && totalOmitidos == 0)
        {
            string vacio = $"0 items AUTORIZADOS procesables en {RobotConfig.EtiquetaEntornoBd}" +
                (cicloUsuario is > 0 ? $" (usuario {cicloUsuario.Value})" : "") +
                ". Autorice en NewDodo o revise PRE/PRO.";
            ArranqueEstado.Escribir("sin_autorizados", 6, vacio, log.RutaFichero);
            return 6;
        }

        // Exit code 7 is returned only when an identity had no credentials and nothing was
        // uploaded; the startup state already holds the message written for that identity.
        if (algunaSinCredenciales && totalSubidos == 0)
            return 7;

        // Otherwise any error gives exit code 1, and skipped rows alone still give 0.
        int exit = totalErrores > 0 ? 1 : 0;
        ArranqueEstado.Escribir(
            exit == 0 ? "ok" : "errores",
            exit,
            exit == 0
                ? $"Fin OK · subidos={totalSubidos} omitidos={totalOmitidos}"
                : $"Fin con errores · subidos={totalSubidos} errores={totalErrores} omitidos={totalOmitidos}",
            log.RutaFichero);
        return exit;
    }

    /// <summary>
    /// Compares two batches by their queue ids, ignoring order. For example, ids {1,2,3} and
    /// {3,1,2} match. Duplicate ids collapse in the sets, so {1,1,2} and {1,2,2} also match,
    /// because both counts are 3 and both sets are {1,2}.
    /// </summary>
    internal static bool MismoConjuntoDeItems(
        IReadOnlyCollection<ColaItem> uno,
        IReadOnlyCollection<ColaItem> otro)
    {
        if (uno.Count != otro.Count) return false;
        var ids = uno.Select(i => i.IdCola).ToHashSet();
        return ids.SetEquals(otro.Select(i => i.IdCola));
    }

    /// <summary>
    /// Reads the browsers folder from PLAYWRIGHT_BROWSERS_PATH, and falls back to ms-playwright
    /// under the robot root when the variable is unset.
    /// </summary>
    internal static string PlaywrightBrowsersPath()
    {
        return Environment.GetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH")
            ?? Path.Combine(RobotConfig.DirRaiz, "ms-playwright");
    }

    /// <summary>
    /// Chromium fuera del .zip (ruta estable tras auto-update).
    /// Prioridad:
    ///  1) LORNEREL_PLAYWRIGHT_BROWSERS.
    ///  2) PLAYWRIGHT_BROWSERS_PATH ya definido en el entorno.
    ///  3) Si ya hay chrome.exe en ms-playwright bajo la raíz del robot, usarlo.
    ///  4) Si hay chrome.exe en la ruta por defecto de Playwright (LOCALAPPDATA), usarla.
    ///  5) Si no hay nada: crear la ruta estable bajo la raíz del robot y usarla
    ///     (solo en el entorno de este proceso).
    /// </summary>
    internal static void EnsurePlaywrightBrowsersPath()
    {
        // The robot-specific variable takes priority and overrides any existing
        // PLAYWRIGHT_BROWSERS_PATH, after being trimmed.
        string? env = Environment.GetEnvironmentVariable("LORNEREL_PLAYWRIGHT_BROWSERS");
        if (!string.IsNullOrWhiteSpace(env))
        {
            Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", env.Trim());
            return;
        }

        // A PLAYWRIGHT_BROWSERS_PATH that is already set is kept as it is, even if it holds no
        // usable Chromium; install then targets it.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH")))
            return;

        string rutaEstable = Path.Combine(RobotConfig.DirRaiz, "ms-playwright");
        string localAppData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ms-playwright");

        // The robot's own folder is preferred over the user's LocalApplicationData folder when
        // both contain a usable chrome.exe.
        if (BrowsersPathOk(rutaEstable))
        {
            Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", rutaEstable);
            return;
        }

        if (BrowsersPathOk(localAppData))
        {
            Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", localAppData);
            return;
        }

        // Todavía no hay nada utilizable: forzar la ruta estable.
        Directory.CreateDirectory(rutaEstable);
        // Only this process's environment is changed, and the Playwright install and launch calls
        // later in the run read it from there.
        Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", rutaEstable);
    }

    /// <summary>
    /// Checks the folder currently pointed to by PlaywrightBrowsersPath, so its answer changes if
    /// that variable is changed.
    /// </summary>
    internal static bool BrowsersOk()
    {
        string dir = PlaywrightBrowsersPath();
        return BrowsersPathOk(dir);
    }

    /// <summary>
    /// Hay un Chromium utilizable: chrome.exe bajo una carpeta chromium-* y con tamaño
    /// real. INSTALLATION_COMPLETE no basta.
    /// </summary>
    internal static bool BrowsersPathOk(string browsersDir)
    {
        // An empty or missing folder is not usable, and this is what sends the robot to
        // auto-install on a fresh machine.
        if (string.IsNullOrWhiteSpace(browsersDir) || !Directory.Exists(browsersDir))
            return false;
        try
        {
            // Every subfolder is searched for chrome.exe; an error while enumerating is swallowed
            // and the method returns false.
            foreach (var exe in Directory.EnumerateFiles(browsersDir, "chrome.exe", SearchOption.AllDirectories))
            {
                // The "chromium" test applies to the full path, case-insensitively, so a
                // chrome.exe with no "chromium" anywhere in its path is ignored.
                if (exe.IndexOf("chromium", StringComparison.OrdinalIgnoreCase) < 0) continue;
                try
                {
                    // The size must be over 500,000 bytes, so an empty or truncated chrome.exe
                    // left by an interrupted install does not count. A file whose size cannot be
                    // read is skipped.
                    if (new FileInfo(exe).Length > 500_000L) return true;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Borra carpetas chromium-* / ffmpeg / .links incompletas para que el install las
    /// rehaga. No toca chrome-headless-shell-* ni carpetas de un Chromium utilizable.
    /// </summary>
    internal static int LimpiarBrowsersIncompletos(string browsersDir, RobotLogger? log = null)
    {
        // Returns how many top-level folders were deleted; it returns 0 at once when the folder is
        // missing or already holds a usable Chromium.
        if (string.IsNullOrWhiteSpace(browsersDir) || !Directory.Exists(browsersDir))
            return 0;
        if (BrowsersPathOk(browsersDir))
            return 0;

        int borrados = 0;
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(browsersDir))
            {
                string nameDir = Path.GetFileName(dir);
                // Only direct children whose names start with "chromium" or "ffmpeg", or are
                // exactly ".links", are deleted, and any other folder is left alone.
                bool chromiumIncompleto = nameDir.StartsWith("chromium", StringComparison.OrdinalIgnoreCase);
                bool ffmpegIncompleto = nameDir.StartsWith("ffmpeg", StringComparison.OrdinalIgnoreCase);
                bool linksIncompleto = string.Equals(nameDir, ".links", StringComparison.OrdinalIgnoreCase);
                if (!chromiumIncompleto && !ffmpegIncompleto && !linksIncompleto) continue;
                try
                {
                    // A folder that cannot be deleted, for example because it is locked, is logged
                    // and skipped, and the rest are still processed.
                    Directory.Delete(dir, recursive: true);
                    borrados++;
                    log?.Aviso($"Chromium incompleto eliminado para reinstall: {dir}");
                }
                catch (Exception ex)
                {
                    log?.Aviso($"No se pudo borrar {dir}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            log?.Aviso($"Limpieza Chromium incompleto: {ex.Message}");
        }
        return borrados;
    }

    /// <summary>
    /// Auto-install is disabled only when the variable is "1" or "true" in any case.
    /// </summary>
    internal static bool SkipBrowserAutoInstall()
    {
        string? v = Environment.GetEnvironmentVariable("LORNEREL_SKIP_BROWSER_INSTALL");
        return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>CLI oficial de Playwright: install chromium en <see cref="PlaywrightBrowsersPath"/>.</summary>
    internal static int PlaywrightCliInstall(RobotLogger? log = null)
    {
        // The browsers path is resolved again and exported before the installer runs, so the
        // installer writes to the same folder the robot later checks.
        EnsurePlaywrightBrowsersPath();
        string destino = PlaywrightBrowsersPath();
        Directory.CreateDirectory(destino);
        Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", destino);
        // Leftovers from a broken install are removed first so the installer does not treat them
        // as already installed.
        LimpiarBrowsersIncompletos(destino, log);
        // Calls the Playwright CLI in the same process and returns its exit code, where 0 means
        // success.
        return Microsoft.Playwright.Program.Main(new[] { "install", "chromium" });
    }

    /// <summary>
    /// Si falta Chromium, intenta <c>playwright install chromium</c> en <see cref="PlaywrightBrowsersPath"/>.
    /// </summary>
    internal static bool TryAutoInstallBrowsers(RobotLogger log, bool forzarInstall = false)
    {
        // Unless forced, an existing usable Chromium means nothing is installed. Forcing is used
        // after a launch has already shown that Chromium is broken.
        if (!forzarInstall && BrowsersOk())
            return true;
        // With auto-install disabled, the result is just whether Chromium is already usable.
        if (SkipBrowserAutoInstall())
        {
            log.Aviso("LORNEREL_SKIP_BROWSER_INSTALL=1: no se auto-instala Chromium.");
            return BrowsersOk();
        }

        string destino = PlaywrightBrowsersPath();
        log.Aviso($"Chromium Playwright ausente o incompleto en {destino}. Auto-instalando…");
        // The startup state shows the install in progress, because the download can take minutes,
        // and it is set back to "running" on success.
        ArranqueEstado.Escribir("instalando_chromium", 0,
            $"Instalando Chromium Playwright en {destino} (puede tardar unos minutos)…", log.RutaFichero);
        int exit;
        try
        {
            // An exception, a non-zero exit, or a still-missing chrome.exe each return false; the
            // caller then decides the exit code.
            exit = PlaywrightCliInstall(log);
        }
        catch (Exception ex)
        {
            log.Error($"Excepción en auto-install Chromium: {ex.Message}");
            return false;
        }
        if (exit != 0)
        {
            log.Error($"Auto-install Chromium falló (exit {exit}). ¿Red/proxy/firewall?");
            return false;
        }
        // The same file check as install mode is repeated, because a zero exit alone has left
        // Chromium unusable before.
        if (!BrowsersOk())
        {
            log.Error($"Auto-install exit 0 pero chrome.exe sigue ausente bajo {PlaywrightBrowsersPath()}.");
            return false;
        }
        log.Info($"Chromium OK: {PlaywrightBrowsersPath()}");
        ArranqueEstado.Escribir("running", 0, "Chromium instalado; continuando…", log.RutaFichero);
        return true;
    }

    /// <summary>
    /// InicializarAsync con reintento: si el arranque revela ausencia de Chromium, se
    /// reintenta el install y se relanza UNA vez.
    /// </summary>
    internal static async Task InicializarConReinstallAsync(
        LorneRelWeb web, bool headless, int? authIdPerfil, RobotLogger log)
    {
        // Launches the browser once; only errors that EsErrorFaltaChromium classifies as missing
        // Chromium get a second try.
        try
        {
            await web.InicializarAsync(headless, authIdPerfil);
            return;
        }
        catch (Exception ex) when (EsErrorFaltaChromium(ex))
        {
            // Other exceptions skip this filter and reach the caller unchanged.
            log.Aviso($"Chromium no usable al lanzar ({ex.Message}). Reintentando tras auto-install…");
            // If the forced reinstall fails, throw; rethrows the original launch exception, so
            // callers still see a missing-Chromium error and report exit code 2.
            if (!TryAutoInstallBrowsers(log, forzarInstall: true))
                throw;
            // The second launch is not wrapped, so a second failure goes straight to the caller.
            await web.InicializarAsync(headless, authIdPerfil);
        }
    }

    /// <summary>
    /// Classifies an exception as missing Chromium by looking for known Playwright launch-error
    /// fragments in its message and in every inner exception.
    /// </summary>
    internal static bool EsErrorFaltaChromium(Exception ex)
    {
        // Each exception in the InnerException chain is checked, so a wrapped Playwright error is
        // still recognised.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            string msg = e.Message ?? "";
            if (msg.IndexOf("Executable doesn't exist", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // A message that names the ms-playwright folder and chrome together counts as a
            // missing executable.
            if (msg.IndexOf("ms-playwright", StringComparison.OrdinalIgnoreCase) >= 0 &&
                msg.IndexOf("chrome", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (msg.IndexOf("Please run the following command to download new browsers", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (msg.IndexOf("playwright.ps1 install", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the text logged and written to the startup state when auto-install fails at startup,
    /// with manual install steps and the current target folder.
    /// </summary>
    internal static string FaltaChromiumMensajeAutoInstalFallo()
    {
        string rutaDefecto = PlaywrightBrowsersPath();
        return
            "No se pudo auto-instalar Chromium de Playwright (red/permisos). " +
            "Sin él el robot no abre MFA ni sube. Ejecute como admin si hace falta:" + Environment.NewLine +
            "  cd /d C:\\Solvirel_dodom\\lornerel_robot\\bin" + Environment.NewLine +
            "  GarteTo.exe --install" + Environment.NewLine +
            "O: install_lornerel_robot_on_pc.cmd browsers" + Environment.NewLine +
            "Destino: " + rutaDefecto;
    }

    /// <summary>
    /// Same guidance as the auto-install message, used when a launch fails; it adds the exception
    /// message as detail.
    /// </summary>
    internal static string FaltaChromiumMensaje(Exception ex)
    {
        string rutaDefecto = PlaywrightBrowsersPath();
        return
            "Falta Chromium de Playwright en este PC/usuario. " +
            "Sin él el robot no abre MFA ni sube. El Dist no trae browsers; el robot intenta auto-install al arrancar. Si falla, ejecute:" + Environment.NewLine +
            "  1) C:\\Solvirel_dodom\\lornerel_robot\\bin\\GarteTo.exe --install" + Environment.NewLine +
            "  2) install_lornerel_robot_on_pc.cmd browsers  (ZIP descargas.example/GarteTo/)" + Environment.NewLine +
            "Destino browsers: " + rutaDefecto + Environment.NewLine +
            "Detalle: " + ex.Message;
    }

    /// <summary>Hecho hoy → false. Si falla, se reintentará en la próxima ejecución.</summary>
    internal static bool ShouldRunNde100Masivo(bool forzar, RobotLogger log)
    {
        // --forzar-nde100 always returns true and skips the marker check.
        if (forzar) return true;
        try
        {
            string marca = RobotConfig.RutaMarcadorNde100Masivo;
            // No marker file means the routine has never been recorded as done, so it runs.
            if (!File.Exists(marca)) return true;
            string texto = File.ReadAllText(marca).Trim();
            // The marker is parsed with the current culture. A timestamp from today returns false;
            // one from an earlier day, or text that does not parse, lets the routine run.
            if (DateTime.TryParse(texto, out var dt) && dt.Date == DateTime.Today)
            {
                log.Info($"NDE100 masivo ya ejecutado hoy ({dt:HH:mm}); se omite " +
                         "(use --forzar-nde100 para repetir).");
                return false;
            }
        }
        catch (Exception ex)
        {
            log.Aviso($"No se pudo leer marcador NDE100: {ex.Message}");
        }
        // Read errors are only a warning and return true, so the routine may run twice rather than
        // not at all.
        return true;
    }

    /// <summary>
    /// Records that the routine finished today by writing the current local time to the marker file
    /// that ShouldRunNde100Masivo reads.
    /// </summary>
    internal static void MarkNde100MasivoHoy()
    {
        try
        {
            Directory.CreateDirectory(RobotConfig.DirEstado);
            // The timestamp uses round-trip format "O". Any failure is swallowed, and the only
            // effect is that the routine runs again on the next run.
            File.WriteAllText(RobotConfig.RutaMarcadorNde100Masivo, DateTime.Now.ToString("O"));
        }
        catch { }
    }
}
