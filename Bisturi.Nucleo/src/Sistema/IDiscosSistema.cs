/*
 * Reads disks and volumes, each into its own result type.
 */
namespace Bisturi.Nucleo.Sistema
{
    public interface IDiscosSistema
    {
        LecturaDiscos LeerDiscos();
        LecturaVolumenes LeerVolumenes();
    }
}
