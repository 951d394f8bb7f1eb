// The host's part: opens a small drawing on the console, loads the plug-in's commands and runs each
// command that the user types, until the end of the input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// Builds a drawing whose objects are numbered so that they can be typed at prompts, then runs
// commands found by reflection. The document's editor reads the same console input as this loop,
// so a command's prompts take the lines that follow its name.
var doc = new Document(Console.In, Console.Out);
Application.DocumentManager.MdiActiveDocument = doc;
ObjectId block = doc.Database.Add(new BlockTableRecord());
ObjectId xref = doc.Database.Add(new BlockTableRecord { IsFromExternalReference = true });
Console.WriteLine($"{block.Number}: block\n{xref.Number}: block from an external drawing");
// References get numbers 3 and 4 for block 1, and 5 for block 2, because Add numbers each object
// by the drawing's count after adding it.
foreach (ObjectId definition in new[] { block, block, xref })
{
    Console.WriteLine($"{doc.Database.Add(new BlockReference { BlockTableRecord = definition }).Number}: reference to {definition.Number}");
}

var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
foreach (MethodInfo method in Assembly.Load("User_Functions").GetTypes().SelectMany(type => type.GetMethods()))
{
    // Lookup ignores case. A later method with the same name replaces an earlier one.
    if (method.GetCustomAttribute<CommandMethodAttribute>() is CommandMethodAttribute command) commands[command.GlobalName] = method;
}

while (true)
{
    Console.Write("\nCommand: ");
    string name = Console.ReadLine()?.Trim();
    if (name == null) break;
    // Activator.CreateInstance needs a public parameterless constructor on the declaring type.
    if (commands.TryGetValue(name, out MethodInfo method)) method.Invoke(Activator.CreateInstance(method.DeclaringType), null);
    else if (name != "") Console.Write($"\nUnknown command \"{name}\".");
}
Console.WriteLine();
