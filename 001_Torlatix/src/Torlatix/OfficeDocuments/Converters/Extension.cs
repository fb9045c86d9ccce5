namespace Torlatix.OfficeDocuments.Converters
{
    /// <summary>
    /// Kind of the source document; it picks the PDF export filter.
    /// </summary>
    public enum Extension
    {
        Doc,
        Docx,
        Txt,
        Rtf,
        Html,
        Xls,
        Xlsx,
        Ppt,
        Pptx,
        Odt,
        Ods,
        Odp
    }
}
