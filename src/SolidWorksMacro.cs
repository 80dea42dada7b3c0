/*
 * Opens an assembly silently, walks its components and renames each referenced file whose name
 * with extension is a key in the map to the mapped value, then rebuilds, saves the assembly with
 * its references and closes every document. renameFiles sets assy by casting the opened document,
 * and AttachSWEvents needs that before it subscribes. The rename-notify handler makes each rename
 * update where-used references and search file locations. A set of paths already handled makes a
 * file shared by several components get renamed only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Microsoft.CSharp.RuntimeBinder;
public partial class SolidWorksMacro
{
    /// <summary>
    /// Set by renameFiles before AttachEventHandlers runs; AttachSWEvents subscribes to it and
    /// needs it non-null.
    /// </summary>
    public AssemblyDoc assy;
    public SldWorks swApp;

    /// <summary>
    /// Keys are file names with extension, as Path.GetFileName gives them; for example the pair
    /// bolt.SLDPRT=bolt2 renames every component whose file is ...\bolt.SLDPRT to bolt2.
    /// </summary>
    public void renameFiles(string path, ISldWorks swApp, Dictionary<string, string> attributes)
    {
        ModelDoc2 swModel = null;
        ModelDocExtension swModelDocExt = null;
        Component2 swComp = null;
        int errors = 0, warnings = 0;

        // 打开文档
        swModel = swApp.OpenDoc6(path, (int)swDocumentTypes_e.swDocASSEMBLY, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
        assy = (AssemblyDoc)swModel;
        AttachEventHandlers(); // 连接事件处理器
        swModelDocExt = swModel.Extension;

        //遍历组件
        AssemblyDoc assemblyDoc = (AssemblyDoc)swModel;
        // false asks for components at every level, not only top-level ones.
        object[] objs = (object[])assemblyDoc.GetComponents(false);

        HashSet<string> oldPathsSet = new HashSet<string>();

        if (objs != null)
        {
            foreach (Component2 obj in objs)
            {
                // RenameDocument acts on the current selection, so each component is selected
                // alone (Append is false) before it can be renamed.
                bool isSelected = swModelDocExt.SelectByID2(obj.GetSelectByIDString(), "COMPONENT", 0, 0, 0, false, 0, null, 0);

                if (isSelected)
                {
                    swComp = (Component2)swModel.SelectionManager.GetSelectedObject6(1, -1);
                    if (swComp != null)
                    {
                        string oldPath = swComp.GetPathName();
                        if (!string.IsNullOrEmpty(oldPath))
                        {
                            // Add returns false for a path seen before, so further instances of
                            // the same file are skipped and only a message is printed.
                            if (oldPathsSet.Add(oldPath))
                            {
                                string newName;
                                // A missing key leaves newName null, which skips the rename for
                                // this component.
                                attributes.TryGetValue(Path.GetFileName(swComp.GetPathName()), out newName);

                                if (!string.IsNullOrEmpty(newName))
                                {
                                    //重写文件属性名

                                    swModelDocExt.RenameDocument(newName);
                                    swComp.Name2 = newName;

                                    swModel.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
                                    swModelDocExt.HasRenamedDocuments();
                                    // The renamed path is recorded too, so a later component that
                                    // already points at the new file is not renamed again.
                                    oldPathsSet.Add(swComp.GetPathName());
                                }


                            }
                            else
                            {
                                Console.WriteLine("已经改名");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("未能获取选中的组件。");
                    }
                }
                else
                {
                    Console.WriteLine("未能选择指定的组件。");
                }
            }
        }
        else
        {
            Console.WriteLine("未找到任何组件");
        }
        swModelDocExt.Rebuild((int)swRebuildOptions_e.swRebuildAll);
        oldPathsSet.Clear();
        // SaveReferenced makes the save write the referenced files as well as the assembly.
        swModel.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent | (int)swSaveAsOptions_e.swSaveAsOptions_SaveReferenced, ref errors, ref warnings);
        swApp.CloseAllDocuments(true);


    }

    public void AttachEventHandlers()
    {
        AttachSWEvents();
    }

    /// <summary>
    /// Subscribes the rename handlers below to the events of the assembly in assy.
    /// </summary>
    public void AttachSWEvents()
    {
        assy.RenamedDocumentNotify += assy_RenamedDocumentNotify;
        assy.RenameItemNotify += assy_RenameItemNotify;
    }

    /// <summary>
    /// Accepts every item rename without acting on it.
    /// </summary>
    public int assy_RenameItemNotify(int entType, string oldName, string newName)
    {
        return 0;
    }

    /// <summary>
    /// Casts the event object to its rename references, turns on where-used updates and
    /// file-location search, runs Search with those settings, then sets the completion action.
    /// Returns 0.
    /// </summary>
    public int assy_RenamedDocumentNotify(ref object swObj)
    {
        RenamedDocumentReferences renamedDocRef = null;
        int i = 0;
        int nCount = 0;

        renamedDocRef = (RenamedDocumentReferences)swObj;
        renamedDocRef.UpdateWhereUsedReferences = true;
        renamedDocRef.IncludeFileLocations = true;

        nCount = ((object[])renamedDocRef.GetSearchPath()).Length - 1;

        for (i = 0; i <= nCount; i++)
        {
        }

        renamedDocRef.Search();

        nCount = ((object[])renamedDocRef.ReferencesArray()).Length - 1;
        for (i = 0; i <= nCount; i++)
        {
        }

        // 设置文档重命名后的行为
        renamedDocRef.CompletionAction = 1;

        return 0;
    }


}
