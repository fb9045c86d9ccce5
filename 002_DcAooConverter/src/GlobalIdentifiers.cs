/*
 * Holds the GUID strings for the COM attributes on the type library, interface, class and enum,
 * which form their identity in the registry.
 */
namespace DcAooConverter
{
    /// <summary>
    /// Changing a value changes the identity that COM clients already registered against.
    /// </summary>
    static class GlobalIdentifiers
    {
        // Typelib library GUID 
        internal const string LIBID_DcAooConverter = "FE12E384-661F-4997-99B2-47F372F4FEAA";

        // interface GUID
        internal const string IID_IAooConverter = "FE129364-5C7C-41E5-91F7-BE3389C74A75";

        // coclass GUID
        internal const string CLSID_AooConverter = "FE1216B5-C452-4AD1-8EEE-E21E30E6F84B";

        // enum GUID
        internal const string ENUMID_AooDocumentType = "FE12963B-1D4F-47F0-88EF-B5C3307C6194";
    }
}
