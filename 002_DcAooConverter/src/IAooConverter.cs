using System;
using System.Runtime.InteropServices;

namespace DcAooConverter
{
    // Dual Interfaces.
    // You can use Dual, DispInterface, or unmanaged Interface types.
    // * Dual interfaces give you the best performance, and support
    // the exchange of rich types such as subclasses and structs with methods.
    // Beware: Do not change an interface once it has been shipped. 
    // If the interface needs changes, add a new interface.  
    [ComVisible(true)]
    [Guid(GlobalIdentifiers.IID_IAooConverter)]
    public interface IAooConverter
    {
        /// <summary>
        /// Late-bound (IDispatch) callers reach Save through this DISPID, so it must stay fixed.
        /// </summary>
        [DispId(1)]
        void Save(string fileName, string output, TAooDocumentType type);
    };
}
