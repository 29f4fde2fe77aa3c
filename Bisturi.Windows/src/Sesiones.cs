using Bisturi.Nucleo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;

/// <summary>
/// Lo que comparten las clases de Windows de la plataforma: el log, los procesos y el registro
/// (con el SID del usuario de la sesión, si Bisturí corre elevado con otra cuenta).
/// </summary>
public sealed record Sesiones(Bitacora Log, IProcesos Procesos, IRegistro Registro);
