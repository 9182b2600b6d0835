using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Playwright;

namespace GarteTo;

/// <summary>
/// Manejo del sitio LorneRel con Playwright: login asistido (MFA), navegación por el menú Fabrication → NDE Progress,
/// búsqueda de ISO, selección de pestaña (RT/Rx/UT/PT/MT/ORIF/PMI) y relleno del grid progressivo.
/// </summary>
public sealed class LorneRelWeb : IAsyncDisposable
{
    private readonly RobotLogger _log;
    private IPlaywright? _playwright;
    private IBrowserContext? _context;
    private IPage? _page;
    // Recordar qué ISO y qué pestaña están ya cargados en la página para no volver
    // a tocarlos (y no redisparar postbacks costosos) cuando varios ítems consecutivos de la cola
    // intervienen en el mismo ISO bajo la misma pestaña.
    private string? _isoCargado;
    private string? _tabCargado;
    private bool _headless;

    private const string NDE100_ASPX = "PSMS_PRFB_08_PreparationNDE100.aspx";
    private const string BATCH_STATUS_ASPX = "PSMS_PRFB_07_PreparationBatchStatus.aspx";
    private const int NDE100_MAX_PAGINAS = 80;

    public LorneRelWeb(RobotLogger log)
    {
        _log = log;
    }

    public IPage Page => _page ?? throw new InvalidOperationException("Navegador no inicializado.");

    /// <summary>Raíz del perfil Chromium activo (definida en <see cref="InicializarAsync"/>).</summary>
    private string _perfilPath = RobotConfig.DirPerfil;
    public string PerfilPath => _perfilPath;

    public bool EsHeadless => _headless;

    public async Task InicializarAsync(bool headless, int? authIdPerfil = null)
    {
        // Perfil separado por id_uid: no reutilizar sesión entre usuarios.
        _perfilPath = authIdPerfil is > 0 ? RobotConfig.DirPerfilUsuario(authIdPerfil.Value) : RobotConfig.DirPerfil;

        Directory.CreateDirectory(_perfilPath);
        Directory.CreateDirectory(RobotConfig.DirCapturas);
        _playwright = await Playwright.CreateAsync();
        _headless = headless;
        _context = await _playwright.Chromium.LaunchPersistentContextAsync(_perfilPath,
            new BrowserTypeLaunchPersistentContextOptions
            {
                Headless = headless,
                ViewportSize = new ViewportSize { Width = 1600, Height = 900 },
                Timeout = 30000
            });
        // Con ventana visible se marca la página para que nadie la use a mano mientras trabaja el robot.
        if (!headless)
            await _context.AddInitScriptAsync(ScriptMarcaRobot());
        // A persistent context normally opens with one page already, which is reused so no extra
        // blank tab appears.
        _page = _context.Pages.Count > 0 ? _context.Pages[0] : await _context.NewPageAsync();
        _page.SetDefaultTimeout(30000);
        if (!headless)
        {
            // Errors are ignored: the page may be blank or still navigating, and the init script
            // covers the next load anyway.
            try { await _page.EvaluateAsync(ScriptMarcaRobot()); } catch { }
        }
        _log.Info($"Chromium perfil: {_perfilPath} (headless={headless})");
    }

