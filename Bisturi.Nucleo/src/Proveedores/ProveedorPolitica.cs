using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bisturi.Licencia;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Directivas;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Lo que lee este proveedor en una medición: el valor del registro (lo que
/// la política aplica) junto con su fila en la directiva local.
/// </summary>
/// <param name="Pol">
/// Legible es falso cuando Registry.pol no se pudo leer o no está bien
/// formado. Relevantes es sólo lo que toca a esta directiva, no el archivo
/// entero. Efectivo es el valor con que queda esta entrada en el archivo.
/// </param>
public sealed record EstadoPolitica(LecturaRegistro Registro, EstadoPol Pol);

public sealed class ProveedorPolitica : ProveedorBase<EstadoPolitica>
{
    private Sesion _sesion = null!;
    private readonly DirectivasLocales _locales;

    public ProveedorPolitica(Sesion sesion)
    {
        _sesion = sesion;
        _locales = new DirectivasLocales(_sesion);
    }

    private IRegistro R => _sesion.Sistema.Registro;
    private IProveedor Registro => _sesion.Proveedores.Obtener("registro");

    public override string Tipo => "politica";

    /// <summary>
    /// Any hive other than HKCU maps to "Machine". ValidarAccion only accepts HKLM or HKCU.
    /// </summary>
    private static string Ambito(Accion a)
        => a.Cad("hive", "").Equals("HKCU", StringComparison.OrdinalIgnoreCase) ? "User" : "Machine";

    /// <summary>
    /// Hive is upper-cased and path and name lower-cased, so the same value written with different
    /// casing maps to one target key.
    /// </summary>
    public override string Destino(Accion a) => $"pol|{a.Cad("hive", "").ToUpperInvariant()}|{a.Cad("ruta", "").ToLowerInvariant()}|{a.Cad("nombre", "").ToLowerInvariant()}";
    public override string Descripcion(Accion a) => $"directiva {a.Cad("hive", "")}\\{a.Cad("ruta", "")} » {a.Cad("nombre", "")}";

    protected override EstadoPolitica Leer(Accion a, Contexto c)
    {
        // The registry is read outside the try, so registry errors propagate. Only Registry.pol
        // errors become an unreadable state.
        LecturaRegistro lectura = R.Leer(a.Cad("hive", ""), a.Cad("ruta", ""), a.Cad("nombre", ""));
        try
        {
            IReadOnlyList<EntradaPol> todas = PolPReg.Leer(_locales.LeerArchivo(Ambito(a)));
            IReadOnlyList<EntradaPol> relevantes = PolPReg.Relevantes(todas, a.Cad("ruta", ""), a.Cad("nombre", ""));
            return new EstadoPolitica(lectura, new EstadoPol(Legible: true, null, relevantes, PolPReg.Efectivo(todas, a.Cad("ruta", ""), a.Cad("nombre", ""))));
        }
        catch (Exception e) when (e is PolMalFormadoException or IOException or UnauthorizedAccessException)
        {
            // An unreadable file gives empty entries and a null effective value, so EnDirectiva
            // and the "Registry.pol ilegible" label both follow from Legible.
            return new EstadoPolitica(lectura, new EstadoPol(Legible: false, e.Message, Array.Empty<EntradaPol>(), null));
        }
    }

    /// <summary>
    /// ¿Está el valor deseado en la directiva local? Lo decide el valor
    /// efectivo de Registry.pol, no el registro.
    /// </summary>
    public static bool EnDirectiva(Accion a, EstadoPolitica estado)
    {
        EfectivoPol? efectivo = estado.Pol.Efectivo;
        // An entry that deletes the value, or leaves it unconfigured, never counts as present,
        // even if the file is readable.
        if (!estado.Pol.Legible || efectivo == null || !efectivo.Configurada || efectivo.Borra)
        {
            return false;
        }
        if (efectivo.Tipo != a.Cad("tipo_valor", ""))
        {
            return false;
        }
        return ProveedorRegistro.ValorIgual(a.Cad("tipo_valor", ""), efectivo.Valor, a.Nodo("valor"));
    }

    protected override bool EstaEnDeseado(Accion a, EstadoPolitica estado)
    {
        LecturaRegistro lectura = estado.Registro;
        // The type must match before the value is compared. An absent value is never the desired
        // state.
        if (!lectura.ExisteValor || lectura.Tipo != a.Cad("tipo_valor", ""))
        {
            return false;
        }
        return ProveedorRegistro.ValorIgual(a.Cad("tipo_valor", ""), lectura.Valor, a.Nodo("valor"));
    }

    protected override string Formato(EstadoPolitica estado)
    {
        string enRegistro = Registro.FormatoEstado(estado.Registro);
        string enDirectiva = estado.Pol.Legible
            ? (estado.Pol.Efectivo is { Configurada: true } ? "en directiva local" : "sin directiva local")
            : "Registry.pol ilegible";
        return $"{enRegistro} [{enDirectiva}]";
    }

    public override string FormatoDeseado(Accion a)
    {
        return $"{Valores.Formato(a.Nodo("valor"))} {a.Cad("tipo_valor", "")} [directiva local]";
    }

    /// <summary>
    /// Binary is stored as a hex string and QWord as an invariant-culture decimal string. This
    /// keeps 64-bit values exact in JSON, where numbers above 2^53 lose precision. MultiString
    /// becomes a string array.
    /// </summary>
    private static JsonNode? ValorGuardable(string tipo, object? valor) => tipo switch
    {
        "Binary" => valor is byte[] bytes ? (JsonNode?)Convert.ToHexString(bytes) : Valores.ATexto(valor),
        "QWord" => (JsonNode?)Valores.AUInt64(valor)?.ToString(CultureInfo.InvariantCulture),
        "MultiString" => new JsonArray(Valores.ACadenas(valor).Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
        _ => Json.DesdeClr(valor)
    };

    protected override JsonObject AJson(EstadoPolitica estado)
    {
        LecturaRegistro lectura = estado.Registro;
        return new JsonObject
        {
            ["Registro"] = new JsonObject
            {
                ["ExisteClave"] = lectura.ExisteClave,
                ["ExisteValor"] = lectura.ExisteValor,
                ["Tipo"] = lectura.Tipo,
                ["Valor"] = ValorGuardable(lectura.Tipo, lectura.Valor)
            },
            ["Pol"] = new JsonObject
            {
                ["Legible"] = estado.Pol.Legible,
                ["Entradas"] = PolPReg.AGuardable(estado.Pol.Relevantes)
            }
        };
    }

    /// <summary>
    /// La estrategia principal de escritura de una política: lee Registry.pol
    /// en el ámbito de la acción, pone su valor sin deshacer el resto del
    /// archivo, verifica que la serialización no diverge, escribe el archivo
    /// y después el registro. Si escribir el registro falla por falta de
    /// permisos, prueba <c>GpUpdate</c>; si con eso el registro no queda con
    /// el valor deseado, Registry.pol se restaura tal como estaba y el error
    /// se relanza.
    /// </summary>
    private ResultadoEstrategia PoliticaLocal(Accion a)
    {
        string ambito = Ambito(a);
        // The original bytes are kept so the file can be put back if the registry write and
        // GpUpdate both fail.
        byte[] original = _locales.LeerArchivo(ambito);

        byte[] serializado = PolPReg.Serializar(PolPReg.PonerValor(PolPReg.Leer(original), a.Cad("ruta", ""), a.Cad("nombre", ""), a.Cad("tipo_valor", ""), a.Nodo("valor")));
        // The round-trip check runs before writing, so bytes that would not read back the same
        // never reach disk.
        PolPReg.VerificarIdaYVuelta(serializado, null);
        // The file is written before the registry so GpUpdate has something to reapply if the
        // direct write is denied.
        _locales.EscribirArchivo(ambito, serializado);

        try
        {
            return new ResultadoEstrategia(EscribirRegistro(a), false, false);
        }
        catch (UnauthorizedAccessException)
        {
            // Sin permiso para escribir el registro directamente: GpUpdate
            // reaplica lo escrito en Registry.pol. Si no basta, Registry.pol
            // vuelve a su estado anterior y se relanza el error.
            if (_locales.GpUpdate(ambito, true) && EstaEnDeseado(a, Leer(a, null)))
            {
                // GpUpdate did the write, so there is no list of changes to report.
                return new ResultadoEstrategia([], false, false);
            }
            try
            {
                _locales.EscribirArchivo(ambito, original);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                _sesion.Log.Detalle("Registry.pol (" + ambito + ") no se pudo revertir tras el fallo de registro: " + e.Message);
            }
            // A bare throw rethrows the original UnauthorizedAccessException even when reverting
            // the file also failed; that failure is only logged.
            throw;
        }
    }

    private IReadOnlyList<string> EscribirRegistro(Accion a) => R.Escribir(a.Cad("hive", ""), a.Cad("ruta", ""), a.Cad("nombre", ""), a.Cad("tipo_valor", ""), a.Nodo("valor"));

    private const string SoloRegistro = "sólo registro (sin directiva local)";

    public override IReadOnlyList<Estrategia> Estrategias(Accion a)
    {
        Estrategia soloRegistro = new(SoloRegistro, (x, _) =>
            new ResultadoEstrategia(EscribirRegistro(x), SinDirectiva: true));

        // Home editions get only the registry strategy.
        if (Ediciones.Familia(Detector.InfoSo(R).EditionID) == "home")
        {
            // Sin gpedit.msc ni directivas de grupo: sólo el registro.
            return new[] { soloRegistro };
        }

        return new List<Estrategia>
        {
            new("directiva local (Registry.pol)", (x, _) => PoliticaLocal(x)),

            new("LGPO.exe", (x, _) =>
            {
                // LGPO.exe writes the policy, and the registry is then written directly as well.
                _locales.ViaLgpo(Ambito(x), x.Cad("ruta", ""), x.Cad("nombre", ""), x.Cad("tipo_valor", ""), x.Nodo("valor"));
                return new ResultadoEstrategia(EscribirRegistro(x), false, false);
            }),

            soloRegistro
        };
    }

    public override IReadOnlyList<string> ClavesFaltantes(Accion a) => R.ClavesFaltantes(a.Cad("hive", ""), a.Cad("ruta", ""));

    public override void Restaurar(Accion a, JsonObject original, Contexto c)
    {
        string ambito = Ambito(a);
        string nombre = a.Cad("nombre", "");

        // Primero Registry.pol: se quita el valor y se vuelven a poner las
        // entradas originales; sólo se reescribe el archivo si algo cambia.
        List<JsonNode> entradasOriginales = original.Nodo("Pol").Lista("Entradas");
        bool restaurarPol = false;
        try
        {
            byte[]? archivo = _locales.LeerArchivo(ambito);
            // With no file and no saved entries there is nothing to restore, so Registry.pol is
            // left untouched.
            if (archivo != null || entradasOriginales.Count > 0)
            {
                IReadOnlyList<EntradaPol> todas = PolPReg.Leer(archivo);
                List<EntradaPol> nuevas = PolPReg.QuitarValor(todas, a.Cad("ruta", ""), nombre);
                // Every current entry for this value is removed, then the saved entries are
                // appended. With no saved entries, this just removes the value.
                nuevas.AddRange(PolPReg.DesdeGuardable(entradasOriginales));
                // The file is rewritten only if removing changed the count or there are saved
                // entries to put back.
                if (nuevas.Count != todas.Count || entradasOriginales.Count > 0)
                {
                    _locales.EscribirArchivo(ambito, PolPReg.Serializar(nuevas));
                }
            }
        }
        catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A Registry.pol failure does not stop the registry restore below.
            _sesion.Log.Aviso($"Registry.pol ({ambito}) no se pudo restaurar: {e.Message}. Se restaura igual el registro.");
        }

        // Al registro se le devuelven ExisteValor, Tipo y Valor del original,
        // más las claves que se crearon.
        JsonNode? tipo = original.Nodo("Registro")?.Nodo("Tipo");
        JsonNode? valor = original.Nodo("Registro")?.Nodo("Valor");
        JsonObject sobreOriginal = new()
        {
            ["ExisteValor"] = original.Nodo("Registro").Bool("ExisteValor", false),
            ["Tipo"] = tipo?.DeepClone(),
            ["Valor"] = valor?.DeepClone()
        };
        // ClavesCreadas is read from the top level of the original, not from "Registro". When it
        // is missing, an empty array is used, so no keys are removed.
        sobreOriginal["ClavesCreadas"] = original.Nodo("ClavesCreadas")?.DeepClone() ?? new JsonArray();

        try
        {
            // Only hive, path and name are passed, so the registry provider works from the saved
            // type and value, not from the ones in the action.
            Registro.Restaurar(SoloHiveRutaNombre(a), sobreOriginal, c);
        }
        catch (UnauthorizedAccessException)
        {
            // Sin permiso para el registro directo: se reaplica Registry.pol
            // con GpUpdate, igual que en PoliticaLocal.
            if (!_locales.GpUpdate(ambito, true))
            {
                // If GpUpdate succeeds the error is swallowed here. Whether the value was really
                // restored is left to EstaRestaurado.
                throw;
            }
        }
    }

    private static Accion SoloHiveRutaNombre(Accion a) => new(new JsonObject
    {
        ["hive"] = a.Cad("hive", ""),
        ["ruta"] = a.Cad("ruta", ""),
        ["nombre"] = a.Cad("nombre", "")
    });

    protected override bool EstaRestaurado(Accion a, JsonObject original, EstadoPolitica estado)
    {
        // Se compara el registro con ExisteValor, Tipo y Valor del original.
        JsonNode registroOriginal = original.Nodo("Registro")!;
        JsonObject sobreOriginal = new()
        {
            ["ExisteValor"] = registroOriginal.Bool("ExisteValor", false),
            ["Tipo"] = registroOriginal.Nodo("Tipo")?.DeepClone(),
            ["Valor"] = registroOriginal.Nodo("Valor")?.DeepClone()
        };
        return Registro.Restaurado(a, sobreOriginal, estado.Registro);
    }

    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject original)
    {
        // This only blocks HKCU actions run elevated under another account when that user's hive
        // could not be reached. Everything else applies.
        if (!a.Cad("hive", "").Equals("HKCU", StringComparison.OrdinalIgnoreCase) || !c.ElevadoConOtraCuenta || c.HkcuDisponible)
        {
            return null;
        }
        return "no se pudo ubicar el registro del usuario con la sesión abierta";
    }

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        // Empty messages from registry validation are dropped.
        List<string> problemas = new(Registro.ValidarAccion(a).Where(x => x.Length > 0));
        string hive = a.Cad("hive", "").ToUpperInvariant();
        if (hive != "HKLM" && hive != "HKCU")
        {
            problemas.Add("una directiva sólo puede ser HKLM o HKCU (no " + hive + ")");
        }
        // The prefix check ignores case, so "SOFTWARE\\Policies\\" and "software\\policies\\" both
        // pass.
        if (!a.Cad("ruta", "").StartsWith("software\\policies\\", StringComparison.OrdinalIgnoreCase))
        {
            problemas.Add("una directiva tiene que estar bajo SOFTWARE\\Policies\\ (ruta: " + a.Cad("ruta", "") + ")");
        }
        if (a.Bool("borrar", false))
        {
            problemas.Add("'borrar' no está soportado en directivas (usar el revert)");
        }
        if (a.Cad("nombre", "").Length == 0)
        {
            problemas.Add("una directiva necesita nombre de valor");
        }
        return problemas;
    }
}
