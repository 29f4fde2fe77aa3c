using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema;

/// <summary>Una app instalada, con su familia, versión, editor, firma y si se puede quitar.</summary>
public sealed record AppInstalada(
    string Nombre, string Familia, string Version, string Editor, string Firma, bool NoQuitable);

/// <summary>Resultado de listar: las apps instaladas, las aprovisionadas y el error si la consulta falla.</summary>
public sealed record LecturaApps(
    IReadOnlyList<AppInstalada> Instaladas,
    IReadOnlyList<string> Aprovisionadas,
    string Error);
