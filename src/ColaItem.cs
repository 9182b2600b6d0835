/*
 * An immutable record holding ids, optional codes, an optional date and result, a count, and two
 * optional ids combined into one derived value.
 */
namespace GarteTo
{
    public sealed record ColaItem(
        int IdCola,
        int IdAsunto,
        int IdUnion,
        int IdInforme,
        string? CodUnion,
        string? CodTramo,
        string? CodIsometrico,
        string? CodEnd,
        string? CodBatch,
        string? CodInforme,
        DateTime? FechaInforme,
        string? Resultado,
        int Intentos,
        int? ECrear = null,
        int? EAutorizar = null
    )
    {
        /// <summary>
        /// Uses EAutorizar when set, otherwise ECrear: EAutorizar null with ECrear 7 gives 7, and
        /// both null gives null.
        /// </summary>
        public int? AuthUploadId => EAutorizar ?? ECrear;
    }
}
