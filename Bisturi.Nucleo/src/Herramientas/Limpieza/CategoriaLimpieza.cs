using System.Text.Json.Nodes;
using Bisturi.Nucleo;

namespace Bisturi.Nucleo.Herramientas.Limpieza;

/// <summary>Una categoría del catálogo de limpieza: qué borra y cómo.</summary>
public sealed class CategoriaLimpieza
{
    /// <summary>
    /// The node is kept as given, not copied; every property reads it on each access, so later
    /// changes to it show through.
    /// </summary>
    public CategoriaLimpieza(JsonObject datos) { Datos = datos; }

    public JsonObject Datos { get; }
    public string Id => Datos.Cad("id");
    public string Es => Datos.Cad("es");
    public string En => Datos.Cad("en");
    public string DescEs => Datos.Cad("desc_es");
    public string DescEn => Datos.Cad("desc_en");
    /// <summary>Aviso propio de borrar esta carpeta (p. ej. navegadores).</summary>
    public string AvisoEs => Datos.Cad("aviso_es");
    public string AvisoEn => Datos.Cad("aviso_en");
    /// <summary>archivos (desde una lista) o dejar (vaciar la carpeta, conservándola).</summary>
    public string Metodo => Datos.Cad("metodo");
    public IReadOnlyList<string> Rutas => Datos.ListaCad("rutas");
    public IReadOnlyList<string> Archivos => Datos.ListaCad("archivos");
    /// <summary>
    /// With no "patron" in the catalog, every file matches.
    /// </summary>
    public string Patron => Datos.Cad("patron", "*");
    /// <summary>
    /// Subfolders are included unless the catalog sets this to false.
    /// </summary>
    public bool Recursivo => Datos.Bool("recursivo", true);
    /// <summary>Antigüedad: borrar solo los archivos de más de N horas.</summary>
    public double EdadHoras => Datos.Tiene("edad_horas")
        ? double.Parse(Datos.Cad("edad_horas"), System.Globalization.CultureInfo.InvariantCulture) : 0;
    /// <summary>Procesos a terminar antes (p. ej. el navegador).</summary>
    public IReadOnlyList<string> Procesos => Datos.ListaCad("procesos");
    public bool Pro => Datos.Bool("pro");
    /// <summary>Limpieza rápida: las de más bajo riesgo.</summary>
    public bool PorDefecto => Datos.Bool("defecto");

    /// <summary>Carga las categorías de data/limpieza.json.</summary>
    public static IReadOnlyList<CategoriaLimpieza> Cargar(string raiz)
    {
        JsonObject raizJson = Json.LeerArchivo(System.IO.Path.Combine(raiz, "data", "limpieza.json"))!.AsObject();
        // Entries of "categorias" that are not JSON objects are skipped silently rather than
        // failing the load.
        return raizJson.Lista("categorias").OfType<JsonObject>().Select(o => new CategoriaLimpieza(o)).ToList();
    }
}

/// <summary>Resultado de vigilar una categoría sin borrar nada.</summary>
public sealed record EscaneoLimpieza(
    string Id, long Bytes, int Archivos, bool Disponible, string Motivo,
    IReadOnlyList<string> Procesos);

/// <summary>Resultado de limpiar una categoría.</summary>
public sealed record ResultadoLimpieza(
    string Id, long Liberado, int Borrados, int EnUso, bool Ok, string Detalle);

/// <summary>Lo que se liberó y, si se puede medir, lo que el disco ganó de verdad.</summary>
public sealed record InformeLimpieza(
    IReadOnlyList<ResultadoLimpieza> Resultados, long Sumado, long? Ganado)
{
    public static InformeLimpieza Resumir(IReadOnlyList<ResultadoLimpieza> resultados,
        long? libreAntes, long? libreDespues)
    {
        // Sumado adds what each category reported as freed, so it can differ from the real disk
        // gain in Ganado.
        long sumado = resultados.Sum(r => r.Liberado);
        // Ganado is null unless both free-space readings exist; a drop in free space (other writes
        // during cleaning) is clamped to 0, e.g. 500 before and 450 after gives 0, not -50.
        long? ganado = libreAntes is { } antes && libreDespues is { } despues
            ? Math.Max(0, despues - antes) : null;
        return new InformeLimpieza(resultados, sumado, ganado);
    }

    /// <summary>La cifra principal: la ganancia real si se pudo medir, si no la suma.</summary>
    public long Principal => Ganado ?? Sumado;
}
