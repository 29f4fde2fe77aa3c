using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Bisturi.Nucleo.Catalogo;

/// <summary>
/// Carga los <c>catalogo/*.json</c>, valida cada ítem contra <c>catalogo/esquema.json</c>
/// y aplica los guardas. Es la garantía del proyecto: ningún ítem llega a la aplicación
/// sin {fuentes, nivel y veredicto} ni pasa la deny-list.
/// </summary>
public sealed class Cargador
{
    private Guardas guardas;

    private Proveedores.RegistroProveedores proveedores;

    public Cargador(Guardas guardas, Proveedores.RegistroProveedores proveedores)
    {
        this.guardas = guardas;
        this.proveedores = proveedores;
    }

    /// <summary>Bóveda: abre el &lt;acciones&gt; de un ítem con su valor cifrado.
    /// Devuelve null si no se puede abrir.</summary>
    public System.Func<string, JsonNode?>? AbrirCifrado { get; set; }

    private static readonly System.Text.RegularExpressions.Regex IdValido = new("^[a-z0-9-]+\\.[a-z0-9][a-z0-9.-]*$") { };

    private static readonly System.Text.RegularExpressions.Regex IdOpcion = new("^[a-z0-9-]+$") { };

    private static readonly System.Text.RegularExpressions.Regex FuenteMicrosoft = new("microsoft\\.com|MicrosoftDocs", System.Text.RegularExpressions.RegexOptions.IgnoreCase) { };

    private static readonly System.Text.RegularExpressions.Regex SoloLetras = new("^[A-Za-z]+$") { };

    // HKCU\Software\Classes no se copia al perfil Default: esas acciones no se
    // duplican con el hive DEFAULT.
    private static readonly System.Text.RegularExpressions.Regex RutaClases = new("^Software\\\\Classes(\\\\|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase) { };

    private static readonly string[] Categorias = new[] { "telemetria", "privacidad", "publicidad", "busqueda", "ia", "actualizaciones", "servicios", "tareas", "apps", "componentes", "interfaz", "explorador", "juegos", "red", "seguridad", "rendimiento", "energia", "edge", "otros", "barra-tareas", "inicio", "notificaciones", "accesibilidad", "latencia", "memoria", "almacenamiento", "planes" } ;

    private static readonly string[] Tiers = new[] { "normal", "experto" } ;

    private static readonly string[] Evidencias = new[] { "medible", "documentado", "placebo", "controvertido", "sin-datos" } ;

    private static readonly string[] Niveles = new[] { "official", "community", "userguide" } ;

    private static readonly string[] Veredictos = new[] { "seguro", "opcional", "preguntar", "evitar" } ;

    private static readonly string[] Riesgos = new[] { "bajo", "medio", "alto" } ;

    private static readonly string[] Persistencias = new[] { "permanente", "cu_puede_revertir", "reinstala_upgrade", "desconocida" } ;

    private static readonly string[] Reinicios = new[] { "ninguno", "sesion", "equipo", "explorer" } ;

    /// <summary>Carga todos los catálogos de un directorio. Nunca lanza por un ítem malo:
    /// lo deja fuera y lo reporta en errores.</summary>
    public CatalogoCargado Cargar(string directorio)
    {
        var items = new List<Item>();
        var errores = new List<ErrorCatalogo>();
        var vistos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Files are read in case-insensitive name order, so which copy of a duplicated id survives
        // is decided by file name. esquema.json is skipped because it is not a catalogue.
        var archivos = Directory.GetFiles(directorio, "*.json").Where(f => !Path.GetFileName(f).Equals("esquema.json", StringComparison.OrdinalIgnoreCase)).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var archivo in archivos)
        {
            var nombre = Path.GetFileName(archivo);
            JsonNode? raiz;
            try { raiz = Json.LeerArchivo(archivo); }
            catch (JsonException ex) { errores.Add(new ErrorCatalogo(nombre, null, ["JSON inválido: " + ex.Message])); continue; }

            foreach (var crudo in raiz?.Lista("items") ?? [])
            {
                // Entries in "items" that are not objects are dropped silently and produce no
                // error.
                if (crudo is not JsonObject dict) continue;
                // Works on a deep copy so that the decrypted actions, the blocked flag and
                // "_archivo" written below never reach the parsed file tree.
                var datos = (JsonObject)dict.DeepClone();
                var id = datos.Cad("id");

                // Si el servicio viene cifrado, sus acciones salen de la bóveda. Si no se
                // pueden abrir, el ítem queda sin acciones y marcado como bloqueado.
                var cifrado = datos.Cad("cifrado");
                // An empty "cifrado" means a plain item. When AbrirCifrado is null, or returns
                // null, the item is still loaded, but with an empty action list and marked as
                // blocked.
                if (cifrado.Length > 0)
                {
                    var abiertas = AbrirCifrado?.Invoke(cifrado);
                    if (abiertas != null) { datos["acciones"] = abiertas.DeepClone(); }
                    else { datos["acciones"] = new JsonArray(); datos["_proBloqueado"] = true; }
                }

                var item = new Item(datos);
                var fallos = Validar(item).ToList();
                // The duplicate check runs after validation so both kinds of fault go into one
                // report. An id is only recorded in vistos once its item is accepted, so a
                // rejected item never causes a later one to be reported as a duplicate.
                if (id.Length > 0 && vistos.TryGetValue(id, out var ya))
                {
                    fallos.Add($"id duplicado (también en {ya})");
                }

                if (fallos.Count > 0)
                {
                    errores.Add(new ErrorCatalogo(nombre, id, fallos));
                    continue;
                }

                // Ids are compared without regard to case, so "Red.X" in one file and "red.x" in
                // another count as the same id. The first file in name order keeps it.
                vistos[id] = nombre;
                datos["_archivo"] = nombre;
                items.Add(item);
            }
        }

        return new CatalogoCargado(items, errores, archivos.Select(Path.GetFileName).ToList());
    }

