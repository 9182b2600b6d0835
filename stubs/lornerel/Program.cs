// Stand-in del portal LorneRel y del inicio de sesión Entra (con su Authenticator) para GarteTo.
// No es el portal real: una app ASP.NET Core en 127.0.0.1 (HTTPS, certificado autofirmado creado al
// arrancar) que distingue los dos hosts por la cabecera Host, guarda su estado en memoria y carga los
// datos del proyecto de un JSON dado en la línea de comandos. Solo pinta lo que el robot lee o pulsa.
// Uso: dotnet LorneRelStub.dll datos.json [--port 8443]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
var datos = JsonSerializer.Deserialize<Datos>(File.ReadAllText(args[0]), json)!;
int puerto = 8443;
for (int i = 1; i < args.Length - 1; i++)
    if (args[i] == "--port") puerto = int.Parse(args[i + 1]);

var sync = new object();
var sesiones = new Dictionary<string, Usuario>();
var flujos = new Dictionary<string, Flujo>();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
// Kestrel listens only on loopback, using a self-signed certificate made at startup for both the
// portal host and login.microsoftonline.com. The real Entra host presents a publicly trusted
// certificate, so a client reaching this stub has to trust or accept this one.
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, puerto, l => l.UseHttps(CrearCertificado())));
var app = builder.Build();

const string Entra = "login.microsoftonline.com";
const string Portal = "https://lornerel.portal.example";
const string Prfb = "/UI/Modules/PR00/PRFB/";
string[] tabsProgress = { "RT", "UT", "MT", "PT", "PMI", "FN", "PWHT", "HT", "PADLT", "Orif" };

app.Run(async ctx =>
{
    var req = ctx.Request;
    var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
    string F(string k) => form?[k].ToString() ?? "";
    string ruta = req.Path.Value ?? "/";
    IResult r;
    lock (sync)
    {
        // Paths under /stub/ are answered before the Host check, whichever host name is used.
        // /stub/authenticator approves or denies the pending number match over HTTP. In real Entra
        // that approval comes from the Authenticator app on the user's device.
        if (ruta.StartsWith("/stub/"))
            r = Stub(ruta, req.Query["numero"].ToString());
        else if (string.Equals(req.Host.Host, Entra, StringComparison.OrdinalIgnoreCase))
            r = Login(ruta, req.Query["flow"].ToString(), F);
        else
            r = PortalWeb(ctx, ruta, form == null ? null : F);
    }
    await r.ExecuteAsync(ctx);
});
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"LorneRel stand-in en https://127.0.0.1:{puerto} ({datos.Proyecto})"));
app.Run();

// ------------------------------------------------------------------ stand-in: estado y Authenticator

IResult Stub(string ruta, string numero)
{
    if (ruta == "/stub/estado") return Results.Text(JsonSerializer.Serialize(datos, json), "application/json");
    if (ruta != "/stub/authenticator") return Results.NotFound();
    // Number matching: solo aprueba el desafío pendiente con el mismo número; otro número lo deniega.
    var pendientes = flujos.Values.Where(f => f.Estado == "pendiente").ToList();
    if (pendientes.Count == 0) return Results.NotFound("sin desafío pendiente");
    var f = pendientes.FirstOrDefault(x => x.Numero == numero);
    if (f != null) { f.Estado = "aprobado"; return Results.Text("aprobado"); }
    foreach (var p in pendientes) p.Estado = "denegado";
    return Results.Conflict("denegado");
}

// ------------------------------------------------------------------ Entra (login.microsoftonline.com)

