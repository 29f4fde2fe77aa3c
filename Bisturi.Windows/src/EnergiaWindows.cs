/*
 * Windows power settings through the shared powercfg-based logic, using System32's powercfg.exe
 * and the session's tools.
 */
using Bisturi.Nucleo.Energia;
using Bisturi.Nucleo.Proveedores;

namespace Bisturi.Windows;

public sealed class EnergiaWindows(Sesiones contexto)
    : EnergiaPowercfg(contexto.Procesos, contexto.Registro, Path.Combine(Environment.SystemDirectory, "powercfg.exe"))
{
    public Sesiones Contexto { get; } = contexto;
}
