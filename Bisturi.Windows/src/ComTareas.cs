using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Bisturi.Windows;

/// <summary>
/// Conexión al Programador de tareas de Windows.
/// </summary>
/// <remarks>
/// Usa el servicio por COM, no su línea de comandos: el COM deja distinguir
/// <i>DenegadoAcceso</i> y <i>NoImplementado</i>, y la salida de schtasks varía
/// según el idioma de Windows y no se puede comparar de manera fiable.
/// </remarks>
internal static class ComTareas
{
	/// <summary>Crea el servicio del Programador y lo conecta.</summary>
	/// <remarks>
	/// <c>Type.GetTypeFromProgID</c> devuelve <c>Type</c>, que no es <c>dynamic</c>:
	/// sobre la instancia, <c>Connect</c> y las demás llamadas COM se hacen por enlace dinámico.
	/// </remarks>
	public static dynamic Conectar()
	{
		// Passing true makes GetTypeFromProgID throw when the ProgID is not registered instead of
		// returning null, so the null-forgiving operator only quiets the compiler.
		dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true))!;
		// Connect with no arguments targets the local machine as the current user. GetFolder and
		// later calls fail until it has run.
		svc.Connect();
		return svc;
	}

	/// <summary>La carpeta por su ruta; una ruta vacía o <i>\</i> es la raíz.</summary>
	public static dynamic Carpeta(dynamic svc, string ruta)
	{
		// Trailing backslashes are dropped so "\A\" and "\A" open the same folder. A lone "\"
		// trims to empty.
		string r = ruta.TrimEnd('\\');
		// An empty result means the root: "", "\" and "\\" all become "\".
		return svc.GetFolder(r.Length == 0 ? "\\" : r);
	}

	/// <summary>La tarea por su ruta: <i>\</i> es la raíz, y el nombre va aparte.</summary>
	public static dynamic Obtener(string ruta, string nombre) =>
		Carpeta(Conectar(), ruta).GetTask(nombre);

	/// <summary>
	/// El "no existe" del Programador (tarea o carpeta): 0x80070002 y 0x80070003, que .NET entrega
	/// como <see cref="FileNotFoundException"/> y <see cref="DirectoryNotFoundException"/>.
	/// </summary>
	public static bool NoExiste(Exception e) =>
		e is FileNotFoundException or DirectoryNotFoundException ||
		e.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003);

	/// <summary>
	/// Reconoce los errores del Programador: además de <see cref="COMException"/>,
	/// <i>IOException</i>, <i>UnauthorizedAccessException</i> y el
	/// <see cref="Microsoft.CSharp.RuntimeBinder.RuntimeBinderException"/>
	/// de lo que no soporta su versión.
	/// </summary>
	public static bool EsErrorDeCom(Exception e) =>
		e is COMException or IOException or UnauthorizedAccessException or
		    Microsoft.CSharp.RuntimeBinder.RuntimeBinderException;
}