IResult Login(string ruta, string id, Func<string, string> form)
{
    // Real Entra's authorize endpoint works from OAuth parameters such as client_id and
    // redirect_uri. This stub ignores them and follows only the flow id that PortalWeb created on
    // an unauthenticated visit to /UI/Login.aspx. An unknown id gets 400.
    if (!flujos.TryGetValue(id, out var f)) return Results.BadRequest("flujo desconocido");
    string q = "?flow=" + id;
    switch (ruta)
    {
        case "/common/oauth2/authorize":
            return PaginaEntra("Sign in", $"""<input type="email" id="i0116" name="loginfmt"><input type="submit" id="idSIButton9" value="Next">""", "/common/login" + q);
        case "/common/login":
            // Any email is accepted here and checked only with the password on the next step. Real
            // Entra reports an unknown username on the email step itself.
            f.Email = form("loginfmt");
            return PaginaPassword(q, "");
        case "/common/password":
            f.Usuario = datos.Usuarios.FirstOrDefault(u => string.Equals(u.Email, f.Email, StringComparison.OrdinalIgnoreCase) && u.Password == form("passwd"));
            if (f.Usuario == null) return PaginaPassword(q, "<div id=\"passwordError\">Your account or password is incorrect.</div>");
            f.Numero = RandomNumberGenerator.GetInt32(10, 100).ToString();
            f.Estado = "pendiente";
            return PaginaEntra("Approve sign in request", $$"""
                <div>Open your Authenticator app, and enter the number shown to sign in.</div>
                <div id="idRichContext_DisplaySign">{{f.Numero}}</div><div id="msg"></div>
                <script>setInterval(async () => { const j = await (await fetch('/common/mfa{{q}}')).json();
                  if (j.estado === 'aprobado') location = '/common/kmsi{{q}}';
                  if (j.estado === 'denegado') document.getElementById('msg').textContent = 'Request denied'; }, 1000);</script>
                """, "");
        case "/common/mfa":
            return Results.Json(new { estado = f.Estado });
        case "/common/kmsi" when f.Estado == "aprobado":
            // The stay-signed-in page here has only a Yes button, while Entra's also offers No.
            // The page is shown again only when neither field was posted. Its form always carries
            // the hidden __paso field, so any submit of it goes on to issue the session.
            if (form("kmsi") == "" && form("__paso") == "")
                return PaginaEntra("Stay signed in?", """<input type="checkbox" id="KmsiCheckboxField" name="kmsi" value="1"><input type="hidden" name="__paso" value="1"><input type="submit" id="idSIButton9" value="Yes">""", "/common/kmsi" + q);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            sesiones[token] = f.Usuario!;
            flujos.Remove(id);
            // The code in the redirect is the session token itself, which the portal turns
            // straight into its cookie. In Entra, the application redeems the authorization code
            // at the token endpoint instead.
            return Results.Redirect($"{Portal}/UI/Auth.aspx?code={token}");
    }
    return Results.NotFound();
}

IResult PaginaPassword(string q, string error) => PaginaEntra("Enter password",
    $"""{error}<input type="password" id="i0118" name="passwd"><input type="submit" id="idSIButton9" value="Sign in">""", "/common/password" + q);

IResult PaginaEntra(string titulo, string cuerpo, string accion) => Html($"""
    <!DOCTYPE html><html><head><meta charset="utf-8"><title>{titulo}</title></head><body>
    <form method="post" action="{accion}"><div role="heading">{titulo}</div>{cuerpo}</form></body></html>
    """);

// ------------------------------------------------------------------ portal LorneRel

