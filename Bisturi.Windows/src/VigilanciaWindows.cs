using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Management;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;

/// <summary>
/// El acceso al sistema de Bisturi en Windows: COM, CIM, el Programador de Tareas, los
/// registros de sucesos y la caché DNS.
/// </summary>
public sealed class VigilanciaWindows : IVigilanciaSistema
{
	private const string LogDns = "Microsoft-Windows-DNS-Client/Operational";

	public VigilanciaWindows(Sesiones contexto)
	{
		Contexto = contexto;
	}

	public Sesiones Contexto { get; }

	/// <summary>
	/// El historial de Windows Update, con la API de la Windows Update Agent. Casi todo llega
	/// por IDispatch y se desempaqueta a mano, porque el tipo no se referencia
	/// </summary>
	public IReadOnlyList<EntradaHistorialWu> HistorialWu(int cantidad)
	{
		dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", true))!;
		dynamic searcher = session.CreateUpdateSearcher();
		int total = (int)searcher.GetTotalHistoryCount();
		if (total <= 0)
		{
			return Array.Empty<EntradaHistorialWu>();
		}

		// Never asks for more entries than exist; a cantidad of zero or less is passed through as
		// it is.
		dynamic historial = searcher.QueryHistory(0, Math.Min(total, cantidad));
		var resultado = new List<EntradaHistorialWu>();
		foreach (dynamic entrada in historial)
		{
			string? fecha = null;
			try
			{
				// The agent returns the date without a kind; it is marked UTC so the "o" format
				// carries the Z suffix.
				DateTime d = DateTime.SpecifyKind((DateTime)entrada.Date, DateTimeKind.Utc);
				fecha = d.ToString("o", CultureInfo.InvariantCulture);
			}
			catch (Exception e) when (e is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
				or InvalidCastException or COMException)
			{
				fecha = null;
			}

			string? updateId = null;
			try
			{
				updateId = (string)entrada.UpdateIdentity.UpdateID;
			}
			catch (Exception e) when (e is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
				or InvalidCastException or COMException)
			{
				updateId = null;
			}

			// Title, codes and operation are not guarded: a failure here stops the whole listing,
			// unlike date and identity.
			resultado.Add(new EntradaHistorialWu(fecha, (string)entrada.Title, (int)entrada.ResultCode,
				(int)entrada.HResult, (int)entrada.Operation, updateId));
		}

		return resultado;
	}

	public void QuitarTareaCom(string carpeta, string nombre)
	{
		dynamic servicio = ComTareas.Conectar();
		ComTareas.Carpeta(servicio, carpeta).DeleteTask(nombre, 0);
		QuitarCarpetaVacia(carpeta);
	}

	public void QuitarTareaSchtasks(string carpeta, string nombre)
	{
		string schtasks = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
		// The task path is carpeta followed by nombre, so carpeta must end with a backslash.
		ResultadoProceso r = Contexto.Procesos.Ejecutar(schtasks, new[] { "/Delete", "/TN", carpeta + nombre, "/F" },
			30, false, 5000);
		if (r.ExitCode != 0)
		{
			throw new InvalidOperationException($"schtasks.exe devolvió {r.ExitCode}");
		}

		QuitarCarpetaVacia(carpeta);
	}

	/// <summary>
	/// Borra la carpeta del Programador de tareas si ha quedado sin tareas ni subcarpetas, para
	/// no dejar carpetas vacías. Es un detalle: si no se puede, se sigue.
	/// </summary>
	private void QuitarCarpetaVacia(string carpeta)
	{
		try
		{
			dynamic servicio = ComTareas.Conectar();
			dynamic c = ComTareas.Carpeta(servicio, carpeta);
			// Hidden tasks are counted too (flag 1), so a folder that holds only hidden tasks is
			// not deleted.
			if ((int)c.GetTasks(1).Count == 0 && (int)c.GetFolders(0).Count == 0)
			{
				// Deletion goes through the root folder, which takes the path without leading or
				// trailing backslashes.
				servicio.GetFolder("\\").DeleteFolder(carpeta.Trim('\\'), 0);
			}
		}
		catch (Exception e) when (ComTareas.EsErrorDeCom(e))
		{
			Contexto.Log.Detalle("No se pudo borrar la carpeta " + carpeta + " del Programador de tareas: "
				+ e.Message);
		}
	}

	public void QuitarCarpetaApp(string ruta)
	{
		if (Directory.Exists(ruta))
		{
			Directory.Delete(ruta, true);
		}
	}

	public EstadoLogDns EstadoLogDns()
	{
		using var cfg = new EventLogConfiguration(LogDns);
		return new EstadoLogDns(cfg.IsEnabled, cfg.MaximumSizeInBytes);
	}

	public void PonerLogDns(bool habilitado, long tamMax = 0)
	{
		using var cfg = new EventLogConfiguration(LogDns);
		// A size of zero or less keeps the current maximum size.
		if (tamMax > 0)
		{
			cfg.MaximumSizeInBytes = tamMax;
		}

		// La escritura no es inmediata: hay que guardar los cambios
		cfg.IsEnabled = habilitado;
		cfg.SaveChanges();
	}

