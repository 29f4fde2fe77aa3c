/*
 * Contract for a handler of one Accion. Every member takes an Accion except FormatoEstado and
 * AOriginal. LeerEstado returns an untyped object?, and FormatoEstado, EnDeseado, AOriginal,
 * Restaurado and CompletarOriginal each accept an object? estado. Restaurar, Restaurado,
 * MotivoNoAplica and CompletarOriginal work with a JsonObject original, which AOriginal builds
 * from a state.
 */
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using System.Collections.Generic;

namespace Bisturi.Nucleo.Proveedores
{
    public interface IProveedor
    {
        string Tipo { get; }
        string Destino(Accion a);
        string Descripcion(Accion a);
        string FormatoDeseado(Accion a);
        /// <summary>
        /// The state is typed object?, so its shape is left to each implementation.
        /// </summary>
        object? LeerEstado(Accion a, Contexto c);
        string FormatoEstado(object? estado);
        bool EnDeseado(Accion a, object? estado);
        IReadOnlyList<Estrategia> Estrategias(Accion a);
        JsonObject AOriginal(object? estado);
        void Restaurar(Accion a, JsonObject original, Contexto c);
        bool Restaurado(Accion a, JsonObject original, object? estado);
        string? MotivoNoAplica(Accion a, Contexto c, JsonObject original);
        JsonObject CompletarOriginal(Accion a, JsonObject original, object? estado);
        IReadOnlyList<string> ClavesFaltantes(Accion a);
        void Respaldar(Accion a, Contexto c);
        IReadOnlyList<string> ValidarAccion(Accion a);
    }
}
