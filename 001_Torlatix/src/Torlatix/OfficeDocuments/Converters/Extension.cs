namespace Torlatix.OfficeDocuments.Converters
{
    /// <summary>
    /// Kind of the source document; it picks the PDF export filter. The mixed-case names are the
    /// same values as their upper-case ones.
    /// </summary>
    public enum Extension
    {
        DOC,
        DOCX,
        TXT,
        RTF,
        HTML,
        XLS,
        XLSX,
        PPT,
        PPTX,
        Odt,
        Ods,
        Odp,
        Doc = DOC,
        Txt = TXT,
        Rtf = RTF,
        Html = HTML,
        Xls = XLS,
        Ppt = PPT
    }
}
