/*
 * Two option objects, one for exporting reports and one for importing them, each tied to a context
 * through ContextBase. The Caption attributes give the labels the user sees, and the initializers
 * give the starting choices.
 */
using Soneta.Business;
using Soneta.Tools;
using Soneta.Types;

namespace IxmeRa.KonwersjaRaportow
{
    public class DxReportExportCALVITIXParams : ContextBase
    {
        [Caption("Folder")]
        public string Path { get; set; } = "";
        [Caption("Eksportuj wzorce")]
        public bool ExportTemplates { get; set; } = true;
        [Caption("Eksportuj snippety")]
        public bool ExportSnippets { get; set; } = true;
        [Caption("Eksportuj podraporty standardowe")]
        public bool ExportStandardSubreports { get; set; }
        [Caption("Zgodność z DevExpress 23")]
        public bool DevExpress23Compliance { get; set; }

        public DxReportExportCALVITIXParams(Context context)
            : base(context)
        { }
    }

    public class DxReportImportCALVITIXParams : ContextBase
    {
        [Caption("Folder")]
        public string Path { get; set; } = "";
        [Caption("Importuj wzorce")]
        public bool ImportTemplates { get; set; } = true;
        [Caption("Importuj snippety")]
        public bool ImportSnippets { get; set; } = true;
        [Caption("Twórz nowe")]
        public bool CreateNew { get; set; } = true;
        [Caption("Zastępuj własne")]
        public bool ReplaceCustom { get; set; } = true;
        [Caption("Zastępuj standardowe")]
        public bool ReplaceStandard { get; set; }
        [Caption("Usuwaj własne")]
        public bool RemoveCustom { get; set; }

        /// <summary>
        /// Has no caption and no initializer, so it stays null until code sets it.
        /// </summary>
        public NamedStream ZipStream { get; set; }

        public DxReportImportCALVITIXParams(Context context)
            : base(context)
        { }
    }
}
