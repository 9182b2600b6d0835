namespace GarteTo;

/// <summary>Resultado de una operación: indicador de éxito, mensaje y ruta opcional de la captura de pantalla.</summary>
public sealed record ResultadoOperacion(bool Ok, string Mensaje, string? RutaCaptura);
