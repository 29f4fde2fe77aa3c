using System.Collections.Generic;

namespace Bisturi.Nucleo.Herramientas.Discos;

/// <summary>Un aviso derivado del estado de un disco: el estado/tono, el texto y lo visible (Que/Accion).</summary>
public sealed record AvisoDisco(string Estado, string Tono, string Texto, string Que, string Accion);

/// <summary>Evaluación de un disco: su estado, los avisos, y si faltaron contadores o permiso para leerlos.</summary>
public sealed record EvaluacionDisco(string Estado, IReadOnlyList<AvisoDisco> Avisos, bool SinContadores, bool SinPermiso);
