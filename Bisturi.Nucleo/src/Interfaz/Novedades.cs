using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>Una versión de data/novedades.json que hay que enseñarle a quien abre el Bisturi.</summary>
public sealed record EntradaNovedades(string Version, Version Orden, string Titulo, IReadOnlyList<string> Puntos);

/// <summary>Qué hay que hacer al abrir: nada, anotar la versión sin más o mostrar éstas.</summary>
public sealed record AccionNovedades(string Accion, IReadOnlyList<EntradaNovedades> Entradas);

/// <summary>Lo que el Bisturi enseña al cambiar de versión, mirado aparte de la ventana: así se prueba sin abrirla.</summary>
public static partial class Novedades
{
    /// <summary>Las versiones de antes: 3.1.122, <c>v4.0.30.1</c> y <c>4.0.33.1 (Fase 4)</c>, o nada si no son.</summary>
    public static Version? ConvertirVersion(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        // The pattern is anchored only at the start, so trailing text such as " (Fase 4)" is
        // ignored; a leading "v" is optional and two to four numeric parts are accepted.
        Match coincide = FormaVersion().Match(texto.Trim());
        // Version.TryParse still rejects groups that overflow an int, so "1.99999999999" yields
        // null rather than throwing.
        return coincide.Success && Version.TryParse(coincide.Groups[1].Value, out Version? orden) ? orden : null;
    }

    /// <summary>Lo escrito en data/novedades.json, <c>null</c> si no está o no se lee.</summary>
    /// <remarks>Se lee en cada rato, así que un archivo cambiado entra sin reconstruir ni reiniciar nada.</remarks>
    public static JsonNode? CargarDoc(string raiz)
    {
        string ruta = Path.Combine(raiz, "data", "novedades.json");
        if (!File.Exists(ruta))
        {
            return null;
        }

        try
        {
            return Json.LeerArchivo(ruta);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <param name="objeto">Un fragmento <c>{ "es": …, "pt": … }</c>.</param>
    /// <returns>En <paramref name="idioma"/>, y en español si no lo hay, o nada.</returns>
    public static string TextoIdioma(JsonNode? objeto, string idioma)
    {
        if (objeto is null)
        {
            return "";
        }

        string buscado = objeto.Cad(idioma);
        return buscado.Length > 0 ? buscado : objeto.Cad("es");
    }


    /// <summary>Las entradas de <paramref name="doc"/> posteriores a <paramref name="vista"/> y hasta
    /// <paramref name="actual"/> que traen algún punto, primero las más nuevas, o ninguna si no hay nada.</summary>
    public static IReadOnlyList<EntradaNovedades> Pendientes(JsonNode? doc, string vista, string actual, string idioma = "es")
    {
        Version? nueva = ConvertirVersion(actual);
        if (doc is null || nueva is null)
        {
            return [];
        }

        // An unreadable or empty last-seen value counts as 0.0, so every entry up to the current
        // version qualifies.
        Version antigua = ConvertirVersion(vista) ?? new Version(0, 0);
        var entradas = new List<EntradaNovedades>();
        foreach (JsonNode aviso in doc.Lista("versiones"))
        {
            Version? orden = ConvertirVersion(aviso.Cad("version"));
            // The range is half-open: (vista, actual]. With vista 4.0.30 and actual 4.0.33,
            // entries 4.0.31 to 4.0.33 pass and 4.0.30 itself does not.
            if (orden is null || orden <= antigua || orden > nueva)
            {
                continue;
            }

            // Points whose text is empty in both the requested language and Spanish are dropped;
            // an entry left with none is not shown.
            List<string> puntos = [.. aviso.Lista("puntos").Select(p => TextoIdioma(p, idioma)).Where(p => p.Length > 0)];
            if (puntos.Count > 0)
            {
                // The raw version string is kept for display, while the parsed Version drives
                // ordering.
                entradas.Add(new EntradaNovedades(aviso.Cad("version"), orden, TextoIdioma(aviso.Nodo("titulo"), idioma), puntos));
            }
        }

        // Version compares numerically, so 4.0.10 sorts above 4.0.9, which string ordering would
        // not do.
        return [.. entradas.OrderByDescending(e => e.Orden)];
    }

    /// <summary>Qué hacer al abrir, sin tocar los ajustes.</summary>
    public static AccionNovedades QueHacer(JsonNode? doc, string vista, string actual, string modo, string idioma = "es")
    {
        AccionNovedades nada = new("nada", []);
        Version? nueva = ConvertirVersion(actual);
        if (nueva is null)
        {
            return nada;
        }

        Version? antigua = ConvertirVersion(vista);
        // Both conditions are needed: a saved "modo" with no readable last-seen version means an
        // existing user, who falls through to see pending notes.
        if (antigua is null && string.IsNullOrWhiteSpace(modo))
        {
            // El primero en abrir: hasta la propia versión cuenta como vista, y las de aquí son la
            // trastienda de ahora, no algo que el usuario fuera a mirar con ilusión.
            return new AccionNovedades("anotar", []);
        }

        // A downgrade or the same version shows nothing and leaves the stored value untouched.
        if (antigua is not null && antigua >= nueva)
        {
            return nada;
        }

        IReadOnlyList<EntradaNovedades> entradas = Pendientes(doc, vista, actual, idioma);
        // An upgrade with no notes in range still records the version, so the next start does not
        // search again.
        return entradas.Count > 0 ? new AccionNovedades("mostrar", entradas) : new AccionNovedades("anotar", []);
    }

    /// <summary>Al arrancar: aplica la acción y se lleva lo anotado a <paramref name="mostrar"/>.</summary>
    /// <remarks>Se anota antes de enseñar, para que un cuelgue a media exposición no la vuelva a mostrar.</remarks>
    public static IReadOnlyList<EntradaNovedades> AlIniciar(
        ConfigApp config, JsonNode? doc, string version, Action<IReadOnlyList<EntradaNovedades>> mostrar, string idioma = "es")
    {
        try
        {
            AccionNovedades accion = QueHacer(doc, config.Texto("ultimaVersionVista"), version, config.Texto("modo"), idioma);
            if (accion.Accion == "nada")
            {
                return [];
            }

            // Written for both "anotar" and "mostrar", and before the callback runs.
            config.Datos["ultimaVersionVista"] = version;
            config.Guardar();
            if (accion.Accion != "mostrar")
            {
                return [];
            }

            mostrar(accion.Entradas);
            return accion.Entradas;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Nada que se le ocurra a esto puede llevarse por delante la ventana entera.
            ErroresApp.Registrar(config.Rutas, "novedades", e);
            return [];
        }
    }

    /// <summary>Todas las entradas hasta <paramref name="version"/>, sin mirar lo ya visto.</summary>
    public static IReadOnlyList<EntradaNovedades> Todas(JsonNode? doc, string version, string idioma = "es")
        => Pendientes(doc, "", version, idioma);

    [GeneratedRegex(@"^v?(\d+(?:\.\d+){1,3})")]
    private static partial Regex FormaVersion();
}
