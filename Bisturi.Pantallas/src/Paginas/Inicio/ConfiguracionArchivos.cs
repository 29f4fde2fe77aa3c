/*
 * Exports and imports the app's configuration through the native Win32 save and open dialogs.
 * ExportarAsync first checks that there is something to export, then asks CuadrosArchivo.Guardar
 * for a path, adds the extension if it is missing, and passes the path to the state's
 * ExportarConfiguracion. ImportarAsync asks CuadrosArchivo.Abrir for a file, passes it to
 * ImportarConfiguracion and shows a summary built from the counts that come back. Both methods
 * return at once when the host is not a FrameworkElement, because every dialog needs that element
 * as its anchor. Expected file errors are caught by an inner handler; anything else except
 * OutOfMemoryException is logged and shown with a generic title.
 */
namespace Bisturi.Pantallas.Paginas.Inicio;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;

/// <summary>
/// Exportar/importar la configuración de Bisturí: todo se hace con
/// el diálogo de guardar/abrir de siempre.
/// </summary>
public static class ConfiguracionArchivos
{
    /// <summary>
    /// Appended when the chosen name does not end in ".json", and also used to build the suggested
    /// name "mi-configuracion.bisturi.json".
    /// </summary>
    private const string Extension = ".bisturi.json";

    /// <summary>
    /// The app's own pattern always comes first, so the dialog's nFilterIndex of 1 selects it;
    /// conJson adds a generic JSON entry, which only the open dialog asks for.
    /// </summary>
    private static IReadOnlyList<(string Nombre, string Patron)> Filtros(Textos t, bool conJson)
    {
        var lista = new List<(string, string)>
        {
            (t.T("aj.filtro", "Configuración de Bisturí") + " (*.bisturi.json)", "*.bisturi.json"),
        };
        if (conJson)
        {
            lista.Add(("JSON (*.json)", "*.json"));
        }
        return lista;
    }

    /// <summary>Guarda la configuración de esta máquina en un archivo.</summary>
    public static async Task ExportarAsync(IHost host)
    {
        if (host is not Microsoft.UI.Xaml.FrameworkElement origen)
        {
            return;
        }
        Textos t = host.Textos;
        try
        {
            EstadoApp estado = host.Servicios.Estado;
            // Checked before any dialog opens: with no exportable items the user gets a short
            // notice and never sees the save dialog.
            if (estado.ConfiguracionExportable().Items.Count == 0)
            {
                host.AvisoBreve(t.T("aj.exportarnada",
                    "Todavía no aplicaste nada con Bisturí: no hay qué exportar."));
                return;
            }

            string? destino = CuadrosArchivo.Guardar(
                host.VentanaHwnd, Filtros(t, false),
                "mi-configuracion" + Extension,
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.DesktopDirectory));
            if (destino == null)
            {
                return; // Canceló
            }
            // This tests ".json" rather than Extension, so "plan.json" and "plan.bisturi.json" are
            // kept as typed. "plan" becomes "plan.bisturi.json", and "plan.txt" becomes
            // "plan.txt.bisturi.json".
            if (!destino.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                destino += Extension;
            }

            // Write failures from I/O or permissions get the specific "could not save" title here;
            // any other exception reaches the outer handler with the generic title.
            try
            {
                // The count returned by the export picks the singular or plural wording through
                // TN, for example 1 gives "se guardó 1 ajuste".
                int n = estado.ExportarConfiguracion(destino);
                host.AvisoBreve(t.TN("aj.exportado",
                    n, "Listo: se guardó {0} ajuste.", "Listo: se guardaron {0} ajustes."));
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                ErroresApp.Registrar(host.Servicios.Sesion.Rutas, "exportar configuración", e);
                await Dialogos.Avisar(origen, t.T("aj.exportarfallo", "No se pudo guardar"),
                    MensajesError.Traducir(e, t));
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            ErroresApp.Registrar(host.Servicios.Sesion.Rutas, "exportar configuración", e);
            await Dialogos.Avisar(origen, t.T("error.titulo", "Algo salió mal"),
                MensajesError.Traducir(e, t));
        }
    }

