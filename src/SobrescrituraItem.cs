namespace GarteTo
{
    /// <summary>
    /// Item planificado para sobre-escritura.
    /// Encapsula coordenadas y parámetros del ingreso originalmente autorizado.
    /// </summary>
    public sealed record SobrescrituraItem(
        ColaItem Item,           // Referencia al ítem de la cola
        int IdSobre,             // idRemesaSobre que se reemplazará
        string RepEsperado,      // representación del sobre original (para validación)
        string FechaEsperada,    // fecha del sobre original (para validación)
        string Motivo,           // texto original del motivo
        string OrigenValor,      // "Eventual" o "Esperado"
        DateTime? FValor,        // fecha valor original
        DateTime FCaducidad,     // fecha de caducidad del ingreso autorizado
        int EAutorizar           // 0 o 1
    );
}
