using System.Text.Json.Nodes;
using Bisturi.Nucleo.Corridas;

namespace Bisturi.Nucleo.Salud;

public sealed partial class SaludBisturi : ISaludMotor
{
    /// <summary>IDs de chequeo que empeoraron entre el diagnóstico anterior y el nuevo.
    /// Empeoró = estaba «ok» y ahora es «falla»/«error», o cambió el valor en un chequeo
    /// marcado con «comparaValor».</summary>
    public IReadOnlyList<string> Comparar(IReadOnlyList<JsonObject> antes, IReadOnlyList<JsonObject> despues)
    {
        var salida = new List<string>();
        foreach (var d in despues)
        {
            if (d is null) continue;
            // Entries are paired by id; checks that exist on only one side are ignored, and
            // duplicate ids use the first match in "antes".
            var a = antes.FirstOrDefault(x => x is not null && x.Cad("id") == d.Cad("id"));
            if (a is null) continue;
            // Only a move from "ok" to "falla" or "error" counts; "aviso" or "na" do not.
            bool empeoro = (a.Cad("estado") == "ok") && (d.Cad("estado") is "falla" or "error");
            // With "comparaValor" any change of the value text is a regression, even one for the
            // better.
            if (!empeoro && d.Bool("comparaValor") && a.Cad("valor") != d.Cad("valor")) empeoro = true;
            if (empeoro) salida.Add(d.Cad("id"));
        }
        return salida;
    }
}