    /// <summary>Valida un ítem "a mano": el esquema más los guardas.</summary>
    public IReadOnlyList<string> Validar(Item item)
    {
        var fallos = new List<string>();
        var d = item.Datos;

        var id = d.Cad("id");
        if (!IdValido.IsMatch(id))
        {
            fallos.Add($"id inválido: '{id}'");
        }

        // Los ítems bloqueados (cifrados sin abrir) pueden pasar sin <acciones>. El resto
        // de obligatorios siguen exigiéndose.
        var bloqueado = item.ProBloqueado;
        foreach (var campo in new[] { "titulo", "descripcion", "categoria", "nivel", "fuentes", "motivo", "acciones", "riesgo", "veredicto", "persistencia" })
        {
            // Blocked items may lack "acciones" because their actions stay in the vault. Every
            // other required field is still checked.
            if (bloqueado && campo == "acciones") { continue; }
            if (d.Nodo(campo) == null) { fallos.Add($"falta '{campo}'"); }
        }

        ValidarEnum("categoria", Categorias, "categoria desconocida");
        ValidarEnum("nivel", Niveles, "nivel inválido");
        ValidarEnum("veredicto", Veredictos, "veredicto inválido");
        ValidarEnum("riesgo", Riesgos, "riesgo inválido");
        ValidarEnum("persistencia", Persistencias, "persistencia inválida");

        // Reinicio is read from the item itself, so an item with no explicit value is checked
        // against whatever default the item supplies.
        if (!Reinicios.Contains(item.Reinicio))
            fallos.Add($"reinicio inválido: {item.Reinicio}");

        // Fuentes: obligatorias y con forma.
        var fuentes = d.Lista("fuentes");
        if (fuentes.Count == 0)
        {
            fallos.Add("sin fuentes");
        }

        foreach (var fuente in fuentes)
        {
            foreach (var campo in new[] { "nombre", "url", "consultado" })
            {
                if (fuente.Cad(campo).Length == 0) { fallos.Add($"fuente sin '{campo}'"); }
            }
        }

        // El nivel official exige al menos una fuente de Microsoft.
        if (d.Cad("nivel") == "official")
        {
            // Only the URL is matched, not the source name. For example, "learn.microsoft.com/..."
            // passes, and so does any URL that merely contains "MicrosoftDocs".
            var oficial = fuentes.Any(f => FuenteMicrosoft.IsMatch(f.Cad("url")));
            if (!oficial) { fallos.Add("nivel official sin ninguna fuente de Microsoft"); }
        }

        // Un ítem 'evitar' o 'preguntar' no puede ir por defecto.
        var porDefecto = item.PorDefecto;
        var veredicto = d.Cad("veredicto");
        if (porDefecto && (veredicto == "evitar" || veredicto == "preguntar"))
        {
            fallos.Add($"un ítem '{veredicto}' no puede ir por defecto");
        }

        // Catálogo en dos capas: nunca "experto y por defecto".
        var tier = item.Tier;
        if (!Tiers.Contains(tier)) { fallos.Add($"tier inválido: {tier}"); }
        if (tier == "experto" && porDefecto)
            fallos.Add("un ítem del modo experto no puede ir por defecto");

        // Evidencia de la mejora.
        var evi = d.Nodo("evidencia");
        if (evi != null && !Evidencias.Contains(evi.Cad("tipo")))
        {
            fallos.Add($"evidencia.tipo inválido: {evi.Cad("tipo")}");
        }

        // Option checks are skipped for blocked items because their action count is unknown and
        // every "valores" list would fail the count check.
        if (!bloqueado) { fallos.AddRange(ValidarOpciones(item)); }

        foreach (var edicion in item.Aplica.ListaCad("ediciones"))
        {
            // An edition may be a known family or any single word of letters only, such as "Pro".
            // Action editions below are stricter: only a family or "todas".
            if (!Ediciones.Familias.Contains(edicion.ToLowerInvariant()) && !SoloLetras.IsMatch(edicion)) fallos.Add($"edición inválida: {edicion}");
        }

        var acciones = item.Acciones;
        if (acciones.Count == 0 && !bloqueado) { fallos.Add("sin acciones"); }

        foreach (var accion in acciones)
        {
            var tipo = accion.Tipo;
            // An unknown type skips the rest of the checks for that action, because there is no
            // provider or guard context for it.
            if (!Proveedores.RegistroProveedores.TiposConocidos.Contains(tipo)) { fallos.Add($"acción de tipo desconocido: '{tipo}'"); continue; }

            // Las acciones appx y capability no van por defecto: revertirlas puede requerir internet.
            if (porDefecto && (tipo == "appx" || tipo == "capability"))
            {
                fallos.Add($"las acciones {tipo} no pueden ir por defecto (revertir puede requerir internet)");
            }

            // Cada proveedor valida su propia acción con sus reglas propias.
            var proveedor = proveedores.ObtenerOpcional(tipo);
            if (proveedor != null)
            {
                foreach (var problema in proveedor.ValidarAccion(accion))
                {
                    // Empty messages from a provider count as "no fault" and are ignored.
                    if (problema.Length > 0) fallos.Add($"acción {tipo}: {problema}");
                }
            }

            foreach (var edicion in accion.Lista("ediciones"))
            {
                if (!Ediciones.Familias.Contains(edicion.ToLowerInvariant()) && !edicion.Equals("todas", StringComparison.OrdinalIgnoreCase))
                    fallos.Add($"acción con edición desconocida: {edicion}");
            }

            // Los guardas revisan cada acción, marcada o no.
            var bloqueoG = guardas.Revisar(accion, tier == "experto");
            if (bloqueoG != null) { fallos.Add($"acción bloqueada por guarda: {bloqueoG}"); }
        }

        return fallos;

        void ValidarEnum(string campo, string[] lista, string mensaje)
        {
            var valor = d.Cad(campo);
            // An empty value is not reported here; the required-field loop above already reports a
            // field that is missing.
            if (valor.Length > 0 && !lista.Contains(valor))
            {
                fallos.Add($"{mensaje}: {valor}");
            }
        }
    }

