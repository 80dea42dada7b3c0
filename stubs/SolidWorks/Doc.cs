// Stand-in for SolidWorks and its interop, used where SolidWorks can't run: one document, serving as
// ModelDoc2, its Extension, SelectionManager and CustomPropertyManager, AssemblyDoc and DrawingDoc.
// A document is a UTF-8 text file, one entry a line: "component <path>" is one instance of a
// component of an assembly (relative to the assembly's folder), "sheet <name>" a sheet of a drawing,
// "property <name>=<value>" a custom property; every other line is the model's content.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    internal class Doc : ModelDoc2, ModelDocExtension, SelectionMgr, CustomPropertyManager, AssemblyDoc, DrawingDoc
    {
        private const string ComponentEntry = "component ";
        private readonly SldWorksClass app;
        private readonly int docType;
        private readonly List<string> lines = new List<string>();
        // One for each component line, in order.
        private readonly List<Component2> components = new List<Component2>();
        private object selected;
        private Sheet currentSheet;
        internal string FilePath;
        // A rename that waits for this document's save.
        internal RenamedDocumentReferences Renamed;

        public event RenamedDocumentNotifyHandler RenamedDocumentNotify;

        public event RenameItemNotifyHandler RenameItemNotify;

        /// <summary>Opens the file at path, or a new untitled document where path is null.</summary>
        internal Doc(SldWorksClass app, int docType, string path)
        {
            this.app = app;
            this.docType = docType;
            FilePath = path;
            app.Open.Add(this);
            if (path == null) return;
            lines.AddRange(File.ReadAllLines(path));
            foreach (string component in Entries(ComponentEntry))
            {
                Add(app.Load(Resolve(path, component)));
            }
        }

        internal static int TypeOf(string path)
        {
            switch (Path.GetExtension(path).ToUpperInvariant())
            {
                case ".SLDPRT": return (int)swDocumentTypes_e.swDocPART;
                case ".SLDASM": return (int)swDocumentTypes_e.swDocASSEMBLY;
                case ".SLDDRW": return (int)swDocumentTypes_e.swDocDRAWING;
                default: return 0;
            }
        }

        private static string Resolve(string file, string relative)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), relative));
        }

        /// <summary>Whether the line of file is a component line that uses path.</summary>
        internal static bool Names(string file, string line, string path)
        {
            return line.StartsWith(ComponentEntry) && Resolve(file, line.Substring(ComponentEntry.Length)) == path;
        }

        /// <summary>The component line by which file uses path: relative where path lies under file's folder.</summary>
        private static string ComponentLine(string file, string path)
        {
            string folder = Path.GetDirectoryName(file) + Path.DirectorySeparatorChar;
            return ComponentEntry + (path.StartsWith(folder) ? path.Substring(folder.Length) : path);
        }

        private IEnumerable<string> Entries(string kind)
        {
            return lines.Where(l => l.StartsWith(kind)).Select(l => l.Substring(kind.Length));
        }

        /// <summary>The content lines of this document and of its components at every level.</summary>
        private IEnumerable<string> Content()
        {
            return lines.Where(l => !new[] { ComponentEntry, "sheet ", "property " }.Any(l.StartsWith))
                .Concat(components.SelectMany(c => c.Doc.Content()));
        }

        private IEnumerable<Component2> All()
        {
            return components.SelectMany(c => new[] { c }.Concat(c.Doc.All()));
        }

        private void Add(Doc doc)
        {
            components.Add(new Component2(this, doc, components.Count(c => c.Doc == doc) + 1));
        }

        internal void RenamedItem(string oldName, string newName)
        {
            // 0: the stand-in's own entity type of a component.
            RenameItemNotify?.Invoke(0, oldName, newName);
        }

        /// <summary>Writes the document to its path; a pending rename removes the old file and updates the files that use it.</summary>
        private void Write()
        {
            int k = 0;
            File.WriteAllLines(FilePath, lines.Select(l => l.StartsWith(ComponentEntry) ? ComponentLine(FilePath, components[k++].Doc.FilePath) : l).ToList());
            if (Renamed == null) return;
            File.Delete(Renamed.OldPath);
            if (Renamed.UpdateWhereUsedReferences)
            {
                foreach (string file in (object[])Renamed.ReferencesArray())
                {
                    File.WriteAllLines(file, File.ReadAllLines(file).Select(l => Names(file, l, Renamed.OldPath) ? ComponentLine(file, FilePath) : l));
                }
            }
            Renamed = null;
        }

        /// <summary>
        /// By the target's extension: the document's own kind saves it there, STEP exports it, an
        /// assembly to a part writes its content as one part, a PDF exports the sheets of pdf.
        /// Answers 0, or 1 for any other extension, writing nothing.
        /// </summary>
        private int SaveTo(string target, ExportPdfData pdf)
        {
            target = Path.GetFullPath(target);
            string extension = Path.GetExtension(target).ToUpperInvariant();
            if (TypeOf(target) == docType)
            {
                FilePath = target;
                Write();
            }
            else if (extension == ".STEP")
            {
                File.WriteAllText(target, Step());
            }
            else if (extension == ".SLDPRT" && docType == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                File.WriteAllLines(target, Content());
            }
            else if (extension == ".PDF" && pdf != null)
            {
                File.WriteAllBytes(target, Pdf(pdf.Sheets));
            }
            else
            {
                return 1;
            }
            return 0;
        }

        private static string Quote(string text)
        {
            return text.Replace("\\", "\\\\").Replace("'", "''");
        }

        private string Step()
        {
            var step = new StringBuilder("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((''),'2;1');\n");
            step.AppendFormat("FILE_NAME('{0}','',(''),(''),'','','');\nFILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\nDATA;\n", Quote(FilePath));
            int n = 0;
            foreach (string line in Content())
            {
                step.AppendFormat("#{0}=DESCRIPTIVE_REPRESENTATION_ITEM('','{1}');\n", ++n, Quote(line));
            }
            return step.Append("ENDSEC;\nEND-ISO-10303-21;\n").ToString();
        }

        /// <summary>A PDF with one page for each sheet, showing its name.</summary>
        private static byte[] Pdf(List<Sheet> sheets)
        {
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Concat(sheets.Select((s, i) => (4 + 2 * i) + " 0 R ")) + "] /Count " + sheets.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            foreach (Sheet sheet in sheets)
            {
                string text = "BT /F1 24 Tf 72 500 Td (" + sheet.Name.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj ET";
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
                objects.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            // Latin-1: one byte a character, so the offsets above are byte offsets.
            return Encoding.GetEncoding(28591).GetBytes(pdf.ToString());
        }

        public ModelDocExtension Extension => this;

        public SelectionMgr SelectionManager => this;

        public void Save()
        {
            Write();
        }

        public int Save2(bool silent)
        {
            Write();
            return 0;
        }

        /// <summary>With swSaveAsOptions_SaveReferenced, also writes every document it uses.</summary>
        public bool Save3(int options, ref int errors, ref int warnings)
        {
            Write();
            if ((options & (int)swSaveAsOptions_e.swSaveAsOptions_SaveReferenced) != 0)
            {
                foreach (Doc doc in All().Select(c => c.Doc).Distinct())
                {
                    doc.Write();
                }
            }
            return true;
        }

        public int SaveAs(string newName)
        {
            return SaveTo(newName, null);
        }

        public int SaveAs3(string newName, int saveAsVersion, int options)
        {
            return SaveTo(newName, null);
        }

        public bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings)
        {
            errors = SaveTo(name, exportData as ExportPdfData);
            return errors == 0;
        }

        /// <summary>Selects the component with that ID, at any level.</summary>
        public bool SelectByID2(string name, string type, double x, double y, double z, bool append, int mark, object callout, int selectOption)
        {
            selected = All().FirstOrDefault(c => c.GetSelectByIDString() == name);
            return selected != null;
        }

        public object GetSelectedObject6(int index, int mark)
        {
            return selected;
        }

        /// <summary>Renames the selected component's document in its own folder, keeping its extension; the files change at its save.</summary>
        public int RenameDocument(string newName)
        {
            Doc doc = ((Component2)selected).Doc;
            var references = new RenamedDocumentReferences(app, Path.GetDirectoryName(FilePath), doc.FilePath);
            doc.FilePath = Path.Combine(Path.GetDirectoryName(doc.FilePath), newName + Path.GetExtension(doc.FilePath));
            doc.Renamed = references;
            object swObj = references;
            RenamedDocumentNotify?.Invoke(ref swObj);
            return 0;
        }

        public bool HasRenamedDocuments()
        {
            return app.Open.Any(d => d.Renamed != null);
        }

        public bool Rebuild(int options)
        {
            return true;
        }

        public CustomPropertyManager get_CustomPropertyManager(string configuration)
        {
            return this;
        }

        /// <summary>Adds the property, or replaces its value; the next save writes it.</summary>
        public int Add3(string fieldName, int fieldType, string fieldValue, int overwriteExisting)
        {
            string line = "property " + fieldName + "=" + fieldValue;
            int i = lines.FindIndex(l => l.StartsWith("property " + fieldName + "="));
            if (i < 0) lines.Add(line);
            else lines[i] = line;
            return 0;
        }

        public object GetComponents(bool topLevelOnly)
        {
            object[] found = (topLevelOnly ? components : All()).ToArray<object>();
            return found.Length == 0 ? null : found;
        }

        /// <summary>Adds a component for the open document whose path is compName.</summary>
        public bool AddComponent(string compName, double x, double y, double z)
        {
            Doc doc = app.Find(compName);
            if (doc == null) return false;
            lines.Add(ComponentEntry);
            Add(doc);
            return true;
        }

        public object GetSheetNames()
        {
            return Entries("sheet ").ToArray();
        }

        public bool ActivateSheet(string name)
        {
            if (!Entries("sheet ").Contains(name)) return false;
            currentSheet = new Sheet { Name = name };
            return true;
        }

        public object GetCurrentSheet()
        {
            return currentSheet;
        }
    }
}
