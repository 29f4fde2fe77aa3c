namespace Bisturi.Nucleo.Soporte;

/// <summary>Datos crudos del equipo (local o remoto). Todas las propiedades son opcionales.</summary>
public sealed record EquipoRaw
{
    /// <summary>Baterías presentes (cantidad).</summary>
    public int? Baterias { get; init; }

    /// <summary>Tipos de chasis del equipo.</summary>
    public required IReadOnlyList<int> Chasis { get; init; }

    /// <summary>Nombre de dispositivo de las tarjetas de video.</summary>
    public required IReadOnlyList<string> Video { get; init; }

    /// <summary>Impresoras detectadas.</summary>
    public required IReadOnlyList<Bisturi.Nucleo.Sistema.ImpresoraRaw> Impresoras { get; init; }

    /// <summary>Dispositivos Plug and Play (evidencia de anticheat).</summary>
    public required IReadOnlyList<Bisturi.Nucleo.Sistema.PnpRaw> Pnp { get; init; }

    /// <summary>Carpetas raíz de anticheat encontradas.</summary>
    public required IReadOnlyList<string> AntiCheats { get; init; }

    /// <summary>Programas desinstalables registrados.</summary>
    public required IReadOnlyList<EntradaDesinstalacion> Desinstalables { get; init; }

    /// <summary>ProgID del navegador http predeterminado.</summary>
    public string? NavegadorProgId { get; init; }

    /// <summary>Número de cuentas de OneDrive configuradas.</summary>
    public int? OneDriveCuentas { get; init; }

    /// <summary>Número de perfiles de usuario en disco.</summary>
    public int? Perfiles { get; init; }

    /// <summary>Carpetas compartidas (share) existentes.</summary>
    public required IReadOnlyList<string> Compartidas { get; init; }

    /// <summary>Valor de fDenyTSConnections (0 = RDP habilitado).</summary>
    public int? DenegarRemoto { get; init; }

    /// <summary>Productos de placa base (marca + producto).</summary>
    public required IReadOnlyList<string> Placas { get; init; }

    /// <summary>0 = computadora, &gt;0 = laptop/2-en-1.</summary>
    public int? MedioSistema { get; init; }

    /// <summary>RAM total en bytes.</summary>
    public ulong? RamBytes { get; init; }
}
