/*
 * Record returned by IEspacioSistema.DatosDeUnidad, pairing a fixed-drive flag with a size.
 */
namespace Bisturi.Nucleo.Sistema;

public sealed record DatosUnidad(bool Fija, long Tamano);