IResult PortalWeb(HttpContext ctx, string ruta, Func<string, string>? form)
{
    if (ruta == "/UI/Auth.aspx")
    {
        var code = ctx.Request.Query["code"].ToString();
        if (!sesiones.ContainsKey(code)) return Results.Redirect("/UI/Login.aspx");
        ctx.Response.Cookies.Append("LRSESSION", code, new CookieOptions
        { Path = "/", Secure = true, HttpOnly = true, Expires = DateTimeOffset.UtcNow.AddDays(30) });
        return Results.Redirect("/UI/Default2.aspx");
    }
    var usuario = sesiones.GetValueOrDefault(ctx.Request.Cookies["LRSESSION"] ?? "");
    if (usuario == null)
    {
        if (ruta != "/UI/Login.aspx") return Results.Redirect("/UI/Login.aspx");
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        flujos[id] = new Flujo();
        return Results.Redirect($"https://{Entra}/common/oauth2/authorize?flow={id}");
    }
    string key = datos.Clave;
    switch (ruta)
    {
        case "/UI/Login.aspx":
            return Results.Redirect("/UI/Default2.aspx");
        case "/UI/Default2.aspx":
            return Html($"""
                <!DOCTYPE html><html><head><meta charset="utf-8"><title>LorneRel</title></head><body>
                <h2>List of Projects</h2><table id="gdvProjects"><tr><th>Project</th><th></th></tr>
                <tr><td>{E(datos.Proyecto)}</td><td><a href="/UI/Modules/PR00/PSMS_Home.aspx?key={key}">Enter</a></td></tr></table>
                </body></html>
                """);
        case "/UI/Modules/PR00/PSMS_Home.aspx":
            return Pagina(usuario, ruta, "Home", $"<h2>{E(datos.Proyecto)}</h2>");
        case Prfb + "PSMS_PRFB_12_ProgressNDE.aspx":
            return Pagina(usuario, ruta, "NDE Progress", Progress(form));
        case Prfb + "PSMS_PRFB_05_PreparationNDE.aspx":
            var modo = form?.Invoke("ctl00$cphBody$ddlFabricationPreparationSearchJoints") ?? "";
            if (modo == "2") return Results.Redirect($"{Prfb}PSMS_PRFB_08_PreparationNDE100.aspx?key={key}");
            if (modo == "3") return Results.Redirect($"{Prfb}PSMS_PRFB_07_PreparationBatchStatus.aspx?key={key}");
            return Pagina(usuario, ruta, "NDE Preparation", """
                Search joints per <select id="ctl00_cphBody_ddlFabricationPreparationSearchJoints" name="ctl00$cphBody$ddlFabricationPreparationSearchJoints"
                 onchange="__doPostBack('ctl00$cphBody$ddlFabricationPreparationSearchJoints','')">
                <option value="1" selected>1 - Suggestion</option><option value="2">2 - NDE 100 %</option><option value="3">3 - Batch Status</option></select>
                """);
        case Prfb + "PSMS_PRFB_08_PreparationNDE100.aspx":
            return Pagina(usuario, ruta, "NDE 100 %", Nde100(form));
        case Prfb + "PSMS_PRFB_07_PreparationBatchStatus.aspx":
            return Pagina(usuario, ruta, "Batch Status", BatchStatus(form));
    }
    return Results.NotFound();
}

IResult Pagina(Usuario u, string ruta, string titulo, string cuerpo)
{
    string k = "?key=" + datos.Clave;
    return Html($$"""
        <!DOCTYPE html><html><head><meta charset="utf-8"><title>LorneRel - {{titulo}}</title></head><body>
        <form method="post" id="aspnetForm" action="{{ruta}}{{k}}">
        <input type="hidden" name="__EVENTTARGET" value=""><input type="hidden" name="__EVENTARGUMENT" value="">
        <script>function __doPostBack(t, a) { const f = document.forms[0]; f.__EVENTTARGET.value = t; f.__EVENTARGUMENT.value = a; f.submit(); }</script>
        <div>User: <span id="ctl00_hdrPSMS_lblUserName">{{E(u.Nombre)}}</span></div>
        <ul><li><a href="#">Fabrication</a><ul>
        <li><a href="{{Prfb}}PSMS_PRFB_05_PreparationNDE.aspx{{k}}">NDE Preparation</a></li>
        <li><a href="{{Prfb}}PSMS_PRFB_12_ProgressNDE.aspx{{k}}">NDE Progress</a></li>
        <li><a href="{{Prfb}}PSMS_PRFB_07_PreparationBatchStatus.aspx{{k}}">Batch Status</a></li>
        <li><a href="{{Prfb}}PSMS_PRFB_08_PreparationNDE100.aspx{{k}}">NDE 100 %</a></li>
        </ul></li></ul>
        <h3>{{titulo}}</h3>
        {{cuerpo}}
        </form></body></html>
        """);
}

