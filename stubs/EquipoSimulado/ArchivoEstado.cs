// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// Aquí está el único archivo de estado (registro, servicios, tareas, equipo, componentes, OneDrive y
// Edge) y cómo se lee y se guarda: se relee antes de cada operación y se guarda después de cada
// cambio, así que corridas separadas (y el proceso hijo que hace de SYSTEM) ven los cambios de las otras.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Bisturi.EquipoSimulado;

/// <summary>Todo lo que el equipo simulado recuerda, tal como va en el archivo de estado.</summary>
internal sealed class Estado
{
    public DatosEquipo Equipo { get; set; } = new();

    /// <summary>
    /// Las claves por su ruta completa: <c>HKLM\SOFTWARE\...</c>, <c>HKU\&lt;sid&gt;\...</c> (HKCU es la
    /// del usuario) o <c>DEFAULT\...</c> (el perfil de usuarios nuevos, visible sólo montado).
    /// </summary>
    public Dictionary<string, ClaveRegistro> Registro { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Los servicios por nombre; su tipo de inicio vive en el registro, como en Windows.</summary>
    public Dictionary<string, Servicio> Servicios { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Las tareas programadas por ruta completa (<c>\Carpeta\Nombre</c>).</summary>
    public Dictionary<string, Tarea> Tareas { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Las tareas temporales de SYSTEM que registró el programador simulado.</summary>
    public Dictionary<string, TareaTemporal> Programador { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Los paquetes de apps de la Store en disco, por nombre completo: instalados para el usuario,
    /// aprovisionados para los usuarios nuevos, o ninguna de las dos (sólo sus archivos).
    /// </summary>
    public Dictionary<string, PaqueteAppx> Appx { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Las capacidades opcionales por nombre completo, con su estado como lo da DISM (<c>Installed</c>, <c>NotPresent</c>).</summary>
    public Dictionary<string, string> Capacidades { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Las características de Windows por nombre, con su estado como lo da DISM (<c>Enabled</c>, <c>Disabled</c>).</summary>
    public Dictionary<string, string> Caracteristicas { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public ProgramaOneDrive OneDrive { get; set; } = new();
    public NavegadorEdge Edge { get; set; } = new();
    /// <summary>Los otros navegadores instalados, por su nombre.</summary>
    public List<string> Navegadores { get; set; } = [];
}

internal sealed class DatosEquipo
{
    public string Nombre { get; set; } = "";
    public bool Admin { get; set; }
    public Usuario UsuarioProceso { get; set; } = new();
    /// <summary>El usuario con la sesión abierta; si falta, es el mismo del proceso.</summary>
    public Usuario? UsuarioInteractivo { get; set; }
    public Dictionary<string, string> Variables { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class Usuario
{
    public string Nombre { get; set; } = "";
    public string Sid { get; set; } = "";
}

internal sealed class ClaveRegistro
{
    /// <summary>Sólo SYSTEM la cambia (ella y sus subclaves); a los demás, acceso denegado.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SoloSistema { get; set; }
    /// <summary>Última escritura, en FILETIME UTC.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long Escrita { get; set; }
    /// <summary>Los valores por nombre ("" es el predeterminado).</summary>
    public Dictionary<string, ValorRegistro> Valores { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Un valor: su tipo como lo nombra el núcleo (<c>DWord</c>, <c>QWord</c>, <c>String</c>,
/// <c>ExpandString</c>, <c>MultiString</c>, <c>Binary</c>) y su dato en JSON (número, texto,
/// lista de textos, o texto hexadecimal para Binary).
/// </summary>
internal sealed class ValorRegistro
{
    public string Tipo { get; set; } = "";
    public JsonNode? Valor { get; set; }
}

internal sealed class Servicio
{
    /// <summary>"Running" o "Stopped".</summary>
    public string Estado { get; set; } = "Stopped";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Triggers { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SoloSistema { get; set; }
}

internal sealed class Tarea
{
    public bool Habilitada { get; set; } = true;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SoloSistema { get; set; }
    public string Autor { get; set; } = "";
    /// <summary>El programa que corre la tarea.</summary>
    public string Accion { get; set; } = "";
}

internal sealed class PaqueteAppx
{
    /// <summary>El nombre del paquete, sin versión ni editor (<c>Microsoft.BingNews</c>).</summary>
    public string Nombre { get; set; } = "";
    public bool Instalado { get; set; }
    public bool Provisionado { get; set; }
    /// <summary>La carpeta del paquete, con su <c>AppxManifest.xml</c>.</summary>
    public string Ubicacion { get; set; } = "";
    /// <summary>Un paquete del sistema, que Windows no deja quitar.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SinRemover { get; set; }
}

internal sealed class ProgramaOneDrive
{
    public bool Instalado { get; set; }
    public string Version { get; set; } = "";
    public bool TodosLosUsuarios { get; set; }
    /// <summary>El correo de la cuenta vinculada; vacío si no hay.</summary>
    public string Cuenta { get; set; } = "";
}

internal sealed class NavegadorEdge
{
    public bool Instalado { get; set; }
    /// <summary>La versión instalada, y la que vuelve a poner winget.</summary>
    public string Version { get; set; } = "";
    public bool WebView2 { get; set; }
}

internal sealed class TareaTemporal
{
    public string Trabajo { get; set; } = "";
    /// <summary>El proceso que la corre, una vez iniciada (el id y su hora de arranque en ticks UTC).</summary>
    public int? Pid { get; set; }
    public long? Arranque { get; set; }
}

/// <summary>El archivo de estado: lecturas sin candado, cambios bajo un candado entre procesos.</summary>
internal sealed class ArchivoEstado(string ruta)
{
    private static readonly JsonSerializerOptions Opciones = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        // Los diccionarios se llenan sobre los ya creados, que no distinguen mayúsculas.
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Ruta { get; } = ruta;

    /// <summary>Si no hay archivo de estado, se crea a partir del estado inicial.</summary>
    public void CrearSiFalta(string inicial)
    {
        if (File.Exists(Ruta)) return;
        using var candado = Candado();
        if (File.Exists(Ruta)) return;
        if (!File.Exists(inicial))
            throw new FileNotFoundException("No está el estado inicial del equipo simulado: " + inicial, inicial);
        var e = Deserializar(File.ReadAllText(inicial));
        // Las claves del estado inicial se dan por escritas ahora.
        long ahora = DateTime.UtcNow.ToFileTimeUtc();
        foreach (var clave in e.Registro.Values)
            if (clave.Escrita == 0) clave.Escrita = ahora;
        Guardar(e);
    }

    public T Leer<T>(Func<Estado, T> leer) => leer(Cargar());

    /// <summary>Relee, cambia y guarda, todo bajo el candado. Si el cambio tira, no se guarda nada.</summary>
    public T Cambiar<T>(Func<Estado, T> cambiar)
    {
        using var candado = Candado();
        var e = Cargar();
        var r = cambiar(e);
        Guardar(e);
        return r;
    }

    public void Cambiar(Action<Estado> cambiar) => Cambiar<bool>(e => { cambiar(e); return true; });

    private Estado Cargar()
    {
        for (int intento = 0; ; intento++)
        {
            try { return Deserializar(File.ReadAllText(Ruta)); }
            catch (IOException) when (intento < 50) { Thread.Sleep(20); }
        }
    }

    private static Estado Deserializar(string texto)
    {
        var e = JsonSerializer.Deserialize<Estado>(texto, Opciones)
            ?? throw new InvalidDataException("El archivo de estado del equipo simulado está vacío.");
        // Como en Windows, toda clave tiene a sus padres: los que falten se agregan.
        foreach (var ruta in e.Registro.Keys.ToList())
            foreach (var padre in RegistroSimulado.Ancestros(ruta))
                e.Registro.TryAdd(padre, new ClaveRegistro { Escrita = e.Registro[ruta].Escrita });
        return e;
    }

    private void Guardar(Estado e)
    {
        // Se escribe al lado y se reemplaza de una vez: quien lee nunca ve un archivo a medias.
        var temporal = Ruta + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temporal, JsonSerializer.Serialize(e, Opciones));
        File.Move(temporal, Ruta, overwrite: true);
    }

    /// <summary>El candado entre procesos: un archivo abierto en exclusiva al lado del estado.</summary>
    private FileStream Candado()
    {
        var carpeta = Path.GetDirectoryName(Ruta);
        if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
        var limite = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try { return new FileStream(Ruta + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < limite) { Thread.Sleep(20); }
        }
    }
}