    /// <summary>Importa una configuración y la deja lista para revisar y aplicar.</summary>
    public static async Task ImportarAsync(IHost host)
    {
        if (host is not Microsoft.UI.Xaml.FrameworkElement origen)
        {
            return;
        }
        Textos t = host.Textos;
        try
        {
            string? archivo = CuadrosArchivo.Abrir(host.VentanaHwnd,
                Filtros(t, true),
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.DesktopDirectory));
            if (archivo == null)
            {
                return; // Canceló
            }

            CambiosImportados r;
            try
            {
                // Only these four exception types are caught here. A JsonException gets its own
                // message pointing to a file saved by the app, and the other three are translated
                // by MensajesError.
                r = host.Servicios.Estado.ImportarConfiguracion(archivo);
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException
                or JsonException or System.IO.InvalidDataException)
            {
                ErroresApp.Registrar(host.Servicios.Sesion.Rutas, "importar configuración", e);
                string msg = e is JsonException
                    ? t.T("aj.importarnojson",
                        "El archivo no es una configuración de Bisturí (o está dañado). Elegí un archivo que hayas guardado con \"Guardar mi configuración\".")
                    : MensajesError.Traducir(e, t);
                await Dialogos.Avisar(origen,
                    t.T("aj.importarfallo", "No se pudo leer el archivo"), msg);
                return;
            }

            // Resumen de qué quedó preparado: nada se aplica hasta que la persona
            // recorra las páginas y toque "Aplicar cambios".
            var preparados = new List<FilaLista>
            {
                new(t.TN("aj.imp.preparados", r.Cambios.Count,
                    "{0} cambio preparado para revisar", "{0} cambios preparados para revisar"),
                    "E73E", "Exito", ""),
            };
            // The "prepared" line above is always shown, even when zero changes were prepared; the
            // "already set", "not applicable" and PRO lines are added only when their count is
            // above zero.
            if (r.Ya > 0)
            {
                preparados.Add(new(t.TN("aj.imp.ya", r.Ya,
                    "{0} ya estaba así", "{0} ya estaban así"), "E73E", "Texto", ""));
            }
            if (r.NoAplican > 0)
            {
                preparados.Add(new(t.TN("aj.imp.na", r.NoAplican,
                    "{0} no aplica en este Windows", "{0} no aplican en este Windows"),
                    "E946", "Texto", ""));
            }
            if (r.Pro > 0)
            {
                preparados.Add(new(t.TN("aj.imp.pro", r.Pro,
                    "{0} es de Bisturí PRO", "{0} son de Bisturí PRO"), "E734", "Aviso", ""));
            }
            await DialogoLista.Mostrar(origen,
                t.T("aj.importado", "Configuración importada"),
                t.T("aj.importadomsj",
                    "No se aplicó nada todavía: revisá los cambios y tocá \"Aplicar cambios\" cuando quieras."),
                preparados, null, t.T("boton.aceptar", "Aceptar"), null, false);
        }
        catch (Exception e) when (!(e is OutOfMemoryException))
        {
            ErroresApp.Registrar(host.Servicios.Sesion.Rutas, "importar configuración", e);
            await Dialogos.Avisar(origen, t.T("error.titulo", "Algo salió mal"),
                MensajesError.Traducir(e, t));
        }
    }
}

/// <summary>
/// Diálogo de guardar/abrir por interop Win32.
/// </summary>
internal static class CuadrosArchivo
{
    /// <summary>
    /// Flag bits combined in Mostrar. Both dialogs share Explorer, path-must-exist and
    /// no-change-dir; saving adds the overwrite prompt and opening adds file-must-exist.
    /// </summary>
    private const int OfnOverwritePrompt = 0x2;
    private const int OfnNoChangeDir = 0x8;
    private const int OfnPathMustExist = 0x00000800;
    private const int OfnFileMustExist = 0x00001000;
    private const int OfnExplorer = 0x00080000;
    /// <summary>
    /// Sets both the output buffer size, in UTF-16 characters, and nMaxFile. Any false return from
    /// the dialog, including a failure, comes back as null, the same as a cancel.
    /// </summary>
    private const int MaxRuta = 1024; // caracteres

