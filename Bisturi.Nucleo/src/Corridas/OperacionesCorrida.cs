/*
 * Three init-only records bundle the parameters for applying, planning and reverting. Their list
 * properties default to empty collections, and their nullable members stay null unless set in an
 * object initializer.
 */
using System.Text.Json;
using Bisturi.Licencia;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Motor;

namespace Bisturi.Nucleo.Corridas;

/// <summary>Parámetros para aplicar cambios del catálogo.</summary>
public sealed record OpcionesAplicar
{
    public string? Perfil { get; init; }
    /// <summary>
    /// Ids, Categorias and Excluir start as empty lists, so they can be enumerated without a null
    /// check unless a caller assigns null explicitly.
    /// </summary>
    public IReadOnlyList<string> Ids { get; init; } = [];
    public IReadOnlyList<string> Categorias { get; init; } = [];
    public IReadOnlyList<string> Excluir { get; init; } = [];
    public bool Si { get; init; }
    public bool SinPuntoRestauracion { get; init; }

    public ResultadoPuntoRestauracion? PuntoPrevio { get; init; }
    public bool IncluirPerfilDefault { get; init; }
    public bool Forzar { get; init; }
    public bool SinSalud { get; init; }
    public bool IgnorarEdicion { get; init; }
    public bool WhatIf { get; init; }
    public string? DirCatalogo { get; init; }
    public string? CopiarA { get; init; }
    /// <summary>
    /// Unlike the lists, this dictionary defaults to null rather than to an empty collection.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Opciones { get; init; }
    /// <summary>
    /// Callback taking a string and returning a bool; null when not supplied.
    /// </summary>
    public Func<string, bool>? Confirmar { get; init; }
}

/// <summary>Parámetros para planificar una aplicación (sin ejecutar).</summary>
public sealed record OpcionesPlan
{
    public string? Perfil { get; init; }
    public IReadOnlyList<string> Ids { get; init; } = [];
    public IReadOnlyList<string> Categorias { get; init; } = [];
    public IReadOnlyList<string> Excluir { get; init; } = [];
    /// <summary>
    /// This record has no confirmation callback or WhatIf flag.
    /// </summary>
    public bool Todo { get; init; }
    public bool IgnorarEdicion { get; init; }
    public string? DirCatalogo { get; init; }
    public string? CopiarA { get; init; }
}

/// <summary>Parámetros para revertir una aplicación.</summary>
public sealed record OpcionesRevertir
{
    public IReadOnlyList<string> Ids { get; init; } = [];
    public string? Corrida { get; init; }
    public bool Todo { get; init; }
    public bool Si { get; init; }
    public bool SinSalud { get; init; }
    public bool WhatIf { get; init; }
    public string? CopiarA { get; init; }
    /// <summary>
    /// Same callback shape as OpcionesAplicar.Confirmar, also null by default.
    /// </summary>
    public Func<string, bool>? Confirmar { get; init; }
}
