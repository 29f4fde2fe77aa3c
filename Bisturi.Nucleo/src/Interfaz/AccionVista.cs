namespace Bisturi.Nucleo.Interfaz;

/// <summary>Una acción de un ítem como la muestra la vista: qué es, cómo está, cómo quedaría y si aplica.</summary>
public sealed record AccionVista(string Tipo, string Descripcion, string Actual, string Deseado, bool EnDeseado,
    bool Na, string MotivoNa, string Error);