    /// <summary>
    /// Runs every second and on DOMContentLoaded, because a postback rewrites the title and body
    /// and removes the mark. The id check stops the banner from being added twice, and
    /// pointer-events:none lets clicks through to the page.
    /// </summary>
    private static string ScriptMarcaRobot() => @"(() => {
  const MARCA = ' \u2500 ROBOT SOLVIREL';
  const ID = '__solvirel_robot_aviso';
  const fijarTitulo = () => {
    if (!document.title.endsWith(MARCA)) document.title = (document.title || 'LorneRel') + MARCA;
  };
  const fijarCartel = () => {
    if (!document.body || document.getElementById(ID)) return;
    const d = document.createElement('div');
    d.id = ID;
    d.textContent = 'ROBOT SOLVIREL trabajando \u00b7 no uses esta ventana';
    d.style.cssText = [
      'position:fixed', 'right:12px', 'bottom:12px', 'z-index:2147483647',
      'background:#b00020', 'color:#fff', 'font:600 12px/1.4 Segoe UI,Arial,sans-serif',
      'padding:6px 12px', 'border-radius:4px', 'box-shadow:0 2px 8px rgba(0,0,0,.4)',
      'pointer-events:none', 'user-select:none', 'opacity:.92'
    ].join(';');
    document.body.appendChild(d);
  };
  const aplicar = () => { try { fijarTitulo(); fijarCartel(); } catch {} };
  aplicar();
  document.addEventListener('DOMContentLoaded', aplicar);
  setInterval(aplicar, 1000);
})();";

    public async Task CerrarNavegadorAsync()
    {
        // Closing the context also closes its pages. Playwright is disposed afterwards, and the
        // cache is cleared so a new session does not trust ISO or tab state from the old one.
        if (_context is not null)
        {
            await _context.CloseAsync();
            _context = null;
        }

        _page = null;
        _playwright?.Dispose();
        _playwright = null;
        _isoCargado = null;
        _tabCargado = null;
    }

    // ------------------------------------------------------------------ sesión / login

    public async Task<bool> SesionValidaAsync()
    {
        await Page.GotoAsync("https://lornerel.portal.example/UI/Login.aspx",
            new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
        try
        {
            await Page.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions { Timeout = 20000 });
        }
        catch (System.TimeoutException) { }
        // On a Microsoft or MFA screen this only reports that there is no session, without typing
        // anything, so the challenge already started stays the only one.
        bool enEntra = EnMicrosoftLogin();
        if (!enEntra)
            enEntra = await HayChallengeMfaVisibleAsync();
        if (enEntra)
        {
            _log.Info("Comprobación de sesión: pantalla Entra/MFA → SIN sesión (no se interrumpe el challenge; login en un solo flujo aparte).");
            return false;
        }
        bool valida = UrlEnLorneRelTrasLogin();
        _log.Info("Comprobación de sesión: URL final = " + Page.Url + " -> " + (valida ? "sesión válida" : "SIN sesión"));
        return valida;
    }

    private bool EnMicrosoftLogin() =>
        Page.Url.Contains("login.microsoftonline.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Comprueba la sesión con una sola navegación y, si no hay, lanza el login asistido sin volver a navegar
    /// (evita una segunda solicitud MFA). Si la sesión es válida, entra al proyecto configurado.
    /// </summary>
    public async Task<bool> AsegurarSesionAsync(CredencialWeb? credencial, int authIdPerfil = 0)
    {
        _log.Info("Asegurar sesión: una sola navegación (evita 2 solicitudes MFA).");
        await Page.GotoAsync("https://lornerel.portal.example/UI/Login.aspx",
            new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
        try
        {
            await Page.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions { Timeout = 20000 });
        }
        catch (System.TimeoutException) { }
        // Extra pause after network idle: Entra redirects can still be in progress when load ends.
        await Task.Delay(1000);

        if (UrlEnLorneRelTrasLogin())
        {
            _log.Info("Sesión ya válida. URL: " + Page.Url);
            try { await AsegurarDentroDelProyectoAsync(); }
            catch (Exception e) { _log.Aviso("Sesión OK pero no se pudo entrar al proyecto: " + e.Message); }
            return true;
        }

        // navegarDeNuevo:false reuses the page loaded above; loading it again would send the login
        // again and start a second MFA request.
        return await LoginAsistidoAsync(credencial, authIdPerfil, navegarDeNuevo: false);
    }

    /// <summary>
    /// Abre la URL de Login y, si el SSO pregunta por MFA, marca
    /// <see cref="MfaEstado"/> en estado pendiente con el número de matching para que la
    /// app lo muestre a su usuario. Espera hasta 5 minutos a la confirmación en el móvil;
    /// si no llega, escribe estado error/timeout y devuelve false.
    /// </summary>
    /// <param name="navegarDeNuevo">
    /// false = ya estamos en la página de login. Navegar de nuevo en ese punto reenvía
    /// usuario/contraseña y Entra pide MFA por segunda vez.
    /// </param>
    public async Task<bool> LoginAsistidoAsync(CredencialWeb? credencial, int authIdPerfil = 0, bool navegarDeNuevo = true)
    {
        if (navegarDeNuevo)
        {
            await Page.GotoAsync("https://lornerel.portal.example/UI/Login.aspx",
                new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
            await Task.Delay(2000);
        }
        else
        {
            _log.Info("Login asistido: reutilizando página actual (sin segundo Goto / sin 2ª MFA).");
            await Task.Delay(500);
        }

        if (UrlEnLorneRelTrasLogin())
        {
            _log.Info("Ya en LorneRel tras la navegación; no hace falta MFA.");
            try { await AsegurarDentroDelProyectoAsync(); }
            catch (Exception e) { _log.Aviso("Proyecto: " + e.Message); }
            return true;
        }

        // If a challenge is already on screen, credentials are not typed again; doing so would
        // start another MFA request.
        if (await HayChallengeMfaVisibleAsync())
        {
            _log.Info("MFA ya visible: no se reenvían usuario/contraseña (evitaría 2ª solicitud).");
            return await EsperarConfirmacionMfaAsync(authIdPerfil, "MFA ya en pantalla");
        }

        if (credencial is null || string.IsNullOrWhiteSpace(credencial.Username) ||
            string.IsNullOrWhiteSpace(credencial.Password))
        {
            var msgSinCred =
                "Sin credenciales LorneRel (BD CalveTix_lornerel_credenciales_usuario o " +
                RobotConfig.CredencialWebKey +
                " en credentials.local.json). Guarde usuario/contraseña en NewDodo → Credenciales LorneRel… y reintente.";
            _log.Error(msgSinCred);
            MfaEstado.EscribirError(authIdPerfil, "Sin credenciales LorneRel");
            await CapturarAsync("login_sin_credenciales");
            return false;
        }

        var campoEmail = Page.Locator("input[type=email], #i0116");
        // The username is put straight into the selector with no escaping; a quote in the username
        // would make the selector invalid.
        var cuenta = Page.Locator($"div[data-test-id='{credencial.Username}'], small:has-text('{credencial.Username}')");
        try
        {
            // A remembered account tile is clicked first. The email box is used only if there is
            // no tile, so one of the two paths runs at most.
            if (await cuenta.CountAsync() > 0)
            {
                await cuenta.First.ClickAsync();
                _log.Info("Cuenta Entra seleccionada (tile).");
                await Task.Delay(2000);
            }
            else if (await campoEmail.CountAsync() > 0 && await campoEmail.First.IsVisibleAsync())
            {
                await campoEmail.First.FillAsync(credencial.Username);
                await Page.ClickAsync("#idSIButton9, input[type=submit]");
                await Task.Delay(1500);
            }
        }
        catch (Exception e)
        {
            _log.Aviso("Paso email: " + e.Message);
        }

        // Choosing the account can be enough when Entra still has a session, so success is checked
        // before the password step.
        if (UrlEnLorneRelTrasLogin())
        {
            _log.Info("Sesión OK tras elegir cuenta (sin MFA adicional).");
            try { await AsegurarDentroDelProyectoAsync(); }
            catch (Exception e) { _log.Aviso("Proyecto: " + e.Message); }
            return true;
        }

        if (await HayChallengeMfaVisibleAsync())
        {
            _log.Info("MFA tras elegir cuenta: no se envía contraseña de nuevo.");
            return await EsperarConfirmacionMfaAsync(authIdPerfil, "MFA tras elegir cuenta");
        }

        try
        {
            var campoPassword = Page.Locator("input[type=password], #i0118");
            await campoPassword.First.WaitForAsync(new LocatorWaitForOptions
            {
                State = WaitForSelectorState.Visible,
                Timeout = 30000
            });
            await campoPassword.First.FillAsync(credencial.Password);
            await Page.ClickAsync("#idSIButton9, input[type=submit]");
            _log.Info("Email y contraseña enviados (una sola vez).");
        }
        catch (Exception e)
        {
            // A missing password field is fine if MFA appeared anyway (passwordless flow); in any
            // other case the login fails.
            if (await HayChallengeMfaVisibleAsync())
            {
                _log.Aviso("Sin pantalla password (" + e.Message + "); MFA visible → se espera confirmación.");
                return await EsperarConfirmacionMfaAsync(authIdPerfil, "MFA sin password");
            }
            _log.Error("No se pudo enviar la contraseña LorneRel: " + e.Message);
            MfaEstado.EscribirError(authIdPerfil, "Credenciales LorneRel no aplicadas (pantalla password)");
            await CapturarAsync("login_password_fallo");
            return false;
        }

        return await EsperarConfirmacionMfaAsync(authIdPerfil, "tras contraseña");
    }

    private async Task<bool> HayChallengeMfaVisibleAsync()
    {
        if (!EnMicrosoftLogin())
            return false;
        // Finding a matching number is enough to confirm a challenge; the text checks only cover
        // screens that have no number element.
        if (!string.IsNullOrEmpty(await ExtraerNumeroMatchingAsync()))
            return true;
        try
        {
            var t = (await Page.Locator("body").InnerTextAsync()).Trim();
            if (t.Contains("Approve", StringComparison.OrdinalIgnoreCase) &&
                t.Contains("Authenticator", StringComparison.OrdinalIgnoreCase))
                return true;
            if (t.Contains("número", StringComparison.OrdinalIgnoreCase) &&
                t.Contains("Authenticator", StringComparison.OrdinalIgnoreCase))
                return true;
            if (t.Contains("Enter the number", StringComparison.OrdinalIgnoreCase))
                return true;
            if (t.Contains("Comprobar la identidad", StringComparison.OrdinalIgnoreCase) ||
                t.Contains("Verify your identity", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch { }
        return false;
    }

    private async Task<bool> EsperarConfirmacionMfaAsync(int authIdPerfil, string motivoInicio)
    {
        const int timeoutMinutos = 5;
        // Durante la pausa fija no se comprueba la redirección: se deja la pantalla Authenticator sin recargar.
        const int pausaMinimaSegundosAntesRedirect = 30;
        _log.Info(
            "Esperando MFA number matching (Authenticator)… " +
            $"máx. {timeoutMinutos} min " +
            $"(pausa fija {pausaMinimaSegundosAntesRedirect} s; {motivoInicio}). " +
            "Señal: " + MfaEstado.RutaFichero);
        MfaEstado.EscribirPending(authIdPerfil, "…", DateTimeOffset.UtcNow.AddMinutes(timeoutMinutos),
            $"Esperando MFA… tienes {pausaMinimaSegundosAntesRedirect} s mínimo");
        try { await Page.BringToFrontAsync(); } catch { }
        await Task.Delay(1000);

        var pausaHasta = DateTime.UtcNow.AddSeconds(pausaMinimaSegundosAntesRedirect);
        var deadline = DateTime.UtcNow.AddMinutes(timeoutMinutos);
        string? ultimoNumero = null;
        bool capturaMfaHecha = false;
        bool ok = false;

        try
        {
            while (DateTime.UtcNow < deadline)
            {
                bool enPausaFija = DateTime.UtcNow < pausaHasta;

                // During the fixed pause the URL is not checked and KMSI is not answered, so the
                // Authenticator screen is left alone. Numbers are still read and published.
                if (!enPausaFija && UrlEnLorneRelTrasLogin())
                {
                    ok = true;
                    break;
                }

                if (!enPausaFija)
                    await IntentarAceptarKmsiSiProcedeAsync();

                var numero = await ExtraerNumeroMatchingAsync();
                // Only a number different from the last one is published, so the status file and
                // the screenshot are not rewritten every 800 ms. A new challenge with a new number
                // is still reported.
                if (!string.IsNullOrEmpty(numero) && !string.Equals(numero, ultimoNumero, StringComparison.Ordinal))
                {
                    ultimoNumero = numero;
                    // Seconds of pause left, rounded up and never negative. For example, 12.3 s
                    // left shows as 13, and a pause already over shows as 0.
                    var left = Math.Max(
                        0,
                        (int)Math.Ceiling((pausaHasta - DateTime.UtcNow).TotalSeconds));
                    // Each new number gets a 120 s expiry in the status file; the overall deadline
                    // is timeoutMinutos.
                    MfaEstado.EscribirPending(authIdPerfil, numero, DateTimeOffset.UtcNow.AddSeconds(120),
                        $"Número MFA {numero}: elige ese número en Authenticator" +
                        (enPausaFija ? $" (quedan ~{left} s de pausa)" : ""));
                    _log.Info("MFA number matching detectado: " + numero);
                    try { await Page.BringToFrontAsync(); } catch { }
                    if (!capturaMfaHecha)
                    {
                        await CapturarAsync("mfa_pantalla");
                        capturaMfaHecha = true;
                    }
                }
                else if (enPausaFija && string.IsNullOrEmpty(ultimoNumero))
                {
                    int leftWait = Math.Max(0, (int)Math.Ceiling((pausaHasta - DateTime.UtcNow).TotalSeconds));
                    MfaEstado.EscribirPending(authIdPerfil, "…", new DateTimeOffset(pausaHasta, TimeSpan.Zero), $"Espera el número MFA (~{leftWait} s) — una sola solicitud");
                }

                await Task.Delay(800);
            }

            // One last check after the deadline, so a login that finished on the final poll is not
            // reported as a timeout.
            if (!ok)
                ok = UrlEnLorneRelTrasLogin();
        }
        catch (Exception e)
        {
            _log.Error("Login asistido: " + e.Message);
            MfaEstado.EscribirError(authIdPerfil, e.Message);
            return false;
        }

        if (!ok)
        {
            var motivo = string.IsNullOrEmpty(ultimoNumero)
                ? "MFA no apareció o no se confirmó a tiempo (sesión LorneRel no iniciada)"
                : $"MFA número {ultimoNumero} no confirmado a tiempo en Authenticator";
            _log.Error("Login no completado: " + motivo);
            MfaEstado.EscribirTimeout(authIdPerfil, motivo);
            await CapturarAsync("mfa_timeout");
            return false;
        }

        // forzar=true answers KMSI even if the page text still looks like a number, because MFA is
        // already confirmed at this point.
        await IntentarAceptarKmsiSiProcedeAsync(true);
        MfaEstado.EscribirOk(authIdPerfil);
        // The OK state stays in the status file for a moment so the app can read it before Limpiar
        // removes it.
        await Task.Delay(400);
        MfaEstado.Limpiar();
        await Task.Delay(1500);
        _log.Info("Login completado. URL: " + Page.Url);
        try { await AsegurarDentroDelProyectoAsync(); }
        catch (Exception e) { _log.Aviso("Login OK pero no se pudo entrar al proyecto: " + e.Message); }
        return true;
    }

    private bool UrlEnLorneRelTrasLogin()
    {
        var u = Page.Url;
        // Logged in means being on the portal host and on neither the Microsoft login page nor the
        // portal login page.
        return u.Contains("portal.example", StringComparison.OrdinalIgnoreCase) &&
               !u.Contains("login.microsoftonline.com", StringComparison.OrdinalIgnoreCase) &&
               !u.Contains("/UI/Login.aspx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Si Microsoft Entra pregunta "Mantener sesión iniciada" justo tras el MFA,
    /// lo aceptamos automáticamente para no dejar al robot bloqueado en esa
    /// pantalla hasta el timeout del llamador. No afecta al desafío de MFA en sí.
    /// </summary>
    private async Task IntentarAceptarKmsiSiProcedeAsync(bool forzar = false)
    {
        try
        {
            if (!forzar)
            {
                var numero = await ExtraerNumeroMatchingAsync();
                if (!string.IsNullOrEmpty(numero))
                    return;
            }
            var kmsi = Page.Locator("#KmsiCheckboxField");
            if (await kmsi.CountAsync() == 0)
                return;
            if (!await kmsi.First.IsVisibleAsync())
                return;
            await kmsi.First.CheckAsync();
            await Page.ClickAsync("#idSIButton9");
            _log.Info("«Mantener sesión iniciada» aceptado automáticamente.");
            await Task.Delay(500);
        }
        catch { }
    }

    /// <summary>
    /// Microsoft Entra muestra el "número matching" como unos dígitos sueltos (p. ej. "29").
    /// Se prueban varios selectores y, si no, se busca el número en el texto de la página.
    /// </summary>
    private async Task<string?> ExtraerNumeroMatchingAsync()
    {
        try
        {
            if (!EnMicrosoftLogin())
                return null;

            string[] cssCandidatos =
            {
                "#idRichContext_DisplaySign",
                "[id*='DisplaySign']",
                "[data-testid='displaySign']",
                "div.display-sign-value",
                "#displaySign",
                "div[role='heading'] + div"
            };
            foreach (var css in cssCandidatos)
            {
                try
                {
                    var loc = Page.Locator(css).First;
                    if (await loc.CountAsync() == 0)
                        continue;
                    if (!await loc.IsVisibleAsync())
                        continue;
                    var raw = (await loc.InnerTextAsync()).Trim();
                    var n = ExtraerDigitosMatching(raw);
                    if (n != null)
                        return n;
                }
                catch { }
            }

            // Refuerzo: busca el número en el texto completo de la página.
            try
            {
                var texto = (await Page.Locator("body").InnerTextAsync()).Trim();
                // The text-wide search only runs on pages that mention Authenticator, number or
                // Approve, so unrelated digits on other Microsoft pages are not picked up.
                if (texto.Contains("Authenticator", StringComparison.OrdinalIgnoreCase) ||
                    texto.Contains("número", StringComparison.OrdinalIgnoreCase) ||
                    texto.Contains("number", StringComparison.OrdinalIgnoreCase) ||
                    texto.Contains("Approve", StringComparison.OrdinalIgnoreCase))
                {
                    // línea con sólo el número
                    var mSame = Regex.Match(
                        texto,
                        @"(?m)^\s*(\d{2,3})\s*$");
                    if (mSame.Success)
                        return mSame.Groups[1].Value;
                    var m = Regex.Match(
                        texto,
                        @"(?:number|número|Enter the number shown)[^\d]{0,40}(\d{2,3})",
                        RegexOptions.IgnoreCase);
                    if (m.Success)
                        return m.Groups[1].Value;
                }
            }
            catch { }

            return null;
        }
        catch
        {
            return null;
        }
    }

    private static string? ExtraerDigitosMatching(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return null;
        // The whole string may contain only one run of 2 or 3 digits. Text such as "Code 29 of 30"
        // is rejected, so a single number is never taken from mixed text.
        var m = Regex.Match(texto.Trim(), @"^\D*(\d{2,3})\D*$");
        if (!m.Success)
            return null;
        return m.Groups[1].Value;
    }

    /// <summary>Indica si la página está mostrando el listado «List of Projects».</summary>
    private async Task<bool> EstaEnListaProyectosAsync()
    {
        if (Page.Url.Contains("Default2.aspx", StringComparison.OrdinalIgnoreCase))
            return true;
        try
        {
            return await Page.Locator("text=List of Projects").CountAsync() > 0;
        }
        catch { return false; }
    }

    /// <summary>Indica si ya se ve el menú Fabrication.</summary>
    private async Task<bool> MenuFabricationVisibleAsync()
    {
        try
        {
            return await Page.Locator("a:has-text('Fabrication')").CountAsync() > 0;
        }
        catch { return false; }
    }

    /// <summary>Título alternativo que se busca en la lista de proyectos si no se ve el proyecto configurado.</summary>
    private const string MarcadoresTablaProyectos = "HVO Project";

    /// <summary>
    /// Si la página está en la lista de proyectos (Default2.aspx), entra al proyecto configurado. Sin efecto si ya
    /// se ve el menú Fabrication o si no es la lista de proyectos.
    /// </summary>
    public async Task AsegurarDentroDelProyectoAsync()
    {
        // Does nothing when the Fabrication menu is already visible or when the page is not the
        // project list; only the list screen is handled here.
        if (await MenuFabricationVisibleAsync()) return;   // ya estamos dentro de un proyecto
        if (!await EstaEnListaProyectosAsync()) return;    // otra pantalla, no se toca

        var proyecto = RobotConfig.Proyecto;
        _log.Info($"Pantalla «List of Projects» detectada: entrando al proyecto '{proyecto}'...");

        // Matching is not exact, so a project name that is part of a longer title also counts.
        var texto = Page.GetByText(proyecto, new PageGetByTextOptions { Exact = false }).First;
        if (await texto.CountAsync() == 0 || !await texto.IsVisibleAsync())
        {
            _log.Aviso($"No se ve '{proyecto}' en la lista; probando por título '{MarcadoresTablaProyectos}'...");
            texto = Page.GetByText(MarcadoresTablaProyectos, new PageGetByTextOptions { Exact = false }).First;
        }
        if (await texto.CountAsync() == 0)
        {
            await CapturarAsync("proyecto_no_encontrado");
            throw new InvalidOperationException(
                $"«List of Projects» sin fila para '{proyecto}' ni '{MarcadoresTablaProyectos}'.");
        }
        // Works from the closest row, or the closest div when the list has no table. Clickable
        // candidates are tried from the most specific to the text itself.
        var fila = texto.Locator("xpath=ancestor-or-self::tr[1]");
        if (await fila.CountAsync() == 0) fila = texto.Locator("xpath=ancestor::div[1]");
        var candidatos = new[]
        {
            fila.Locator("a").Last,
            fila.Locator("input[type=image]").Last,
            fila.Locator("img").Last,
            fila.First,
            texto
        };
        foreach (var candidato in candidatos)
        {
            try
            {
                if (await candidato.CountAsync() == 0) continue;
                await candidato.ClickAsync(new LocatorClickOptions { Timeout = 5000 });
            }
            catch (Exception)
            {
                continue;
            }
            await EsperarPostbackAsync();
            // El postback puede responder sin cambiar de pantalla: se espera a que aparezca el menú Fabrication
            // antes de dar por bueno el click.
            int espera = 0;
            // Waits up to about 10 s for the menu to appear after each click.
            while (espera < 10 && !await MenuFabricationVisibleAsync())
            {
                await Task.Delay(1000);
                espera++;
            }
            if (await MenuFabricationVisibleAsync())
            {
                await CapturarAsync("proyecto_seleccionado");
                _log.Info($"Proyecto '{proyecto}' seleccionado (menú Fabrication disponible).");
                return;
            }
            // If the click left the project list without showing the menu, the remaining
            // candidates are not tried.
            if (!await EstaEnListaProyectosAsync()) break;
        }

        var capt = await CapturarAsync("proyecto_sin_menu_fabrication");
        throw new InvalidOperationException(
            $"Tras clicar el proyecto '{proyecto}' no aparece el menú Fabrication. Captura: {capt}");
    }

    /// <summary>Navega por el menú Fabrication a la pantalla indicada.</summary>
    /// <param name="urlFragmentDestino">Pantalla destino (Progress o Preparation).</param>
    /// <param name="forzarRecarga">
    /// True ⇒ incluso si ya estamos en la pantalla destino, navegamos otra vez (p. ej. tras guardar,
    /// para ver filas recalculadas).
    /// </param>
    private async Task NavegarPorMenuAsync(string urlFragmentDestino, bool forzarRecarga = false)
    {
        bool yaEnDestino = Page.Url.Contains(urlFragmentDestino, StringComparison.OrdinalIgnoreCase);
        // Reloading the current screen goes through the menu href and Goto; a plain reload could
        // post back the previous form again.
        if (!forzarRecarga && yaEnDestino)
            return;

        // Recarga forzada: navegar directo al href del item del menú y confirmar que no saltó PageAuthorizationError.
        if (forzarRecarga && yaEnDestino)
        {
            try
            {
                await AsegurarDentroDelProyectoAsync();

                var fabrication = Page.Locator("a:has-text('Fabrication')").First;
                await fabrication.HoverAsync();
                await Task.Delay(300);
                var itemMenu = fabrication.Locator("xpath=ancestor::li[1]");
                var enlace = itemMenu.Locator($"a[href*='{urlFragmentDestino}']:not([href$='#'])").First;
                if (await enlace.CountAsync() == 0)
                    enlace = Page.Locator($"a[href*='{urlFragmentDestino}']:not([href$='#']):not([href*='key=Erection'])").First;
                var hrefTarget = await enlace.GetAttributeAsync("href");
                if (!string.IsNullOrWhiteSpace(hrefTarget) && !hrefTarget.EndsWith("#", StringComparison.Ordinal))
                {
                    var url = hrefTarget.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? hrefTarget
                        : "https://lornerel.portal.example" + hrefTarget;
                    _log.Info($"Recarga forzada de {urlFragmentDestino} (item siguiente / post-Save).");
                    await Page.GotoAsync(url, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
                    await EsperarPostbackAsync();
                    if (Page.Url.Contains(urlFragmentDestino, StringComparison.OrdinalIgnoreCase) &&
                        !Page.Url.Contains("PageAuthorizationError.aspx", StringComparison.OrdinalIgnoreCase))
                    {
                        _log.Info($"Navegación por menú OK: {urlFragmentDestino} (URL: {Page.Url})");
                        return;
                    }
                    _log.Aviso($"Recarga forzada no quedó en {urlFragmentDestino} (URL: {Page.Url}); se reintenta por menú.");
                }
            }
            catch (Exception e)
            {
                _log.Aviso($"Recarga forzada de {urlFragmentDestino}: {e.Message}; se reintenta por menú.");
            }
        }

        // El menú de LorneRel a veces devuelve PageAuthorizationError la primera vez; se reintenta.
        const int maxIntentos = 3;
        // After three failed tries the code falls back to building the URL by hand.
        for (int intento = 1; intento <= maxIntentos; intento++)
        {
            try
            {
                await AsegurarDentroDelProyectoAsync();

                var fabrication = Page.Locator("a:has-text('Fabrication')").First;
                await fabrication.HoverAsync();
                await Task.Delay(400);
                // Sólo el item del menú Fabrication; se excluye el href "#" de la cabecera.
                var itemMenu = fabrication.Locator("xpath=ancestor::li[1]");
                // Fuera del item, la opción correcta no puede llevar «key=Erection» (submenú hermano).
                var enlace = itemMenu.Locator($"a[href*='{urlFragmentDestino}']:not([href$='#'])").First;
                if (await enlace.CountAsync() == 0)
                    enlace = Page.Locator($"a[href*='{urlFragmentDestino}']:not([href$='#']):not([href*='key=Erection'])").First;
                bool clicOk = false;
                try
                {
                    await enlace.ClickAsync(new LocatorClickOptions { Timeout = 2500 });
                    clicOk = true;
                }
                catch (Exception)
                {
                    // Si el menú no se despliega, el href del <a> suele estar en el DOM: se navega directo.
                    var hrefTarget = await enlace.GetAttributeAsync("href",
                        new LocatorGetAttributeOptions { Timeout = 3000 });
                    if (!string.IsNullOrWhiteSpace(hrefTarget) && !hrefTarget.EndsWith("#", StringComparison.Ordinal))
                    {
                        var url = hrefTarget.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                            ? hrefTarget
                            : "https://lornerel.portal.example" + hrefTarget;
                        _log.Info("Menú sin desplegar: navegando al href del item (" + url + ").");
                        await Page.GotoAsync(url, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
                        clicOk = true;
                    }
                }
                // Waits for network idle only when something was actually clicked or navigated, so
                // a failed try does not spend 30 s more.
                if (clicOk)
                    await Page.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions { Timeout = 30000 });
            }
            catch (Exception e)
            {
                _log.Aviso($"Navegación por menú a {urlFragmentDestino} (intento {intento}): {e.Message}");
            }

            if (Page.Url.Contains("PageAuthorizationError.aspx", StringComparison.OrdinalIgnoreCase))
            {
                _log.Aviso("PageAuthorizationError detectado: reintentando por menú...");
                continue;
            }
            if (Page.Url.Contains(urlFragmentDestino, StringComparison.OrdinalIgnoreCase))
            {
                _log.Info($"Navegación por menú OK: {urlFragmentDestino} (URL: {Page.Url})");
                return;
            }
            _log.Aviso($"Tras el intento {intento} NO se llegó a {urlFragmentDestino} (URL actual: {Page.Url})");
        }

        // Última opción antes de fallar: la URL directa de la pantalla destino junto a la URL actual.
        if (await IntentarUrlHermanaAsync(urlFragmentDestino))
        {
            _log.Info($"Navegación por URL directa OK: {urlFragmentDestino} (URL: {Page.Url})");
            return;
        }

        var cap = await CapturarAsync("navegacion_fallida_" + urlFragmentDestino.Replace(".aspx", ""));
        throw new InvalidOperationException(
            $"No se pudo llegar a {urlFragmentDestino} por menú ni por URL directa " +
            $"(URL actual: {Page.Url}). Captura: {cap}");
    }

    /// <summary>
    /// Intenta alcanzar una pantalla del proyecto probando la misma ruta donde está la página actual,
    /// cambiando solo el nombre del .aspx y conservando la query. Cierra antes los diálogos que estorben.
    /// </summary>
    private async Task<bool> IntentarUrlHermanaAsync(string urlFragmentDestino)
    {
        try
        {
            var actual = new Uri(Page.Url);
            // Example: for .../PRFB/PSMS_PRFB_05_PreparationNDE.aspx?key=X and a target of
            // PSMS_PRFB_12_ProgressNDE.aspx, the result is
            // .../PRFB/PSMS_PRFB_12_ProgressNDE.aspx?key=X. The query, including key, is kept.
            var path = actual.GetLeftPart(UriPartial.Path);
            int lastSlash = path.LastIndexOf('/');
            // lastSlash of 0 or less means there is no directory to swap the page name into.
            if (lastSlash <= 0)
                return false;
            var destino = path.Substring(0, lastSlash + 1) + urlFragmentDestino + actual.Query;
            _log.Aviso("Menú agotado: se prueba la URL directa " + destino);
            await IntentarCerrarDialogosYMensajesAsync();
            await Page.GotoAsync(destino, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
            await EsperarPostbackAsync();
            return Page.Url.Contains(urlFragmentDestino, StringComparison.OrdinalIgnoreCase) &&
                   !Page.Url.Contains("PageAuthorizationError.aspx", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e)
        {
            _log.Aviso("URL directa a " + urlFragmentDestino + ": " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Navega al menú Fabrication de LorneRel y entra en NDE Progress.
    /// </summary>
    /// <param name="forzarRecarga">
    /// True: el llamador necesita la pantalla recargada desde el servidor (p.ej. tras Save).
    /// </param>
    public async Task IrAProgressNdeAsync(bool forzarRecarga = false)
    {
        await NavegarPorMenuAsync("PSMS_PRFB_12_ProgressNDE.aspx", forzarRecarga);
        // Any navigation here reloads the screen, so the cached ISO and tab are cleared whether or
        // not it was a forced reload.
        _isoCargado = null;
        _tabCargado = null;
    }

    /// <summary>
    /// Deja listo el siguiente ítem de la cola: limpia el estado cacheado del ISO/tab, cierra mensajes
    /// y espera a que no haya overlay.
    /// </summary>
    public async Task PrepararSiguienteItemAsync()
    {
        _isoCargado = null;
        _tabCargado = null;
        await IntentarCerrarDialogosYMensajesAsync();
        await EsperarOverlayOcultoAsync(3000);
    }

    /// <summary>Pulsa hasta tres botones OK/Close visibles de mensajes de la página.</summary>
    private async Task IntentarCerrarDialogosYMensajesAsync()
    {
        try
        {
            var cerrar = Page.Locator(
                "a:has-text('OK'), input[type=button][value='OK'], button:has-text('OK'), " +
                "a:has-text('Close'), input[type=button][value='Close'], button:has-text('Close')");
            int n = await cerrar.CountAsync();
            // At most three buttons are clicked, so a page with many OK or Close links cannot keep
            // this going for long.
            for (int i = 0; i < Math.Min(n, 3); i++)
            {
                try
                {
                    var btn = cerrar.Nth(i);
                    if (await btn.IsVisibleAsync())
                        await btn.ClickAsync(new LocatorClickOptions { Timeout = 1500 });
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Espera a que un postback ASP.NET (o AJAX) termine y deja visible la pantalla actualizada.
    /// </summary>
    private async Task EsperarPostbackAsync()
    {
        try
        {
            await Page.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions { Timeout = 30000 });
        }
        catch (System.TimeoutException) { }
        await EsperarOverlayOcultoAsync(30000);
        // Margen para los últimos pintados tras el postback.
        await Task.Delay(400);
    }

    /// <summary>
    /// Abre NDE Progress con el ISO y la pestaña indicados y devuelve el sufijo <c>ctlNNN</c> de la fila.
    /// </summary>
    public async Task<string?> AbrirFilaEnProgressAsync(string tab, string codIsometrico, string codTramo, string codUnion)
    {
        await AbrirPantallaProgressAsync(tab, codIsometrico);
        return await LocalizarFilaAsync(tab, codTramo, codUnion);
    }

    /// <summary>
    /// Deja la matriz de NDE Progress abierta en la pestaña indicada.
    /// </summary>
    public async Task AbrirPantallaProgressAsync(string tab, string codIsometrico)
    {
        await IntentarCerrarDialogosYMensajesAsync();
        // Always a forced reload, so the grid shows server data and not what a previous row left
        // unsaved.
        await IrAProgressNdeAsync(forzarRecarga: true);
        await BuscarIsoEnProgressAsync(codIsometrico);
        await SeleccionarTabAsync(tab);
    }

    // ------------------------------------------------------------------ matriz progressiva

    /// <summary>
    /// Confirma que la pantalla NDE Progress sigue siendo la misma (ISO y pestaña) sin necesidad de
    /// re-pulsar búsquedas ni cambios de pestaña. Cualquier mismatch devuelve false.
    /// </summary>
    public async Task<bool> PantallaProgressListaAsync(string tab, string codIsometrico)
    {
        try
        {
            if (!Page.Url.Contains("PSMS_PRFB_12_ProgressNDE.aspx", StringComparison.OrdinalIgnoreCase))
                return false;
            var isoActual = (await Page.Locator("#ctl00_cphBody_txtISONumber").InputValueAsync())?.Trim() ?? "";
            if (!string.Equals(isoActual, codIsometrico, StringComparison.OrdinalIgnoreCase))
                return false;
            return await TabPareceActivaAsync(tab);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Una fila del grid de una pestaña NDE de LorneRel.</summary>
    public sealed record FilaGrid(string Ctl, string Spool, string Weld);

    /// <summary>Estado y campos de una fila del grid NDE Progress.</summary>
    public sealed record EstadoFila(bool Editable, string RepActual, string FechaActual, string AccActual, string Ctl,
                                    bool CampoRepLocalizado, string WCat);

    /// <summary>
    /// Lee las filas del grid visible de la pestaña indicada.
    /// </summary>
    public Task<List<FilaGrid>> LeerFilasPaginaAsync(string tab) => LeerFilasPaginaAsync(Page, tab);

    /// <summary>
    /// Lee las filas del grid visible de la pestaña indicada en la página dada.
    /// </summary>
    public static async Task<List<FilaGrid>> LeerFilasPaginaAsync(IPage page, string tab)
    {
        var panelId = TabPanelId(tab);
        // Example id: ctl00_cphBody_tabProgress_tpnUTProgress_gdvUTProgressInfo_ctl05_lblWeldNo
        // gives ctl05.
        var infoPrefix = panelId + "_gdv" + GridInfijo(tab) + "ProgressInfo_";
        var etiquetas = page.Locator($"span[id^='{infoPrefix}'][id$='_lblWeldNo']");
        int n = await etiquetas.CountAsync();
        var filas = new List<FilaGrid>(n);
        for (int i = 0; i < n; i++)
        {
            var lbl = etiquetas.Nth(i);
            var weld = (await lbl.InnerTextAsync()).Trim();
            var id = await lbl.GetAttributeAsync("id") ?? "";
            var ctl = ExtraerCtl(id);
            if (ctl is null) continue;
            string spool = "";
            try
            {
                var lblSpool = page.Locator($"#{infoPrefix}{ctl}_lblSpoolNo");
                spool = (await lblSpool.InnerTextAsync()).Trim();
            }
            catch { }
            filas.Add(new FilaGrid(ctl, spool, weld));
        }
        return filas;
    }

    /// <summary>Dada una fila leída del grid, indica si corresponde al tramo/unión pedido.</summary>
    public static bool FilaCoincide(FilaGrid fila, string codTramo, string codUnion) =>
        !string.IsNullOrWhiteSpace(codUnion) &&
        string.Equals(fila.Weld.Trim(), codUnion.Trim(), StringComparison.OrdinalIgnoreCase) &&
        (string.IsNullOrWhiteSpace(codTramo) ||
         string.Equals(fila.Spool.Trim(), codTramo.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Nº de páginas del pager del panel de la pestaña indicada (1 si no hay pager).</summary>
    public Task<int> TotalPaginasProgressAsync(string tab) => LeerTotalPaginasAsync(TabPanelId(tab));

    /// <summary>Navega el pager del panel de la pestaña indicada a la página indicada (1-based).</summary>
    public Task<bool> IrAPaginaProgressAsync(string tab, int n) => IrAPaginaAsync(TabPanelId(tab), tab, n);

    /// <summary>Espera a que el grid visible deje de estar "procesando"; útil tras navegar páginas.</summary>
    public Task EsperarGridEstableAsync() => EsperarOverlayOcultoAsync(2000);

    /// <summary>
    /// Escribe el ISO en el campo de búsqueda de la pantalla NDE Progress y pulsa Search.
    /// </summary>
    public async Task BuscarIsoEnProgressAsync(string codIsometrico)
    {
        // Skipped only when the cached ISO is the same, ignoring case. The cache is cleared by
        // every reload and every save.
        if (string.Equals(_isoCargado, codIsometrico, StringComparison.OrdinalIgnoreCase))
            return; // mismo ISO ya cargado en esta página: no recargamos (ahorra un postback entero)

        // The value is set through JS with a change event instead of FillAsync, so the page's
        // change handlers run exactly as they would after a manual edit.
        await Page.Locator("#ctl00_cphBody_txtISONumber").EvaluateAsync(
            "(el, v) => { el.value = v; el.dispatchEvent(new Event('change', { bubbles: true })); }", codIsometrico);
        var btnSearch = Page.Locator("#ctl00_cphBody_lnkGet");
        if (await btnSearch.CountAsync() == 0) btnSearch = Page.Locator("#ctl00_cphBody_lbtGet");
        await btnSearch.ClickAsync();
        await EsperarPostbackAsync();
        await EsperarIsoCargadoEnProgressAsync(codIsometrico);
        _isoCargado = codIsometrico;
        // A new search brings the grid back to the default tab, so the tab choice is no longer
        // valid.
        _tabCargado = null; // nuevo ISO → hay que (re)seleccionar la pestaña
        _log.Info("ISO cargado en NDE Progress: " + codIsometrico);
    }

    /// <summary>
    /// Tras Search, espera a que el código ISO aparezca en la grilla/filtro antes de seleccionar la pestaña.
    /// </summary>
    private async Task EsperarIsoCargadoEnProgressAsync(string codIsometrico)
    {
        var fin = DateTime.UtcNow.AddMilliseconds(30000);
        while (DateTime.UtcNow < fin)
        {
            // Either the ISO text appears somewhere on the page, or the field holds the ISO and
            // the tab container or rows exist.
            if (await Page.GetByText(codIsometrico, new PageGetByTextOptions { Exact = false }).CountAsync() > 0)
                return;
            try
            {
                var isoActual = (await Page.Locator("#ctl00_cphBody_txtISONumber").InputValueAsync())?.Trim() ?? "";
                if (string.Equals(isoActual, codIsometrico, StringComparison.OrdinalIgnoreCase) &&
                    await Page.Locator("#ctl00_cphBody_tabProgress, span[id$='_lblWeldNo']").CountAsync() > 0)
                    return;
            }
            catch { }
            await Task.Delay(400);
        }
        // Throwing here stops a later tab selection from running against the default RT grid of
        // the previous ISO.
        throw new System.TimeoutException($"ISO '{codIsometrico}' no apareció en NDE Progress tras Search (el robot se quedaría en pestaña RT por defecto).");
    }

    /// <summary>Selecciona la pestaña (RT/Rx/UT/PT/MT/ORIF/PMI del TabContainer del grid progressivo).</summary>
    public async Task SeleccionarTabAsync(string tab)
    {
        // The cache alone is not trusted; the tab must still look active.
        if (string.Equals(_tabCargado, tab, StringComparison.OrdinalIgnoreCase) &&
            await TabPareceActivaAsync(tab))
        {
            return; // ya está abierta esa pestaña para el ISO cargado
        }
        _log.Info($"Seleccionando pestaña NDE Progress: {tab}…");
        await ClickCabeceraTabAsync(tab);
        await EsperarPostbackAsync();
        await EsperarContenidoTabAsync(tab);
        if (!await TabPareceActivaAsync(tab))
        {
            _log.Aviso($"Pestaña {tab}: primer clic no activó el panel; reintento…");
            await ClickCabeceraTabAsync(tab);
            await EsperarPostbackAsync();
            await EsperarContenidoTabAsync(tab);
        }
        if (!await TabPareceActivaAsync(tab))
        {
            await CapturarAsync("tab_no_activa_" + tab);
            throw new InvalidOperationException(
                $"No se pudo activar la pestaña '{tab}' en NDE Progress (sigue otra pestaña, p.ej. RT/Rx).");
        }
        _tabCargado = tab;
        _log.Info($"Pestaña NDE Progress activa: {tab}");
    }

    private async Task ClickCabeceraTabAsync(string tab)
    {
        var panelId = TabPanelId(tab);
        var cabecera = Page.Locator($"#__tab_{panelId}");
        if (await cabecera.CountAsync() > 0)
            await cabecera.ClickAsync();
        else
            await Page.GetByText(tab + " Progress", new PageGetByTextOptions { Exact = true }).First.ClickAsync();
    }

    /// <summary>
    /// Comprueba la clase activa del TabPanel (o, si no, que el panel sea visible).
    /// </summary>
    private async Task<bool> TabPareceActivaAsync(string tab)
    {
        var tabId = TabPanelId(tab);
        var cabecera = Page.Locator("#__tab_" + tabId);
        if (await cabecera.CountAsync() == 0) return false;
        try
        {
            // The active-tab class can sit on the header or on one of its ancestors, so up to six
            // parent levels are checked before falling back to panel visibility.
            if (await cabecera.EvaluateAsync<bool>(@"el => {
                    let n = el;
                    for (let i = 0; i < 6 && n; i++, n = n.parentElement) {
                        const c = (n.className || '').toString();
                        if (c.indexOf('ajax__tab_active') >= 0) return true;
                    }
                    return false;
                }"))
                return true;
        }
        catch { }
        try
        {
            // Fallback when no ancestor carries ajax__tab_active: a visible panel is taken as the
            // active tab.
            return await Page.Locator("#" + tabId).IsVisibleAsync();
        }
        catch { return false; }
    }

    /// <summary>
    /// Espera a que el postback AJAX termine y el grid del tab activo se pinte — ya sea con filas o,
    /// legítimamente, vacío ("No data available in the database").
    /// </summary>
    private async Task EsperarContenidoTabAsync(string tab)
    {
        var panelId = TabPanelId(tab);
        var infoPrefix = $"{panelId}_gdv{GridInfijo(tab)}ProgressInfo_";
        var fin = DateTime.UtcNow.AddMilliseconds(30000);

        while (DateTime.UtcNow < fin)
        {
            if (!await OverlayProcesandoVisibleAsync())
            {
                if (await Page.Locator($"span[id^='{infoPrefix}'][id$='_lblWeldNo']").CountAsync() > 0)
                    return; // grid pintado con filas
                if (await Page.Locator($"#{panelId} >> text=No data available").CountAsync() > 0)
                {
                    // Se confirma el estado "vacío" tras una pausa.
                    await Task.Delay(1500);
                    if (await Page.Locator($"span[id^='{infoPrefix}'][id$='_lblWeldNo']").CountAsync() > 0)
                        return;
                    _log.Aviso($"Pestaña {tab}: la web indica «No data available in the database» para esta ISO.");
                    return; // grid pintado pero sin filas (caso N/A legítimo)
                }
            }
            await Task.Delay(500);
        }
        // Running out of time only logs a warning; whoever reads the rows next gets whatever is on
        // screen.
        _log.Aviso($"Pestaña {tab}: no se pudo confirmar la carga del grid dentro del tiempo de espera.");
    }

    /// <summary>
    /// Id del panel de cada pestaña NDE Progress ("Orif" para ORIF, el nombre de la pestaña en el resto).
    /// </summary>
    private static string TabPanelId(string tab) => "ctl00_cphBody_tabProgress_tpn" + (tab == "ORIF" ? "Orif" : tab) + "Progress";

    /// <summary>
    /// Localiza la fila de una weld en el grid de la pestaña indicada y devuelve el sufijo <c>ctlNNN</c>
    /// de los controles de esa fila. Recorre todas las páginas del pager si el grid está paginado.
    /// </summary>
    public async Task<string?> LocalizarFilaAsync(string tab, string codTramo, string codUnion)
    {
        var panelId = TabPanelId(tab);
        // 1) Detectar paginación: nº total de páginas del pager del panel del tab activo
        //    (1 si el grid no tiene pager).
        int totalPaginas = await LeerTotalPaginasAsync(panelId);
        int paginasEscaneadas = 0;
        string? ultimaHuellaEscaneada = null;

        // Reset defensivo a página 1: el pager puede haberse quedado en otra página.
        if (totalPaginas > 1)
        {
            // The pager keeps its page between searches, so the scan starts again from page 1 to
            // avoid skipping the earlier pages.
            if (!await IrAPaginaAsync(panelId, tab, 1))
                _log.Aviso($"Fila {codTramo}/{codUnion}: no se pudo resetear a página 1 de {tab}; " +
                           "se continúa buscando en las filas visibles y página a página.");
        }

        // 2) Escanear todas las páginas (1..totalPaginas).
        for (int pagina = 1; pagina <= Math.Max(totalPaginas, 1); pagina++)
        {
            if (!await ConfirmarPaginaCargadaAsync(panelId, tab, pagina))
            {
                if (!await IrAPaginaAsync(panelId, tab, pagina))
                {
                    _log.Aviso($"Fila {codTramo}/{codUnion}: sync imperfecto página {pagina}/{totalPaginas} en {tab}; " +
                               "se escanean igual las filas visibles.");
                }
            }
            await EsperarOverlayOcultoAsync(2000);

            // Huella del grid: sirve para detectar que una página no se actualizó tras el cambio de página.
            var huella = await LeerHuellaGridAsync(panelId, tab);
            // The first page has no previous signature, so it can never count as "same signature".
            var mismaHuella = !string.IsNullOrEmpty(ultimaHuellaEscaneada) &&
                              string.Equals(huella, ultimaHuellaEscaneada, StringComparison.Ordinal);
            paginasEscaneadas++;
            ultimaHuellaEscaneada = huella;

            var ctl = await BuscarFilaEnPaginaActualAsync(panelId, tab, codTramo, codUnion);
            if (ctl is not null)
            {
                _log.Info($"Fila {codTramo}/{codUnion} localizada en {tab} " +
                          $"(intento página {pagina}/{Math.Max(totalPaginas, 1)}; " +
                          $"pagerConfirmado={await ConfirmarPaginaCargadaAsync(panelId, tab, pagina)}; " +
                          $"huella={ResumenHuella(huella)}).");
                return ctl;
            }
            // The same signature on a page before the last one means the page change did not load
            // new rows. Only a warning is logged and the scan goes on, so a stuck pager cannot
            // make the loop end early.
            if (mismaHuella && pagina < totalPaginas)
            {
                _log.Aviso($"Fila {codTramo}/{codUnion}: tras intento a página {pagina} la huella no cambió " +
                           $"({ResumenHuella(huella)}); se intenta la siguiente.");
            }
        }

        _log.Aviso($"Fila {codTramo}/{codUnion} NO encontrada en {tab} tras escanear {paginasEscaneadas} página(s) " +
                   $"(de {Math.Max(totalPaginas, 1)} del pager; " +
                   $"última huella={ResumenHuella(ultimaHuellaEscaneada ?? "")}).");
        return null;
    }

    /// <summary>Devuelve el dropdown del pager del panel indicado (puede no existir si el grid tiene 1 sola página).</summary>
    private ILocator PagerDelPanel(string panelId) =>
        Page.Locator($"#{panelId} select[id*='ddlPages'], #{panelId} select[id*='Page']").First;

    /// <summary>Lee el nº total de páginas del pager del panel activo (1 si no hay pager o si no se puede leer).</summary>
    private async Task<int> LeerTotalPaginasAsync(string panelId)
    {
        try
        {
            var pager = PagerDelPanel(panelId);
            if (await pager.CountAsync() == 0) return 1;
            // The number of options is the number of pages. For example, 7 options means 7 pages.
            return await pager.Locator("option").CountAsync();
        }
        catch { return 1; }
    }

    /// <summary>
    /// Firma del grid visible: secuencia "spool|weld" separada por ';'. Sirve para detectar que
    /// un cambio de página realmente cargó una página distinta.
    /// </summary>
    private async Task<string> LeerHuellaGridAsync(string panelId, string tab)
    {
        var infoPrefix = $"{panelId}_gdv{GridInfijo(tab)}ProgressInfo_";
        var weldLabels = Page.Locator($"span[id^='{infoPrefix}'][id$='_lblWeldNo']");
        int n = await weldLabels.CountAsync();
        if (n == 0) return "";
        var partes = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            var lbl = weldLabels.Nth(i);
            var weldNo = (await lbl.InnerTextAsync()).Trim();
            var id = await lbl.GetAttributeAsync("id") ?? "";
            var ctl = ExtraerCtl(id);
            string spool = "";
            if (ctl is not null)
            {
                try
                {
                    spool = (await Page.Locator($"#{infoPrefix}{ctl}_lblSpoolNo").InnerTextAsync()).Trim();
                }
                catch { }
            }
            partes.Add(spool + "|" + weldNo);
        }
        return string.Join(";", partes);
    }

    /// <summary>
    /// Resumen breve de la huella para los logs: primera y última fila + nº de filas.
    /// </summary>
    private static string ResumenHuella(string huella)
    {
        if (string.IsNullOrEmpty(huella)) return "(vacía)";
        var partes = huella.Split(';');
        if (partes.Length <= 2) return huella;
        // Example: "S1|W1;S1|W2;S2|W3" gives "S1|W1…S2|W3 (3 filas)".
        return $"{partes[0]}…{partes[^1]} ({partes.Length} filas)";
    }

    /// <summary>Detecta el overlay AJAX de "procesando" visible en la página.</summary>
    private async Task<bool> OverlayProcesandoVisibleAsync()
    {
        try
        {
            return await Page.Locator(
                "div[id*='UpdateProgress']:visible, " +
                "div.UpdateProgress:visible, " +
                "#ctl00_UpdateProgress1:visible, " +
                "div[id*='updProgress']:visible").CountAsync() > 0;
        }
        catch { return false; }
    }

    /// <summary>Espera a que el overlay de "procesando" deje de estar visible.</summary>
    private async Task EsperarOverlayOcultoAsync(int timeoutMs)
    {
        var fin = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < fin)
        {
            if (!await OverlayProcesandoVisibleAsync())
            {
                return;
            }
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Confirma que el pager ya refleja la página pedida: el nº de página del select coincide con
    /// <paramref name="n"/>, no hay overlay, el texto "Page X of Y" (si existe) coincide y hay filas o
    /// el grid indica explícitamente que no hay datos.
    /// </summary>
    private async Task<bool> ConfirmarPaginaCargadaAsync(string panelId, string tab, int n)
    {
        try
        {
            if (await OverlayProcesandoVisibleAsync()) return false;
            // Sin pager sólo existe la página 1.
            var pager = PagerDelPanel(panelId);
            if (await pager.CountAsync() == 0) return n == 1;
            // The option value has to be the page number as text, for example "3"; invariant
            // culture keeps it free of locale formatting.
            if (await pager.InputValueAsync() != n.ToString(CultureInfo.InvariantCulture)) return false;
            // Verificación del nº de página renderizado en el texto visible ("Page X of Y").
            try
            {
                string textoVisible = await pager.EvaluateAsync<string>(@"sel => {
                        const host = sel.closest('td, div, span, table') || sel.parentElement;
                        return (host && host.innerText) ? host.innerText : '';
                    }") ?? "";
                var m = Regex.Match(textoVisible, @"Page\s+(\d+)\s+of\s+(\d+)", RegexOptions.IgnoreCase);
                // Fallback for pagers that print "3 of 7" without the word "Page". The lookbehind
                // stops a match from starting in the middle of a longer number.
                if (!m.Success) m = Regex.Match(textoVisible, @"(?<!\d)(\d+)\s+of\s+(\d+)", RegexOptions.IgnoreCase);
                if (m.Success && int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) != n)
                    return false;
            }
            catch { }
            // A page counts as loaded only if it has rows or shows the explicit "No data
            // available" message; an empty grid still painting does not count.
            return !string.IsNullOrEmpty(await LeerHuellaGridAsync(panelId, tab)) ||
                   await Page.Locator($"#{panelId} >> text=No data available").CountAsync() > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Selecciona <paramref name="n"/> en el dropdown del pager del panel de la pestaña y espera a que
    /// el grid se recargue, comparando la huella del grid antes y después. Si ya estamos en esa página,
    /// sólo espera a que el contenido esté pintado. Sin pager, sólo la página 1 es válida.
    /// </summary>
    private async Task<bool> IrAPaginaAsync(string panelId, string tab, int n)
    {
        try
        {
            var pager = PagerDelPanel(panelId);
            if (await pager.CountAsync() == 0) return n == 1;
            var destino = n.ToString(CultureInfo.InvariantCulture);
            if (await pager.InputValueAsync() == destino)
            {
                // The pager is already on the target page: this only waits for the content. It
                // returns true even without full confirmation so the caller still scans.
                await EsperarOverlayOcultoAsync(12000);
                await EsperarContenidoTabAsync(tab);
                if (await ConfirmarPaginaCargadaAsync(panelId, tab, n)) return true;
                _log.Aviso($"Pestaña {tab}: pager ya en página {n} sin confirmación completa de filas; se continúa.");
                return true;
            }

            string huellaAntes = await LeerHuellaGridAsync(panelId, tab);
            await pager.SelectOptionAsync(destino);

            var inicio = DateTime.UtcNow;
            var fin = inicio.AddMilliseconds(12000);
            bool vimosOverlay = false;
            bool reintentoChange = false;
            string huellaAhora = huellaAntes;
            while (DateTime.UtcNow < fin)
            {
                await Task.Delay(250);
                if (await OverlayProcesandoVisibleAsync())
                {
                    vimosOverlay = true;
                    continue;
                }

                try { huellaAhora = await LeerHuellaGridAsync(panelId, tab); }
                catch { continue; }
                // An empty signature counts as "not changed yet" because the grid is cleared while
                // the page reloads; accepting it would scan a half-painted page.
                if (string.IsNullOrEmpty(huellaAhora) || string.Equals(huellaAhora, huellaAntes, StringComparison.Ordinal))
                {
                    // Nada cambió: si en ~1.5 s ni overlay ni refresh, el change pudo no haberse
                    // disparado; reintentamos explícitamente dispatchEvent('change').
                    if (!vimosOverlay && !reintentoChange && (DateTime.UtcNow - inicio).TotalSeconds >= 1.5)
                    {
                        reintentoChange = true;
                        try
                        {
                            await PagerDelPanel(panelId).EvaluateAsync(
                                "sel => { sel.dispatchEvent(new Event('change', { bubbles: true })); }");
                        }
                        catch { }
                    }
                    continue;
                }

                // Grid refrescado con firma distinta.
                if (await ConfirmarPaginaCargadaAsync(panelId, tab, n))
                {
                    _log.Info($"Pestaña {tab}: página {n} sincronizada (huella {ResumenHuella(huellaAntes)} → {ResumenHuella(huellaAhora)}).");
                    await EsperarContenidoTabAsync(tab);
                    return true;
                }
                _log.Info($"Pestaña {tab}: página {n} usable por cambio de huella " +
                          $"({ResumenHuella(huellaAntes)} → {ResumenHuella(huellaAhora)}) aunque pager/texto no confirmó del todo.");
                await EsperarContenidoTabAsync(tab);
                return true;
            }

            // Sin cambio de huella dentro del plazo: se revisa una vez más huella y pager.
            await EsperarOverlayOcultoAsync(1500);
            try { huellaAhora = await LeerHuellaGridAsync(panelId, tab); } catch { }
            bool cambioTrasTimeout = !string.IsNullOrEmpty(huellaAhora) &&
                                     !string.Equals(huellaAhora, huellaAntes, StringComparison.Ordinal);
            bool pagerEnDestino = false;
            try
            {
                var pagerActual = await PagerDelPanel(panelId).InputValueAsync();
                pagerEnDestino = pagerActual == destino;
            }
            catch { }
            // After the wait, any one of three signals is enough to treat the page as usable: a
            // new signature, the pager showing the target, or a full confirmation.
            bool confirmada = cambioTrasTimeout || pagerEnDestino ||
                              await ConfirmarPaginaCargadaAsync(panelId, tab, n);
            if (confirmada)
            {
                _log.Aviso($"Pestaña {tab}: timeout parcial a página {n} pero grid usable " +
                           $"(huella {ResumenHuella(huellaAntes)} → {ResumenHuella(huellaAhora)}; " +
                           $"pager={pagerEnDestino}; overlayVisto={vimosOverlay}).");
                await EsperarContenidoTabAsync(tab);
                return true;
            }
            _log.Aviso($"Pestaña {tab}: timeout esperando recarga a página {n} " +
                       $"(huella previa={ResumenHuella(huellaAntes)}; overlayVisto={vimosOverlay}). " +
                       "El caller escaneará las filas visibles de todos modos.");
            // Returning false does not stop the search; the caller still scans whatever rows are
            // visible.
            return false;
        }
        catch (Exception e)
        {
            _log.Aviso($"Pestaña {tab}: error paginando a la página {n}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Recorre sólo las filas del grid de la pestaña indicada y devuelve el sufijo <c>ctlNNN</c> de la fila
    /// cuya weld (y spool, si se indica) coincide.
    /// </summary>
    private async Task<string?> BuscarFilaEnPaginaActualAsync(string panelId, string tab, string codTramo, string codUnion)
    {
        var infoPrefix = $"{panelId}_gdv{GridInfijo(tab)}ProgressInfo_";
        var weldLabels = Page.Locator($"span[id^='{infoPrefix}'][id$='_lblWeldNo']");
        int n = await weldLabels.CountAsync();
        for (int i = 0; i < n; i++)
        {
            var lbl = weldLabels.Nth(i);
            var weldEnFila = (await lbl.InnerTextAsync()).Trim();
            if (!string.Equals(weldEnFila, codUnion, StringComparison.OrdinalIgnoreCase)) continue;
            var idLabel = await lbl.GetAttributeAsync("id") ?? "";
            var ctl = ExtraerCtl(idLabel);
            if (ctl is null) continue;
            if (string.IsNullOrWhiteSpace(codTramo)) return ctl; // sin criterio de tramo
            var spoolEnFila = (await Page.Locator($"#{infoPrefix}{ctl}_lblSpoolNo").InnerTextAsync()).Trim();
            if (string.Equals(spoolEnFila, codTramo, StringComparison.OrdinalIgnoreCase)) return ctl;
        }
        return null;
    }

    /// <summary>
    /// Infijo que LorneRel usa para el id del grid y la info asociada: "Orif" (no "ORIF") en ORIF,
    /// el nombre de la pestaña en el resto.
    /// </summary>
    private static string GridInfijo(string tab) => tab == "ORIF" ? "Orif" : tab;

    /// <summary>Extrae "ctlNNN" de un id de la forma "..._ctlNNN_lbl..." o "..._ctlNNN_chk...".</summary>
    private static string? ExtraerCtl(string id)
    {
        // Takes only the first _ctlNNN_ followed by _lbl or _chk (the batch panel's checkboxes). An
        // id without that pattern gives null and the row is skipped.
        var m = Regex.Match(id, @"_(ctl\d+)_(?:lbl|chk)");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Lee el estado y los campos de una fila por su sufijo <c>ctlNNN</c>; <c>Editable</c> refleja que el
    /// campo Rep está activo, que es la condición para rellenarla.
    /// </summary>
    public async Task<EstadoFila> LeerFilaAsync(string tab, string ctl)
    {
        var panelId = TabPanelId(tab);
        // Editable fields use the gdv...Progress_ prefix, while the labels use
        // gdv...ProgressInfo_.
        var filaPrefix = $"{panelId}_gdv{GridInfijo(tab)}Progress_{ctl}_";
        var campoRep = await CampoRepAsync(filaPrefix);
        var campoFecha = await CampoFechaAsync(filaPrefix);
        var campoAcc = await CampoAccAsync(filaPrefix);
        // A row without a Rep field is not editable; CampoRepLocalizado tells that case apart from
        // a disabled field.
        bool editable = campoRep is not null && await campoRep.IsEditableAsync();
        string repActual = campoRep is not null ? await campoRep.InputValueAsync() : "";
        string fechaActual = campoFecha is not null ? await campoFecha.InputValueAsync() : "";
        string accActual = "";
        if (campoAcc is not null)
        {
            try { accActual = await campoAcc.InputValueAsync(); } catch { }
        }
        string wcat = "";
        try
        {
            var lblWCat = Page.Locator($"#{panelId}_gdv{GridInfijo(tab)}ProgressInfo_{ctl}_lblWCat");
            if (await lblWCat.CountAsync() > 0)
                wcat = (await lblWCat.InnerTextAsync()).Trim();
        }
        catch { }
        return new EstadoFila(editable, repActual.Trim(), fechaActual.Trim(), accActual.Trim(), ctl,
                              campoRep is not null, wcat);
    }

    /// <summary>
    /// Barrido masivo "Activate NDE 100 %" de la pantalla NDE Preparation: "Search joints per" = 2,
    /// categoría All, ISO vacío y Search; marca el checkbox de cada fila pendiente (sin fondo azul) y
    /// pagina con Next hasta que no queden filas. Con dryRun sólo marca, sin Save.
    /// </summary>
    public async Task<ResultadoOperacion> ActivarNde100MasivoPendientesAsync(bool dryRun)
    {
        // Los postbacks de la tabla pueden abrir un confirm JS; sin handler bloquearía los clics.
        EventHandler<IDialog> onDialog = (_, dialog) =>
        {
            _log.Aviso($"NDE100 masivo · diálogo: {dialog.Message}");
            _ = dialog.AcceptAsync();
        };
        Page.Dialog += onDialog;
        try
        {
            await NavegarPorMenuAsync("PSMS_PRFB_05_PreparationNDE.aspx", forzarRecarga: true);

            var selCombo = Page.Locator("#ctl00_cphBody_ddlFabricationPreparationSearchJoints");
            if (await selCombo.CountAsync() == 0)
            {
                var capt = await CapturarAsync("nde100_masivo_sin_selector");
                return new ResultadoOperacion(false, "NDE100 masivo: no se encontró «Search joints per»", capt);
            }
            await selCombo.SelectOptionAsync("2");
            await EsperarPostbackAsync();
            // Si el postback del combo no abrió la pantalla NDE100, se navega explícitamente.
            if (!Page.Url.Contains(NDE100_ASPX, StringComparison.OrdinalIgnoreCase))
            {
                if (!await IntentarGotoFragmentoAsync(NDE100_ASPX) &&
                    !Page.Url.Contains(NDE100_ASPX, StringComparison.OrdinalIgnoreCase))
                {
                    var msg = $"NDE100 masivo: no se abrió {NDE100_ASPX} (URL: {Page.Url})";
                    var capt = await CapturarAsync("nde100_masivo_sin_pagina");
                    return new ResultadoOperacion(false, msg, capt);
                }
            }

            // The ISO is cleared before and after choosing the category, because the category
            // postback can refill the field with an old ISO.
            await LimpiarIsoNde100Async();
            if (!await SeleccionarCategoriaNde100Async("All"))
            {
                var capt = await CapturarAsync("nde100_masivo_sin_all");
                return new ResultadoOperacion(false,
                    "NDE100 masivo: no se pudo seleccionar categoría All en el tipo de END", capt);
            }
            await LimpiarIsoNde100Async();

            _log.Info($"NDE100 masivo · categoría All (una pasada, sin recorrer END a END). URL: {Page.Url}");

            await CapturarAsync("nde100_masivo_pre_search");

            var btnSearch = await LocalizarBotonSearchNde100Async();
            if (btnSearch is null)
            {
                var capt = await CapturarAsync("nde100_masivo_sin_search");
                return new ResultadoOperacion(false, "NDE100 masivo: no se encontró Search", capt);
            }
            await btnSearch.ClickAsync();
            await EsperarPostbackAsync();

            var checks = Page.Locator(
                "input[type=checkbox][id*='cusGrdvNDE100'][id$='_chkSelected'], " +
                "input[type=checkbox][id*='NDE100'][id$='_chkSelected']");
            int totalInicial = await EsperarCheckboxesNde100Async(checks, timeoutMs: 45000);
            // One more Search when the first returns no rows, since the first postback after
            // loading the page sometimes paints an empty grid.
            if (totalInicial == 0)
            {
                _log.Aviso("NDE100 masivo · All: 0 filas; reintento Search…");
                await btnSearch.ClickAsync();
                await EsperarPostbackAsync();
                totalInicial = await EsperarCheckboxesNde100Async(checks, timeoutMs: 20000);
            }
            _log.Info($"NDE100 masivo · All: {totalInicial} checkbox(es) tras Search.");
            if (totalInicial == 0)
            {
                var capt = await CapturarAsync("nde100_masivo_all_sin_filas");
                return new ResultadoOperacion(false,
                    "NDE100 masivo: categoría All no devolvió filas tras Search.", capt);
            }

            int totalMarcadas = 0;
            int totalAzul = 0;
            int totalDisabled = 0;
            int totalYaMarcadas = 0;
            int paginas = 0;
            int savesOk = 0;
            int savesKo = 0;
            int paginasVaciasSeguidas = 0;

            // NDE100_MAX_PAGINAS caps the loop even if the Next button never turns disabled.
            for (int pagina = 1; pagina <= NDE100_MAX_PAGINAS; pagina++)
            {
                paginas++;
                // Each page gets a fresh count, since Save and Next replace the grid.
                var checksPagina = await checks.CountAsync();
                if (checksPagina == 0)
                    break;

                int marcadasPagina = 0;
                for (int i = 0; i < checksPagina; i++)
                {
                    var chk = checks.Nth(i);
                    try
                    {
                        if (!await chk.IsVisibleAsync())
                            continue;
                        if (!await chk.IsEnabledAsync())
                        {
                            totalDisabled++;
                            continue;
                        }
                        // Rows already checked count as done, so running this again only adds rows
                        // that are still pending.
                        if (await chk.IsCheckedAsync())
                        {
                            totalYaMarcadas++;
                            continue;
                        }

                        // Fila azul = weld que ya cuenta con NDE 100 %: no se marca.
                        if (await FilaNde100EsAzulAsync(chk))
                        {
                            totalAzul++;
                            continue;
                        }

                        await chk.CheckAsync(new LocatorCheckOptions { Timeout = 5000 });
                        marcadasPagina++;
                        totalMarcadas++;
                    }
                    catch (Exception e)
                    {
                        _log.Aviso($"NDE100 masivo · All p{pagina} chk{i + 1}: {e.Message}");
                    }
                }
                _log.Info($"NDE100 masivo · All página {pagina}: {marcadasPagina} marcada(s).");

                if (marcadasPagina > 0)
                {
                    paginasVaciasSeguidas = 0;
                    await CapturarAsync($"nde100_masivo_all_p{pagina}_pre_save");

                    if (dryRun)
                    {
                        _log.Info($"NDE100 masivo · [dry-run] All p{pagina}: sin Save.");
                    }
                    else
                    {
                        var btnSave = Page.GetByRole(AriaRole.Button, new PageGetByRoleOptions { Name = "Save" }).First;
                        if (await btnSave.CountAsync() == 0)
                            btnSave = Page.Locator("#ctl00_cphBody_lbtSaveNDE100, a[id*='Save'][id*='NDE']").First;

                        await btnSave.ClickAsync();
                        await EsperarPostbackAsync();
                        bool ok = await EsperarMensajeGuardadoAsync(timeoutMs: 8000);
                        await IntentarCerrarDialogosYMensajesAsync();

                        if (ok) savesOk++; else savesKo++;
                        _log.Info($"NDE100 masivo · All p{pagina}: Save → {(ok ? "OK" : "sin confirmación")}.");
                        await CapturarAsync($"nde100_masivo_all_p{pagina}_post_save");
                    }
                }
                else
                {
                    // Dos páginas seguidas sin nada nuevo: fin del barrido.
                    paginasVaciasSeguidas++;
                    // The sweep stops after two pages in a row with nothing new to check, or when
                    // Next is not available.
                    if (paginasVaciasSeguidas >= 2)
                    {
                        _log.Info($"NDE100 masivo · All: 2 páginas seguidas sin nada nuevo; fin.");
                        break;
                    }
                }

                if (!await AvanzarPaginaNde100Async())
                    break;
            }

            var capturaFin = await CapturarAsync("nde100_masivo_fin");
            var msgFinal = $"NDE100 masivo: categoría=All, páginas={paginas}, " +
                           $"marcadas={totalMarcadas}, omitidas_azul={totalAzul}, disabled={totalDisabled}, " +
                           $"ya_marcadas={totalYaMarcadas}" +
                           (dryRun ? " [dry-run sin Save]" : $", saves_ok={savesOk}, saves_ko={savesKo}");
            // Success only means no save went unconfirmed; a dry run is always true.
            return new ResultadoOperacion(savesKo == 0, msgFinal, capturaFin);
        }
        catch (Exception e)
        {
            var msgEx = "NDE100 masivo: excepción " + e.Message;
            var capt = await CapturarAsync("nde100_masivo_excepcion");
            return new ResultadoOperacion(false, msgEx, capt);
        }
        finally
        {
            Page.Dialog -= onDialog;
        }
    }

    /// <summary>Vacía el campo ISO de la pantalla NDE100.</summary>
    private async Task LimpiarIsoNde100Async()
    {
        var txtIso = Page.Locator("#ctl00_cphBody_txtISONumber");
        if (await txtIso.CountAsync() == 0) return;
        await txtIso.FillAsync("");
        await txtIso.EvaluateAsync("el => { el.value = ''; el.dispatchEvent(new Event('change', { bubbles: true })); }");
    }

    private async Task<ILocator?> LocalizarBotonSearchNde100Async()
    {
        var btn = Page.Locator(
            "#ctl00_cphBody_btnNDE100Search, #ctl00_cphBody_btnFabricationPreparationNDESearch"
        );
        if (await btn.CountAsync() > 0)
            return btn.First;

        btn = Page.Locator("input[type=image][id*='NDE100'][id*='Search'], input[type=image][title='Search']");
        if (await btn.CountAsync() > 0)
            return btn.First;

        btn = Page.GetByRole(AriaRole.Button, new PageGetByRoleOptions { Name = "Search" });
        return await btn.CountAsync() > 0 ? btn.First : null;
    }

    /// <summary>
    /// Selecciona en el combo del tipo de END la opción cuyo valor o texto coincide con <paramref name="cat"/>
    /// (para "All" también acepta "(ALL)" y textos que empiecen por "ALL") y espera el postback.
    /// </summary>
    private async Task<bool> SeleccionarCategoriaNde100Async(string cat)
    {
        var ddl = Page.Locator("#ctl00_cphBody_ddlNDECategory");
        if (await ddl.CountAsync() == 0)
            ddl = Page.Locator("#ctl00_cphBody_ddlFabricationPreparationNDECategory");
        if (await ddl.CountAsync() == 0)
            return false;

        try
        {
            // Picks the first option whose value or text equals cat. For "All" it also accepts
            // "(ALL)" and text starting with ALL. Any other category also matches by text
            // containing it.
            string? objetivoVal = await ddl.EvaluateAsync<string?>(@"(el, cat) => {
  const opts = Array.from(el.options || []);
  const u = String(cat).toUpperCase().trim();
  const esAll = u === 'ALL';
  const hit = opts.find(o => {
    const v = (o.value || '').trim();
    const t = (o.text || '').trim();
    const vu = v.toUpperCase();
    const tu = t.toUpperCase();
    if (vu === u || tu === u) return true;
    if (esAll) {
      if (vu === 'ALL' || tu === 'ALL' || tu === '(ALL)') return true;
      if (/^ALL\b/.test(tu) || /^\(ALL\)/.test(tu)) return true;
    }
    return !esAll && tu.includes(u);
  });
  return hit ? hit.value : null;
}", cat);
            if (string.IsNullOrEmpty(objetivoVal))
                return false;
            await ddl.SelectOptionAsync(objetivoVal);
            await EsperarPostbackAsync();
            return true;
        }
        catch (Exception e)
        {
            _log.Aviso("NDE100 · SelectOption " + cat + ": " + e.Message);
            return false;
        }
    }

    /// <summary>Espera a que aparezcan los checkboxes de fila (chkSelected) en el grid NDE100.</summary>
    private static async Task<int> EsperarCheckboxesNde100Async(ILocator checks, int timeoutMs)
    {
        var fin = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < fin)
        {
            var n = await checks.CountAsync();
            if (n > 0)
                return n;
            await Task.Delay(400);
        }
        // One more count at the deadline, so rows that arrive on the last poll are not missed.
        return await checks.CountAsync();
    }

    /// <summary>
    /// Indica si la fila del checkbox (o una de sus celdas) tiene fondo azul, es decir, una weld que ya
    /// cuenta con NDE 100 %.
    /// </summary>
    private static async Task<bool> FilaNde100EsAzulAsync(ILocator chk)
    {
        // Blue means the blue channel is at least 140 and clearly higher than red and green, or
        // one of the listed hex codes. For example, rgb(82,117,173) is blue and rgb(200,200,200)
        // is not.
        return await chk.EvaluateAsync<bool>(@"el => {
  const esAzul = (bg) => {
    if (!bg) return false;
    const m = String(bg).match(/rgba?\((\d+),\s*(\d+),\s*(\d+)/i);
    if (m) {
      const r = +m[1], g = +m[2], b = +m[3];
      return b >= 140 && b > r + 25 && b > g + 15;
    }
    return /#(?:5275ad|5b9bd5|4472c4|0070c0|3366cc|4169e1|1e90ff)/i.test(bg);
  };
  let n = el.closest('tr') || el.parentElement;
  for (let k = 0; k < 6 && n; k++, n = n.parentElement) {
    if (n.nodeType !== 1) continue;
    const st = getComputedStyle(n);
    if (esAzul(st.backgroundColor)) return true;
    const bgAttr = n.getAttribute('bgcolor');
    if (bgAttr && esAzul(bgAttr)) return true;
    if (n.tagName === 'TR') {
      for (const td of n.querySelectorAll(':scope > td')) {
        if (esAzul(getComputedStyle(td).backgroundColor)) return true;
        const tdAttr = td.getAttribute('bgcolor');
        if (tdAttr && esAzul(tdAttr)) return true;
      }
    }
  }
  return false;
}");
    }

    /// <summary>
    /// Pulsa Next del pager NDE100 si está habilitado; devuelve false si no hay siguiente página.
    /// </summary>
    private async Task<bool> AvanzarPaginaNde100Async()
    {
        var next = Page.Locator("#ctl00_cphBody_cusGrdvNDE100_ctl01_ibtNext");
        if (await next.CountAsync() == 0)
            next = Page.Locator("input[id*='cusGrdvNDE100'][id$='_ibtNext']").First;
        if (await next.CountAsync() == 0)
            return false;

        try
        {
            if (!await next.IsEnabledAsync())
                return false;
            // The Next image button can stay enabled while looking switched off, through a hidden
            // style or an _off/disabled image, and that also counts as the last page.
            if (await next.EvaluateAsync<bool>(@"el => {
  if (el.disabled) return true;
  const st = getComputedStyle(el);
  if (st.visibility === 'hidden' || st.display === 'none') return true;
  const src = (el.getAttribute('src') || '').toLowerCase();
  return src.includes('disabled') || src.includes('_off');
}"))
            {
                return false;
            }
            await next.ClickAsync(new LocatorClickOptions { Timeout = 5000 });
            await EsperarPostbackAsync();
            return true;
        }
        catch (Exception e)
        {
            _log.Aviso("NDE100 masivo · Next: " + e.Message);
            return false;
        }
    }

    private async Task<bool> IntentarGotoFragmentoAsync(string urlFragment)
    {
        try
        {
            // URL absoluta por defecto; si el DOM ya tiene un enlace a esa pantalla, se usa su href.
            var destino = "https://lornerel.portal.example/UI/Modules/PR00/PRFB/" +
                          urlFragment + "?key=";
            var enlace = Page.Locator($"a[href*='{urlFragment}']:not([href$='#'])").First;
            if (await enlace.CountAsync() > 0)
            {
                var href = await enlace.GetAttributeAsync("href");
                if (!string.IsNullOrWhiteSpace(href) && !href.EndsWith("#", StringComparison.Ordinal))
                {
                    destino = href.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? href
                        : "https://lornerel.portal.example" + (href.StartsWith('/') ? href : "/" + href.TrimStart('~', '/'));
                }
            }
            await Page.GotoAsync(destino, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
            await EsperarPostbackAsync();
            return Page.Url.Contains(urlFragment, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e)
        {
            _log.Aviso("Goto " + urlFragment + ": " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Activación NDE 100 % de una weld en PreparationNDE:
    ///   1. menú Fabrication → PSMS_PRFB_05_PreparationNDE
    ///   2. "Search joints per" = 2, categoría All (o la del END de la pestaña), ISO del ítem + Search
    ///   3. checkbox chkSelected de la fila de la weld
    ///   4. Save
    /// Con <paramref name="dryRun"/>=true solo marca la celda y deja sin guardar, a la vista.
    /// </summary>
    public async Task<ResultadoOperacion> ActivarEnd100Async(ColaItem item, string tab, bool dryRun)
    {
        await NavegarPorMenuAsync("PSMS_PRFB_05_PreparationNDE.aspx");

        var combo = Page.Locator("#ctl00_cphBody_ddlFabricationPreparationSearchJoints");
        if (await combo.CountAsync() == 0)
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_end100_sin_selector");
            return new ResultadoOperacion(false, "modo NDE100: no se encontró el selector «Search joints per»", capt);
        }
        await combo.SelectOptionAsync("2");
        await EsperarPostbackAsync();

        const string TODAS = "All";
        if (!await SeleccionarCategoriaNde100Async(TODAS))
        {
            var ddlCategoria = await LocalizarDdlCategoriaNdeAsync();
            if (ddlCategoria is not null)
            {
                // Used only when there is no "All" option: this picks the option for the tab's
                // test type.
                var valorElegido = await ElegirOpcionCategoriaAsync(ddlCategoria, tab);
                if (valorElegido is null)
                    _log.Aviso($"cola{item.IdCola}: modo NDE100 sin All ni opción para '{tab}'; se intenta buscar sin categoría.");
                else
                {
                    await ddlCategoria.SelectOptionAsync(valorElegido);
                    await EsperarPostbackAsync();
                    _log.Aviso($"cola{item.IdCola}: modo NDE100 sin All; fallback categoría {valorElegido}.");
                }
            }
        }
        else
        {
            _log.Info($"cola{item.IdCola}: modo NDE100, categoría All (no END a END).");
        }

        // Buscador del ISO: se teclea el ISO del ítem y se pulsa Search.
        var txt = Page.Locator("#ctl00_cphBody_txtISONumber");
        if (await txt.CountAsync() == 0)
            txt = Page.Locator("input[type=text][id*='ISONumber'], input[type=text][id*='FabricationPreparation'][id*='ISO' i]").First;
        if (await txt.CountAsync() == 0)
            txt = Page.Locator("div:has(select) >> input[type=text]:visible").First;
        if (await txt.CountAsync() == 0)
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_end100_sin_buscador");
            return new ResultadoOperacion(false, "modo NDE100: no se encontró el buscador de ISO", capt);
        }
        await txt.EvaluateAsync(
            "(el, v) => { el.value = v; el.dispatchEvent(new Event('change', { bubbles: true })); }",
            item.CodIsometrico);

        await CapturarAsync($"cola{item.IdCola}_end100_paso1_filtros");
        var btnSearch = Page.Locator("#ctl00_cphBody_btnFabricationPreparationNDESearch");
        if (await btnSearch.CountAsync() == 0)
        {
            btnSearch = Page.Locator(
                "#ctl00_cphBody_btnNDE100Search, input[type=image][id*='Search'], input[type=image][title='Search'], a:has(img[alt='Search'])").First;
        }
        if (await btnSearch.CountAsync() == 0)
            btnSearch = Page.GetByRole(AriaRole.Button, new PageGetByRoleOptions { Name = "Search" }).First;
        if (await btnSearch.CountAsync() > 0)
            await btnSearch.ClickAsync();
        else
            await txt.PressAsync("Enter");
        await EsperarPostbackAsync();

        // Se espera a que haya alguna fila con lblWeldNo; mientras tanto, si el ISO aparece como
        // elemento clicable (no el propio input), se pulsa.
        var finWelds = DateTime.UtcNow.AddMilliseconds(30_000);
        // Until weld rows appear, a visible element showing the ISO (but not the input itself) is
        // clicked; some result lists need that click to open the welds.
        while (DateTime.UtcNow < finWelds && await ContarFilasWeldGenericasAsync() == 0)
        {
            var lupa = Page.GetByText(item.CodIsometrico, new PageGetByTextOptions { Exact = false }).First;
            try
            {
                if (await lupa.CountAsync() > 0 && await lupa.IsVisibleAsync() &&
                    !string.Equals(await lupa.EvaluateAsync<string>("el => el.tagName"), "INPUT", StringComparison.OrdinalIgnoreCase))
                {
                    await lupa.ClickAsync(new LocatorClickOptions { Timeout = 3000 });
                    await EsperarPostbackAsync();
                }
            }
            catch { }
            await Task.Delay(500);
        }

        await CapturarAsync($"cola{item.IdCola}_end100_paso2_tras_search");
        if (await ContarFilasWeldGenericasAsync() == 0)
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_end100_sin_welds");
            return new ResultadoOperacion(false, "modo NDE100: no se cargaron welds para el ISO tras Search", capt);
        }

        var prefijoFila = await LocalizarPrefijoFilaWeldGenericaAsync(item);
        if (prefijoFila is null)
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_end100_weld_no_encontrada");
            return new ResultadoOperacion(false, "modo NDE100: weld no encontrada en el panel de activación", capt);
        }

        var chk = Page.Locator("#" + prefijoFila + "chkSelected");
        if (await chk.CountAsync() == 0)
            chk = Page.Locator("input[type=checkbox][id^='" + prefijoFila + "']").First;
        if (await chk.CountAsync() == 0)
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_end100_sin_checkbox");
            return new ResultadoOperacion(false, "modo NDE100: la fila no tiene checkbox de selección", capt);
        }
        // An already checked weld counts as success without saving, so repeating the item does
        // nothing.
        if (await chk.IsCheckedAsync())
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_end100_ya_activada");
            return new ResultadoOperacion(true, "modo NDE100: la weld ya estaba activada", capt);
        }
        // El checkbox puede tardar en habilitarse tras el postback.
        if (!await chk.IsEnabledAsync())
        {
            var finChk = DateTime.UtcNow.AddMilliseconds(5000);
            while (DateTime.UtcNow < finChk && !await chk.IsEnabledAsync())
                await Task.Delay(400);
        }
        if (!await chk.IsEnabledAsync())
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_end100_chk_deshabilitado");
            return new ResultadoOperacion(false, "modo NDE100: checkbox de la weld deshabilitado", capt);
        }
        await chk.CheckAsync();

        var pre = await CapturarAsync($"cola{item.IdCola}_end100_pre_save");
        if (dryRun)
            return new ResultadoOperacion(true, "[dry-run] weld activada en NDE100, SIN guardar", pre);

        var btnSave = Page.Locator("#ctl00_cphBody_lbtSaveFabricationPreparationNDE");
        if (await btnSave.CountAsync() == 0)
            btnSave = Page.Locator("#ctl00_cphBody_lbtSaveNDE100, a[id*='Save'][id*='NDE']").First;
        if (await btnSave.CountAsync() == 0)
            btnSave = Page.GetByRole(AriaRole.Button, new PageGetByRoleOptions { Name = "Save" }).First;
        await btnSave.ClickAsync();
        await EsperarPostbackAsync();
        bool ok = await EsperarMensajeGuardadoAsync(timeoutMs: 8000);
        var post = await CapturarAsync($"cola{item.IdCola}_end100_post_save");
        return new ResultadoOperacion(ok, ok ? "weld activada en NDE100 (Saved Successfully)" : "Save de NDE100 sin confirmación", post);
    }

    /// <summary>
    /// Localiza el combo del tipo de END en el filtro de búsqueda del módulo de preparación. Prueba
    /// varios ids posibles y, como último recurso, busca un <c>&lt;select&gt;</c> con opciones "(NDE)".
    /// </summary>
    private async Task<ILocator?> LocalizarDdlCategoriaNdeAsync()
    {
        foreach (var sel in new[] { "#ctl00_cphBody_ddlNDECategory", "#ctl00_cphBody_ddlFabricationPreparationNDECategory" })
        {
            var loc = Page.Locator(sel);
            if (await loc.CountAsync() > 0) return loc;
        }
        // Heurístico: cualquier <select> cuyas opciones contengan el marcador "(NDE)".
        var porTexto = Page.Locator("select").Filter(new LocatorFilterOptions { HasText = "(NDE)" });
        if (await porTexto.CountAsync() > 0) return porTexto.First;
        var selects = Page.Locator("select");
        int n = await selects.CountAsync();
        for (int i = 0; i < n; i++)
        {
            var cand = selects.Nth(i);
            var textos = await cand.Locator("option").AllInnerTextsAsync();
            if (textos.Any(t => t.Contains("(NDE)", StringComparison.OrdinalIgnoreCase))) return cand;
        }
        return null;
    }

    private static async Task<string?> ElegirOpcionCategoriaAsync(ILocator ddl, string tab)
    {
        var opciones = ddl.Locator("option");
        int n = await opciones.CountAsync();
        for (int i = 0; i < n; i++)
        {
            var texto = (await opciones.Nth(i).InnerTextAsync()).Trim();
            var valor = await opciones.Nth(i).GetAttributeAsync("value") ?? texto;
            // The "-1" placeholder and group options in parentheses are skipped. PMI also matches
            // options labelled PHI.
            if (valor == "-1" || texto.StartsWith("(", StringComparison.Ordinal)) continue;
            if (string.Equals(valor, tab, StringComparison.OrdinalIgnoreCase) ||
                texto.StartsWith(tab, StringComparison.OrdinalIgnoreCase) ||
                (string.Equals(tab, "PMI", StringComparison.OrdinalIgnoreCase) &&
                 (string.Equals(valor, "PHI", StringComparison.OrdinalIgnoreCase) ||
                  texto.StartsWith("PHI", StringComparison.OrdinalIgnoreCase))))
                return valor;
        }
        return null;
    }

    private async Task<int> ContarFilasWeldGenericasAsync() =>
        await Page.Locator("span[id^='ctl00_cphBody_'][id$='_lblWeldNo']").CountAsync();

    private async Task<string?> LocalizarPrefijoFilaWeldGenericaAsync(ColaItem item)
    {
        var labels = Page.Locator("span[id^='ctl00_cphBody_'][id$='_lblWeldNo']");
        int n = await labels.CountAsync();
        for (int i = 0; i < n; i++)
        {
            var weldTxt = (await labels.Nth(i).InnerTextAsync()).Trim();
            // Coincidencia exacta o con prefijo F/S delante del nº de weld.
            bool weldCoincide =
                string.Equals(weldTxt, item.CodUnion, StringComparison.OrdinalIgnoreCase) ||
                (weldTxt.Length == item.CodUnion.Length + 1 &&
                 (weldTxt[0] == 'F' || weldTxt[0] == 'S' || weldTxt[0] == 'f' || weldTxt[0] == 's') &&
                 string.Equals(weldTxt.Substring(1), item.CodUnion, StringComparison.OrdinalIgnoreCase));
            if (!weldCoincide) continue;
            var idLabel = await labels.Nth(i).GetAttributeAsync("id") ?? "";
            // The prefix is the label id without "lblWeldNo", and it is used to find the ISO,
            // spool and checkbox of the same row.
            var prefijo = idLabel[..^"lblWeldNo".Length];

            // Validación cruzada: la fila también debe coincidir con ISO y Spool cuando existen.
            var lblIso = Page.Locator("#" + prefijo + "lblISO");
            // The ISO and spool are checked only when their labels exist; a missing label does not
            // reject the row.
            if (await lblIso.CountAsync() > 0)
            {
                var isoEnFila = (await lblIso.InnerTextAsync()).Trim();
                if (!string.Equals(isoEnFila, item.CodIsometrico, StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            if (!string.IsNullOrWhiteSpace(item.CodTramo))
            {
                var lblSpool = Page.Locator("#" + prefijo + "lblSpoolNo");
                if (await lblSpool.CountAsync() > 0)
                {
                    var spoolEnFila = (await lblSpool.InnerTextAsync()).Trim();
                    if (!string.Equals(spoolEnFila, item.CodTramo, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
            }
            return prefijo;
        }
        return null;
    }

    /// <summary>
    /// Campo «Rep» de una fila; se localiza antes de escribir para poder parar de forma controlada si
    /// LorneRel no ha habilitado la celda.
    /// </summary>
    private async Task<ILocator?> CampoRepAsync(string filaPrefix)
    {
        // Se excluye el campo de Reshoot, que el robot no rellena.
        var candidatos = Page.Locator($"input[id^='{filaPrefix}txt'][id$='rep' i]");
        int n = await candidatos.CountAsync();
        for (int i = 0; i < n; i++)
        {
            var id = await candidatos.Nth(i).GetAttributeAsync("id") ?? "";
            if (id.Contains("Reshoot", StringComparison.OrdinalIgnoreCase)) continue;
            return candidatos.Nth(i);
        }
        return null;
    }

    private async Task<ILocator?> CampoAccAsync(string filaPrefix)
    {
        // The _Visible dropdown is preferred when present; otherwise the plain ddlIsAccepted is
        // used.
        var visible = Page.Locator($"select[id^='{filaPrefix}'][id$='ddlIsAccepted_Visible']");
        if (await visible.CountAsync() > 0) return visible.First;
        var plano = Page.Locator($"select[id^='{filaPrefix}'][id$='ddlIsAccepted']");
        return await plano.CountAsync() > 0 ? plano.First : null;
    }

    private async Task<ILocator?> CampoFechaAsync(string filaPrefix)
    {
        // Se excluye la fecha de Reshoot; el robot nunca la rellena.
        var candidatos = Page.Locator($"input[id^='{filaPrefix}txt'][id$='Date' i]");
        int n = await candidatos.CountAsync();
        for (int i = 0; i < n; i++)
        {
            var id = await candidatos.Nth(i).GetAttributeAsync("id") ?? "";
            if (id.Contains("Reshoot", StringComparison.OrdinalIgnoreCase)) continue;
            return candidatos.Nth(i);
        }
        return null;
    }

    /// <summary>
    /// Example: 5 March 2024 becomes "05-Mar-2024". Invariant culture keeps the English month
    /// whatever the machine's locale is.
    /// </summary>
    public static string FormatearFecha(DateTime fecha) =>
        fecha.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Espera a que el campo «Rep» de la fila esté habilitado para escritura.
    /// </summary>
    public async Task<bool> EsperarRepEditableAsync(string tab, string ctl, int timeoutMs)
    {
        var panelId = TabPanelId(tab);
        var filaPrefix = $"{panelId}_gdv{GridInfijo(tab)}Progress_{ctl}_";
        var fin = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // do/while checks at least once, so a timeout of 0 or less still gives one reading.
        do
        {
            var campoRep = await CampoRepAsync(filaPrefix);
            if (campoRep is not null && await campoRep.IsEditableAsync()) return true;
            await Task.Delay(250);
        } while (DateTime.UtcNow < fin);
        return false;
    }

    /// <summary>Rellena los campos <b>Rep</b> (código de informe), <b>Date</b> (fecha de inspección) y ACC=Accepted de una fila.</summary>
    public async Task RellenarFilaAsync(string tab, string ctl, string codInforme, DateTime fechaInforme)
    {
        var panelId = TabPanelId(tab);
        var filaPrefix = $"{panelId}_gdv{GridInfijo(tab)}Progress_{ctl}_";
        var campoRep = await CampoRepAsync(filaPrefix) ?? throw new InvalidOperationException("No se encontró el campo Rep de la fila.");
        var campoFecha = await CampoFechaAsync(filaPrefix) ?? throw new InvalidOperationException("No se encontró el campo Date de la fila.");

        // Editability is checked before anything is written, so a locked row never ends up half
        // filled.
        if (!await campoRep.IsEditableAsync())
            throw new InvalidOperationException(MotivoCeldaBloqueada(tab));

        await campoRep.FillAsync(codInforme, new LocatorFillOptions { Timeout = 5000 });

        // La fecha se escribe por JS y se dispara el evento change.
        await campoFecha.EvaluateAsync(
            "(el, v) => { el.value = v; el.dispatchEvent(new Event('change', { bubbles: true })); }", FormatearFecha(fechaInforme));

        var campoAcc = await CampoAccAsync(filaPrefix) ?? throw new InvalidOperationException("No se encontró el combo Acc (ddlIsAccepted) de la fila.");
        // "A" is the value of the Accepted option.
        await campoAcc.SelectOptionAsync("A", new LocatorSelectOptionOptions { Timeout = 5000 });
    }

    /// <summary>
    /// Sobrescribe Rep y Date sin tocar ACC. Comprueba la editabilidad antes de tocar la celda y, si está
    /// bloqueada, lanza una <see cref="InvalidOperationException"/> con el motivo.
    /// </summary>
    public async Task SobrescribirFilaAsync(string tab, string ctl, string codInforme, DateTime fechaInforme)
    {
        var panelId = TabPanelId(tab);
        var filaPrefix = $"{panelId}_gdv{GridInfijo(tab)}Progress_{ctl}_";
        var campoRep = await CampoRepAsync(filaPrefix) ?? throw new InvalidOperationException("No se encontró el campo Rep de la fila.");
        var campoFecha = await CampoFechaAsync(filaPrefix) ?? throw new InvalidOperationException("No se encontró el campo Date de la fila.");

        if (!await campoRep.IsEditableAsync())
            throw new InvalidOperationException(MotivoCeldaBloqueada(tab));

        await campoRep.FillAsync(codInforme, new LocatorFillOptions { Timeout = 5000 });
        await campoFecha.EvaluateAsync(
            "(el, v) => { el.value = v; el.dispatchEvent(new Event('change', { bubbles: true })); }", FormatearFecha(fechaInforme));
    }

    /// <summary>
    /// Motivo legible cuando el campo Rep de la fila está deshabilitado en LorneRel.
    /// </summary>
    public static string MotivoCeldaBloqueada(string tab) => $"LorneRel tiene deshabilitada la celda {tab} Rep de esta fila: la weld no " +
               $"está incluida en ningún batch de ese END (o el batch no está preparado), así que " +
               $"no admite escritura ni a mano ni por robot. Hay que incluirla en un batch en " +
               $"Preparation y volver a autorizar.";

    /// <summary>
    /// Pulsa «Save» de NDE Progress, espera a que el postback acabe y devuelve la confirmación junto con la
    /// captura posterior al guardado.
    /// </summary>
    public async Task<ResultadoOperacion> GuardarProgressAsync(string contextoCaptura)
    {
        // El banner de guardado puede existir ya antes del click; se distingue del nuevo.
        bool mensajePrevio = await HayMensajeGuardadoAsync(aceptarProgress: true);

        await Page.ClickAsync("#ctl00_cphBody_lnkSave");

        bool vimosOverlay = false;
        var fin = DateTime.UtcNow.AddMilliseconds(30000);

        // The loop ends on one of three signals: the processing overlay has appeared and gone, a
        // success banner has appeared that was not there before, or a banner that was already
        // there has gone away (the postback replaced it).
        while (DateTime.UtcNow < fin)
        {
            if (await OverlayProcesandoVisibleAsync()) vimosOverlay = true;
            // The overlay is checked twice in a row: the first check records that it appeared, the
            // second notices that it has gone.
            if (vimosOverlay && !await OverlayProcesandoVisibleAsync()) break;

            bool mensajeNuevo = !mensajePrevio && await HayMensajeGuardadoAsync(aceptarProgress: true);
            if (mensajeNuevo) break;

            // The old banner has vanished, which means the page has been re-rendered. There are up
            // to 5 s for the new banner to show; either it or an overlay counts as server
            // activity.
            if (mensajePrevio && !await HayMensajeGuardadoAsync(aceptarProgress: true))
            {
                var finBanner = DateTime.UtcNow.AddMilliseconds(5000);
                while (DateTime.UtcNow < finBanner)
                {
                    if (await HayMensajeGuardadoAsync(aceptarProgress: true))
                    {
                        vimosOverlay = true;
                        break;
                    }
                    if (await OverlayProcesandoVisibleAsync()) vimosOverlay = true;
                    await Task.Delay(200);
                }
                break;
            }

            await Task.Delay(200);
        }

        await EsperarOverlayOcultoAsync(5000);

        try { await Page.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions { Timeout = 10000 }); }
        catch (System.TimeoutException) { }

        // vimosOverlay: el servidor trabajó y terminó → guardado confirmado aunque el banner aparezca después.
        bool ok = vimosOverlay || await HayMensajeGuardadoAsync(aceptarProgress: true);
        // A banner that was there before the click, with no overlay seen, cannot prove this save
        // worked, so it is not taken as confirmation.
        if (ok && mensajePrevio && !vimosOverlay && await HayMensajeGuardadoAsync(aceptarProgress: true))
            ok = false;
        var captura = await CapturarAsync(contextoCaptura + "_" + (ok ? "post_save" : "save_sin_confirmacion"));
        await IntentarCerrarDialogosYMensajesAsync();
        // Saving re-renders the page, so the cached ISO and tab no longer match what is loaded and
        // both must be selected again.
        _isoCargado = null; _tabCargado = null;
        return new ResultadoOperacion(ok, ok ? "Progress Saved Successfully" : "Save sin confirmación visible", captura);
    }

    /// <summary>
    /// Prepara el batch en Fabrication Preparation para una weld: en Batch Status busca el ISO, abre la
    /// matriz de batches, localiza la weld, comprueba que la celda del END tiene el batch de la cola,
    /// abre el panel del batch, marca la fila de la weld y pulsa Save.
    /// Cualquier discrepancia entre la matriz y la cola → error explícito en vez de tocar otro batch.
    /// </summary>
    /// <param name="dryRun">True ⇒ marca el checkbox pero no pulsa Save (queda a la vista para review).</param>
    public async Task<ResultadoOperacion> PrepararBatchAsync(ColaItem item, string tab, bool dryRun)
    {
        await NavegarPorMenuAsync("PSMS_PRFB_05_PreparationNDE.aspx");

        // Option "3" is expected to lead to Batch Status. If the URL does not change, the menu is
        // used instead.
        await Page.SelectOptionAsync("#ctl00_cphBody_ddlFabricationPreparationSearchJoints", "3");
        await EsperarPostbackAsync();
        if (!Page.Url.Contains(BATCH_STATUS_ASPX, StringComparison.OrdinalIgnoreCase))
            await NavegarPorMenuAsync(BATCH_STATUS_ASPX);

        await Page.Locator("#ctl00_cphBody_txtISONumber").EvaluateAsync(
            "(el, v) => { el.value = v; el.dispatchEvent(new Event('change', { bubbles: true })); }",
            item.CodIsometrico);

        await Page.ClickAsync("#ctl00_cphBody_lbtGet");
        await EsperarPostbackAsync();

        // La matriz puede salir directamente o necesitar un click intermedio en la fila del ISO.
        var filasMatriz = Page.Locator("span[id^='ctl00_cphBody_gdvBatchStatus_'][id$='_lblWeldNo']");
        if (await filasMatriz.CountAsync() == 0)
        {
            var candidatosFilaIso = new[]
            {
                Page.Locator("#ctl00_cphBody_gdvISO td:has-text('" + item.CodIsometrico + "')").First,
                Page.GetByText(item.CodIsometrico, new PageGetByTextOptions { Exact = false }).First,
                Page.Locator("a:has-text('" + item.CodIsometrico + "')").First,
                Page.Locator("td:has-text('" + item.CodIsometrico + "')").First,
                Page.Locator("tr:has-text('" + item.CodIsometrico + "')").First,
            };
            foreach (var candidato in candidatosFilaIso)
            {
                try
                {
                    if (await candidato.CountAsync() == 0) continue;
                    await candidato.ClickAsync(new LocatorClickOptions { Timeout = 4000 });
                }
                catch { continue; }
                await EsperarPostbackAsync();
                var finMatriz = DateTime.UtcNow.AddMilliseconds(30000);
                while (DateTime.UtcNow < finMatriz && await filasMatriz.CountAsync() == 0)
                    await Task.Delay(500);
                if (await filasMatriz.CountAsync() > 0) break;
            }
            if (await filasMatriz.CountAsync() == 0)
            {
                var capt = await CapturarAsync($"cola{item.IdCola}_batch_matriz_no_abierta");
                return new ResultadoOperacion(false,
                    "no se abrió la matriz de batches tras clicar el ISO en Batch Status", capt);
            }
            _log.Info($"cola{item.IdCola}: matriz de batches abierta ({await filasMatriz.CountAsync()} filas).");
        }

        // Localizar la fila de la weld en la matriz del ISO — gdvBatchStatus_ctlNNN_lblWeldNo.
        int n = await filasMatriz.CountAsync();
        string? ctl = null;
        for (int i = 0; i < n; i++)
        {
            var weldTxt = (await filasMatriz.Nth(i).InnerTextAsync()).Trim();
            if (!string.Equals(weldTxt, item.CodUnion, StringComparison.OrdinalIgnoreCase)) continue;
            var idLabel = await filasMatriz.Nth(i).GetAttributeAsync("id") ?? "";
            var candidatoCtl = ExtraerCtl(idLabel);
            if (candidatoCtl is null) continue;
            // The spool is checked only when the item has one; otherwise the first row with the
            // same weld code is used.
            if (string.IsNullOrWhiteSpace(item.CodTramo) ||
                string.Equals((await Page.Locator("#ctl00_cphBody_gdvBatchStatus_" + candidatoCtl + "_lblSpoolNo")
                    .InnerTextAsync()).Trim(), item.CodTramo, StringComparison.OrdinalIgnoreCase))
            { ctl = candidatoCtl; break; }
        }
        if (ctl is null)
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_batch_weld_no_encontrada");
            return new ResultadoOperacion(false,
                "weld no encontrada en la MATRIZ de Batch Status (posible re-weld no registrada por el cliente)", capt);
        }

        // Celda batch del END (RT en gdvBatchStatus_ctlNNN_lnkRT, etc.).
        var ancla = Page.Locator("#ctl00_cphBody_gdvBatchStatus_" + ctl + "_lnk" + tab);
        if (await ancla.CountAsync() == 0)
        {
            var msg = "la fila no tiene celda de batch para " + tab;
            var capt = await CapturarAsync($"cola{item.IdCola}_batch_sin_celda");
            return new ResultadoOperacion(false, msg, capt);
        }
        // Celda vacía: LorneRel no ha generado batch para esta weld; se aborta antes del click.
        var batchEnCelda = (await ancla.InnerTextAsync()).Trim();
        if (batchEnCelda.Length == 0)
        {
            var msg = "la celda " + tab + " de la matriz no tiene nº de batch (LorneRel no ha generado batch para esta weld)";
            var capt = await CapturarAsync($"cola{item.IdCola}_batch_celda_vacia");
            return new ResultadoOperacion(false, msg, capt);
        }
        // El batch de la celda debe ser el de la cola.
        if (!string.Equals(batchEnCelda, item.CodBatch.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            var msg = $"batch de la celda ({batchEnCelda}) no coincide con cod_batch de la cola ({item.CodBatch})";
            var capt = await CapturarAsync($"cola{item.IdCola}_batch_no_coincide");
            return new ResultadoOperacion(false, msg, capt);
        }
        // The colour is read before clicking, because opening the batch panel re-renders the
        // matrix.
        var colorCelda = await LeerColorCeldaBatchAsync(ancla);
        _log.Info($"cola{item.IdCola}: celda batch {tab}={batchEnCelda} color={colorCelda}.");
        await ancla.ClickAsync();
        await EsperarPostbackAsync();

        // El panel del batch tarda unos instantes en repoblarse.
        var filas = Page.Locator("span[id^='ctl00_cphBody_cusGrdvWeldsInBatchFabricationPreparationNDE_'][id$='_lblWeldNo']");
        var finSug = DateTime.UtcNow.AddMilliseconds(20000);
        while (DateTime.UtcNow < finSug && await filas.CountAsync() == 0)
            await Task.Delay(500);
        n = await filas.CountAsync();
        string? ctlSug = null;
        for (int i = 0; i < n; i++)
        {
            var weldEnFila = (await filas.Nth(i).InnerTextAsync()).Trim();
            bool weldCoincide =
                string.Equals(weldEnFila, item.CodUnion, StringComparison.OrdinalIgnoreCase) ||
                (weldEnFila.Length == item.CodUnion.Length + 1 &&
                 (weldEnFila[0] == 'F' || weldEnFila[0] == 'S' || weldEnFila[0] == 'f' || weldEnFila[0] == 's') &&
                 string.Equals(weldEnFila.Substring(1), item.CodUnion, StringComparison.OrdinalIgnoreCase));
            if (!weldCoincide) continue;
            // Verificar también ISO + spool: el panel puede tener varias filas con la misma weld.
            var idLabel = await filas.Nth(i).GetAttributeAsync("id") ?? "";
            var candidatoCtl = ExtraerCtl(idLabel);
            if (candidatoCtl is null) continue;
            var isoEnFila = (await Page.Locator("#ctl00_cphBody_cusGrdvWeldsInBatchFabricationPreparationNDE_"
                + candidatoCtl + "_lblISO").InnerTextAsync()).Trim();
            if (!string.Equals(isoEnFila, item.CodIsometrico, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrWhiteSpace(item.CodTramo))
            {
                var spoolEnFila = (await Page.Locator("#ctl00_cphBody_cusGrdvWeldsInBatchFabricationPreparationNDE_"
                    + candidatoCtl + "_lblSpoolNo").InnerTextAsync()).Trim();
                if (!string.Equals(spoolEnFila, item.CodTramo, StringComparison.OrdinalIgnoreCase)) continue;
            }
            ctlSug = candidatoCtl;
            break;
        }
        if (ctlSug is null)
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_batch_sin_sugerencia");
            return new ResultadoOperacion(false, "la weld no aparece en el panel PSMS Suggestion del batch", capt);
        }
        // Idempotencia: si el checkbox ya estaba marcado no hay nada que hacer y no se pulsa Save.
        var chk = Page.Locator("#ctl00_cphBody_cusGrdvWeldsInBatchFabricationPreparationNDE_" + ctlSug + "_chkSelected");
        // Checked before the colour rules, so a weld that is already selected succeeds even when
        // the cell is green or orange.
        if (await chk.IsCheckedAsync())
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_batch_ya_seleccionada");
            return new ResultadoOperacion(true, "la weld ya estaba seleccionada en el batch", capt);
        }
        // Celda verde = batch completo: no admite más welds.
        if (colorCelda == ColorCeldaBatch.Verde)
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_batch_celda_verde");
            return new ResultadoOperacion(false,
                "celda batch verde (completo): no se puede seleccionar la unión (checkbox Sel deshabilitado)", capt);
        }
        // Naranja = cupo lleno: se deselecciona otra fila marcada para liberar hueco.
        if (colorCelda == ColorCeldaBatch.Naranja)
        {
            var liberar = await LiberarHuecoSelBatchNaranjaAsync(ctlSug, item.IdCola);
            if (!liberar.Ok) return liberar;
        }
        if (!await chk.IsEnabledAsync())
        {
            var finCh = DateTime.UtcNow.AddMilliseconds(5000);
            while (DateTime.UtcNow < finCh && !await chk.IsEnabledAsync())
                await Task.Delay(400);
        }
        if (!await chk.IsEnabledAsync())
        {
            var capt = await CapturarAsync($"cola{item.IdCola}_batch_chk_deshabilitado");
            return new ResultadoOperacion(false, "checkbox Sel deshabilitado (batch cerrado o weld no elegible)", capt);
        }
        await chk.CheckAsync();

        var pre = await CapturarAsync($"cola{item.IdCola}_batch_pre_save");
        if (dryRun) return new ResultadoOperacion(true, "[dry-run] weld marcada en batch, SIN guardar", pre);

        await Page.ClickAsync("#ctl00_cphBody_lbtSaveFabricationPreparationNDE");
        await EsperarPostbackAsync();
        bool ok = await EsperarMensajeGuardadoAsync(timeoutMs: 8000);
        var post = await CapturarAsync($"cola{item.IdCola}_batch_post_save");
        var detalleOk = colorCelda == ColorCeldaBatch.Naranja
            ? "batch preparado tras liberar Sel naranja (Saved Successfully)"
            : "batch preparado (Saved Successfully)";
        return new ResultadoOperacion(ok, ok ? detalleOk : "Save de batch sin confirmación", post);
    }

    /// <summary>
    /// Color de la celda de batch en la matriz; Desconocido si no se reconoce.
    /// </summary>
    private enum ColorCeldaBatch { Desconocido, Rojo, Verde, Naranja }

    /// <summary>
    /// Naranja en batch = cupo ocupado. Se deselecciona otra fila marcada y habilitada del panel del batch
    /// (con preferencia por una de fondo naranja), distinta de la objetivo.
    /// </summary>
    private async Task<ResultadoOperacion> LiberarHuecoSelBatchNaranjaAsync(string ctlObjetivo, long idCola)
    {
        var checks = Page.Locator(
            "input[type=checkbox][id^='ctl00_cphBody_cusGrdvWeldsInBatchFabricationPreparationNDE_'][id$='_chkSelected']");
        int n = await checks.CountAsync();
        string? ctlCand = null;
        string weldCand = "";
        bool candEsNaranja = false;
        ILocator? chkCand = null;
        for (int i = 0; i < n; i++)
        {
            var chkOtro = checks.Nth(i);
            var idOtro = await chkOtro.GetAttributeAsync("id") ?? "";
            var ctl = ExtraerCtl(idOtro);
            if (ctl is null || string.Equals(ctl, ctlObjetivo, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                if (!await chkOtro.IsCheckedAsync()) continue;
                if (!await chkOtro.IsEnabledAsync()) continue;
            }
            catch { continue; }
            var esNaranja = false;
            try
            {
                esNaranja = await chkOtro.EvaluateAsync<bool>(@"el => {
  const esNar = (bg) => {
    if (!bg) return false;
    const s = String(bg).toLowerCase();
    if (/orange|#ffa500|#ff8c00|#ffc000|#ed7d31/i.test(s)) return true;
    const m = s.match(/rgba?\((\d+),\s*(\d+),\s*(\d+)/i);
    if (!m) return false;
    const r = +m[1], g = +m[2], b = +m[3];
    return r >= 180 && g >= 80 && g <= 200 && b <= 120 && r > g && g > b + 20;
  };
  let n = el.closest('tr') || el.parentElement;
  for (let k = 0; k < 5 && n; k++, n = n.parentElement) {
    if (!n || n.nodeType !== 1) continue;
    if (esNar(getComputedStyle(n).backgroundColor)) return true;
    const bg = n.getAttribute('bgcolor');
    if (bg && esNar(bg)) return true;
  }
  return false;
}");
            }
            catch { }
            // Once an orange candidate is held, plain ones are skipped. The first plain row is
            // kept only until an orange one turns up, and then the loop stops.
            if (candEsNaranja && !esNaranja) continue;
            if (ctlCand is null || esNaranja || candEsNaranja)
            {
                var weldTxt = ctl;
                try
                {
                    var lblWeld = Page.Locator("#ctl00_cphBody_cusGrdvWeldsInBatchFabricationPreparationNDE_"
                        + ctl + "_lblWeldNo");
                    weldTxt = (await lblWeld.InnerTextAsync()).Trim();
                }
                catch { }
                ctlCand = ctl;
                weldCand = weldTxt;
                candEsNaranja = esNaranja;
                chkCand = chkOtro;
                if (esNaranja) break;
            }
        }
        if (chkCand is null || ctlCand is null)
        {
            var cap = await CapturarAsync($"cola{idCola}_batch_naranja_sin_hueco");
            return new ResultadoOperacion(false,
                "celda batch naranja (cupo lleno): no hay otra unión seleccionada que se pueda deseleccionar", cap);
        }
        // The uncheck runs its own postback, which is awaited before the target checkbox is read.
        await chkCand.UncheckAsync();
        await EsperarPostbackAsync();
        _log.Info($"cola{idCola}: batch naranja → deseleccionada weld «{weldCand}» " +
                  $"(ctl {ctlCand}{(candEsNaranja ? ", fondo naranja" : "")}) para liberar hueco a la objetivo.");
        return new ResultadoOperacion(true, "liberado Sel de " + weldCand, null);
    }

    /// <summary>
    /// Lee el color de fondo de la celda de batch (o de sus contenedores) y lo clasifica en
    /// naranja/verde/rojo por nombre, código hex o dominancia RGB.
    /// </summary>
    private static async Task<ColorCeldaBatch> LeerColorCeldaBatchAsync(ILocator ancla)
    {
        try
        {
            var color = await ancla.EvaluateAsync<string>(@"el => {
  const clasificar = (bg) => {
    if (!bg) return '';
    const s = String(bg).trim().toLowerCase();
    if (s === 'transparent' || s === 'rgba(0, 0, 0, 0)') return '';
    if (/orange|#ffa500|#ff8c00|#ff7f00|#f4a460|#ffc000|#ed7d31/i.test(s)) return 'naranja';
    if (/^green$|#008000|#00ff00|#92d050|#00b050/i.test(s)) return 'verde';
    if (/^red$|#ff0000|#c00000|#ff5050/i.test(s)) return 'rojo';
    const m = s.match(/rgba?\((\d+),\s*(\d+),\s*(\d+)/i);
    if (!m) return '';
    const r = +m[1], g = +m[2], b = +m[3];
    // Naranja: R alto, G medio, B bajo
    if (r >= 180 && g >= 80 && g <= 200 && b <= 120 && r > g && g > b + 20) return 'naranja';
    // Verde: G dominante
    if (g >= 120 && g > r + 25 && g > b + 25) return 'verde';
    // Rojo: R dominante, G y B bajos
    if (r >= 150 && r > g + 40 && r > b + 40 && g <= 120) return 'rojo';
    return '';
  };
  let n = el.closest('td') || el.parentElement;
  for (let k = 0; k < 4 && n; k++, n = n.parentElement) {
    if (!n || n.nodeType !== 1) continue;
    const st = getComputedStyle(n);
    let c = clasificar(st.backgroundColor);
    if (c) return c;
    const bgAttr = n.getAttribute('bgcolor') || n.getAttribute('style') || '';
    c = clasificar(bgAttr);
    if (c) return c;
  }
  return '';
}") ?? "";
            return color switch
            {
                "naranja" => ColorCeldaBatch.Naranja,
                "verde" => ColorCeldaBatch.Verde,
                "rojo" => ColorCeldaBatch.Rojo,
                _ => ColorCeldaBatch.Desconocido
            };
        }
        catch { return ColorCeldaBatch.Desconocido; }
    }

    private async Task<bool> EsperarMensajeGuardadoAsync(bool aceptarProgress = false, int timeoutMs = 8000)
    {
        var fin = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < fin)
        {
            if (await HayMensajeGuardadoAsync(aceptarProgress)) return true;
            await Task.Delay(300);
        }
        return await HayMensajeGuardadoAsync(aceptarProgress);
    }

    private async Task<bool> HayMensajeGuardadoAsync(bool aceptarProgress)
    {
        // "Saved Successfully" is also found inside "Progress Saved Successfully", so the second
        // check covers both; the first only makes the intent explicit.
        if (aceptarProgress &&
            await Page.GetByText("Progress Saved Successfully",
                new PageGetByTextOptions { Exact = false }).CountAsync() > 0)
            return true;
        return await Page.GetByText("Saved Successfully",
                new PageGetByTextOptions { Exact = false }).CountAsync() > 0;
    }

    /// <summary>
    /// Lee el nombre de usuario conectado mostrado por LorneRel en la cabecera (<c>lblUserName</c>).
    /// </summary>
    public async Task<string?> LeerUsuarioConectadoAsync()
    {
        try
        {
            var lbl = Page.Locator("#ctl00_hdrPSMS_lblUserName");
            if (await lbl.CountAsync() > 0)
            {
                var txt = (await lbl.First.InnerTextAsync()).Trim();
                if (txt.Length > 0) return txt;
            }
        }
        catch { }
        return null;
    }

    public async Task<string?> CapturarAsync(string nombre)
    {
        try
        {
            var dir = Path.Combine(RobotConfig.DirCapturas, DateTime.Now.ToString("yyyyMMdd"));
            Directory.CreateDirectory(dir);
            // Screenshots go into one folder per day, named with the time, so two captures with
            // the same name in the same second overwrite each other.
            var ruta = Path.Combine(dir, $"{DateTime.Now:HHmmss}_{Sanear(nombre)}.png");
            await Page.ScreenshotAsync(new PageScreenshotOptions { Path = ruta, FullPage = true });
            return ruta;
        }
        catch (Exception e)
        {
            _log.Aviso("No se pudo capturar pantalla (" + nombre + "): " + e.Message);
            return null;
        }
    }

    private static string Sanear(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // Names longer than 120 characters are cut; invalid characters become "_".
        return s.Length > 120 ? s[..120] : s;
    }

    public async ValueTask DisposeAsync() => await CerrarNavegadorAsync();
}
