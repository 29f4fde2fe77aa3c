namespace Bisturi.Nucleo.Herramientas.Espacio;

/// <summary>
/// Una fila del listado de carpetas o extensiones, <b>ya explicada</b>.
/// </summary>
public sealed record FilaEspacio(
    string Nombre,
    string Ruta,
    long Bytes,
    NodoEspacio Nodo,
    bool Visible,
    bool Sueltos,
    string Clase,
    string Explica,
    string Accion);

/// <summary>Una fila de los archivos grandes: el archivo y si se puede tocar.</summary>
public sealed record FilaArchivoGrande(ArchivoGrande Archivo, bool Puede, string Explica);
