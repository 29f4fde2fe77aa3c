using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema;

// Representación en bruto de un disco físico.
public sealed record DiscoRaw(
    int? Numero,
    string? Nombre,
    string? Media,
    string? Bus,
    long Tamano,
    string? Salud,
    string? Operativo,
    ContadoresDisco Contadores,
    bool SinPermiso
);

// Representación en bruto de un volumen lógico por letra o etiqueta.
public sealed record VolumenRaw(
    string Letra,
    string Etiqueta,
    long Tamano,
    long Libre,
    int? Numero
);

// Resultado de leer los discos físicos del sistema.
// Error contiene el detalle cuando Ok es falso.
public sealed record LecturaDiscos(
    bool Ok,
    string? Error,
    IReadOnlyList<DiscoRaw> Discos
);

// Resultado de leer los volúmenes lógicos del sistema.
// Error contiene el detalle cuando Ok es falso.
public sealed record LecturaVolumenes(
    bool Ok,
    string? Error,
    IReadOnlyList<VolumenRaw> Volumenes
);