// NDE Progress: buscador de ISO, una pestaña por END, grid de 10 filas por página y Save.
string Progress(Func<string, string>? form)
{
    string iso = form?.Invoke("ctl00$cphBody$hdnISO") ?? "";
    string tabActiva = form?.Invoke("ctl00$cphBody$hdnTab") is { Length: > 0 } t ? t : "RT";
    string evento = form?.Invoke("__EVENTTARGET") ?? "";
    string mensaje = "";
    if (evento == "ctl00$cphBody$lnkGet") { iso = form!("ctl00$cphBody$txtISONumber").Trim(); tabActiva = "RT"; }
    int PaginaDe(string tab) => evento != "ctl00$cphBody$lnkGet" && int.TryParse(form?.Invoke("pag" + tab), out var p) ? p : 1;
    if (evento == "ctl00$cphBody$lnkSave")
    {
        foreach (var tab in tabsProgress)
            foreach (var (w, ctl) in FilasProgress(iso, tab, PaginaDe(tab)))
            {
                var pre = $"ctl00_cphBody_tabProgress_tpn{tab}Progress_gdv{tab}Progress_{ctl}_";
                if (!EditableProgress(w, tab)) continue;
                var prog = w.Progreso.TryGetValue(tab, out var pr) ? pr : w.Progreso[tab] = new Progreso();
                prog.Rep = form!(pre + $"txt{Tc(tab)}rep");
                prog.Date = form!(pre + $"txt{Tc(tab)}Date");
                prog.Acc = form!(pre + "ddlIsAccepted_Visible");
            }
        mensaje = "Progress Saved Successfully";
    }
    var sb = new StringBuilder();
    sb.Append($"""
        ISO Number <input type="text" id="ctl00_cphBody_txtISONumber" name="ctl00$cphBody$txtISONumber" value="{E(iso)}">
        <a id="ctl00_cphBody_lnkGet" href="javascript:__doPostBack('ctl00$cphBody$lnkGet','')">Search</a>
        <input type="hidden" name="ctl00$cphBody$hdnISO" value="{E(iso)}"><input type="hidden" id="hdnTab" name="ctl00$cphBody$hdnTab" value="{tabActiva}">
        {Mensaje(mensaje)}
        """);
    if (iso.Length > 0) sb.Append(TabsProgress(iso, tabActiva, PaginaDe));
    sb.Append("<a id=\"ctl00_cphBody_lnkSave\" href=\"javascript:__doPostBack('ctl00$cphBody$lnkSave','')\">Save</a>");
    return sb.ToString();
}

