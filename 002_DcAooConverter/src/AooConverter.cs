/*
 * Exposes a COM class that converts an office file into PDF through the library converter. Save
 * first turns the caller's document type into a library Extension value, or, for Auto, derives it
 * from the file name's extension, then passes the input path, output path and that value to a
 * fresh library converter. Any failure is rethrown as a plain Exception whose message starts with
 * "DDCModule: ". The registration hooks add the AppID and DllSurrogate registry entries through
 * ComRegistrator when the assembly is registered, and remove them on unregistration.
 */
using Torlatix.OfficeDocuments.Converters;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DcAooConverter
{
    /// <summary>
    /// Док. тип
    /// </summary>
    [ComVisible(true)]
    [Guid(GlobalIdentifiers.ENUMID_AooDocumentType)]
    public enum TAooDocumentType
    {
        /// <summary>
        /// Auto leaves the choice to the file name's extension, through the single-argument
        /// toAooExtension overload.
        /// </summary>
        AOODT_Auto,         // unknown type
        AOODT_Document,     // documents (.doc, .docx, .odt)
        AOODT_Table,        // spreadsheets (.xls, .xlsx, .ods)
        AOODT_Presentation  // presentations (.ppt, .pptx, .odp)
    };

    /// <summary>
    /// Конвертер файлов Microsoft Office в формат PDF.
    /// </summary>
    [ComVisible(true)]
    [Guid(GlobalIdentifiers.CLSID_AooConverter)]
    [ClassInterface(ClassInterfaceType.None)]
    public class AooConverter : IAooConverter
    {
        /// <summary>
        /// Runs when the assembly is registered for COM, and passes an empty path, which becomes
        /// the DllSurrogate value in the class's AppID key.
        /// </summary>
        [ComRegisterFunction]
        public static void Register(Type t)
        {
            ComRegistrator.EnableDllSurrogate(t, "");
        }

        /// <summary>
        /// Reverses Register by removing the AppID value and key for this class.
        /// </summary>
        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            ComRegistrator.DisableDllSurrogate(t);
        }

        ~AooConverter()
        { 
        }

        /// <summary>
        /// Each call builds and disposes its own library converter, so no converter state carries
        /// over between calls.
        /// </summary>
        public void Save(string fileName, string output, TAooDocumentType type)
        {
            try
            {
                // The mapping sits inside the try, so its exceptions are wrapped with the same
                // prefix as conversion errors.
                var convertedType = toAooExtension(type, fileName);
                using (var converter = new Torlatix.OfficeDocuments.Converters.AooConverter())
                {
                    converter.ToPdf(fileName, output, convertedType);
                }
            }
            catch (Exception ex)
            {
                // An empty message falls back to the HResult, for example "DDCModule: Unknown
                // Error, code is -2147467259".
                if (ex.Message == "")
                    throw new Exception("DDCModule: Unknown Error, code is " + ex.HResult);
                throw new Exception("DDCModule: " + ex.Message);
            }
        }

        /// <summary>
        /// An explicit type always selects the ODF value, whatever the file's real extension: Table
        /// with "book.xls" gives Ods, not Xls. An integer outside the enum, which a COM caller can
        /// pass, reaches default and gives Txt.
        /// </summary>
        private static Torlatix.OfficeDocuments.Converters.Extension toAooExtension(TAooDocumentType type, string fileName)
        {
            switch (type)
            {
                case TAooDocumentType.AOODT_Auto:
                    return toAooExtension(fileName);
                case TAooDocumentType.AOODT_Document:
                    return Torlatix.OfficeDocuments.Converters.Extension.Odt;
                case TAooDocumentType.AOODT_Table:
                    return Torlatix.OfficeDocuments.Converters.Extension.Ods;
                case TAooDocumentType.AOODT_Presentation:
                    return Torlatix.OfficeDocuments.Converters.Extension.Odp;
                default:
                    return Torlatix.OfficeDocuments.Converters.Extension.Txt;
            }
        }

        /// <summary>
        /// Comparisons ignore case, so "Report.DOCX" gives Odt. The OOXML and ODF extensions map to
        /// the ODF values, while .doc, .xls and .ppt keep their own values. Each comparison matches
        /// the whole extension, so ".doc" never matches "a.docx".
        /// </summary>
        private static Torlatix.OfficeDocuments.Converters.Extension toAooExtension(string fileName)
        {
            var extention = Path.GetExtension(fileName);
            if (String.Compare(".docx", extention, StringComparison.CurrentCultureIgnoreCase) == 0) 
                return Torlatix.OfficeDocuments.Converters.Extension.Odt;
            if (String.Compare(".odt", extention, StringComparison.CurrentCultureIgnoreCase) == 0)
                return Torlatix.OfficeDocuments.Converters.Extension.Odt;
            if (String.Compare(".doc", extention, StringComparison.CurrentCultureIgnoreCase) == 0)
                return Torlatix.OfficeDocuments.Converters.Extension.Doc;
            if (String.Compare(".rtf", extention, StringComparison.CurrentCultureIgnoreCase) == 0)
                return Torlatix.OfficeDocuments.Converters.Extension.Rtf;
            if (String.Compare(".txt", extention, StringComparison.CurrentCultureIgnoreCase) == 0)
                return Torlatix.OfficeDocuments.Converters.Extension.Txt;
            if (String.Compare(".html", extention, StringComparison.CurrentCultureIgnoreCase) == 0)
                return Torlatix.OfficeDocuments.Converters.Extension.Html;
            if (String.Compare(".htm", extention, StringComparison.CurrentCultureIgnoreCase) == 0)
                return Torlatix.OfficeDocuments.Converters.Extension.Html;
            if (String.Compare(".xlsx", extention, StringComparison.CurrentCultureIgnoreCase) == 0) 
                return Torlatix.OfficeDocuments.Converters.Extension.Ods;
            if (String.Compare(".xls", extention, StringComparison.CurrentCultureIgnoreCase) == 0)
                return Torlatix.OfficeDocuments.Converters.Extension.Xls;
            if (String.Compare(".ods", extention, StringComparison.CurrentCultureIgnoreCase) == 0)
                return Torlatix.OfficeDocuments.Converters.Extension.Ods;
            if (String.Compare(".pptx", extention, StringComparison.CurrentCultureIgnoreCase) == 0)
                return Torlatix.OfficeDocuments.Converters.Extension.Odp;
            if (String.Compare(".ppt", extention, StringComparison.CurrentCultureIgnoreCase) == 0)
                return Torlatix.OfficeDocuments.Converters.Extension.Ppt;
            if (String.Compare(".odp", extention, StringComparison.CurrentCultureIgnoreCase) == 0)
                return Torlatix.OfficeDocuments.Converters.Extension.Odp;

            // Any other extension, or none, for example "scan.pdf" or "readme", is treated as Txt.
            return Torlatix.OfficeDocuments.Converters.Extension.Txt;
        }
    }
}
