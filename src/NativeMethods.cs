/*
 * Declares MsiGetProductInfo from the Windows Installer library, which fills valueBuf within len
 * characters, alongside the Win32 success, no-more-items and more-data error codes.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Text;

    internal static class NativeMethods
    {
        internal const int ERROR_SUCCESS = 0;
        internal const int ERROR_NO_MORE_ITEMS = 259;
        internal const int ERROR_MORE_DATA = 234;

        [DllImport("msi", CharSet = CharSet.Auto)]
        internal static extern int MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf, ref int len);
    }
}