string TabsProgress(string iso, string tabActiva, Func<string, int> paginaDe)
{
    var sb = new StringBuilder($"<span id=\"ctl00_cphBody_lblISO\">{E(iso)}</span>");
    sb.Append("""
        <script>function activarTab(t) {
          document.querySelectorAll('.tabwrap').forEach(e => e.className = 'tabwrap' + (e.dataset.tab === t ? ' ajax__tab_active' : ''));
          document.querySelectorAll('.tabpanel').forEach(e => e.style.display = e.dataset.tab === t ? 'block' : 'none');
          document.getElementById('hdnTab').value = t; }</script>
        <div id="ctl00_cphBody_tabProgress"><div class="ajax__tab_header">
        """);
    foreach (var tab in tabsProgress)
        sb.Append($"""<span class="tabwrap{(tab == tabActiva ? " ajax__tab_active" : "")}" data-tab="{tab}"><a id="__tab_ctl00_cphBody_tabProgress_tpn{tab}Progress" href="#" onclick="activarTab('{tab}'); return false;">{tab} Progress</a></span> """);
    sb.Append("</div>");
    foreach (var tab in tabsProgress)
    {
        string panel = $"ctl00_cphBody_tabProgress_tpn{tab}Progress";
        int total = Math.Max(1, (WeldsDeTab(iso, tab).Count + 9) / 10);
        int pagina = Math.Clamp(paginaDe(tab), 1, total);
        var filas = FilasProgress(iso, tab, pagina);
        sb.Append($"<div id=\"{panel}\" class=\"tabpanel\" data-tab=\"{tab}\" style=\"display:{(tab == tabActiva ? "block" : "none")}\">");
        if (filas.Count == 0)
        {
            sb.Append($"<div id=\"{panel}_gdv{tab}ProgressInfo\"></div><div id=\"{panel}_gdv{tab}Progress\">No data available in the database</div></div>");
            continue;
        }
        var info = new StringBuilder($"<table id=\"{panel}_gdv{tab}ProgressInfo\"><tr><th>Spool No</th><th>W.No</th><th>W.Cat</th></tr>");
        var grid = new StringBuilder($"<table id=\"{panel}_gdv{tab}Progress\"><tr><th>Rep</th><th>Date</th><th>Acc</th></tr>");
        foreach (var (w, ctl) in filas)
        {
            string pi = $"{panel}_gdv{tab}ProgressInfo_{ctl}_", pg = $"{panel}_gdv{tab}Progress_{ctl}_";
            var p = w.Progreso.GetValueOrDefault(tab) ?? new Progreso();
            string dis = EditableProgress(w, tab) ? "" : " disabled";
            info.Append($"<tr><td><span id=\"{pi}lblSpoolNo\">{E(w.Spool)}</span></td><td><span id=\"{pi}lblWeldNo\">{E(w.Weld)}</span></td><td><span id=\"{pi}lblWCat\">{E(w.WCat)}</span></td></tr>");
            grid.Append($"<tr><td><input type=\"text\" id=\"{pg}txt{Tc(tab)}rep\" name=\"{pg}txt{Tc(tab)}rep\" value=\"{E(p.Rep)}\"{dis}></td>" +
                        $"<td><input type=\"text\" id=\"{pg}txt{Tc(tab)}Date\" name=\"{pg}txt{Tc(tab)}Date\" value=\"{E(p.Date)}\"{dis}></td>" +
                        $"<td><select id=\"{pg}ddlIsAccepted_Visible\" name=\"{pg}ddlIsAccepted_Visible\"{dis}><option value=\"\"></option>" +
                        string.Concat(new[] { "A", "R", "RS" }.Select(o => $"<option value=\"{o}\"{(p.Acc == o ? " selected" : "")}>{o}</option>")) +
                        "</select></td></tr>");
        }
        if (total > 1)
            grid.Append($"<tr><td colspan=\"3\">Go to <select id=\"{panel}_gdv{tab}Progress_ctl13_ddlPages\" name=\"pag{tab}\" onchange=\"__doPostBack('pager','{tab}')\">" +
                        string.Concat(Enumerable.Range(1, total).Select(n => $"<option value=\"{n}\"{(n == pagina ? " selected" : "")}>{n}</option>")) +
                        $"</select> <span>Page {pagina} of {total}</span></td></tr>");
        sb.Append(info).Append("</table>").Append(grid).Append("</table></div>");
    }
    return sb.Append("</div>").ToString();
}

List<Union> WeldsDeTab(string iso, string tab) =>
    datos.Welds.Where(w => string.Equals(w.Iso, iso, StringComparison.OrdinalIgnoreCase)
                           && w.Ends.Contains(tab == "Orif" ? "ORIF" : tab, StringComparer.OrdinalIgnoreCase)).ToList();

List<(Union W, string Ctl)> FilasProgress(string iso, string tab, int pagina) => FilasDePagina(WeldsDeTab(iso, tab), pagina);

// Grids de 10 filas por página; cada fila con su token ctl02, ctl03, … como un GridView.
static List<(Union W, string Ctl)> FilasDePagina(List<Union> welds, int pagina) =>
    welds.Skip((pagina - 1) * 10).Take(10).Select((w, i) => (w, Ctl(i))).ToList();

// Rep y Date solo se habilitan si la weld está seleccionada en un batch guardado de ese END.
bool EditableProgress(Union w, string tab) =>
    datos.Batches.Any(b => string.Equals(b.End, tab, StringComparison.OrdinalIgnoreCase) && b.Seleccionadas.Contains(w.Clave));

