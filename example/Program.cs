using System;
using System.IO;
using System.Linq;
using Siemens.TiaPortal.OpennessApi17.Implementations;
using Siemens.TiaPortal.OpennessContracts.Enums;

// Opens the project file given as first argument, imports the block files of the folder given as
// second argument into each PLC, compiles it and exports its blocks to the folder given as third.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Example <project file> <blocks folder> <export folder>");
    return 2;
}
var global = new Global();
global.DisableConsoleAppenders();
var project = global.OpenAttachProject(Path.GetFullPath(args[0]), PortalMode.WithoutGraphicalUserInterface);
foreach (var plc in project.GetPlcs())
{
    Console.WriteLine($"PLC {plc.GetName()}: {string.Join(", ", plc.GetProgramBlocks(null).Select(b => b.GetName()))}");
    plc.ImportBlocks(Path.GetFullPath(args[1]));
    Console.WriteLine($"  after import: {string.Join(", ", plc.GetProgramBlocks(null).Select(b => b.GetName()))}");
    Console.WriteLine($"  compiled without errors: {plc.CompileSoftware()}");
    foreach (var block in plc.GetProgramBlocks(null))
    {
        block.Export(ExportFormats.SimaticML, Path.GetFullPath(args[2]), ExportOptions.WithDefaults, true);
        Console.WriteLine($"  exported {block.GetName()} (consistent: {block.IsConsistent()})");
    }
}
project.GetPortal().ClosePortal();
return 0;
