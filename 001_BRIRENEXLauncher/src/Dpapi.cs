/*
 * Encrypts and decrypts byte arrays with Windows DPAPI under the current user's credentials, using
 * caller-supplied entropy that must be the same on both sides. Both public methods go through
 * Hacer, which pins the managed arrays, describes them as DATA_BLOBs, calls crypt32 with UI
 * forbidden, copies the native output into a new array and releases the native buffer with
 * LocalFree.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BRIRENEX.Launcher;

/// <summary>Cifrado con DPAPI para el usuario actual.</summary>
internal static class Dpapi
{
    /// <summary>DATA_BLOB de crypt32. El tamaño y los datos de salida los pone la propia DPAPI.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Tamano;
        public IntPtr Datos;
    }

    /// <summary>CRYPTPROTECT_UI_FORBIDDEN: sin interfaz.</summary>
    private const int SinInterfaz = 0x1;

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob entrada, string descripcion, ref Blob entropia, IntPtr reservado, IntPtr aviso, int opciones, out Blob salida);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob entrada, IntPtr descripcion, ref Blob entropia, IntPtr reservado, IntPtr aviso, int opciones, out Blob salida);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr p);

    /// <summary>Cifra con la entropía dada.</summary>
    public static byte[] Cifrar(byte[] datos, byte[] entropia) => Hacer(datos, entropia, true);

    /// <summary>Descifra lo que cifró Cifrar con la misma entropía.</summary>
    public static byte[] Descifrar(byte[] datos, byte[] entropia) => Hacer(datos, entropia, false);

    private static byte[] Hacer(byte[] datos, byte[] entropia, bool cifrar)
    {
        // Pinning stops the garbage collector from moving the arrays while crypt32 reads them
        // through the raw pointers placed in the blobs.
        var en = GCHandle.Alloc(datos, GCHandleType.Pinned);
        var at = GCHandle.Alloc(entropia, GCHandleType.Pinned);
        // Initialised before the try so the finally block can test Datos even when the call fails
        // or throws.
        Blob resultado = default;
        try
        {
            var entrada = new Blob { Tamano = datos.Length, Datos = en.AddrOfPinnedObject() };
            var aditivo = new Blob { Tamano = entropia.Length, Datos = at.AddrOfPinnedObject() };

            // Aviso nulo y SinInterfaz.
            bool bien = cifrar
                ? CryptProtectData(ref entrada, "BRIRENEX", ref aditivo, IntPtr.Zero, IntPtr.Zero, SinInterfaz, out resultado)
                : CryptUnprotectData(ref entrada, IntPtr.Zero, ref aditivo, IntPtr.Zero, IntPtr.Zero, SinInterfaz, out resultado);

            // SetLastError = true on the imports is what makes this error code available; a
            // decrypt with different entropy or under another user fails here.
            if (!bien) { throw new Win32Exception(Marshal.GetLastWin32Error()); }

            var salida = new byte[resultado.Tamano];
            // The copy must happen before the finally block frees the native buffer that Datos
            // points to.
            Marshal.Copy(resultado.Datos, salida, 0, resultado.Tamano);
            return salida;
        }
        finally
        {
            en.Free();
            at.Free();
            // DPAPI allocates the output buffer itself, so the caller has to return it with
            // LocalFree; a zero pointer means nothing was allocated.
            if (resultado.Datos != IntPtr.Zero) { LocalFree(resultado.Datos); }
        }
    }
}
