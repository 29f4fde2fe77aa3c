/*
 * Immutable records for one startup entry, its timing figures and items Bisturi switched off, all
 * gathered by the report record.
 */
using System;
namespace Bisturi.Nucleo.Herramientas.Arranque;

public sealed record EntradaArranque(
    string Id,
    string Nombre,
    string NombreRegistro,
    string Comando,
    string Exe,
    string Editor,
    string Origen,
    string Hive,
    string Tipo,
    bool Prendido,
    DateTime? ApagadoEl,
    bool Existe,
    string Categoria,
    bool Cambiable);

public sealed record TiempoArranque(
    int UltimoMs,
    int PromedioMs,
    DateTime Fecha,
    int Cantidad);

public sealed record ApagadoPorBisturi(
    string Id,
    string Nombre,
    string Fecha);
