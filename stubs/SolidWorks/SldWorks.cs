// Stand-in for SolidWorks and its interop (SolidWorks.Interop.sldworks), used where SolidWorks can't
// run. It is not SolidWorks: it holds only the types and members that the program calls, and its
// documents are small UTF-8 text files (see Doc.cs).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        bool Visible { get; set; }
        int LoadAddIn(string fileName);
        bool SetUserPreferenceIntegerValue(int userPreferenceValue, int value);
        ModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings);
        object ActivateDoc(string name);
        void CloseDoc(string name);
        void QuitDoc(string name);
        bool CloseAllDocuments(bool includeUnsaved);
        object NewPart();
        object NewAssembly();
        object GetExportFileData(int fileType);
    }

    [ComImport, Guid("5c66721d-7040-430e-88d5-846e96c65b38"), CoClass(typeof(SldWorksClass))]
    public interface SldWorks : ISldWorks
    {
    }

    public interface ModelDoc2
    {
        ModelDocExtension Extension { get; }
        SelectionMgr SelectionManager { get; }
        void Save();
        int Save2(bool silent);
        bool Save3(int options, ref int errors, ref int warnings);
        int SaveAs(string newName);
        int SaveAs3(string newName, int saveAsVersion, int options);
    }

    public interface ModelDocExtension
    {
        bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings);
        bool SelectByID2(string name, string type, double x, double y, double z, bool append, int mark, object callout, int selectOption);
        int RenameDocument(string newName);
        bool HasRenamedDocuments();
        bool Rebuild(int options);
        CustomPropertyManager get_CustomPropertyManager(string configuration);
    }

    public interface SelectionMgr
    {
        object GetSelectedObject6(int index, int mark);
    }

    public interface CustomPropertyManager
    {
        int Add3(string fieldName, int fieldType, string fieldValue, int overwriteExisting);
    }

    public delegate int RenamedDocumentNotifyHandler(ref object swObj);

    public delegate int RenameItemNotifyHandler(int entType, string oldName, string newName);

    public interface AssemblyDoc
    {
        event RenamedDocumentNotifyHandler RenamedDocumentNotify;
        event RenameItemNotifyHandler RenameItemNotify;
        object GetComponents(bool topLevelOnly);
        bool AddComponent(string compName, double x, double y, double z);
    }

    public interface DrawingDoc
    {
        object GetSheetNames();
        bool ActivateSheet(string name);
        object GetCurrentSheet();
    }

    public class SldWorksClass : SldWorks
    {
        internal readonly List<Doc> Open = new List<Doc>();
        private readonly List<string> addIns = new List<string>();
        private readonly Dictionary<int, int> preferences = new Dictionary<int, int>();
        private Doc active;

        /// <summary>
        /// In this stub, setting Visible only stores the flag and shows nothing, whereas SolidWorks
        /// shows or hides its main window.
        /// </summary>
        public bool Visible { get; set; }

        public int LoadAddIn(string fileName)
        {
            if (!File.Exists(fileName)) return 1;
            addIns.Add(fileName);
            return 0;
        }

        public bool SetUserPreferenceIntegerValue(int userPreferenceValue, int value)
        {
            // The preference is only recorded and never read back, so it changes nothing in this
            // stub; SolidWorks applies it to later operations.
            preferences[userPreferenceValue] = value;
            return true;
        }

        public ModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings)
        {
            string path = Path.GetFullPath(fileName);
            errors = File.Exists(path) && Doc.TypeOf(path) == type ? 0 : 1;
            return errors == 0 ? Load(path) : null;
        }

        /// <summary>The open document at that path, else the file loaded with its components.</summary>
        internal Doc Load(string path)
        {
            return Find(path) ?? new Doc(this, Doc.TypeOf(path), path);
        }

        internal Doc Find(string name)
        {
            string path = Path.GetFullPath(name);
            return Open.Find(d => d.FilePath == path);
        }

        public object ActivateDoc(string name)
        {
            return active = Find(name);
        }

        public void CloseDoc(string name)
        {
            Open.Remove(Find(name));
        }

        public void QuitDoc(string name)
        {
            CloseDoc(name);
        }

        public bool CloseAllDocuments(bool includeUnsaved)
        {
            // This stub forgets every open document whatever includeUnsaved is. SolidWorks, given
            // false, leaves documents with unsaved changes open.
            Open.Clear();
            return true;
        }

        public object NewPart()
        {
            return new Doc(this, (int)swDocumentTypes_e.swDocPART, null);
        }

        public object NewAssembly()
        {
            return new Doc(this, (int)swDocumentTypes_e.swDocASSEMBLY, null);
        }

        public object GetExportFileData(int fileType)
        {
            return fileType == (int)swExportDataFileType_e.swExportPdfData ? new ExportPdfData() : null;
        }
    }

    public class Sheet
    {
        internal string Name;
    }

    public class ExportPdfData
    {
        internal List<Sheet> Sheets;

        /// <summary>Takes the sheets to export, each bare or wrapped in a DispatchWrapper.</summary>
        public bool SetSheets(int which, object sheets)
        {
            Sheets = ((IEnumerable)sheets).Cast<object>().Select(s => (Sheet)(s is DispatchWrapper w ? w.WrappedObject : s)).ToList();
            return true;
        }
    }

    public class Component2
    {
        internal readonly Doc Parent;
        internal readonly Doc Doc;
        private string name;

        /// <summary>The n-th instance of the document in its parent assembly.</summary>
        internal Component2(Doc parent, Doc doc, int n)
        {
            Parent = parent;
            Doc = doc;
            name = Path.GetFileNameWithoutExtension(doc.FilePath) + "-" + n;
        }

        public string Name2
        {
            get { return name; }
            set
            {
                string oldName = name;
                name = value;
                Parent.RenamedItem(oldName, value);
            }
        }

        public string GetSelectByIDString()
        {
            return name + "@" + Path.GetFileNameWithoutExtension(Parent.FilePath);
        }

        public string GetPathName()
        {
            return Doc.FilePath;
        }
    }

    /// <summary>
    /// Handed to RenamedDocumentNotify when a document is renamed. Search looks in the renaming
    /// assembly's folder for document files, other than the open ones, that use the old file.
    /// </summary>
    public class RenamedDocumentReferences
    {
        internal readonly string OldPath;
        private readonly SldWorksClass app;
        private readonly string folder;
        private object[] found = new object[0];

        internal RenamedDocumentReferences(SldWorksClass app, string folder, string oldPath)
        {
            this.app = app;
            this.folder = folder;
            OldPath = oldPath;
        }

        public bool UpdateWhereUsedReferences { get; set; }

        public bool IncludeFileLocations { get; set; }

        public int CompletionAction { get; set; }

        public object GetSearchPath()
        {
            return new object[] { folder };
        }

        public void Search()
        {
            found = Directory.GetFiles(folder).Where(f => Doc.TypeOf(f) != 0 && app.Find(f) == null
                && File.ReadAllLines(f).Any(line => Doc.Names(f, line, OldPath))).ToArray<object>();
        }

        public object ReferencesArray()
        {
            return found;
        }
    }
}