// NDE 100 %: filtro ISO + categoría, grid de 10 filas con checkbox, Save y Next.
string Nde100(Func<string, string>? form)
{
    string iso = form?.Invoke("ctl00$cphBody$hdnISO") ?? "", cat = form?.Invoke("ctl00$cphBody$hdnCat") is { Length: > 0 } c ? c : "All";
    int pagina = int.TryParse(form?.Invoke("ctl00$cphBody$hdnPage"), out var p) ? p : 1;
    bool buscado = (form?.Invoke("ctl00$cphBody$hdnBuscado") ?? "") == "1";
    string evento = form?.Invoke("__EVENTTARGET") ?? "", mensaje = "";
    if (evento == "ctl00$cphBody$btnNDE100Search")
    {
        iso = form!("ctl00$cphBody$txtISONumber").Trim();
        cat = form!("ctl00$cphBody$ddlNDECategory");
        pagina = 1; buscado = true;
    }
    var welds = datos.Welds.Where(w => (iso == "" || string.Equals(w.Iso, iso, StringComparison.OrdinalIgnoreCase))
                                       && (cat == "All" || w.Ends.Contains(cat, StringComparer.OrdinalIgnoreCase))).ToList();
    int total = Math.Max(1, (welds.Count + 9) / 10);
    string prefijo = "ctl00_cphBody_cusGrdvNDE100_";
    if (evento == "ctl00$cphBody$lbtSaveNDE100")
    {
        foreach (var (w, ctl) in FilasDePagina(welds, pagina))
            if (form!(prefijo + ctl + "_chkSelected") == "on") w.Nde100 = true;
        mensaje = "Saved Successfully";
    }
    if (form?.Invoke("ctl00$cphBody$cusGrdvNDE100$ctl01$ibtNext.x") is { Length: > 0 } && pagina < total) pagina++;
    var sb = new StringBuilder($"""
        ISO Number <input type="text" id="ctl00_cphBody_txtISONumber" name="ctl00$cphBody$txtISONumber" value="{E(iso)}">
        Category <select id="ctl00_cphBody_ddlNDECategory" name="ctl00$cphBody$ddlNDECategory">
        {string.Concat(new[] { "All" }.Concat(datos.Welds.SelectMany(w => w.Ends).Distinct(StringComparer.OrdinalIgnoreCase)).Select(o => $"<option value=\"{o}\"{(o == cat ? " selected" : "")}>{o}</option>"))}
        </select>
        <a id="ctl00_cphBody_btnNDE100Search" href="javascript:__doPostBack('ctl00$cphBody$btnNDE100Search','')">Search</a>
        <input type="hidden" name="ctl00$cphBody$hdnISO" value="{E(iso)}"><input type="hidden" name="ctl00$cphBody$hdnCat" value="{E(cat)}">
        <input type="hidden" name="ctl00$cphBody$hdnPage" value="{pagina}"><input type="hidden" name="ctl00$cphBody$hdnBuscado" value="{(buscado ? "1" : "")}">
        {Mensaje(mensaje)}
        """);
    if (buscado)
    {
        sb.Append($"<table id=\"ctl00_cphBody_cusGrdvNDE100\"><tr><th>Sel</th><th>ISO</th><th>Spool No</th><th>W.No</th>" +
                  $"<th><input type=\"image\" id=\"{prefijo}ctl01_ibtNext\" name=\"ctl00$cphBody$cusGrdvNDE100$ctl01$ibtNext\" alt=\"Next\" style=\"width:16px;height:16px\"{(pagina >= total ? " disabled" : "")}> Page {pagina} of {total}</th></tr>");
        foreach (var (w, ctl) in FilasDePagina(welds, pagina))
            sb.Append($"<tr{(w.Nde100 ? " style=\"background-color:#5275ad\"" : "")}><td><input type=\"checkbox\" id=\"{prefijo}{ctl}_chkSelected\" name=\"{prefijo}{ctl}_chkSelected\"{(w.Nde100 ? " checked" : "")}></td>" +
                      $"<td><span id=\"{prefijo}{ctl}_lblISO\">{E(w.Iso)}</span></td><td><span id=\"{prefijo}{ctl}_lblSpoolNo\">{E(w.Spool)}</span></td><td><span id=\"{prefijo}{ctl}_lblWeldNo\">{E(w.Weld)}</span></td><td></td></tr>");
        sb.Append("</table>");
    }
    return sb.Append("<a id=\"ctl00_cphBody_lbtSaveNDE100\" href=\"javascript:__doPostBack('ctl00$cphBody$lbtSaveNDE100','')\">Save</a>").ToString();
}

