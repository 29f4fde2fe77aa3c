namespace Bisturi.Nucleo.Sistema;

using System.Text.Json.Nodes;

/// <summary>
/// Una operación de Nivel System sobre el registro o el Programador de tareas.
/// <para><b>Se agrega al vocabulario</b> — nunca se cambia lo que ya hay en él.
/// Cada operación nueva agrega campos, y ninguno de los que ya existían se
/// toca. <c>Inicio</c> va al final y con <c>null</c> por omisión, para que lo que ya
/// escribe traiga <c>null</c> y esto se comporte como se comportaba.</para>
/// </summary>
public sealed record OperacionSistema(string Op, string? Hive = null, string? Ruta = null,
    string? Nombre = null, string? Tipo = null, object? Valor = null, bool? Habilitada = null,
    string? Inicio = null);

/// <summary>El resultado de una operación de Nivel System, en el orden en que se pidió.</summary>
public sealed record ResultadoOperacionSistema(OperacionSistema Op, bool Ok, string Detalle);

/// <summary>Un trabajo de Nivel System ya leído: a dónde dejar el resultado y qué hacer dentro.</summary>
public sealed record TrabajoSistemaLeido(string Salida, bool Experto,
    IReadOnlyList<OperacionSistema> Operaciones);

/// <summary>
/// El trabajo que cruza de Nivel 2 a Nivel System.
/// <para><b>Se agrega al vocabulario</b> — la forma de este trabajo y de su
/// resultado no se cambia. Mismo por qué que <see cref="OperacionConsola"/>: nada
/// de esto cabe en la línea de comandos, y aquí está cómo sale y cómo vuelve a
/// entrar. Cambiarlo para ponérselo más fácil a otra cosa deja a las dos que ya
/// están montadas sobre esto sin poder leer nada.</para>
/// <para>Aquí están el armado y la lectura del trabajo y de su resultado; la
/// normalización de cada operación está en <c>OperacionesSistema</c>, y el
/// despacho, que depende del sistema operativo, se inyecta.</para>
/// </summary>
public static class TrabajoSistema
{
    /// <summary>
    /// UNA operación, en la forma con la que viaja por el trabajo.
    /// <para>Los campos que esa operación no usa se dejan fuera, no van en null: el
    /// lector distingue «viene y está vacío» de «no viene», y ahí es donde
    /// <c>habilitada == null</c> quiere decir «no se toca» y no «se deshabilita».</para>
    /// </summary>
    public static JsonObject AJson(OperacionSistema o) =>
        o switch
        {
            OperacionSistema { Op: "reg-set", Tipo: "QWord" } => new()
            {
                ["op"] = o.Op, ["hive"] = o.Hive, ["ruta"] = o.Ruta,
                ["nombre"] = o.Nombre, ["tipo"] = o.Tipo,
                ["valor"] = JsonValue.Create(Valores.ATexto(o.Valor)),
            },
            OperacionSistema { Op: "reg-set", Tipo: "Binary" } => new()
            {
                ["op"] = o.Op, ["hive"] = o.Hive, ["ruta"] = o.Ruta,
                ["nombre"] = o.Nombre, ["tipo"] = o.Tipo,
                ["valor"] = new JsonArray(
                    Valores.ABytes(o.Valor).Select(b => (JsonNode?)JsonValue.Create((int)b)).ToArray()),
            },
            OperacionSistema { Op: "reg-set", Tipo: "MultiString" } => new()
            {
                ["op"] = o.Op, ["hive"] = o.Hive, ["ruta"] = o.Ruta,
                ["nombre"] = o.Nombre, ["tipo"] = o.Tipo,
                ["valor"] = new JsonArray(
                    Valores.ACadenas(o.Valor).Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()),
            },
            OperacionSistema { Op: "reg-set", Tipo: "DWord" } => new()
            {
                ["op"] = o.Op, ["hive"] = o.Hive, ["ruta"] = o.Ruta,
                ["nombre"] = o.Nombre, ["tipo"] = o.Tipo,
                ["valor"] = JsonValue.Create(Valores.AUInt32(o.Valor)),
            },
            OperacionSistema { Op: "reg-set" } => new()
            {
                ["op"] = o.Op, ["hive"] = o.Hive, ["ruta"] = o.Ruta,
                ["nombre"] = o.Nombre, ["tipo"] = o.Tipo,
                ["valor"] = JsonValue.Create(Valores.ATexto(o.Valor)),
            },
            OperacionSistema { Op: "reg-del" } => new()
            {
                ["op"] = o.Op, ["hive"] = o.Hive, ["ruta"] = o.Ruta, ["nombre"] = o.Nombre,
            },
            OperacionSistema { Op: "tarea" } => new()
            {
                ["op"] = o.Op, ["ruta"] = o.Ruta, ["nombre"] = o.Nombre,
                ["habilitada"] = o.Habilitada,
            },
            OperacionSistema { Op: "servicio" } => new()
            {
                ["op"] = o.Op, ["nombre"] = o.Nombre, ["inicio"] = o.Inicio,
            },
            var x => new JsonObject { ["op"] = x.Op },
        };

