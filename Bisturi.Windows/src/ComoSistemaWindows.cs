using System.Management;
using Microsoft.Win32;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;

/// <summary>
/// Ejecuta como SYSTEM las operaciones privilegiadas que el usuario aprobó. Envuelve el <see cref="EjecutorSistema"/>
/// independiente de plataforma con el programador de Windows.
/// </summary>
public sealed class ComoSistemaWindows : IComoSistema
{
    private readonly EjecutorSistema _ejecutor;

    public ComoSistemaWindows(Sesiones contexto, string raiz, string? rutaMotor = null)
    {
        Contexto = contexto;
        Guardas? cargadas = null;
        // Guardas are loaded on first use and cached. If Cargar throws, nothing is stored, so the
        // next call tries again.
        Func<Guardas> guardas = () => cargadas ??= Guardas.Cargar(raiz, contexto.Registro);
        // With no motor path given, BisturiMotor.exe is expected next to the running application.
        _ejecutor = new EjecutorSistema(new ProgramadorSistemaWindows(contexto.Log, rutaMotor ?? Path.Combine(AppContext.BaseDirectory, "BisturiMotor.exe")), guardas, contexto.Log);
    }

    /// <summary>Las sesiones de la plataforma: log, registro, procesos.</summary>
    public Sesiones Contexto { get; }

    /// <summary>
    /// Reads and writes go straight to the executor; no copy is kept here.
    /// </summary>
    public bool Incierto { get => _ejecutor.Incierto; set => _ejecutor.Incierto = value; }

    public IReadOnlyList<ResultadoOperacionSistema> Ejecutar(IReadOnlyList<OperacionSistema> operaciones, int tiempoSeg = 120, bool experto = false)
        => _ejecutor.Ejecutar(operaciones, tiempoSeg, experto);

    /// <summary>Barre los restos que se hayan quedado de una ejecución interrumpida.</summary>
    public void BarrerRestos(int minutos = 30) => _ejecutor.BarrerRestos(minutos);
}
