/*
 * Declares a COM interface for a real-time data server, so managed code can call or implement it
 * through dispatch IDs 10 to 15.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Guid must not change, because ComImport and TypeIdentifier tie this declaration to the
    /// existing COM interface by that identifier.
    /// </summary>
    [Guid("EC0E6191-DB51-11D3-8F3E-00C04F3651B8"), TypeIdentifier, ComImport]
    public interface IRtdServer
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
        int ServerStart([MarshalAs(UnmanagedType.Interface), In] IRTDUpdateEvent CallbackObject);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(11)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ConnectData([In] int TopicID, [In] ref Array Strings, [Out, In] ref bool GetNewValues);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(12)]
        Array RefreshData([Out, In] ref int TopicCount);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(13)]
        void DisconnectData([In] int TopicID);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(14)]
        int Heartbeat();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(15)]
        void ServerTerminate();
    }
}