    /// <summary>
    /// Reglas de las opciones integradas. Un ítem con <c>opciones</c> tiene que tener:
    /// <para>- exactamente una opción de fábrica</para>
    /// <para>- en cada opción que no es de fábrica, un valor por acción, y al menos una
    ///       de ellas con los mismos valores que las acciones</para>
    /// <para>- textos es/en en cada opción, y ids sólo en minúscula, números y guiones</para>
    /// <para>- al menos 2 opciones (con una no hay nada que elegir)</para>
    /// </summary>
    public static IReadOnlyList<string> ValidarOpciones(Item item)
    {
        var fallos = new List<string>();
        var opciones = item.Opciones;
        if (opciones.Count == 0) { return fallos; }

        var acciones = item.Acciones;
        if (opciones.Count < 2) { fallos.Add("opciones: hacen falta al menos 2"); }

        // Options are matched on the boolean "fabrica". Zero such options and two or more are both
        // reported with the same message.
        if (opciones.Count(o => o.Bool("fabrica")) != 1)
        {
            fallos.Add("opciones: tiene que haber exactamente una de fábrica");
        }

        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var alMenosUna = false;
        foreach (var opcion in opciones)
        {
            var id = opcion.Cad("id");
            // Option ids must be unique regardless of case, so "a" and "A" collide.
            if (!IdOpcion.IsMatch(id) || !ids.Add(id)) { fallos.Add($"opciones: id inválido o repetido '{id}'"); }

            if (opcion.Cad("es").Length == 0 || opcion.Cad("en").Length == 0)
                fallos.Add($"opciones: falta el texto es/en de '{id}'");

            if (opcion.Bool("fabrica")) { continue; }

            var valores = opcion.Lista("valores");
            // A count mismatch skips the comparison, so such an option can never be the one that
            // matches the actions.
            if (valores.Count != acciones.Count)
            {
                fallos.Add($"opciones: '{id}' trae {valores.Count} valores para {acciones.Count} acciones");
                continue;
            }

            // Una opción coincide si cada valor, como texto, es el de su acción.
            var igual = valores.Select((v, i) => v.ComoTexto()).SequenceEqual(acciones.Select(a => a.Cad("valor", "")));
            if (igual) { alMenosUna = true; }
        }

        // This is also reported when every non-factory option was skipped for a count mismatch, or
        // when there is only the factory option.
        if (!alMenosUna)
            fallos.Add("opciones: ninguna coincide con los valores de las acciones (la opción por defecto)");

        return fallos;
    }

