using System.Collections.Generic;

namespace Bisturi.Nucleo.Red;

/// <summary>Lista de bloqueo entregada por el servicio: reglas AdGuard y los dominios
/// que la licencia ya cubre y se le descartaron.</summary>
/// <param name="Reglas">Reglas AdGuard de bloqueo.</param>
/// <param name="Descartadas">Dominios bloqueados en la fuente que la licencia cubre igual.</param>
public sealed record ListaAdGuard(
    IReadOnlyList<string> Reglas,
    IReadOnlyList<string> Descartadas);