    /// <summary>El camino de vuelta de <see cref="AJson"/>.</summary>
    public static OperacionSistema DesdeJson(JsonNode j) =>
        new(j.Cad("op"),
            j.Nodo("hive") is null ? null : j.Cad("hive"),
            j.Nodo("ruta") is null ? null : j.Cad("ruta"),
            j.Nodo("nombre") is null ? null : j.Cad("nombre"),
            j.Nodo("tipo") is null ? null : j.Cad("tipo"),
            j.Nodo("valor"),
            j.Nodo("habilitada") is JsonValue v && v.TryGetValue<bool>(out var h) ? h : null,
            j.Nodo("inicio") is null ? null : j.Cad("inicio"));

    /// <summary>Arma el trabajo que se le pasa al Programador.</summary>
    public static string Serializar(IReadOnlyList<OperacionSistema> operaciones, string salida, bool experto) =>
        new JsonObject
        {
            ["salida"] = salida,
            ["experto"] = experto,
            ["ops"] = new JsonArray(operaciones.Select(AJson).ToArray()),
        }.ToJsonString(Json.Compacto);

    /// <summary>
    /// Lee el trabajo. Lo escribe este mismo proceso un instante antes, pero pasa por
    /// el equipo entre medias, así que se trata como cualquier entrada.
    /// </summary>
    public static TrabajoSistemaLeido Leer(string json)
    {
        // An empty or null document is rejected here, before anything runs, so Procesar never sees
        // a job without a result destination.
        var t = Json.Parsear(json) ?? throw new InvalidDataException("El trabajo para SYSTEM está vacío.");
        var salida = t.Cad("salida");
        // Cad returns an empty string when "salida" is missing, so one check covers both "absent"
        // and "present but empty".
        if (salida.Length == 0)
            throw new InvalidDataException("El trabajo para SYSTEM no dice dónde dejar el resultado.");
        // An "ops" element that is not a JSON node (a null entry) is dropped by OfType before
        // DesdeJson runs, so it gets no result entry at all. Fields missing from an operation are
        // left for Normalizar to judge.
        return new(salida, t.Bool("experto"), t.Lista("ops").OfType<JsonNode>().Select(DesdeJson).ToList());
    }

    /// <summary>
    /// Normaliza cada operación contra las guardas de Nivel System y se la pasa a
    /// <c>ejecutar</c>. Una operación que falla deja su mensaje y no corta las demás.
    /// </summary>
    /// <param name="ejecutar">
    /// El despacho, dependiente del sistema operativo y por tanto inyectado.
    /// </param>
    public static string Procesar(TrabajoSistemaLeido trabajo, Catalogo.Guardas guardas,
        Action<OperacionSistema> ejecutar)
    {
        // There is exactly one entry per operation, added in the same order as Operaciones. The
        // reader pairs results with requests by position, so no path may skip an entry or add an
        // extra one.
        var res = new List<(bool Ok, string Detalle)>();
        foreach (var o in trabajo.Operaciones)
        {
            try
            {
                // Normalizar runs inside the try, so an operation rejected by the guards is
                // recorded as a failure with its message, just like one that fails while running,
                // and the rest of the job still goes ahead. Experto is handed to the guards here;
                // it is never stored on the individual operations.
                ejecutar(OperacionesSistema.Normalizar(o, guardas, trabajo.Experto));
                // Success carries an empty detalle rather than no detalle, so every entry has the
                // same three fields.
                res.Add((true, ""));
            }
            catch (Exception e) when (e is not OutOfMemoryException) { res.Add((false, e.Message)); }
        }
        // The result is compact JSON in the same order as the request; the caller writes it
        // wherever salida says.
        return SerializarResultado(res);
    }

    /// <summary>El resultado, en el orden en que se pidió (va por <c>i</c>).</summary>
    public static string SerializarResultado(IReadOnlyList<(bool Ok, string Detalle)> resultados) =>
        new JsonArray(resultados.Select((r, i) => (JsonNode?)new JsonObject
        {
            // i is the position in the list as sent, starting at 0. With three operations where
            // the second fails, the output is i=0 ok=true, i=1 ok=false with the message, i=2
            // ok=true.
            ["i"] = i, ["ok"] = r.Ok, ["detalle"] = r.Detalle,
        }).ToArray()).ToJsonString(Json.Compacto);
}
