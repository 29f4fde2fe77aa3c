using Bisturi.Nucleo.Catalogo;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Item en la vista + su estado. El Item no cambia; el estado muta en sitio
/// para que los controles enlazados vean el resultado sin reconstruir nada.
/// </summary>
public sealed class VistaItem
{
    public VistaItem(Item item, string pagina = "")
    {
        Id = item.Id;
        Item = item;
        Pagina = pagina;
        // This stays "cargando" until the first Aplicar delivers a reading.
        Estado = "cargando";
        Acciones = [];
        EnPaquete = "";
        Miembros = [];
    }

    public string Id {get;}
    public Item Item {get;}

    /// <summary>Página del catálogo donde vive el ítem (para la búsqueda
    /// global, que aterriza y resalta sobre la página propia).</summary>
    public string Pagina {get; set;}

    /// <summary>cargando | aplicado | campo-ajeno | varios | error | informativo.</summary>
    public string Estado {get; private set;}

    public string? Motivo {get; private set;}
    public IReadOnlyList<AccionVista> Acciones {get; private set;}
    public bool AplicadoPorBisturi {get; private set;}
    public bool Drift {get; private set;}
    public bool Novedad {get; private set;}

    /// <summary>Valor canónico leído; discrimina las opciones de selector.</summary>
    public string? Opcion {get; private set;}

    /// <summary>Estado mezclado: parte aplicada, parte en fábrica (grupos).</summary>
    public bool Parcial {get; private set;}

    /// <summary>Cabe el botón Fábrica: hay restaurador pero no a casa.</summary>
    public bool FabricaPosible {get; private set;}

    /// <summary>Elevación PRO solicitada: persiste hasta tocar
    /// otra pestaña o cerrar la app. La página la consume cada vez que aplica el
    /// preset del método; el resto de ítems la ignoran.</summary>
    public bool Pro {get; set;}

    /// <summary>El estado viene de paquetes de caché (guardada/segura), no de
    /// una lectura fresca: el núcleo purga el caché y la página re-lee.</summary>
    public bool DeCache {get; private set;}

    /// <summary>Huella del estado leído. El Motor la pasa al Vigía y al recibo.</summary>
    public string? Huella {get; private set;}

    /// <summary>Ítem nuevo (campo <c>desde</c> = la versión actual del catálogo o
    /// la anterior, la línea que cierra): marca "Nuevo" en la tarjeta. Lo fija la
    /// página; inmutable durante el ciclo de lecturas.</summary>
    public bool Nuevo {get; set;}

    /// <summary>Empaquetado: título del contenedor que absorbió este subajuste
    /// (vuelve a los componentes sueltos al desactivarse "Empaquetar controles").</summary>
    public string EnPaquete {get; internal set;}

    /// <summary>Vistas de todos los componentes sueltos de un contenedor (la tarjeta
    /// enseña por encima del empaquetado). Vacío en los demás ítems.</summary>
    public IReadOnlyList<VistaItem> Miembros {get; internal set;}

    /// <summary>
    /// Every read-derived field is overwritten, including with nulls and false. Pagina, Pro, Nuevo,
    /// EnPaquete and Miembros are left alone because the page owns them.
    /// </summary>
    public void Aplicar(LecturaEstado e)
    {
        // An empty or null state becomes "error" so the card never falls back to a blank state.
        Estado = string.IsNullOrEmpty(e.Estado) ? "error" : e.Estado;
        Motivo = e.Motivo;
        // Null actions become an empty list, so bound controls can iterate without null checks.
        Acciones = e.Acciones ?? [];
        AplicadoPorBisturi = e.PorBisturi;
        Drift = e.Drift;
        Novedad = e.Novedad;
        // An empty option is stored as null, so selector matching treats "no value" one way only.
        Opcion = string.IsNullOrEmpty(e.Opcion) ? null : e.Opcion;
        Parcial = e.Parcial;
        FabricaPosible = e.Fabrica;
        DeCache = e.DeCache;
        Huella = e.Huella;
    }

    /// <summary>"Nuevo" si su versión mínima es la de esta build o la anterior:
    /// la línea narrativa que cierra el bucle quincenario del catálogo.</summary>
    public static bool EsNuevo(Item item, string versionApp)
    {
        var desde = item.Datos.Cad("desde", "");
        // An item without "desde" is never marked new.
        if (desde.Length == 0) return false;
        // An unparseable version on either side means "not new" rather than an exception.
        if (!Version.TryParse(versionApp, out var actual) || !Version.TryParse(desde, out var versionItem)) return false;
        // && binds tighter than ||, so the item is new when it shares the major version and its
        // minor is at most one behind (or ahead), or when its major is higher. With app 4.3, items
        // 4.2, 4.3 and 4.7 count, 3.9 does not. With app 4.0, Minor - 1 is -1, so every 4.x
        // counts.
        return versionItem.Major == actual.Major && versionItem.Minor >= actual.Minor - 1 || versionItem.Major > actual.Major;
    }
}

/// <summary>Una línea del resumen previo a la restauración.</summary>
public sealed record LineaCambio(string Id, string Texto, string Detalle, Tono Tono, TipoCambio Tipo);

/// <summary>
/// El resumen en prosa del antes de irse — calculado por la interfaz: qué se
/// activará, qué se desactivará y cuánto volverá intacto a Windows.
/// </summary>
public sealed record ResumenCambios(
    IReadOnlyList<string> Activar,
    IReadOnlyList<string> Desactivar,
    IReadOnlyList<string> Fabrica,
    int Total,
    int Reinicio,
    IReadOnlyList<string> Riesgosos);