	public IReadOnlyList<EventoDns> EventosDns(DateTime desde)
	{
		var eventos = new List<EventoDns>();
		// The log stores SystemTime in UTC, so desde is converted and written in the ISO form the
		// XPath filter compares against.
		string trozoHora = desde.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
			CultureInfo.InvariantCulture);
		var consulta = new EventLogQuery(LogDns, PathType.LogName,
			$"*[System[(EventID=3006 or EventID=3008 or EventID=3020) and TimeCreated[@SystemTime>='{trozoHora}']]]");
		try
		{
			using var lector = new EventLogReader(consulta);
			for (EventRecord? ev = lector.ReadEvent(); ev is not null; ev = lector.ReadEvent())
			{
				using EventRecord registro = ev;
				string? nombre = null;
				try
				{
					// The query name is read from the event XML by the Data element named
					// QueryName; events without it are skipped.
					XElement? xml = XDocument.Parse(registro.ToXml()).Descendants().FirstOrDefault(
						x => x.Name.LocalName == "Data" && (string?)x.Attribute("Name") == "QueryName");
					nombre = xml?.Value;
				}
				catch (XmlException)
				{
					// Un evento corrupto, que no rompa la lectura del resto
				}

				if (!string.IsNullOrEmpty(nombre))
				{
					// Missing process id or time fall back to 0 and the current local time instead
					// of dropping the event.
					eventos.Add(new EventoDns(nombre, registro.ProcessId ?? 0, registro.TimeCreated ?? DateTime.Now));
				}
			}
		}
		catch (Exception e) when (e is EventLogException or UnauthorizedAccessException)
		{
			Contexto.Log.Detalle("No se pudo leer el registro de consultas DNS: " + e.Message);
			return Array.Empty<EventoDns>();
		}

		return eventos;
	}

	public IReadOnlyList<string> CacheDns()
	{
		try
		{
			var filas = Cim.Consultar("SELECT * FROM MSFT_DNSClientCache");
			try
			{
				// Entries with no name are dropped and repeats differing only in case are merged,
				// sorted case-insensitively.
				return filas.Select(f => Cim.Cad(f, "Entry"))
					.Where(x => x.Length > 0)
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.Order(StringComparer.OrdinalIgnoreCase)
					.ToList();
			}
			finally
			{
				// The rows are released even when building the list throws.
				Cim.Liberar(filas);
			}
		}
		catch (ManagementException e)
		{
			Contexto.Log.Detalle("No se pudo leer la caché DNS: " + e.Message);
			return Array.Empty<string>();
		}
	}

	public IReadOnlyDictionary<int, string> Procesos()
	{
		var resultado = new Dictionary<int, string>();
		foreach (Process p in Process.GetProcesses())
		{
			using (p)
			{
				// A process id listed twice keeps the last name seen.
				resultado[p.Id] = p.ProcessName;
			}
		}

		return resultado;
	}

	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

	/// <summary>
	/// Consulta el querylog de un AdGuard Home y devuelve los dominios pedidos por un cliente.
	/// </summary>
	public IReadOnlyList<ConsultaDns> QuerylogAdGuard(string url, string usuario, string clave, string cliente,
		DateTime desde, int max = 5000)
	{
		var auth = new AuthenticationHeaderValue("Basic",
			Convert.ToBase64String(Encoding.UTF8.GetBytes(usuario + ":" + clave)));
		var consultas = new List<ConsultaDns>();
		string olderThan = "";
		// Pages of up to 500 run until max is reached; the count is checked only between pages, so
		// with max 5000 the list can end up somewhat over 5000.
		while (consultas.Count < max)
		{
			string peticion = url.TrimEnd('/') + "/control/querylog?search=" + Uri.EscapeDataString(cliente)
				+ "&limit=500";
			if (olderThan.Length > 0)
			{
				peticion += "&older_than=" + Uri.EscapeDataString(olderThan);
			}

			using var req = new HttpRequestMessage(HttpMethod.Get, peticion);
			req.Headers.Authorization = auth;
			using var resp = Http.Send(req);
			resp.EnsureSuccessStatusCode();
			JsonNode raiz = JsonNode.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult())!;
			List<JsonNode> datos = raiz.Lista("data");
			if (datos.Count == 0)
			{
				break;
			}

			bool seguir = false;
			foreach (JsonNode d in datos)
			{
				// Times are shown in local time so they compare with desde, which is taken as
				// local.
				DateTime fecha = DateTimeOffset.Parse(d.Cad("time", ""), CultureInfo.InvariantCulture).LocalDateTime;
				if (fecha < desde)
				{
					// Entries come newest first, so the first one older than desde means every
					// later entry and page is older too; paging stops here.
					seguir = true;
					break;
				}

				// El querylog busca entre todos los dispositivos de la red, aquí se queda el suyo
				if (d.Cad("client", "") != cliente)
				{
					continue;
				}

				consultas.Add(new ConsultaDns(d.Nodo("question").Cad("name", ""), "AdGuard", fecha));
			}

			// An empty "oldest" means the server has nothing older to give, so there is no cursor
			// for another page.
			if (seguir || raiz.Cad("oldest", "").Length == 0)
			{
				break;
			}

			// The oldest timestamp of this page becomes older_than for the next one, so each
			// request continues where the last left off.
			olderThan = raiz.Cad("oldest", "");
		}

		return consultas;
	}
}
