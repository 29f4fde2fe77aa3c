/*
 * Holds the assistant's working data: machine facts keyed by name, the user's answers per
 * question, and the context that JSON conditions are tested against. Facts are stored without a
 * leading "eq." and with JSON nodes converted by Json.AClr, so lookups and condition checks use
 * the same keys and value types. Condiciones.Cumple reads a JSON object of clauses and routes each
 * key by its prefix to facts, answers, tags, level or a change callback. Every clause must hold.
 * EstadoPreguntas and PlanRecomendado carry the results, and EstadoPreguntas reads answers, tags
 * and level through its context.
 */
using System.Collections;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Interfaz.Asistente;

public sealed class HechosEquipo
{
	private readonly Dictionary<string, object?> _hechos =
		new(StringComparer.Ordinal);

	public HechosEquipo()
	{
	}

	/// <summary>
	/// Keys pass through Limpiar, so "eq.bateria" and "bateria" fill the same slot and the later
	/// one wins.
	/// </summary>
	public HechosEquipo(IEnumerable<KeyValuePair<string, object?>> hechos)
	{
		foreach ((string clave, object? valor) in hechos)
			_hechos[Limpiar(clave)] = Normalizar(valor);
	}

	/// <summary>
	/// Only one leading "eq." is removed, so "eq.eq.x" becomes "eq.x".
	/// </summary>
	private static string Limpiar(string k) =>
		k.StartsWith("eq.", StringComparison.Ordinal) ? k[3..] : k;

	private static object? Normalizar(object? v) =>
		v is JsonNode nodo ? Json.AClr(nodo) : v;

	public object? Hecho(string nombre) => _hechos.GetValueOrDefault(Limpiar(nombre));

	public bool? Bool(string nombre) => Hecho(nombre) is bool b ? b : null;

	public string Texto(string nombre) => Hecho(nombre) switch
	{
		null => "",
		string s => s,
		object o => Valores.ATexto(o)
	};

	/// <summary>
	/// The string case is tested before IEnumerable so a string is not split into characters. Items
	/// in a sequence are dropped when they are null or their text is empty.
	/// </summary>
	public IReadOnlyList<string> Lista(string nombre) => Hecho(nombre) switch
	{
		null => new List<string>(),
		string s => s.Length != 0 ? [s] : new List<string>(),
		IEnumerable enumerable => enumerable.Cast<object?>()
			.Where(x => x != null)
			.Select(x => Valores.ATexto(x))
			.Where(x => x.Length > 0)
			.ToList(),
		object o => [Valores.ATexto(o)]
	};

	/// <summary>
	/// Doubles use Math.Round's default to-even rule, so 2.5 gives 2 and 3.5 gives 4. Any other
	/// type, including numeric text, gives null.
	/// </summary>
	public int? Entero(string nombre) => Hecho(nombre) switch
	{
		int i => i,
		long l => (int)l,
		double d => (int)Math.Round(d),
		_ => null
	};

	public void Poner(string nombre, object? valor) =>
		_hechos[Limpiar(nombre)] = Normalizar(valor);

	public HechosEquipo Copia() => new(_hechos);

	/// <summary>
	/// This exposes the live dictionary, so later Poner calls show through it.
	/// </summary>
	public IReadOnlyDictionary<string, object?> Todos => _hechos;

	public JsonObject AJson()
	{
		JsonObject objeto = new();
		foreach ((string clave, object? valor) in _hechos)
			objeto[clave] = Json.DesdeClr(valor);
		return objeto;
	}

	public static HechosEquipo DeJson(JsonObject o)
	{
		HechosEquipo hechos = new();
		foreach ((string clave, JsonNode? valor) in o)
			hechos._hechos[clave] = Json.AClr(valor);
		return hechos;
	}

	public static readonly IReadOnlyList<string> Conocidos =
		["portatil", "bateria", "bluetooth", "impresora", "biometria",
		 "npu", "gpu", "anticheat", "antiCheats", "juegos", "lanzadores",
		 "instalados", "navegador", "onedriveCuenta",
		 "compartidas", "escritorioRemoto", "vpn", "variasCuentas", "ssd", "ramGB",
		 "diferir", "dnsElegido"];
}

public sealed class Respuestas : Dictionary<string, string[]>
{
	public Respuestas() : base(StringComparer.Ordinal)
	{
	}

	public Respuestas(IEnumerable<KeyValuePair<string, string[]>> otras)
		: base(otras, StringComparer.Ordinal)
	{
	}

	public Respuestas Copia() => new(this);

	/// <summary>
	/// Returns "" when the question is missing or has an empty array.
	/// </summary>
	public string Una(string pregunta) =>
		TryGetValue(pregunta, out string[]? valores) && valores.Length != 0 ? valores[0] : "";

	/// <summary>
	/// An answer of ["", ""] counts as not answered, because at least one non-empty string is
	/// needed.
	/// </summary>
	public bool Contestada(string pregunta) =>
		TryGetValue(pregunta, out string[]? valores) && valores.Any(x => x.Length > 0);

	/// <summary>
	/// Returns a changed copy and leaves this instance as it was. The caller's array is stored as
	/// given.
	/// </summary>
	public Respuestas Con(string pregunta, params string[] valores)
	{
		Respuestas copia = Copia();
		copia[pregunta] = valores;
		return copia;
	}
}

public sealed class ContextoCondicion
{
	/// <summary>
	/// With no callback, Cambia is always false, so any "cambia" clause fails unless it is negated.
	/// </summary>
	public ContextoCondicion(HechosEquipo equipo, Func<string, bool>? cambia = null)
	{
		Respuestas = new Dictionary<string, string[]>(StringComparer.Ordinal);
		Tags = new HashSet<string>(StringComparer.Ordinal);
		Equipo = equipo;
		Nivel = "equilibrado";
		Cambia = cambia ?? (_ => false);
	}

