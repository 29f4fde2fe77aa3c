/*
 * Runs one licence action against LicenciaMotor, logs the outcome through Bitacora and returns the
 * resulting LicenciaApp. Activation takes only a short key and throws if the key is malformed or
 * the engine does not come back as Pro. An unknown action name throws, listing Acciones.
 */
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Licencia;

namespace Bisturi.Nucleo.Licencia;

/// <summary>Acciones del subcomando <c>licencia</c> (<c>activar</c> / <c>quitar</c> /
/// <c>revisar</c> / <c>estado</c>).</summary>
public sealed class ComandosLicencia
{
    /// <summary>Las acciones que admite el subcomando.</summary>
    public static readonly IReadOnlyList<string> Acciones = new[]
    {
        "estado", "activar", "quitar", "revisar",
    };

    private readonly LicenciaMotor _licencia;

    private readonly Bitacora _log;

    private readonly TextoApp _t;

    public ComandosLicencia(LicenciaMotor licencia, Bitacora log, TextoApp? texto = null)
    {
        _licencia = licencia;
        _log = log;
        // Without a text source, Spanish texts are used, so every later Texto call gets one.
        _t = texto ?? TextosApp.Es;
    }

    /// <summary>Corre la acción pedida y devuelve la licencia resultante.</summary>
    public LicenciaApp Ejecutar(string accion, string? clave = null)
    {
        switch (accion)
        {
            case "activar":
                // The key is uppercased and stripped of separators before matching;
                // "bis-abcd-efgh-ijkl" becomes "BISABCDEFGHIJKL" and passes.
                if (string.IsNullOrEmpty(clave) || !LicenciaApp.EsClaveCorta(clave))
                {
                    throw new ArgumentException(
                        "La activación es con la clave de la compra (BIS-XXXX-XXXX-XXXX) y por " +
                        "internet: --licencia BIS-XXXX-XXXX-XXXX.");
                }

                var activada = _licencia.Activar(clave, 25);
                // A non-Pro result means activation failed, and its coded message goes into the
                // exception.
                if (!activada.Pro)
                {
                    throw new InvalidOperationException("No se activó: " + activada.Texto(_t));
                }

                _log.Ok($"Bisturí PRO activado · licenciado a {activada.Nombre} ({activada.Id})");
                return activada;

            case "quitar":
                _licencia.Quitar();
                _log.Ok("Se quitó la licencia de esta PC: queda Bisturí Gratis.");
                // Returns the state reloaded after removal rather than building a free one here.
                return _licencia.Cargar();

            case "revisar":
            {
                var revisada = _licencia.Revisar(15);
                // Both branches log the same coded text; only the log level depends on Pro.
                if (revisada.Pro)
                {
                    _log.Ok(revisada.Texto(_t));
                }
                else
                {
                    _log.Aviso(revisada.Texto(_t));
                }

                return revisada;
            }

            case "estado":
            {
                var actual = _licencia.Cargar();
                // A Pro state shows name, email and key id; otherwise the coded message is logged
                // as Info.
                if (actual.Pro)
                {
                    _log.Ok($"Bisturí PRO · licenciado a {actual.Nombre} <{actual.Email}> · {actual.Id}");
                }
                else
                {
                    _log.Info(actual.Texto(_t));
                }

                return actual;
            }

            default:
                // Action matching is exact and case-sensitive.
                throw new ArgumentException(
                    $"Acción desconocida: '{accion}'. Disponibles: {string.Join(", ", Acciones)}.");
        }
    }
}
