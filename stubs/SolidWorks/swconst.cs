// Stand-in for SolidWorks and its interop (the constants of SolidWorks.Interop.swconst), used where
// SolidWorks can't run. Only the members that the program uses; the values are the stand-in's own.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }

    public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1 }

    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1, swSaveAsOptions_SaveReferenced = 2 }

    public enum swExportDataFileType_e { swExportPdfData = 1 }

    public enum swExportDataSheetsToExport_e { swExportData_ExportSpecifiedSheets = 1 }

    public enum swRebuildOptions_e { swRebuildAll = 1 }

    public enum swCustomInfoType_e { swCustomInfoText = 1 }

    public enum swCustomPropertyAddOption_e { swCustomPropertyReplaceValue = 1 }
}
