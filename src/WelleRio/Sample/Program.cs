/*
 * Command-line front end that drives SolidWorks. Main connects first, then dispatches on args[0].
 * With -updateattr it writes name=value pairs as custom properties into one file. With -rename it
 * renames an assembly's referenced files and then the assembly file itself. With -pdf, -ostep,
 * -step or -part it handles each later path in turn, and each converter writes its output beside
 * the input with only the extension changed. StartSwApp and GetSwAppFromProcess find an instance
 * by process id through the COM running object table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using SolidWorks.Interop.swconst;

namespace WelleRio.Sample
{
	partial class Program
	{
		/// <summary>
		/// Gives the bind context that GetSwAppFromProcess uses to reach the running object table.
		/// </summary>
		[DllImport("ole32.dll")]
		private static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);

		/// <summary>
		/// Prefers an already running instance, otherwise starts a new one by class ID, and otherwise
		/// creates the interop's coclass with new SldWorks() (where there is no COM, the stand-in).
		/// Returns null only if all three fail. Failures while loading the add-in are swallowed, so
		/// the instance is still returned.
		/// </summary>
		private static SldWorks ConnectToSW()
		{
			SldWorks swApp = null;
			try
			{
				swApp = (SldWorks)Marshal.GetActiveObject("SldWorks.Application");
			}
			catch (Exception)
			{
				try
				{
					swApp = (SldWorks)Activator.CreateInstance(Marshal.GetTypeFromCLSID(Guid.Parse("0A5BC87B-FDBF-4A0B-BC8A-DE1271220E81")));
				}
				catch (Exception)
				{
					try
					{
						swApp = new SldWorks();
					}
					catch (Exception)
					{
						return null;
					}
				}

			}
			try
			{
				string addinPath = @"C:\Program Files\BraneNix-DesignFusion\lib\SolidWorks_ADDIN\PLMDesignFusion.dll";
				try
				{
					swApp.LoadAddIn(addinPath);
				}
				catch (Exception)
				{
					throw;
				}

			}
			catch (Exception)
			{
				
			}
		

			
			return swApp;
		}

		/// <summary>
		/// Uses only swApp: it shows the window and creates a new empty assembly, so each -part
		/// path adds one more assembly.
		/// </summary>
		private static int openPart(string partPath, ISldWorks swApp)
		{
			swApp.Visible = true;

			swApp.NewAssembly();

			return 1;
		}

		/// <summary>
		/// The assembly file is moved on disk only after the macro has renamed its components and
		/// closed all documents. For example, C:\a\top.SLDASM with pair top.SLDASM=new becomes
		/// C:\a\new.SLDASM.
		/// </summary>
		private static void renameFiles(string path, ISldWorks swApp,Dictionary<string,string> attributes)
		{
			SolidWorksMacro macro = new SolidWorksMacro();
			macro.renameFiles(path,swApp,attributes);
			string name;
			attributes.TryGetValue(Path.GetFileName(path), out name);
			if (!string.IsNullOrEmpty(name))
			{
				string newFileName = string.Format("{0}{1}",name,Path.GetExtension(path));
				string newPath = Path.Combine(Path.GetDirectoryName(path), newFileName );



				// 执行重命名
				try
				{
					File.Move(path, newPath);
					Console.WriteLine(string.Format("文件父级已成功重命名为: {0}", newFileName));
				}
				catch (Exception ex)
				{
					// File.Move failures, such as an existing target, are caught and printed, and
					// Main still goes on to print success.
					Console.WriteLine(string.Format("重命名文件时出错: {0}", ex.Message));
				}
			}
		}

		/// <summary>
		/// Opens a part, assembly or drawing by its extension and saves it as STEP; for example
		/// C:\m\p.SLDPRT gives C:\m\p.STEP.
		/// </summary>
		private static int transformSmallStep(string transfermPath, ISldWorks swApp)
		{
			string outFilePath = null;
			int errors = 0;
			int warnings = 0;
			int docType = GetDocType(transfermPath);
			ModelDoc2 swPartDoc = swApp.OpenDoc6(transfermPath, docType, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
			swApp.ActivateDoc(transfermPath);

			outFilePath = Path.ChangeExtension(transfermPath, ".STEP");
			swPartDoc.SaveAs3(outFilePath, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Silent);

			swApp.CloseDoc(transfermPath);
			// The true argument closes documents even when they hold unsaved changes.
			swApp.CloseAllDocuments(true);
			return 1;
		}

		/// <summary>
		/// The document type of a part, assembly or drawing path, by its extension.
		/// </summary>
		private static int GetDocType(string path)
		{
			int docType = default;
			// ToLower makes the match case-insensitive, so ".SLDPRT" also matches. Any other
			// extension throws, and no caller catches it, so the run ends.
			switch (Path.GetExtension(path).ToLower())
			{
				case ".sldprt":
					docType = (int)swDocumentTypes_e.swDocPART;
					break;
				case ".sldasm":
					docType = (int)swDocumentTypes_e.swDocASSEMBLY;
					break;
				case ".slddrw":
					docType = (int)swDocumentTypes_e.swDocDRAWING;
					break;
				default:
					throw new ArgumentException("Unsupported file type");
			}
			return docType;
		}

		/// <summary>
		/// Opens the document silently, writes each pair as a file-level custom property, replacing
		/// a value that is there, then saves the document silently and closes it. The type comes
		/// from the extension, as for transformSmallStep.
		/// </summary>
		private static void WriteAttr(string path, Dictionary<string, string> attributes, ISldWorks swApp)
		{
			int errors = 0;
			int warnings = 0;
			ModelDoc2 swModelDoc = swApp.OpenDoc6(path, GetDocType(path), (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
			foreach (var attribute in attributes)
			{
				BomCreator.AddCustomProperty(swModelDoc, attribute.Key, attribute.Value);
			}
			swModelDoc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
			swApp.CloseDoc(path);
		}

		/// <summary>
		/// Works in two passes: the assembly is saved as a part beside it, then that part is opened
		/// and saved as STEP. For example C:\m\box.SLDASM becomes C:\m\box.SLDPRT and then
		/// C:\m\box.STEP.
		/// </summary>
		private static int transformStep(string transfermPath, ISldWorks swApp)
		{
			string outSldprt = null;
			string outFilePath = null;
			int errors = 0;
			int warnings = 0;
			//打开装配转换钣金
			outSldprt = Path.ChangeExtension(transfermPath, ".SLDPRT");
			ModelDoc2 swModelDoc = swApp.OpenDoc6(transfermPath, (int)swDocumentTypes_e.swDocASSEMBLY, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
			swApp.SetUserPreferenceIntegerValue(201, 3);
			swApp.ActivateDoc(transfermPath);
			swModelDoc.SaveAs3(outSldprt, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Silent);
			swModelDoc.Save2(true);
			// The assembly is closed before the part made from it is opened.
			swApp.CloseDoc(transfermPath);
			//打开钣金转换step
			ModelDoc2 swPartDoc = swApp.OpenDoc6(outSldprt, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
			swApp.ActivateDoc(outSldprt);
			outFilePath = Path.ChangeExtension(transfermPath, ".STEP");
			swPartDoc.SaveAs3(outFilePath, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Silent);

			swApp.CloseDoc(outSldprt);
			swApp.CloseAllDocuments(true);
			return 1;
		}

		/// <summary>
		/// Exports every sheet of a drawing to a PDF beside it, for example C:\d\x.SLDDRW to
		/// C:\d\x.pdf, with the application hidden.
		/// </summary>
		private static int transformPdf(string transfermPath, ISldWorks swApp)
		{
			ExportPdfData swExportPdfData = default;
			ModelDocExtension swModelDocExt = default;
			DrawingDoc swDraw = default;
			Sheet swSheet = default;

			string outFilePath = null;
			int errors = 0;
			int warnings = 0;
			string[] sheetNames = null;

			outFilePath = Path.ChangeExtension(transfermPath, ".pdf");
			swApp.Visible = false;
			ModelDoc2 swModeldoc = swApp.OpenDoc6(transfermPath, (int)swDocumentTypes_e.swDocDRAWING, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
			swModeldoc.Save();
			swModelDocExt = swModeldoc.Extension;
			swExportPdfData = (ExportPdfData)swApp.GetExportFileData((int)swExportDataFileType_e.swExportPdfData);//获得导出文档数据

			swDraw = (DrawingDoc)swModeldoc;

			sheetNames = (string[])swDraw.GetSheetNames();
			int sheetCount = sheetNames.Length;
			int i = 0;
			object[] SheetArray = new object[sheetCount];
			// The sheets are wrapped so the array crosses to COM as IDispatch objects, the form
			// SetSheets takes.
			DispatchWrapper[] sheetDispatch = new DispatchWrapper[sheetCount];

			for (i = 0; i < sheetCount; i++)
			{
				// GetCurrentSheet returns only the active sheet, so each sheet is activated in
				// turn; the last one stays active.
				swDraw.ActivateSheet(sheetNames[i]);
				swSheet = (Sheet)swDraw.GetCurrentSheet();
				SheetArray[i] = swSheet;
				sheetDispatch[i] = new DispatchWrapper(SheetArray[i]);
			}

			// Every sheet is listed, so specifying the sheets still exports all of them.
			swExportPdfData.SetSheets((int)swExportDataSheetsToExport_e.swExportData_ExportSpecifiedSheets, sheetDispatch);

			swModelDocExt.SaveAs(outFilePath, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, swExportPdfData, ref errors, ref warnings);
			swApp.QuitDoc(transfermPath);
			return 1;
		}

		static void Main(string[] args)
		{
			// The connection is made before the arguments are checked, so SolidWorks starts even
			// when only the usage text is printed.
			ISldWorks swApp = ConnectToSW();
			if (args.Length < 2)
			{
				Console.WriteLine("请提供转换类型参数 (-pdf 或 -ostep 或 -part 或 -rename 或 -updateattr 或 update) 和至少一个文件路径。");
				return;
			}

			string conversionType = args[0];

			if (conversionType == "-updateattr")
			{
				if (args.Length < 3)
				{
					Console.WriteLine("请提供至少一个属性名和值对，例如: -updateattr 版本=C 状态=已发布" );
					return;
				}

				string path = args[1];
				Dictionary<string, string> attributes = new Dictionary<string, string>();
				for (int i = 2; i < args.Length; i++)
				{
					// Each pair must split into exactly two parts; "a" or "a=b=c" ends the run
					// before anything is written. A repeated name makes Dictionary.Add throw.
					string[] parts = args[i].Split('=');
					if (parts.Length == 2)
					{
						attributes.Add(parts[0], parts[1]);
					}
					else
					{
						Console.WriteLine($"无效的属性格式: {args[i]}，请使用属性=值的格式。");
						return;
					}
				}
				WriteAttr(path, attributes, swApp);
			}
			else if (conversionType == "-rename")
			{
				string path = args[1];
				Dictionary<string, string> attributes = new Dictionary<string, string>();
				for (int i = 2; i < args.Length; i++)
				{
					// Keys are original names with extension and values are new names without one,
					// since the extension is taken from the path.
					string[] parts = args[i].Split('=');
					if (parts.Length == 2)
					{
						attributes.Add(parts[0], parts[1]);
					}
					else
					{
						Console.WriteLine($"无效的属性格式: {args[i]}，请使用原始名称(带后缀)=要改的名称的格式。");
						return;
					}
				}
				renameFiles(path, swApp, attributes);
			}
			else
			{
				// Every path after the type is handled with the same type. An unknown type is
				// reported at the first path, and the run returns without printing success.
				string[] inputFilePaths = args.Skip(1).ToArray();

				Console.WriteLine("接收到的文件路径如下:");
				foreach (var filePath in inputFilePaths)
				{
					Console.WriteLine(filePath);
					if (conversionType == "-pdf")
					{
						transformPdf(filePath, swApp);
					}
					else if (conversionType == "-ostep")
					{
						transformStep(filePath, swApp);
					}
					else if (conversionType == "-step")
					{
						transformSmallStep(filePath, swApp);
					}
					else if (conversionType == "-part")
					{
						openPart(filePath, swApp);
					}
					else
					{
						Console.WriteLine("未知的转换类型: " + conversionType + "，请使用 -pdf 或 -ostep。");
						return;
					}
				}
			}

			Console.WriteLine("success");
			return;
		}


		//通过进程id获取SldWorks实例

		private static ISldWorks StartSwApp(string appPath, int timeoutSec = 10)
		{
			// Polls without delay until the new process appears in the running object table, and
			// throws TimeoutException after timeoutSec seconds.
			var timeout = TimeSpan.FromSeconds(timeoutSec);
			var startTime = DateTime.Now;

			var ps = Process.Start(appPath);

			ISldWorks app = null;

			while (app == null)
			{
				if ((DateTime.Now - startTime) > timeout)
				{
					throw new TimeoutException();
				}

				app = GetSwAppFromProcess(ps.Id);
			}
			return app;
		}

		private static ISldWorks GetSwAppFromProcess(int processId)
		{
			// For process id 4242 this is "SolidWorks_PID_4242", which is compared
			// case-insensitively with each registered display name.
			var monikerName = "SolidWorks_PID_" + processId.ToString();

			IBindCtx context = null;
			IRunningObjectTable rot = null;
			IEnumMoniker monikerEnumerator = null;

			try
			{
				CreateBindCtx(0, out context);

				context.GetRunningObjectTable(out rot);
				rot.EnumRunning(out monikerEnumerator);

				var monikers = new IMoniker[1];

				// Next returns 0 while it fetches one moniker, and stops the loop when the table
				// is exhausted.
				while (monikerEnumerator.Next(1, monikers, IntPtr.Zero) == 0)
				{
					var moniker = monikers.First();

					string name = null;

					if (moniker != null)
					{
						try
						{
							// A moniker whose name cannot be read keeps a null name and never
							// matches.
							moniker.GetDisplayName(context, null, out name);
						}
						catch (UnauthorizedAccessException)
						{
						}
					}

					if (string.Equals(monikerName, name, StringComparison.CurrentCultureIgnoreCase))
					{
						rot.GetObject(moniker, out object app);
						return app as ISldWorks;
					}
				}
			}
			finally
			{
				// Only the enumeration objects are released; the instance that is returned stays
				// alive for the caller.
				if (monikerEnumerator != null)
				{
					Marshal.ReleaseComObject(monikerEnumerator);
				}

				if (rot != null)
				{
					Marshal.ReleaseComObject(rot);
				}

				if (context != null)
				{
					Marshal.ReleaseComObject(context);
				}
			}

			// Returns null when no entry matches, which makes StartSwApp poll again.
			return null;
		}
	}

}
