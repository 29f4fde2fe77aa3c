namespace Bisturi.Nucleo.Sistema;

/// <summary>Un valor del registro leído: si están la clave y el valor, su tipo (<c>DWord</c>, <c>String</c>…) y el valor.</summary>
public sealed record LecturaRegistro(bool ExisteClave, bool ExisteValor, string? Tipo, object? Valor);

/// <summary>Cómo terminó un programa externo: código, salida, error, si se cortó por tiempo y si quedó salida sin leer.</summary>
public sealed record ResultadoProceso(int ExitCode, string Salida, string Error, bool TiempoAgotado, bool LecturaIncompleta);

/// <summary>Una cuenta de Windows: nombre (DOMINIO\usuario) y SID.</summary>
public sealed record UsuarioSistema(string Nombre, string Sid);
