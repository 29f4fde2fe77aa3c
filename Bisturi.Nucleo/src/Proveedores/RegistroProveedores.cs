namespace Bisturi.Nucleo.Proveedores;

using System.Reflection;

/// <summary>Con qué proveedor se aplica cada tipo de acción.</summary>
/// <remarks>Uno por tipo. Si fueran dos los que escriben registro
/// habría disputa por una clave y la "verificación" no lo descubriría.</remarks>
public sealed class RegistroProveedores
{
    private readonly Dictionary<string, IProveedor> _porTipo = [];

    /// <summary>Los tipos con los que el mensaje puede abrir una sesión. Es
    /// la misma lista a la que se validan las acciones del plan, para que un
    /// plan válido no se rechace por un tipo que el mensaje ni siquiera pudo
    /// nombrar.</summary>
    public static readonly IReadOnlySet<string> TiposConocidos = new HashSet<string>(
        ["registro", "politica", "servicio", "tarea", "appx", "capability", "feature",
         "energia", "adaptador", "adaptador-energia", "adaptador-enlace", "memoria",
         "onedrive", "edge", "dns", "plan"], StringComparer.Ordinal);

    /// <summary>
    /// Registering the same Tipo twice replaces the earlier provider, so only the last one stays
    /// active.
    /// </summary>
    public void Agregar(IProveedor p) => _porTipo[p.Tipo] = p;

    /// <summary>El proveedor de <paramref name="tipo"/>, o <see langword="null"/>
    /// si el tipo es de un corte futuro y todavía no está implementado. Es la
    /// variante para los chequeos del motor (qué falta, si un cambio ya está)
    /// y para la lectura de un respaldo, que tienen que sobrevivir a un tipo
    /// que no pueden gobernar.</summary>
    public IProveedor ObtenerOpcional(string tipo)
        => _porTipo.GetValueOrDefault(tipo);

    /// <summary>El proveedor de <paramref name="tipo"/>; si el tipo no está
    /// registrado es un error explicando por qué, que es lo que tiene que ver
    /// el usuario cuando lo que pidió es de un corte que todavía no salió.</summary>
    public IProveedor Obtener(string tipo)
    {
        // Unknown names and known but unregistered ones fail with different messages, so a typo
        // reads differently from an unimplemented kind.
        if (!TiposConocidos.Contains(tipo))
            throw new InvalidOperationException("Tipo de acción desconocido: '" + tipo + "'");
        return _porTipo.GetValueOrDefault(tipo)
            ?? throw new InvalidOperationException(
                "El proveedor '" + tipo + "' no está implementado");
    }
}

/// <summary>Punto de armado estático: instancia por reflexión todos los
/// proveedores concretos del ensamblado en vez de listarlos a mano, así un
/// tipo nuevo no hay que sumarlo uno por uno. Cada proveedor concreto expone
/// un constructor que recibe la <see cref="Sesion"/>.</summary>
public static class ProveedoresBisturi
{
    /// <summary>Instancia todos los proveedores del ensamblado. Cada uno
    /// recibe la <see cref="Sesion"/> y queda registrado bajo <c>Tipo</c>.</summary>
    public static void AgregarTodos(Sesion sesion)
    {
        // Every concrete class that implements IProveedor is picked up, so each one needs a
        // constructor that takes only a Sesion or CreateInstance throws.
        var tipos = typeof(ProveedoresBisturi).Assembly.GetTypes()
            .Where(t => t is not null
                && t is { IsAbstract: false, IsClass: true }
                && typeof(IProveedor).IsAssignableFrom(t));
        foreach (var tipo in tipos)
        {
            // Two classes with the same Tipo do not fail here; the one enumerated last overwrites
            // the other in Agregar.
            var proveedor = (IProveedor)(Activator.CreateInstance(tipo, sesion)
                ?? throw new InvalidOperationException("No se pudo crear " + tipo.Name + "."));
            sesion.Proveedores.Agregar(proveedor);
        }
    }
}