// Batch Status: ISO → matriz weld × END con el nº de batch coloreado → panel del batch con Sel y Save.
string BatchStatus(Func<string, string>? form)
{
    string filtro = form?.Invoke("ctl00$cphBody$hdnFiltro") ?? "", isoSel = form?.Invoke("ctl00$cphBody$hdnISOSel") ?? "";
    string numBatch = form?.Invoke("ctl00$cphBody$hdnBatch") ?? "";
    string evento = form?.Invoke("__EVENTTARGET") ?? "", arg = form?.Invoke("__EVENTARGUMENT") ?? "", mensaje = "";
    const string pb = "ctl00_cphBody_cusGrdvWeldsInBatchFabricationPreparationNDE_";
    if (evento == "ctl00$cphBody$lbtGet") { filtro = form!("ctl00$cphBody$txtISONumber").Trim(); isoSel = numBatch = ""; }
    if (evento == "ctl00$cphBody$gdvISO") { isoSel = arg; numBatch = ""; }
    if (evento == "ctl00$cphBody$gdvBatchStatus") numBatch = arg;
    var batch = datos.Batches.FirstOrDefault(b => b.Numero == numBatch);
    if (evento == "ctl00$cphBody$lbtSaveFabricationPreparationNDE" && batch != null)
    {
        var sel = batch.Welds.Where((_, i) => form!(pb + Ctl(i) + "_chkSelected") == "on").ToList();
        if (batch.Completo) mensaje = "Error: the batch is complete";
        else if (sel.Count > batch.Capacidad) mensaje = $"Error: {sel.Count} welds selected, batch capacity is {batch.Capacidad}";
        else { batch.Seleccionadas = sel; mensaje = "Saved Successfully"; }
    }
    var sb = new StringBuilder($"""
        ISO Number <input type="text" id="ctl00_cphBody_txtISONumber" name="ctl00$cphBody$txtISONumber" value="{E(filtro)}">
        <a id="ctl00_cphBody_lbtGet" href="javascript:__doPostBack('ctl00$cphBody$lbtGet','')">Search</a>
        <input type="hidden" name="ctl00$cphBody$hdnFiltro" value="{E(filtro)}"><input type="hidden" name="ctl00$cphBody$hdnISOSel" value="{E(isoSel)}">
        <input type="hidden" name="ctl00$cphBody$hdnBatch" value="{E(numBatch)}">
        {Mensaje(mensaje)}
        """);
    if (filtro.Length > 0)
    {
        sb.Append("<table id=\"ctl00_cphBody_gdvISO\"><tr><th>ISO Level</th></tr>");
        foreach (var iso in datos.Welds.Select(w => w.Iso).Distinct().Where(i => i.Contains(filtro, StringComparison.OrdinalIgnoreCase)))
            sb.Append($"<tr><td onclick=\"__doPostBack('ctl00$cphBody$gdvISO','{E(iso)}')\">{E(iso)}</td></tr>");
        sb.Append("</table>");
    }
    if (isoSel.Length > 0)
    {
        var ends = datos.Batches.Select(b => b.End).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        sb.Append($"<span id=\"ctl00_cphBody_lblISONo\">{E(isoSel)}</span><table id=\"ctl00_cphBody_gdvBatchStatus\"><tr><th>Spool No</th><th>W.No</th>{string.Concat(ends.Select(e => $"<th>{e}</th>"))}</tr>");
        foreach (var (w, ctl) in datos.Welds.Where(w => w.Iso == isoSel).Select((w, i) => (w, Ctl(i))))
        {
            string pm = $"ctl00_cphBody_gdvBatchStatus_{ctl}_";
            sb.Append($"<tr><td><span id=\"{pm}lblSpoolNo\">{E(w.Spool)}</span></td><td><span id=\"{pm}lblWeldNo\">{E(w.Weld)}</span></td>");
            foreach (var end in ends)
            {
                var b = datos.Batches.FirstOrDefault(x => string.Equals(x.End, end, StringComparison.OrdinalIgnoreCase) && x.Welds.Contains(w.Clave));
                // Rojo: queda cupo; naranja: seleccionadas = capacidad; verde: batch completo.
                string color = b == null ? "" : b.Completo ? "#00b050" : b.Seleccionadas.Count >= b.Capacidad ? "#ffa500" : "#ff0000";
                sb.Append($"<td style=\"background-color:{(color == "" ? "#ffffff" : color)}\"><a id=\"{pm}lnk{end}\" href=\"javascript:__doPostBack('ctl00$cphBody$gdvBatchStatus','{b?.Numero}')\">{b?.Numero}</a></td>");
            }
            sb.Append("</tr>");
        }
        sb.Append("</table>");
    }
    if (batch != null)
    {
        sb.Append($"<table id=\"ctl00_cphBody_cusGrdvWeldsInBatchFabricationPreparationNDE\"><tr><th>Sel</th><th>ISO</th><th>Spool No</th><th>W.No</th></tr>");
        foreach (var (clave, ctl) in batch.Welds.Select((c, i) => (c, Ctl(i))))
        {
            var partes = clave.Split('|');
            sb.Append($"<tr><td><input type=\"checkbox\" id=\"{pb}{ctl}_chkSelected\" name=\"{pb}{ctl}_chkSelected\"{(batch.Seleccionadas.Contains(clave) ? " checked" : "")}{(batch.Completo ? " disabled" : "")}></td>" +
                      $"<td><span id=\"{pb}{ctl}_lblISO\">{E(partes[0])}</span></td><td><span id=\"{pb}{ctl}_lblSpoolNo\">{E(partes[1])}</span></td><td><span id=\"{pb}{ctl}_lblWeldNo\">{E(partes[2])}</span></td></tr>");
        }
        sb.Append($"</table>Batch {E(batch.Numero)} · selected <span id=\"ctl00_cphBody_lblNoFabricationPreparationNDE\">{batch.Seleccionadas.Count}</span> of {batch.Capacidad} " +
                  "<a id=\"ctl00_cphBody_lbtSaveFabricationPreparationNDE\" href=\"javascript:__doPostBack('ctl00$cphBody$lbtSaveFabricationPreparationNDE','')\">Save</a>");
    }
    return sb.ToString();
}

// Aviso del servidor; su enlace OK lo quita del DOM (como el diálogo real que cierra el robot).
string Mensaje(string texto) => texto == "" ? "" :
    $"<div id=\"ctl00_cphBody_pnlMensaje\"><span>{E(texto)}</span> <a href=\"#\" onclick=\"this.parentNode.remove(); return false;\">OK</a></div>";

static string Ctl(int i) => $"ctl{i + 2:00}";
static string Tc(string tab) => tab[..1].ToUpperInvariant() + tab[1..].ToLowerInvariant();
static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
static IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");

static X509Certificate2 CrearCertificado()
{
    using var rsa = RSA.Create(2048);
    var req = new CertificateRequest("CN=lornerel.portal.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName("lornerel.portal.example");
    san.AddDnsName("login.microsoftonline.com");
    req.CertificateExtensions.Add(san.Build());
    using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}

sealed class Datos
{
    public string Proyecto { get; set; } = "";
    public string Clave { get; set; } = "PR00";
    public List<Usuario> Usuarios { get; set; } = new();
    public List<Union> Welds { get; set; } = new();
    public List<Batch> Batches { get; set; } = new();
}

sealed class Usuario
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Nombre { get; set; } = "";
}

sealed class Union
{
    public string Iso { get; set; } = "";
    public string Spool { get; set; } = "";
    public string Weld { get; set; } = "";
    public string WCat { get; set; } = "";
    public List<string> Ends { get; set; } = new();
    public bool Nde100 { get; set; }
    public Dictionary<string, Progreso> Progreso { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    [System.Text.Json.Serialization.JsonIgnore] public string Clave => $"{Iso}|{Spool}|{Weld}";
}

sealed class Progreso
{
    public string Rep { get; set; } = "";
    public string Date { get; set; } = "";
    public string Acc { get; set; } = "";
}

sealed class Batch
{
    public string Numero { get; set; } = "";
    public string End { get; set; } = "";
    public int Capacidad { get; set; }
    public bool Completo { get; set; }
    /// <summary>Welds del batch como "ISO|SPOOL|WELD".</summary>
    public List<string> Welds { get; set; } = new();
    public List<string> Seleccionadas { get; set; } = new();
}

sealed class Flujo
{
    public string Email { get; set; } = "";
    public Usuario? Usuario { get; set; }
    public string Numero { get; set; } = "";
    public string Estado { get; set; } = "";
}
