// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// Los servicios: el tipo de inicio en el registro (HKLM\SYSTEM\CurrentControlSet\Services\<nombre>,
// valores Start y DelayedAutostart) y si corre o no en el archivo de estado.
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.EquipoSimulado;

public sealed class ServiciosSimulados : IServicios
{
    private const string Servicios = @"HKLM\SYSTEM\CurrentControlSet\Services\";

    private readonly ArchivoEstado _archivo;

    internal ServiciosSimulados(ArchivoEstado archivo) => _archivo = archivo;

    /// <summary>null si el servicio no existe.</summary>
    public EstadoServicioRaw Leer(string nombre) => _archivo.Leer(e =>
    {
        if (!e.Servicios.TryGetValue(nombre, out var s)) return null!;
        e.Registro.TryGetValue(Servicios + nombre, out var clave);
        int? Dato(string valor) => clave is not null && clave.Valores.TryGetValue(valor, out var v)
            ? RegistroSimulado.AClr(v) as int? : null;
        int codigo = Dato("Start") ?? 3;
        bool diferido = codigo == 2 && Dato("DelayedAutostart") == 1;
        var nombreReal = e.Servicios.Keys.First(k => k.Equals(nombre, StringComparison.OrdinalIgnoreCase));
        return new EstadoServicioRaw(nombreReal, diferido ? "AutomaticoDiferido" : InicioServicio.PorCodigo(codigo),
            codigo, diferido, s.Estado, Dato("Type") ?? 16, s.Triggers);
    });

    // sc.exe, la API de servicios y el valor Start del registro terminan en lo mismo.
    public void InicioSc(string nombre, string inicio) => CambiarInicio(nombre, inicio);
    public void InicioApi(string nombre, string inicio) => CambiarInicio(nombre, inicio);
    public void InicioRegistro(string nombre, string inicio) => CambiarInicio(nombre, inicio);

    public bool Detener(string nombre, int tiempoSeg = 20) => _archivo.Cambiar(e =>
    {
        Exigir(e, nombre).Estado = "Stopped";
        return true;
    });

    /// <summary>Un servicio deshabilitado no arranca (falso), como en Windows.</summary>
    public bool Iniciar(string nombre, int tiempoSeg = 20) => _archivo.Cambiar(e =>
    {
        var s = Exigir(e, nombre);
        if (e.Registro.TryGetValue(Servicios + nombre, out var clave) && clave.Valores.TryGetValue("Start", out var v)
            && RegistroSimulado.AClr(v) is 4)
            return false;
        s.Estado = "Running";
        return true;
    });

    /// <summary>
    /// Acepta los nombres del núcleo (<c>Automatico</c>, <c>AutomaticoDiferido</c>, <c>Deshabilitado</c>…) y
    /// los del trabajo de SYSTEM (<c>Automatic</c>, <c>AutomaticDelayed</c>, <c>Disabled</c>…).
    /// </summary>
    private void CambiarInicio(string nombre, string inicio)
    {
        var normal = inicio switch
        {
            "Boot" => "Boot",
            "Sistema" or "System" => "Sistema",
            "Automatico" or "Automatic" => "Automatico",
            "AutomaticoDiferido" or "AutomaticDelayed" => "AutomaticoDiferido",
            "Manual" => "Manual",
            "Deshabilitado" or "Disabled" => "Deshabilitado",
            _ => throw new ArgumentException("Inicio desconocido: " + inicio),
        };
        _archivo.Cambiar(e =>
        {
            Exigir(e, nombre);
            var completa = Servicios + nombre;
            RegistroSimulado.ExigirCambio(e, completa);
            if (!e.Registro.TryGetValue(completa, out var clave))
                e.Registro[completa] = clave = new ClaveRegistro();
            clave.Valores["Start"] = new ValorRegistro { Tipo = "DWord", Valor = JsonValue.Create(InicioServicio.Codigo(normal)!.Value) };
            // Pasar a automático (sin diferir) apaga el diferido; los demás tipos lo dejan como está.
            if (normal == "AutomaticoDiferido")
                clave.Valores["DelayedAutostart"] = new ValorRegistro { Tipo = "DWord", Valor = JsonValue.Create(1) };
            else if (normal == "Automatico" && clave.Valores.ContainsKey("DelayedAutostart"))
                clave.Valores["DelayedAutostart"] = new ValorRegistro { Tipo = "DWord", Valor = JsonValue.Create(0) };
            clave.Escrita = RegistroSimulado.Ahora();
        });
    }

    /// <summary>El servicio, si existe y quien lo pide puede cambiarlo.</summary>
    private static Servicio Exigir(Estado e, string nombre)
    {
        if (!e.Servicios.TryGetValue(nombre, out var s))
            throw new InvalidOperationException($"El servicio {nombre} no existe (1060).");
        if (!EquipoSimulado.EsSistema && s.SoloSistema)
            throw new UnauthorizedAccessException($"Acceso denegado: el servicio {nombre} sólo lo puede cambiar SYSTEM.");
        if (!EquipoSimulado.EsSistema && !e.Equipo.Admin)
            throw new UnauthorizedAccessException($"Acceso denegado: cambiar el servicio {nombre} pide ser administrador.");
        return s;
    }
}