    /// <summary>Sustituye los <c>valores</c> de las acciones del ítem por los de la
    /// opción indicada. Un id que no exista o la opción de fábrica devuelven el ítem
    /// tal cual. El ítem original no se modifica.</summary>
    public static Item ResolverOpcion(Item item, string opcion)
    {
        if (string.IsNullOrEmpty(opcion)) { return item; }

        // The option id lookup is case-sensitive, unlike item ids.
        var o = item.Opciones.FirstOrDefault(x => x.Cad("id") == opcion);
        if (o == null || o.Bool("fabrica")) { return item; }

        var valores = o.Lista("valores");

        var datos = (JsonObject)item.Datos.DeepClone();
        var acciones = datos.Lista("acciones").OfType<JsonObject>().ToList();
        // Only the first min(actions, values) actions are replaced. Validation normally makes both
        // counts equal.
        for (var i = 0; i < acciones.Count && i < valores.Count; i++)
        {
            acciones[i]["valor"] = valores[i]?.DeepClone();
        }

        datos["_opcion"] = o.Cad("id");
        return new Item(datos);
    }

    /// <summary>Carga un perfil por nombre (busca en <c>profiles</c>) o por ruta.</summary>
    public static JsonNode ImportarPerfil(string raiz, string nombre)
    {
        // An existing file path takes priority over a profile name. For example, "basico" resolves
        // to raiz/profiles/basico.json.
        var ruta = File.Exists(nombre) ? nombre : Path.Combine(raiz, "profiles", nombre + ".json");
        if (!File.Exists(ruta)) { throw new FileNotFoundException($"No existe el perfil '{nombre}'"); }

        return Json.LeerArchivo(ruta) ?? throw new InvalidDataException($"El perfil '{nombre}' está vacío.");
    }

