using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>Salud del equipo: cuántos chequeos están bien y cuáles piden mirada.</summary>
/// <param name="Ok">Chequeos en verde.</param>
/// <param name="Total">Chequeos que aplican.</param>
/// <param name="Porcentaje">Porcentaje de chequeos en verde.</param>
/// <param name="Fallas">Chequeos marcados como <c>rojo</c>: algo anda mal que conviene mirar ya.</param>
/// <param name="Avisos">Chequeos marcados como <c>amarillo</c>: conviene atender después.</param>
public sealed record SaludInicio(int Ok, int Total, int Porcentaje, IReadOnlyList<JsonObject> Fallas, IReadOnlyList<JsonObject> Avisos)
{
    /// <summary>Las fallas seguidas de los avisos: la lista corta que la página sugiere abrir.</summary>
    public IReadOnlyList<JsonObject> ParaRevisar
    {
        get
        {
            // A new list is built on every read, so callers can change it without touching the
            // record's own lists.
            var lista = new List<JsonObject>(Fallas.Count + Avisos.Count);
            lista.AddRange(Fallas);
            lista.AddRange(Avisos);
            return lista;
        }
    }

    /// <summary>Titular de la tarjeta Salud: va por las fallas si hay, de lo contrario por los avisos, y si todo está bien lo dice con calma.</summary>
    public string Titulo(Textos tx)
    {
        // Failures take priority: when any exist, the title never mentions the warnings.
        if (Fallas.Count > 0)
        {
            // TN chooses the singular or plural text from the count, for example "1 chequeo" or "3
            // chequeos".
            return tx.TN("salud.titulo.rojo", Fallas.Count, "{0} chequeo en rojo", "{0} chequeos en rojo");
        }
        if (Avisos.Count > 0)
        {
            // Unlike the failure title, this text uses a single form for any count.
            return tx.T("salud.naviso", "{0} para mirar", Avisos.Count);
        }
        // Reached only when both Fallas and Avisos are empty.
        return tx.T("inicio.saludbien", "Tu Windows está bien");
    }
}