	public Dictionary<string, string[]> Respuestas { get; }

	public HashSet<string> Tags { get; }

	public HechosEquipo Equipo { get; }

	public string Nivel { get; set; }

	public Func<string, bool> Cambia { get; }
}

public sealed class EstadoPreguntas
{
	public required IReadOnlyDictionary<string, JsonNode> Visibles { get; init; }

	public required ContextoCondicion Ctx { get; init; }

	public required IReadOnlyDictionary<string, string> Auto { get; init; }

	public required IReadOnlyDictionary<string, string> Sugeridas { get; init; }

	public IReadOnlyDictionary<string, string[]> Respuestas => Ctx.Respuestas;

	public IReadOnlyCollection<string> Tags => Ctx.Tags;

	public string Nivel => Ctx.Nivel;
}

public static class Condiciones
{
	/// <summary>
	/// Both sides are flattened into elements, and one matching pair is enough. A bool only matches
	/// a bool, and everything else is compared as text. Example: ["a","b"] against ["b","c"]
	/// matches on "b", while true against "true" does not match.
	/// </summary>
	public static bool ValorCumple(object? valor, JsonNode? esperado)
	{
		if (valor is null) return false;
		foreach (object? e in Elementos(Json.AClr(esperado)))
			foreach (object? v in Elementos(valor))
			{
				if (v is null) continue;
				if (e is bool || v is bool)
				{
					if (e is bool eb && v is bool vb && eb == vb) return true;
				}
				else if (Valores.ATexto(v) == Valores.ATexto(e)) return true;
			}
		return false;
	}

	/// <summary>
	/// A string is treated as one element so it is not enumerated as characters.
	/// </summary>
	private static IEnumerable<object?> Elementos(object? x) => x switch
	{
		null => [],
		string txt => [(object?)txt],
		IEnumerable enumerable => enumerable.Cast<object?>(),
		_ => [x]
	};

	/// <summary>
	/// A null or non-object condition passes. Clauses are ANDed, and a "!" prefix flips one
	/// clause's result. An unrecognised key leaves cumple false, so it fails the whole condition
	/// unless negated. A "tag." clause compares whether the tag is present with the value's
	/// truthiness, so {"tag.x": false} holds when x is absent. Example: {"eq.ssd": true, "!r.uso":
	/// "juegos"} passes when the ssd fact is true and the uso answer lacks "juegos".
	/// </summary>
	public static bool Cumple(JsonNode? si, ContextoCondicion ctx)
	{
		if (si is not JsonObject objeto) return true;
		foreach (KeyValuePair<string, JsonNode?> parte in objeto)
		{
			string clave = parte.Key;
			bool negada = clave.StartsWith('!');
			string nombre = negada ? clave[1..] : clave;
			bool cumple = false;
			if (nombre.StartsWith("eq.", StringComparison.Ordinal))
				cumple = ValorCumple(ctx.Equipo?.Hecho(nombre), parte.Value);
			else if (nombre.StartsWith("r.", StringComparison.Ordinal))
				cumple = ctx.Respuestas.TryGetValue(nombre[2..], out string[]? respuesta)
					&& ValorCumple(respuesta, parte.Value);
			else if (nombre.StartsWith("tag.", StringComparison.Ordinal))
				cumple = ctx.Tags.Contains(nombre[4..]) == parte.Value.BoolDe();
			else if (nombre == "nivel")
				cumple = ValorCumple(ctx.Nivel, parte.Value);
			else if (nombre == "cambia")
				cumple = parte.Value.ListaDe().Any(id => ctx.Cambia(id));
			if (negada) cumple = !cumple;
			if (!cumple) return false;
		}
		return true;
	}

	/// <summary>
	/// Any non-empty string is true, including "false". A number is true when it is non-zero, and
	/// objects and arrays count as true.
	/// </summary>
	private static bool BoolDe(this JsonNode? n) => n switch
	{
		null => false,
		JsonValue jv when jv.TryGetValue<bool>(out bool b) => b,
		JsonValue jv when jv.TryGetValue<string>(out string? s) => !string.IsNullOrEmpty(s),
		JsonValue jv when jv.TryGetValue<double>(out double d) => d != 0,
		_ => true
	};

	/// <summary>
	/// An array yields one string per item, and any other single node yields a one-item list.
	/// </summary>
	private static List<string> ListaDe(this JsonNode? n) => n switch
	{
		null => [],
		JsonArray arr => arr.Select(x => x.ComoTexto()).ToList(),
		_ => [n.ComoTexto()]
	};
}

public sealed class PlanRecomendado
{
	public required string Nombre { get; init; }

	public required IReadOnlyList<string> Razones { get; init; }

	public required IReadOnlyList<string> Ids { get; init; }

	public int Conteo => Ids.Count;

	public required int ProFuera { get; init; }

	public required string Nivel { get; init; }

	public required IReadOnlyDictionary<string, string> Por { get; init; }

	public required IReadOnlyDictionary<string, string> Opciones { get; init; }

	public required IReadOnlyDictionary<string, string> Origen { get; init; }

	public string? Dns { get; init; }

	public required IReadOnlyList<string> Programas { get; init; }

	public required IReadOnlyList<string> Limpiar { get; init; }

	public required EstadoPreguntas Estado { get; init; }

	public int DeTarjetas { get; init; }

	public int Deshecho { get; init; }
}

public sealed record TextoEquipo(string Texto, string Glifo, string Tono);

public sealed record ExtraPlan(
	string Id,
	string Texto,
	string Detalle,
	string? Glifo,
	string? Tono);