    /// <summary>Aplica un perfil a los ítems: su regla y su lista de ids.</summary>
    public static List<Item> Seleccionar(
        IReadOnlyList<Item> items,
        JsonNode? perfil,
        IReadOnlyCollection<string>? ids = null,
        IReadOnlyCollection<string>? categorias = null,
        IReadOnlyCollection<string>? excluir = null,
        bool todos = false)
    {
        List<Item> seleccion;
        if (todos)
        {
            seleccion = [..items];
        }
        else if (ids != null && ids.Count > 0 && perfil == null)
        {
            seleccion = items.Where(i => IdEn(ids, i.Id)).ToList();
        }
        else if (perfil != null)
        {
            var regla = perfil.Nodo("regla");

            seleccion = items.Where(it =>
            {
                // "por_defecto" filters only when the key is present. If it is absent, both
                // default and non-default items pass.
                if (regla.Nodo("por_defecto") != null && it.PorDefecto != regla.Bool("por_defecto"))
                    return false;
                var veredictos = regla.ListaCad("veredictos");
                if (veredictos.Count > 0 && !IdEn(veredictos, it.Veredicto)) { return false; }

                var niveles = regla.ListaCad("niveles");
                if (niveles.Count > 0 && !IdEn(niveles, it.Nivel)) { return false; }

                var cats = regla.ListaCad("categorias");
                if (cats.Count > 0 && !IdEn(cats, it.Categoria)) { return false; }

                var noTipos = regla.ListaCad("excluir_tipos");
                // An item is excluded if any one of its actions has an excluded type.
                if (noTipos.Count > 0 && it.Acciones.Any(a => IdEn(noTipos, a.Tipo))) { return false; }

                var ids = regla.ListaCad("ids");
                return ids.Count == 0 || IdEn(ids, it.Id);
            }).ToList();

            // Acepta también ids explícitos.
            foreach (var id in perfil.ListaCad("agregar"))
            {
                // Added ids bypass the rule but not "quitar", the console ids, or the later
                // filters. An id already selected is not added twice.
                if (!seleccion.Any(i => i.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                    seleccion.AddRange(items.Where(i => i.Id.Equals(id, StringComparison.OrdinalIgnoreCase)));
            }

            var quitar = perfil.ListaCad("quitar");
            if (quitar.Count > 0) seleccion = seleccion.Where(i => !IdEn(quitar, i.Id)).ToList();

            // Reduce a lo pedido por consola.
            if (ids != null && ids.Count > 0) seleccion = seleccion.Where(i => IdEn(ids, i.Id)).ToList();
        }
        else
        {
            seleccion = [];
        }

        if (categorias != null && categorias.Count > 0) seleccion = seleccion.Where(i => IdEn(categorias, i.Categoria)).ToList();

        if (excluir != null && excluir.Count > 0) seleccion = seleccion.Where(i => !IdEn(excluir, i.Id)).ToList();

        return seleccion;
    }

    // Comparación ordinal sin distinguir mayúsculas.
    internal static bool IdEn(IReadOnlyCollection<string> l, string x) => l.Contains(x, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Para el perfil Default: cada acción de registro en HKCU (fuera de Software\Classes)
    /// se repite con el hive DEFAULT al final de las acciones del ítem. Los ítems sin
    /// esas acciones quedan tal cual.
    /// </summary>
    public static List<Item> ExpandirPerfilDefault(IEnumerable<Item> items)
    {
        var expandidos = new List<Item>();
        foreach (var item in items)
        {
            // These are HKCU registry actions outside Software\Classes. Matching on "registro" and
            // "HKCU" is exact for the type and case-insensitive for the hive.
            var accionesHkcu = item.Acciones.Where(a => a.Tipo == "registro"
                && a.Cad("hive").Equals("HKCU", StringComparison.OrdinalIgnoreCase)
                && !RutaClases.IsMatch(a.Cad("ruta"))).ToList();
            if (accionesHkcu.Count == 0)
            {
                expandidos.Add(item);
                continue;
            }

            // Se conservan las acciones originales y se añade una copia con hive DEFAULT
            // por cada acción de HKCU.
            var propio = (JsonObject)item.Datos.DeepClone();
            var nuevas = new JsonArray(propio.Lista("acciones").Select(x => x?.DeepClone()).ToArray());

            foreach (var accion in accionesHkcu)
            {
                var ampliar = (JsonObject)accion.Datos.DeepClone();
                // Only the hive changes. The path, name and value are copied unchanged into the
                // default-user hive.
                ampliar["hive"] = "DEFAULT";
                nuevas.Add(ampliar);
            }

            propio["acciones"] = nuevas;
            expandidos.Add(new Item(propio));
        }
        return expandidos;
    }
}
