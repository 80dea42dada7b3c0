/*
 * Each test runs the program's entry point through reflection with command-line switches. Its
 * input is small text-format SolidWorks documents, which it writes into a temporary folder. It
 * then checks the files written there and what the program printed. Run temporarily swaps
 * Console.Out for a StringWriter to capture output. Because the console and the current directory
 * are process-wide, the tests cannot run in parallel. The last test calls
 * BomCreator.CreateBomHierarchy directly against a new SldWorks object instead of going through
 * the entry point.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using WelleRio.Sample;
using Xunit;

// The tests share the console and the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    /// <summary>
    /// xUnit creates a new instance of the test class for each test, so every test gets its own
    /// empty folder under the temp path.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    private string Write(string name, params string[] lines)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    private string Read(string name)
    {
        return File.ReadAllText(Path.Combine(dir, name));
    }

    /// <summary>Runs the program's entry point as a user would, and returns what it printed.</summary>
    private static string Run(params string[] args)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            // Main takes a string array, so args is wrapped as the single element of the argument
            // array rather than spread across parameters.
            typeof(BomCreator).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
        catch (TargetInvocationException e)
        {
            // Rethrowing the inner exception lets a test such as Assert.Throws<ArgumentException>
            // see the program's own exception type instead of the reflection wrapper.
            throw e.InnerException;
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void StepWritesAStepFileBesideEachPartAndAssembly()
    {
        string part = Write("p.SLDPRT", "block 10x20");
        // The second component path is relative to the assembly's folder and points into a
        // subfolder. That subfolder must exist before q.SLDPRT can be written into it.
        string assembly = Write("top.SLDASM", "component p.SLDPRT", "component sub/q.SLDPRT");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        Write("sub/q.SLDPRT", "cylinder r5");

        // top.STEP must hold the content of both components, because the export gathers content
        // lines from every level of the assembly.
        Assert.EndsWith("success" + Environment.NewLine, Run("-step", part, assembly));
        Assert.StartsWith("ISO-10303-21;", Read("p.STEP"));
        Assert.Contains("'block 10x20'", Read("p.STEP"));
        Assert.Contains("'block 10x20'", Read("top.STEP"));
        Assert.Contains("'cylinder r5'", Read("top.STEP"));
        // A file without a known document extension is expected to make the program throw
        // ArgumentException out of the entry point.
        Assert.Throws<ArgumentException>(() => Run("-step", Write("p.txt", "x")));
    }

    [Fact]
    public void OstepSavesTheAssemblyAsAPartAndExportsIt()
    {
        Write("p.SLDPRT", "block 10x20");
        Write("q.SLDPRT", "cylinder r5");

        Run("-ostep", Write("top.SLDASM", "component p.SLDPRT", "component q.SLDPRT"));

        // The assembly file holds only component lines, so the saved part contains just its
        // components' content, in component order.
        Assert.Equal(new[] { "block 10x20", "cylinder r5" }, File.ReadAllLines(Path.Combine(dir, "top.SLDPRT")));
        Assert.Contains("'cylinder r5'", Read("top.STEP"));
    }

    [Fact]
    public void PdfWritesOnePageForEachSheet()
    {
        // Only the two sheet lines count as sheets; "note" is model content, which is why the page
        // count checked below is 2.
        Run("-pdf", Write("d.SLDDRW", "sheet Front", "sheet Side", "note"));

        string pdf = Read("d.pdf");
        Assert.StartsWith("%PDF-", pdf);
        Assert.Contains("/Count 2", pdf);
        Assert.Contains("(Side) Tj", pdf);
    }

    [Fact]
    public void PartPrintsSuccess()
    {
        Assert.Contains("success", Run("-part", "x"));
    }

    [Fact]
    public void ArgumentErrorsPrintTheirMessageAndWriteNothing()
    {
        string part = Write("p.SLDPRT", "block");

        Assert.StartsWith("请提供转换类型参数", Run("-pdf"));
        Assert.StartsWith("请提供至少一个属性名和值对", Run("-updateattr", part));
        Assert.StartsWith("无效的属性格式: 版本C", Run("-updateattr", part, "版本C"));
        string unknown = Run("-png", part);
        Assert.Contains("未知的转换类型: -png", unknown);
        Assert.DoesNotContain("success", unknown);
        // Only the original part may remain in the folder: none of the argument errors above may
        // create a file, and the part's text must be unchanged.
        Assert.Equal(new[] { part }, Directory.GetFiles(dir));
        Assert.Equal("block" + Environment.NewLine, Read("p.SLDPRT"));
    }

    [Fact]
    public void RenameRenamesComponentsAtEveryLevelThenTheAssembly()
    {
        Write("a.SLDPRT", "part a");
        Write("b.SLDPRT", "part b");
        Write("sub.SLDASM", "component b.SLDPRT");
        Write("other.SLDASM", "component a.SLDPRT");
        // a is used twice in top, and b is used both directly and inside sub. other.SLDASM is
        // never opened but uses a.SLDPRT, so it must be found by searching the folder and updated
        // as well.
        string top = Write("top.SLDASM", "component a.SLDPRT", "component a.SLDPRT", "component b.SLDPRT", "component sub.SLDASM");

        string output = Run("-rename", top, "a.SLDPRT=a2", "b.SLDPRT=b2", "top.SLDASM=top2");

        Assert.Equal(new[] { "a2.SLDPRT", "b2.SLDPRT", "other.SLDASM", "sub.SLDASM", "top2.SLDASM" },
            Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        Assert.Equal("part a" + Environment.NewLine, Read("a2.SLDPRT"));
        // Both instances of a point at a2, because the two components share one loaded document.
        // sub.SLDASM keeps its name, since no rename argument names it.
        Assert.Equal(new[] { "component a2.SLDPRT", "component a2.SLDPRT", "component b2.SLDPRT", "component sub.SLDASM" },
            File.ReadAllLines(Path.Combine(dir, "top2.SLDASM")));
        Assert.Equal("component b2.SLDPRT" + Environment.NewLine, Read("sub.SLDASM"));
        Assert.Equal("component a2.SLDPRT" + Environment.NewLine, Read("other.SLDASM"));
        Assert.Contains("已经改名", output);
        Assert.EndsWith("success" + Environment.NewLine, output);
    }

    [Fact]
    public void UpdateattrReplacesAndAddsProperties()
    {
        string output = Run("-updateattr", Write("p.SLDPRT", "property 版本=B", "block 10x20"), "版本=C", "状态=已发布");

        // The existing property line is replaced in place, while the new property is appended
        // after the content line.
        Assert.Equal(new[] { "property 版本=C", "block 10x20", "property 状态=已发布" }, File.ReadAllLines(Path.Combine(dir, "p.SLDPRT")));
        Assert.EndsWith("success" + Environment.NewLine, output);
    }

    [Fact]
    public void CreateBomHierarchyBuildsEveryNodeIntoTheAssembly()
    {
        // Relative names such as "top.SLDASM" and the part files the hierarchy creates resolve
        // against the current directory, so setting it here makes them land in dir.
        Environment.CurrentDirectory = dir;
        var root = new BomCreator.BomNode("Root", "R");
        var shaft = new BomCreator.BomNode("Shaft", "S");
        shaft.Children.Add(new BomCreator.BomNode("Key", "K"));
        root.Children.Add(shaft);
        root.Children.Add(new BomCreator.BomNode("Gear", "G"));
        ISldWorks swApp = new SldWorks();
        var assembly = (AssemblyDoc)swApp.NewAssembly();
        int errors = 0, warnings = 0;

        // A return of 1 means the hierarchy was built; the null root checked at the end is
        // expected to give -1.
        Assert.Equal(1, BomCreator.CreateBomHierarchy(root, assembly, swApp));
        ((ModelDoc2)assembly).SaveAs("top.SLDASM");
        ((ModelDoc2)assembly).Save3((int)swSaveAsOptions_e.swSaveAsOptions_SaveReferenced, ref errors, ref warnings);

        // Every node, including nested ones, becomes a top-level component of the one assembly, in
        // depth-first order: Root, Shaft, Key, Gear. Save3 with SaveReferenced is what wrote
        // Key.SLDPRT together with its custom property.
        Assert.Equal(new[] { "component Root.SLDPRT", "component Shaft.SLDPRT", "component Key.SLDPRT", "component Gear.SLDPRT" },
            File.ReadAllLines(Path.Combine(dir, "top.SLDASM")));
        Assert.Equal("property BOM_CustomProperty=K" + Environment.NewLine, Read("Key.SLDPRT"));
        Assert.Equal(-1, BomCreator.CreateBomHierarchy(null, assembly, swApp));
    }
}
