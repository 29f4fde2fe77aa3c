using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Bisturi.Windows;

/// <summary>
/// Si un archivo trae una firma Authenticode válida y emitida a Microsoft. La verifica
/// WinVerifyTrust (cualquier formato que Windows sepa firmar: exe, msi, msix…); el firmante se
/// toma de esa misma verificación, no del archivo otra vez.
/// </summary>
internal static class FirmaMicrosoft
{
    private static readonly Guid VerificacionGenerica = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static bool EsValida(string ruta)
    {
        if (!File.Exists(ruta)) return false;
        var archivo = new InfoArchivo { Tamano = (uint)Marshal.SizeOf<InfoArchivo>(), Ruta = ruta };
        IntPtr pArchivo = Marshal.AllocHGlobal(Marshal.SizeOf<InfoArchivo>());
        try
        {
            Marshal.StructureToPtr(archivo, pArchivo, false);
            // No UI, no revocation download (the chain is still checked), state kept to read the signer.
            var datos = new DatosConfianza
            {
                Tamano = (uint)Marshal.SizeOf<DatosConfianza>(), Interfaz = 2, Revocacion = 0, Eleccion = 1,
                Archivo = pArchivo, Accion = 1, Banderas = 0x1000,
            };
            var accion = VerificacionGenerica;
            bool firmada = WinVerifyTrust(new IntPtr(-1), ref accion, ref datos) == 0;
            try
            {
                return firmada && Firmante(datos.Estado) is { } cert && DeMicrosoft(cert);
            }
            finally
            {
                datos.Accion = 2; // cierra el estado
                WinVerifyTrust(new IntPtr(-1), ref accion, ref datos);
            }
        }
        finally
        {
            Marshal.DestroyStructure<InfoArchivo>(pArchivo);
            Marshal.FreeHGlobal(pArchivo);
        }
    }

    /// <summary>El certificado del primer firmante, desde los datos del proveedor de la verificación.</summary>
    private static X509Certificate2? Firmante(IntPtr estado)
    {
        IntPtr prov = WTHelperProvDataFromStateData(estado);
        if (prov == IntPtr.Zero) return null;
        IntPtr firmante = WTHelperGetProvSignerFromChain(prov, 0, false, 0);
        if (firmante == IntPtr.Zero) return null;
        IntPtr cert = WTHelperGetProvCertFromChain(firmante, 0);
        if (cert == IntPtr.Zero) return null;
        // CRYPT_PROVIDER_CERT: { DWORD cbStruct; PCCERT_CONTEXT pCert; ... }, the pointer aligned after the DWORD.
        IntPtr contexto = Marshal.ReadIntPtr(cert, IntPtr.Size);
        return contexto == IntPtr.Zero ? null : new X509Certificate2(contexto);
    }

    /// <summary>La organización del firmante es Microsoft Corporation.</summary>
    private static bool DeMicrosoft(X509Certificate2 cert)
    {
        using (cert)
            return cert.SubjectName.EnumerateRelativeDistinguishedNames()
                .Any(n => !n.HasMultipleElements && n.GetSingleElementType().Value == "2.5.4.10"
                          && n.GetSingleElementValue() == "Microsoft Corporation");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InfoArchivo { public uint Tamano; public string Ruta; public IntPtr Handle; public IntPtr Sujeto; }

    [StructLayout(LayoutKind.Sequential)]
    private struct DatosConfianza
    {
        public uint Tamano; public IntPtr Politica; public IntPtr Sip; public uint Interfaz; public uint Revocacion;
        public uint Eleccion; public IntPtr Archivo; public uint Accion; public IntPtr Estado; public IntPtr Url;
        public uint Banderas; public uint Contexto; public IntPtr Ajustes;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr ventana, ref Guid accion, ref DatosConfianza datos);

    [DllImport("wintrust.dll")]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr estado);

    [DllImport("wintrust.dll")]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr prov, uint firmante, [MarshalAs(UnmanagedType.Bool)] bool contrafirmante, uint indice);

    [DllImport("wintrust.dll")]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr firmante, uint indice);
}
