/*
 * Defines the sequential-layout structs CRYPT_KEY_PROV_INFO and CERT_NAME_BLOB for marshaling to
 * native crypto calls. Their strings are passed as UTF-16 pointers.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System;
using System.Runtime.InteropServices;



namespace TorroRia
{
    //The CRYPT_KEY_PROV_INFO structure:
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CRYPT_KEY_PROV_INFO
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszContainerName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszProvName;
        public uint dwProvType;
        public uint dwFlags;
        public uint cProvParam;
        public IntPtr rgProvParam;
        public uint dwKeySpec;
    }

    //The CERT_NAME_BLOB structure:
    public struct CERT_NAME_BLOB
    {
        /// <summary>
        /// Number of bytes in the buffer that pbData points to.
        /// </summary>
        public int cbData;
        public IntPtr pbData;
    }
}