    /// <summary>
    /// The sequential Unicode layout has to match the native structure field by field, because
    /// lStructSize is taken from this definition. Pointer fields are nint, so Mostrar allocates and
    /// frees their memory itself.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int lStructSize;
        public nint hwndOwner;
        public nint hInstance;
        public nint lpstrFilter;
        public nint lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public nint lpstrFile;
        public int nMaxFile;
        public nint lpstrFileTitle;
        public int nMaxFileTitle;
        public nint lpstrInitialDir;
        public nint lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public nint lpstrDefExt;
        public nint lCustData;
        public nint lpfnHook;
        public nint lpTemplateName;
        public nint pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    /// <summary>
    /// Restricting the search path to System32 means comdlg32.dll is loaded only from the system
    /// directory.
    /// </summary>
    [DllImport("comdlg32.dll", EntryPoint = "GetSaveFileNameW", SetLastError = true,
        ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool GetSaveFileName(ref OpenFileName ofn);

    [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", SetLastError = true,
        ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool GetOpenFileName(ref OpenFileName ofn);

    /// <summary>Diálogo "Guardar como". null si canceló.</summary>
    public static string? Guardar(nint ventana, IReadOnlyList<(string Nombre, string Patron)> filtros,
        string nombreInicial, string carpetaInicial, string? extension = null)
    {
        return Mostrar(ventana, filtros, nombreInicial, carpetaInicial, extension, guardar: true);
    }

    /// <summary>Diálogo "Abrir". null si canceló.</summary>
    public static string? Abrir(nint ventana, IReadOnlyList<(string Nombre, string Patron)> filtros,
        string carpetaInicial)
    {
        return Mostrar(ventana, filtros, "", carpetaInicial, null, guardar: false);
    }

    private static string? Mostrar(nint ventana, IReadOnlyList<(string Nombre, string Patron)> filtros,
        string nombreInicial, string carpetaInicial, string? extension, bool guardar)
    {
        // Filtro: pares "Nombre\0patrón" terminados en doble NUL.
        string filtro = string.Concat(filtros.Select(f => f.Nombre + "\0" + f.Patron + "\0")) + "\0";

        var memoria = new List<nint>();
        // Each unmanaged string is recorded as soon as it is allocated, so the finally block frees
        // it even if a later step throws.
        nint Texto(string s)
        {
            nint p = Marshal.StringToHGlobalUni(s);
            memoria.Add(p);
            return p;
        }

        try
        {
            // Buffer de salida: nombre inicial en UTF-16 terminado en NUL.
            nint buffer = Marshal.AllocHGlobal(MaxRuta * sizeof(char));
            // The buffer goes into the same list straight away, so it is freed along with the
            // strings.
            memoria.Add(buffer);
            // Truncating to MaxRuta - 1 leaves room for the terminator, so at most 1023 characters
            // plus a NUL (1024 chars) are copied into the 1024-char buffer.
            string inicio = nombreInicial.Length > MaxRuta - 1
                ? nombreInicial[..(MaxRuta - 1)] : nombreInicial;
            char[] chars = (inicio + "\0").ToCharArray();
            Marshal.Copy(chars, 0, buffer, chars.Length);

            var ofn = new OpenFileName
            {
                hwndOwner = ventana,
                lpstrFilter = Texto(filtro),
                nFilterIndex = 1,
                lpstrFile = buffer,
                nMaxFile = MaxRuta,
                lpstrInitialDir = carpetaInicial.Length > 0 ? Texto(carpetaInicial) : nint.Zero,
                lpstrDefExt = extension != null ? Texto(extension) : nint.Zero,
                Flags = OfnExplorer | OfnPathMustExist | OfnNoChangeDir | (guardar ? OfnOverwritePrompt : OfnFileMustExist),
            };
            // Set after the initializer because Marshal.SizeOf needs the built instance; the API
            // uses this size to recognize the structure.
            ofn.lStructSize = Marshal.SizeOf(ofn);

            bool aceptado = guardar ? GetSaveFileName(ref ofn) : GetOpenFileName(ref ofn);
            // On acceptance the dialog has written the chosen path into the same buffer, which is
            // read back up to its first NUL.
            return aceptado ? Marshal.PtrToStringUni(buffer) : null; // null = canceló
        }
        finally
        {
            // Runs whether the dialog succeeded, was cancelled or threw, so none of the unmanaged
            // allocations outlive the call.
            foreach (nint p in memoria)
            {
                Marshal.FreeHGlobal(p);
            }
        }
    }
}
