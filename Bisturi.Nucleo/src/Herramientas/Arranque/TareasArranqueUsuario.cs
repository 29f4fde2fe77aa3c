/*
 * Lists the scheduled tasks the system reports as third-party, marks which ones the user may
 * toggle, turns them off or on, and remembers in a JSON state file which ones this program turned
 * off so they can be restored. Leer joins the system's task list with that remembered set. Cambiar
 * switches a task through COM, falling back to schtasks, and then updates the set.
 * VolverAPrenderPropios re-enables every remembered task that is still off. Ids are the task path
 * concatenated with its name, compared ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Arranque;

/// Una tarea programada que existe en este Windows y no es de Microsoft.
public sealed record EntradaTareaTercero(
    string Id,
    string Ruta,
    string Nombre,
    string Accion,
    string Autor,
    string Disparador,
    bool Prendida,
    string Categoria,
    bool Cambiable,
    bool ApagadaPorBisturi);

/// <summary>
/// ApagadasPorBisturi counts only entries that are both remembered and currently off, not every
/// remembered id.
/// </summary>
public sealed record InformeTareasTerceros(IReadOnlyList<EntradaTareaTercero> Tareas, int ApagadasPorBisturi);

/// <summary>
/// Las tareas programadas que arrancan cosas con el Windows. Mismo criterio que
/// ServicioArranque sobre el Registro: nosotros no las quitamos, solo las dejamos de
/// disparar, y dejamos recordada a cada una para volver a prenderla.
/// </summary>
public sealed class ServicioTareasUsuario
{
    private SistemaWindows _sistema;

    private Rutas _rutas;

    private Bitacora _log;

    /// <summary>
    /// The state file holds a flat JSON array of task ids and is rewritten whole on every save.
    /// </summary>
    private string RutaEstado
    {
        get
        {
            return System.IO.Path.Combine(_rutas.Estado, "tareas-arranque.json");
        }
    }

    public ServicioTareasUsuario(SistemaWindows sistema, Rutas rutas, Bitacora log)
    {
        _sistema = sistema;
        _rutas = rutas;
        _log = log;
    }

    /// <summary>
    /// The remembered set is read once up front, so each entry's ApagadaPorBisturi is a cheap set
    /// lookup.
    /// </summary>
    public InformeTareasTerceros Leer()
    {
        System.Collections.Generic.HashSet<string> propias;
        System.Collections.Generic.IReadOnlyList<TareaProgramadaInfo> terceros;
        System.Collections.Generic.List<EntradaTareaTercero> lista;
        System.Collections.Generic.List<EntradaTareaTercero> ordenada;
        propias = LeerPropios();
        terceros = _sistema.Tareas.ListarTerceros();
        lista = new System.Collections.Generic.List<EntradaTareaTercero>(terceros.Count);
        foreach (TareaProgramadaInfo tarea in terceros)
        {
            // Path and name are joined with no separator, which is the same form Cambiar stores
            // and VolverAPrenderPropios splits back.
            string id = tarea.Ruta + tarea.Nombre;
            string categoria = ServicioArranque.Categoria(tarea.Nombre, tarea.Accion, tarea.Autor);
            // Igual que las entradas de Run: lo protegido se queda fuera del escudo y se
            // muestra (para que el usuario lo vea), pero sin interruptor.
            bool cambiable;
            bool apagadaPorBisturi;
            bool protegida;
            // Only the anticheat and seguridad categories are protected; every other category,
            // including any unrecognised one, gets a switch.
            if (!(categoria == "anticheat")) {
                protegida = categoria == "seguridad";
            } else {
                protegida = true;
            }
            cambiable = !protegida;
            // Being remembered does not mean the task is still off, since something else may have
            // re-enabled it; this is why the count below also checks Prendida.
            apagadaPorBisturi = propias.Contains(id);
            lista.Add(new EntradaTareaTercero(id, tarea.Ruta, tarea.Nombre, tarea.Accion, tarea.Autor, tarea.Disparador, tarea.Habilitada, categoria, cambiable, apagadaPorBisturi));
        }
        // Descending order on a bool puts enabled tasks first, then names are sorted
        // alphabetically ignoring case in the current culture.
        ordenada = Enumerable.ToList(Enumerable.ThenBy(Enumerable.OrderByDescending(lista, (EntradaTareaTercero x) => x.Prendida), (EntradaTareaTercero x) => x.Nombre, StringComparer.CurrentCultureIgnoreCase));
        return new InformeTareasTerceros(ordenada, Enumerable.Count(ordenada, (EntradaTareaTercero x) => x.ApagadaPorBisturi && !x.Prendida));
    }

    public CambioArranque Cambiar(string ruta, string nombre, bool prender)
    {
        string id;
        Bisturi.Nucleo.Sistema.EstadoTareaRaw estadoTareaRaw;
        System.Collections.Generic.HashSet<string> propias;
        id = ruta + nombre;
        // A task that no longer exists returns "no-existe" without touching the state file.
        estadoTareaRaw = _sistema.Tareas.Leer(ruta, nombre);
        if (estadoTareaRaw == null)
        {
            return new CambioArranque(false, id, prender, "no-existe", "La tarea ya no existe.");
        }

        try
        {
            try
            {
                // Only these three exception types trigger the schtasks fallback; if the fallback
                // throws too, the outer handlers turn that into the result.
                _sistema.Tareas.HabilitarCom(ruta, nombre, prender);
            }
            catch (Exception ex) when (ex is System.UnauthorizedAccessException || ex is System.InvalidOperationException || ex is System.Runtime.InteropServices.COMException)
            {
                // El mismo respaldo que en ListarTodas: si el COM no da, esto sí. Y si
                // tampoco da, eso es lo que de verdad se le avisa al usuario.
                _sistema.Tareas.HabilitarSchtasks(ruta, nombre, prender);
            }

            // The file is re-read just before writing so the change is applied to the latest saved
            // set; the case-insensitive set lets Remove match an id stored with different casing.
            propias = LeerPropios();
            if (!prender)
            {
                propias.Add(id);
            }
            else
            {
                propias.Remove(id);
            }

            // GuardarPropios only logs IO or permission failures, so Cambiar can report success
            // even when the remembered state was not saved.
            GuardarPropios(propias);
            return new CambioArranque(true, id, prender, "", "");
        }
        catch (System.UnauthorizedAccessException ex)
        {
            // A permission failure from either path becomes the "permiso" code with an ask to run
            // as administrator.
            _log.Aviso("Sin permiso para cambiar tarea " + id + ": " + ex.Message);
            return new CambioArranque(false, id, prender, "permiso", "Hace falta ejecutar Bisturí como administrador.");
        }
        catch (Exception ex) when (ex is System.InvalidOperationException || ex is System.IO.IOException || ex is System.Runtime.InteropServices.COMException)
        {
            // Any other handled failure becomes "fallo", with the exception message shown to the
            // user.
            _log.Aviso("No se pudo cambiar tarea " + id + ": " + ex.Message);
            return new CambioArranque(false, id, prender, "fallo", ex.Message);
        }
    }

    public VueltaArranque VolverAPrenderPropios()
    {
        // Igual que con Run: sin privilegios no se toca nada y no se borra nada, y lo que
        // Bisturí volvió a prender ya no está en la lista. Se recorre una copia.
        System.Collections.Generic.List<string> lista;
        int prendidas;
        int sinCambio;
        int fallidas;
        // A copy is needed because each successful Cambiar rewrites the file and removes its id.
        lista = Enumerable.ToList(LeerPropios());
        prendidas = 0;
        sinCambio = 0;
        fallidas = 0;
        foreach (string id in lista)
        {
            (string, string) partes;
            Bisturi.Nucleo.Sistema.EstadoTareaRaw estadoTareaRaw;
            partes = Bisturi.Nucleo.Sistema.RutasTarea.Dividir(id);
            string ruta;
            string nombre;
            ruta = partes.Item1;
            nombre = partes.Item2;
            estadoTareaRaw = _sistema.Tareas.Leer(ruta, nombre);
            // A task that is gone or already enabled counts as unchanged and is not touched.
            if (estadoTareaRaw == null || estadoTareaRaw.Habilitada)
            {
                sinCambio++;
            }
            else if (Cambiar(ruta, nombre, prender: true).Ok)
            {
                prendidas++;
            }
            else
            {
                fallidas++;
            }
        }

        // With any failure the file keeps what Cambiar left. For example, with 3 ids where 1 is
        // re-enabled, 1 is already on and 1 fails, the failed id and the already-on id stay, and
        // the result is (1, 1, 1, 3).
        if (fallidas == 0)
        {
            GuardarPropios(System.Array.Empty<string>());
        }

        return new VueltaArranque(prendidas, sinCambio, fallidas, Enumerable.Count(lista));
    }

    private System.Collections.Generic.HashSet<string> LeerPropios()
    {
        // The set ignores case, and a missing file, a null document or an unreadable file all
        // yield an empty or partial set instead of throwing.
        var propias = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!System.IO.File.Exists(RutaEstado))
            {
                return propias;
            }

            System.Text.Json.Nodes.JsonArray jsonArray = Json.LeerArchivo(RutaEstado)?.AsArray();
            if (jsonArray == null)
            {
                return propias;
            }

            foreach (System.Text.Json.Nodes.JsonNode jsonNode in jsonArray)
            {
                string id = jsonNode.ComoTexto();
                // Empty strings are skipped so they never count as a remembered task.
                if (id.Length > 0)
                {
                    propias.Add(id);
                }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is System.Text.Json.JsonException)
        {
            _log.Detalle("tareas-arranque.json ilegible: " + ex.Message);
        }

        return propias;
    }

    private void GuardarPropios(System.Collections.Generic.IEnumerable<string> ids)
    {
        try
        {
            var jsonArray = new System.Text.Json.Nodes.JsonArray();
            // Duplicates differing only in case are dropped, and the ids are sorted so the saved
            // file is stable; an empty input writes an empty array.
            foreach (string item in Enumerable.Order(Enumerable.Distinct(ids, System.StringComparer.OrdinalIgnoreCase), System.StringComparer.OrdinalIgnoreCase))
            {
                jsonArray.Add(item);
            }

            Json.EscribirArchivo(RutaEstado, jsonArray);
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
        {
            _log.Detalle("No se pudo guardar tareas-arranque.json: " + ex.Message);
        }
    }
}
