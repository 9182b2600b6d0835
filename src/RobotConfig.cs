namespace GarteTo;

/// <summary>
/// Configuración del robot: BD de la cola (variables de entorno LORNEREL_*), carpetas bajo la raíz
/// del robot y reglas END → pestaña de LorneRel.
/// </summary>
public static class RobotConfig
{
    /// <summary>Raíz del robot; estado, capturas, perfiles y logs cuelgan de aquí.</summary>
    public const string DirRaiz = "C:\\Solvirel_dodom\\lornerel_robot";

    public static string DbHost => Entorno("LORNEREL_DB_HOST") ?? "localhost";

    public static uint DbPort => uint.TryParse(Entorno("LORNEREL_DB_PORT"), out var p) ? p : 3306;

    /// <summary>PRE/PRO: la etiqueta que imprimen los mensajes.</summary>
    public static string EtiquetaEntornoBd => Entorno("LORNEREL_ENTORNO_BD") ?? "PRO";

    public static string UrlActualizaciones => Entorno("LORNEREL_URL_ACTUALIZACIONES") ?? "https://descargas.example/GarteTo/";

    public static string DirEstado => Path.Combine(DirRaiz, "estado");
    public static string DirCapturas => Path.Combine(DirRaiz, "capturas");
    public static string DirLogs => Path.Combine(DirRaiz, "logs");
    public static string DirPerfil => Path.Combine(DirRaiz, "perfil_chromium");

    /// <summary>Perfil Chromium propio de cada identidad de subida; 0 es el perfil por defecto.</summary>
    public static string DirPerfilUsuario(int authId) =>
        authId > 0 ? Path.Combine(DirRaiz, $"perfil_chromium_{authId}") : DirPerfil;

    public static string CredencialesJsonPath => Path.Combine(DirRaiz, "credentials.local.json");

    public static string RutaMarcadorNde100Masivo => Path.Combine(DirEstado, "nde100_masivo_ultimo.txt");

    /// <summary>Entrada de credentials.local.json con el usuario/contraseña web de LorneRel.</summary>
    public const string CredencialWebKey = "lornerel.web";

    /// <summary>Proyecto de LorneRel en la lista «List of Projects».</summary>
    public const string Proyecto = "VO20R";

    /// <summary>Auto-auth solo para informes creados DESPUÉS de esta fecha (DATE(f_crear) &gt; corte).</summary>
    public static readonly DateTime AutoAuthFechaCorteExclusiva = new(2026, 6, 30);

    /// <summary>Código END de NewDodo → pestaña de NDE Progress en LorneRel.</summary>
    public static readonly IReadOnlyDictionary<string, string> EndATab =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["RT"] = "RT",
            ["UT"] = "UT",
            ["PT"] = "PT",
            ["MT"] = "MT",
            ["PMI"] = "PMI",
        };

    public static string MotivoNoSoportado(string? codEnd) =>
        $"el END «{codEnd}» no tiene pestaña de NDE Progress asignada en el robot " +
        $"(soportados: {string.Join(", ", EndATab.Keys)})";

    /// <summary>El código de informe nombra la técnica PAUT.</summary>
    public static bool InformeEsTecnicaPaut(string? codInforme) =>
        codInforme?.Contains("PAUT", StringComparison.OrdinalIgnoreCase) == true;

    private static string? Entorno(string nombre)
    {
        var v = Environment.GetEnvironmentVariable(nombre);
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }
}
