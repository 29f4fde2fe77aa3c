// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// La energía: los planes con sus valores (enchufado y batería), el plan activo y la hibernación, en
// el archivo de estado. powercfg y el registro del plan terminan en lo mismo.
using Bisturi.Nucleo.Energia;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.EquipoSimulado;

public sealed class EnergiaSimulada : IEnergia
{
    private readonly ArchivoEstado _archivo;

    internal EnergiaSimulada(ArchivoEstado archivo) => _archivo = archivo;

    private static string Clave(string subgrupo, string ajuste) => subgrupo + "\\" + ajuste;

    public bool PlanExiste(string guid) => _archivo.Leer(e => e.Energia.Planes.ContainsKey(guid));

    public IReadOnlyList<string> Planes() =>
        _archivo.Leer(e => (IReadOnlyList<string>)e.Energia.Planes.Keys.Select(g => g.ToLowerInvariant()).ToList());

    public IReadOnlyList<PlanEnergia> ListaPlanes() => _archivo.Leer(e => (IReadOnlyList<PlanEnergia>)e.Energia.Planes
        .Select(p => new PlanEnergia(p.Key.ToLowerInvariant(), p.Value.Nombre,
            p.Key.Equals(e.Energia.Activo, StringComparison.OrdinalIgnoreCase), PlanesEnergia.EsDeBisturi(p.Key)))
        .ToList());

    public string? PlanActivo() => _archivo.Leer(e => e.Energia.Activo.Length > 0 ? e.Energia.Activo.ToLowerInvariant() : null);

    public ValorEnergia Valor(string plan, string subgrupo, string ajuste) => _archivo.Leer(e =>
        e.Energia.Planes.TryGetValue(plan, out var p) && p.Valores.TryGetValue(Clave(subgrupo, ajuste), out var v)
            ? new ValorEnergia(true, v.Ac, v.Dc) : ValorEnergia.NoExiste);

    public void PonerValorPowercfg(string plan, string subgrupo, string ajuste, long? ac, long? dc) => Poner(plan, subgrupo, ajuste, ac, dc);

    public void PonerValorRegistro(string plan, string subgrupo, string ajuste, long? ac, long? dc) => Poner(plan, subgrupo, ajuste, ac, dc);

    /// <summary>Como powercfg: el plan y el ajuste tienen que existir; un lado en null queda como está.</summary>
    private void Poner(string plan, string subgrupo, string ajuste, long? ac, long? dc) => _archivo.Cambiar(e =>
    {
        if (!Plan(e, plan).Valores.TryGetValue(Clave(subgrupo, ajuste), out var v))
            throw new InvalidOperationException($"El plan {plan} no tiene el ajuste {subgrupo} {ajuste}.");
        if (ac.HasValue) v.Ac = ac;
        if (dc.HasValue) v.Dc = dc;
    });

    /// <summary>powercfg /duplicatescheme y /changename: la copia lleva los valores del plan base.</summary>
    public void CrearPlan(string baseGuid, string guid, string nombre, string descripcion) => _archivo.Cambiar(e =>
    {
        var origen = Plan(e, baseGuid);
        if (e.Energia.Planes.ContainsKey(guid))
            throw new InvalidOperationException($"Ya existe el plan {guid}.");
        var copia = new PlanSimulado { Nombre = nombre, Descripcion = string.IsNullOrEmpty(descripcion) ? origen.Descripcion : descripcion };
        foreach (var (clave, v) in origen.Valores)
            copia.Valores[clave] = new ValorAjuste { Ac = v.Ac, Dc = v.Dc };
        e.Energia.Planes[guid.ToLowerInvariant()] = copia;
    });

    public void ActivarPlan(string guid) => _archivo.Cambiar(e =>
    {
        Plan(e, guid);
        e.Energia.Activo = guid.ToLowerInvariant();
    });

    /// <summary>Como powercfg /delete: el plan activo no se puede borrar.</summary>
    public void BorrarPlan(string guid) => _archivo.Cambiar(e =>
    {
        Plan(e, guid);
        if (guid.Equals(e.Energia.Activo, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"No se puede borrar el plan activo {guid}.");
        e.Energia.Planes.Remove(guid);
    });

    public bool? Hibernacion() => _archivo.Leer(e => e.Energia.Hibernacion);

    public void PonerHibernacion(bool activada) => _archivo.Cambiar(e =>
    {
        if (e.Energia.Hibernacion is null)
            throw new InvalidOperationException("Este equipo no puede hibernar.");
        e.Energia.Hibernacion = activada;
    });

    private static PlanSimulado Plan(Estado e, string guid) => e.Energia.Planes.TryGetValue(guid, out var p) ? p
        : throw new InvalidOperationException($"No existe el plan de energía {guid}.");
}
