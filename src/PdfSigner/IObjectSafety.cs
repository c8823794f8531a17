/*
 * Declares the COM object-safety interface by its IID so that an ActiveX host can query it. As an
 * IUnknown-based ComImport interface, its methods map to COM slots by declaration order.
 */
using System;
using System.Runtime.InteropServices;

namespace Com.Dalbero.Ca.Esign.PdfSigner
{
    /// <summary>
    /// 瀏覽器詢問ActiveX控件是否可安全執行腳本和初始化的接口
    /// </summary>
    [ComImport]
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        void GetInterfacceSafyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions);

        void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions);
    }
}
