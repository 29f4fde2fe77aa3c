/*
 * Stores the two Registry.pol files and gpt.ini under one Group Policy folder on disk. Each policy
 * file lives at Carpeta\<scope>\Registry.pol, where scope must be Machine or User, and gpt.ini
 * sits directly in Carpeta. Reads return null when the file is absent, and copies return false.
 */
#pragma warning disable CS8618, CS0067, CA1416
using System;
using System.IO;
using System.Text;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Directivas;

public class DirectivasEnDisco : IDirectivas
{
    public string Carpeta { get; }

    public DirectivasEnDisco(string carpetaGroupPolicy)
    {
        Carpeta = carpetaGroupPolicy;
    }

    private string RutaPol(string ambito)
    {
        if (!(ambito == "Machine" || ambito == "User"))
        {
            throw new ArgumentException("Ámbito inválido: " + ambito);
        }
        return Path.Combine(Carpeta, ambito, "Registry.pol");
    }

    private string RutaGpt => Path.Combine(Carpeta, "gpt.ini");

    public byte[]? LeerPol(string ambito)
    {
        string ruta = RutaPol(ambito);
        if (!File.Exists(ruta)) return null;
        return File.ReadAllBytes(ruta);
    }

    public void EscribirPol(string ambito, byte[] bytes)
    {
        string ruta = RutaPol(ambito);
        // Creates the scope subfolder first, so a fresh folder can receive its first Registry.pol.
        Directory.CreateDirectory(Path.GetDirectoryName(ruta));
        // Writes to a sibling temp file and then moves it over the target, so a write that fails
        // partway leaves the previous Registry.pol in place.
        string tmp = ruta + ".bisturi.tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, ruta, overwrite: true);
    }

    public void BorrarPol(string ambito)
    {
        File.Delete(RutaPol(ambito));
    }

    public bool CopiarPol(string ambito, string destino)
    {
        string ruta = RutaPol(ambito);
        if (!File.Exists(ruta)) return false;
        File.Copy(ruta, destino, overwrite: true);
        return true;
    }

    public string? LeerGptIni()
    {
        if (!File.Exists(RutaGpt)) return null;
        return File.ReadAllText(RutaGpt);
    }

    public void EscribirGptIni(string texto)
    {
        Directory.CreateDirectory(Carpeta);
        File.WriteAllText(RutaGpt, texto, Encoding.ASCII);
    }

    public bool CopiarGptIni(string destino)
    {
        if (!File.Exists(RutaGpt)) return false;
        File.Copy(RutaGpt, destino, overwrite: true);
        return true;
    }

    /// <summary>
    /// Always false here; because it is virtual, a subclass can supply a real check.
    /// </summary>
    public virtual bool GpeditAbierto() => false;
}
