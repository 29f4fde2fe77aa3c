namespace Bisturi.Nucleo.Interfaz.Asistente;

using System.Collections.Generic;
using System.Linq;

/// <summary>Extras pendientes de un plan: el DNS, los programas y las limpiezas.</summary>
/// <param name="dns">Dirección del DNS a instalar, o null.</param>
/// <param name="programas">Programas de la modalidad.</param>
/// <param name="limpiar">Programas cuya caché hay que liberar.</param>
public sealed class ExtrasPendientes(string? dns, IEnumerable<string> programas, IEnumerable<string> limpiar)
{
    /// <summary>Dirección del DNS a instalar, o null.</summary>
    public string? Dns { get; set; } = dns;

    /// <summary>Programas de la modalidad seleccionada.</summary>
    public List<string> Programas { get; } = programas.ToList();

    /// <summary>Programas cuya caché hay que liberar.</summary>
    public List<string> Limpiar { get; } = limpiar.ToList();

    /// <summary>Hay algo anotado que atender.</summary>
    public bool Hay => Dns is not null || Programas.Count > 0 || Limpiar.Count > 0;
}
