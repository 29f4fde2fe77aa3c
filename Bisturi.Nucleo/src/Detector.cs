using System.Globalization;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo;

/// <summary>Lee qué Windows es (edición, build) y arma el <see cref="Contexto"/> de una corrida.</summary>
public static class Detector
{
    private const string ClaveVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>La edición y la versión de Windows, del registro.</summary>
    public static InfoSo InfoSo(IRegistro registro)
    {
        string Cad(string nombre) =>
            registro.Leer("HKLM", ClaveVersion, nombre) is { ExisteValor: true } l ? Valores.ATexto(l.Valor) : "";
        int.TryParse(Cad("CurrentBuildNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int build);
        int.TryParse(Cad("UBR"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ubr);
        var nombreRegistro = Cad("ProductName");
        // Windows 11 sigue anotando "Windows 10" en ProductName: se corrige por el build.
        var nombre = build >= 22000 ? nombreRegistro.Replace("Windows 10", "Windows 11", StringComparison.Ordinal) : nombreRegistro;
        return new InfoSo(Cad("EditionID"), Cad("CompositionEditionID"), nombre, nombreRegistro,
            Cad("DisplayVersion"), build, ubr, Cad("InstallationType"), Cad("BuildLabEx"));
    }

    /// <summary>
    /// El contexto de una corrida. <paramref name="consultarMaquinas"/> mira también si hay un
    /// reinicio pendiente; <paramref name="sinUsuario"/> no busca al usuario de la sesión. Si el
    /// proceso corre elevado con otra cuenta y el perfil del usuario de la sesión está cargado,
    /// HKCU pasa a ser el de ese usuario.
    /// </summary>
    public static Contexto Armar(SistemaWindows sistema, Bitacora log, bool ignorarEdicion = false,
        bool consultarMaquinas = true, bool sinUsuario = false)
    {
        var info = InfoSo(sistema.Registro);
        bool admin = false;
        UsuarioSistema? proceso = null, interactivo = null;
        try { admin = sistema.Equipo.EsAdmin(); proceso = sistema.Equipo.UsuarioProceso(); }
        catch (Exception e) when (e is not OutOfMemoryException) { log.Detalle("No se pudo leer el usuario del proceso: " + e.Message); }
        if (!sinUsuario)
        {
            try { interactivo = sistema.Equipo.UsuarioInteractivo(); }
            catch (Exception e) when (e is not OutOfMemoryException) { log.Detalle("No se pudo leer el usuario de la sesión: " + e.Message); }
        }
        bool hkcu = true;
        if (interactivo is not null && proceso?.Sid != interactivo.Sid)
        {
            hkcu = sistema.Equipo.HiveUsuarioCargado(interactivo.Sid);
            if (hkcu) sistema.Registro.SidUsuario = interactivo.Sid;
        }
        string equipo;
        try { equipo = sistema.Equipo.NombreEquipo(); }
        catch (Exception e) when (e is not OutOfMemoryException) { equipo = ""; log.Detalle("No se pudo leer el nombre del equipo: " + e.Message); }
        return new Contexto
        {
            EditionID = info.EditionID,
            Edicion = info,
            Build = info.Build,
            UBR = info.UBR,
            Familia = Ediciones.Familia(info.EditionID),
            IgnorarEdicion = ignorarEdicion,
            Admin = admin,
            UsuarioProceso = proceso,
            UsuarioInteractivo = interactivo,
            HkcuDisponible = hkcu,
            ReinicioPendiente = consultarMaquinas ? Reinicio(sistema.Registro) : new ReinicioPendiente(false, [], false),
            Equipo = equipo,
            Fecha = Reloj.Ahora(),
        };
    }

    /// <summary>Las marcas de reinicio pendiente que deja Windows en el registro.</summary>
    private static ReinicioPendiente Reinicio(IRegistro r)
    {
        var motivos = new List<string>();
        if (r.ExisteClave("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            motivos.Add("servicing (CBS)");
        if (r.ExisteClave("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            motivos.Add("Windows Update");
        bool renombres = r.Leer("HKLM", @"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations") is { ExisteValor: true } l
            && Valores.ACadenas(l.Valor).Any(x => x.Length > 0);
        if (renombres) motivos.Add("archivos por reemplazar");
        return new ReinicioPendiente(motivos.Count > 0, motivos, renombres);
    }
}
