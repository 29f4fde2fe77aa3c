namespace Bisturi.Nucleo.Sistema;

/// <summary>Resultado de leer la Papelera de reciclaje.</summary>
public sealed record LecturaPapelera(bool Ok, long Bytes, int Archivos);
