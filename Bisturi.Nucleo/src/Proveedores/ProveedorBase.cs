/*
 * Bridges the untyped IProveedor interface to typed abstract methods. Each public member that
 * takes an object casts it through Tipado and forwards it to its typed counterpart. LeerEstado
 * hands out the typed state as an object, so every later call must pass back an instance of the
 * same TEstado. Optional hooks default to doing nothing: no reason to skip, no missing keys, no
 * backup, no validation problems, and no completion.
 */
namespace Bisturi.Nucleo.Proveedores;

using Bisturi.Nucleo.Catalogo;
using System.Text.Json.Nodes;

/// <summary>Base de los proveedores con un estado tipado: traduce la interfaz
/// sin tipo de <see cref="IProveedor"/> a los métodos tipados de cada proveedor.</summary>
public abstract class ProveedorBase<TEstado> : IProveedor where TEstado : class
{
    public abstract string Tipo { get; }

    public abstract string Destino(Accion a);

    public abstract string Descripcion(Accion a);

    public abstract string FormatoDeseado(Accion a);

    public abstract IReadOnlyList<Estrategia> Estrategias(Accion a);

    public abstract void Restaurar(Accion a, JsonObject original, Contexto c);

    protected abstract TEstado Leer(Accion a, Contexto c);

    protected abstract string Formato(TEstado estado);

    protected abstract bool EstaEnDeseado(Accion a, TEstado estado);

    protected abstract bool EstaRestaurado(Accion a, JsonObject original, TEstado estado);

    protected abstract JsonObject AJson(TEstado estado);

    /// <summary>
    /// The default returns null; providers override it only when they add something to a saved
    /// original.
    /// </summary>
    protected virtual JsonObject? Completar(Accion a, JsonObject original, TEstado estado) => null;

    public object LeerEstado(Accion a, Contexto c) => Leer(a, c);

    public string FormatoEstado(object estado) => Formato(Tipado(estado));

    public bool EnDeseado(Accion a, object estado) => EstaEnDeseado(a, Tipado(estado));

    public JsonObject AOriginal(object estado) => AJson(Tipado(estado));

    public bool Restaurado(Accion a, JsonObject original, object estado) => EstaRestaurado(a, original, Tipado(estado));

    public JsonObject? CompletarOriginal(Accion a, JsonObject original, object estado) => Completar(a, original, Tipado(estado));

    /// <summary>
    /// Null here lets the action proceed.
    /// </summary>
    public virtual string? MotivoNoAplica(Accion a, Contexto c, JsonObject original) => null;

    public virtual IReadOnlyList<string> ClavesFaltantes(Accion a) => [];

    public virtual void Respaldar(Accion a, Contexto c) { }

    public virtual IReadOnlyList<string> ValidarAccion(Accion a) => [];

    /// <summary>
    /// A null estado or one of another class fails the pattern match. The message names the
    /// provider's Tipo and the class received, or "null".
    /// </summary>
    private TEstado Tipado(object estado)
    {
        if (estado is not TEstado tipado)
            throw new InvalidOperationException(
                $"El proveedor '{Tipo}' recibió un estado de tipo {estado?.GetType().Name ?? "null"}.");
        return tipado;
    }
}
