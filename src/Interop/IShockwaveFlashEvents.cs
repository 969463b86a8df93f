/*
 * Declares the COM event interface of the Shockwave Flash ActiveX control; incoming IDispatch
 * event calls reach each method by its DispId, not by its name.
 */
using System.Runtime.InteropServices;

namespace Destiny.Launcher
{
    /// <summary>
    /// DispInterface событий ActiveX-контрола Shockwave Flash.
    /// </summary>
    [ComImport]
    [Guid("D27CDB6D-AE6D-11cf-96B8-444553540000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IShockwaveFlashEvents
    {
        /// <summary>
        /// -609 is the standard COM dispatch ID for ready-state changes.
        /// </summary>
        [DispId(-609)]        // OnReadyStateChange
        void OnReadyStateChange(int newState);

        [DispId(1958)]        // OnProgress
        void OnProgress(int percentDone);

        /// <summary>
        /// Both arguments arrive as BSTR strings.
        /// </summary>
        [DispId(150)]         // FSCommand
        void FSCommand([MarshalAs(UnmanagedType.BStr)] string command,
                       [MarshalAs(UnmanagedType.BStr)] string args);

        [DispId(197)]         // FlashCall
        void FlashCall([MarshalAs(UnmanagedType.BStr)] string request);
    }
}
