using System.Globalization;
using System.Text.Json.Nodes;
using Bisturi.Licencia;

namespace Bisturi.Nucleo.Licencia;

/// <summary>
/// Coordinador de la licencia local. Toda la app es gratis: este motor entrega
/// lo básico (LicenciaApp.Libre) y no valida firmas. El archivo de licencia solo
/// se usa para abrir los items cifrados cuando trae la llave Pro.
/// </summary>
public sealed class LicenciaMotor : Bisturi.Nucleo.Corridas.ILicenciaMotor
{
    /// <summary>
    /// Used by nothing shown here; AbrirCifrado rereads on every call while the last read reported
    /// LecturaIncompleta, not after a fixed delay.
    /// </summary>
    public System.TimeSpan ReleerSiLecturaIncompleta { get; init; } = System.TimeSpan.FromSeconds(20);

    private readonly Rutas _rutas;
    private readonly string _version;
    private readonly Bitacora? _log;
    private string? _llaveIntento;
    private readonly object _candado = new();

    /// <summary>Las reglas Pro: ya no existen menús ni funciones de Pro.</summary>
    public ReglasPro Reglas { get; }

    public LicenciaMotor(Rutas rutas, ReglasPro reglas, string version,
        System.Func<string[]>? lectorHuella = null, Bitacora? log = null)
    {
        _rutas = rutas;
        Reglas = reglas;
        _version = version;
        _log = log;
        // Si quien llama no da lector, queda el que ya venga.
        if (lectorHuella != null) Bisturi.Licencia.Huella.Lector = lectorHuella;
    }

    /// <summary>Prende la validación real. Solo para el programa de verdad.</summary>
    public static LicenciaMotor Produccion(Rutas rutas, ReglasPro reglas, string version,
        System.Func<string[]>? lectorHuella = null, Bitacora? log = null)
    {
        // En producción no confía en las llaves de prueba del código.
        ApagarLlavesDePrueba();
        return new LicenciaMotor(rutas, reglas, version, lectorHuella, log);
    }

    /// <summary>
    /// Corta el respaldo de las llaves que vienen para desarrollar. Hay que
    /// llamarlo antes de que corra cualquier verificación o no sirve.
    /// </summary>
    public static void ApagarLlavesDePrueba() => Firma.ConfiarEnLlavesDePrueba = false;

    /// <summary>Dónde busca el archivo de licencia.</summary>
    public string Carpeta => Path.Combine(_rutas.Base, "licencia");

    /// <summary>Ya casi todo es gratis: este motor entrega lo básico.</summary>
    public LicenciaApp Cargar() => Fijar(LicenciaApp.Libre());

    /// <summary>Básica: ya no hay licencia ni llaves de Pro en este motor (compat.).</summary>
    public LicenciaApp Actual => LicenciaApp.Libre();

    /// <summary>Siempre sí: todo lo del catálogo es libre.</summary>
    public bool EsPro => true;

    /// <summary>Todo deja de estar bloqueado (la política nueva).</summary>
    public bool ItemEsPro(Bisturi.Nucleo.Catalogo.Item item) => false;

    /// <summary>El código de esta PC.</summary>
    public string CodigoPc() => Licencias.CodigoDeEstaPc();

    /// <summary>Acepta un código corto o la licencia en bruto (compat.).</summary>
    public LicenciaApp Activar(string texto, int segundos = 25)
    {
        // If no key can be extracted, the whole text is kept and treated as a raw licence.
        texto = LicenciaApp.ExtraerClave(texto) ?? texto;
        Estado e = LicenciaApp.EsClaveCorta(texto)
            ? Licencias.ActivarConClave(Carpeta, texto, _version, segundos)
            : Licencias.Activar(Carpeta, texto);
        var log = _log;
        return Fijar(LicenciaApp.Desde(e, null, log));
    }

    /// <summary>Dejá de usar Pro: borrá la licencia.</summary>
    public LicenciaApp Quitar()
    {
        Licencias.Quitar(Carpeta);
        // The cached file stamp is cleared so the next AbrirCifrado rereads the folder after the
        // licence is removed.
        lock (_candado) _llaveIntento = null;
        return Fijar(LicenciaApp.Gratis("sin-licencia", ""));
    }

    /// <summary>Relee todo (compat.: ya no valida firmas).</summary>
    public LicenciaApp Revisar(int segundos = 15) => Cargar();

    /// <summary>
    /// El abridor que se le cuelga al cargador: abre los items cifrados si hay
    /// llave Pro. Si no la hay, relee el archivo de licencia cuando cambia.
    /// </summary>
    public JsonNode? AbrirCifrado(string cifrado)
    {
        if (string.IsNullOrEmpty(cifrado)) return null;
        try
        {
            // The file is reloaded only while no Pro key is in memory; once one is present, items
            // open without touching the disk.
            if (!Licencias.HayLlavePro)
            {
                // The stamp is "ticks|length" of licencia.txt, or "sin-archivo" if it is missing;
                // any write or size change gives a new stamp and forces a reload.
                string llave = "sin-archivo";
                if (File.Exists(Path.Combine(Carpeta, "licencia.txt")))
                {
                    var fi = new FileInfo(Path.Combine(Carpeta, "licencia.txt"));
                    // InvariantCulture keeps the stamp text the same on every system locale, so
                    // comparisons do not depend on regional settings.
                    llave = string.Create(CultureInfo.InvariantCulture,
                        $"{fi.LastWriteTimeUtc.Ticks}|{fi.Length}");
                }
                bool vigente;
                lock (_candado) vigente = _llaveIntento == llave;
                if (!vigente)
                {
                    // This is a plain read and does not validate signatures; only the presence of
                    // the Pro key decides the result.
                    Licencias.Cargar(Carpeta);
                    if (!Licencias.HayLlavePro)
                    {
                        // An incomplete read is not stored as the stamp, so the next call tries
                        // again even when the file has not changed.
                        if (Licencias.Actual?.LecturaIncompleta != true)
                        {
                            lock (_candado) _llaveIntento = llave;
                        }
                    }
                }
            }
            if (!Licencias.HayLlavePro) return null;
            return Json.Parsear(Licencias.Descifrar(cifrado));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any decoding or parsing failure leaves the item closed (null) instead of breaking
            // catalogue loading; out-of-memory errors are still allowed to propagate.
            return null;
        }
    }

    /// <summary>
    /// Pone el abridor de items encriptados en el motor del catálogo. Llámalo antes
    /// de Cargar y cada vez que la licencia cambie; sin este cable los items Pro
    /// quedan cerrados y la lista los esconde.
    /// </summary>
    public void Conectar(Bisturi.Nucleo.Catalogo.Cargador cargador)
        => cargador.AbrirCifrado = AbrirCifrado;

    /// <summary>Punto único por donde pasa la licencia que se entrega.</summary>
    private static LicenciaApp Fijar(LicenciaApp l) => l;
}
