// STAND-IN for Rhino the program, which can't be had here: it makes the active document, loads the
// plug-in (default: CollabFabRH.dll beside it), opens each panel the plug-in registered, then reads
// one command a line from standard input and prints what it did:
//   <command name>          run a plug-in command, e.g. CollabFabTransformer
//   Set <label> <value...>  edit a panel row; Click <button text>; Panel
//   List; Select <id>|all; SelNone; Move dx dy dz; Exit
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Hosting;

var doc = RhinoDoc.Create(null);
var plugInPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppContext.BaseDirectory, "CollabFabRH.dll");
HostServices.LoadPlugIn(Assembly.LoadFrom(plugInPath));
var panels = HostServices.RegisteredPanels.Select(HostServices.OpenPanel).ToList();
PrintPanels();

string line;
while ((line = Console.ReadLine()) != null)
{
  var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
  if (words.Length == 0) continue;
  var rest = words.Skip(1).ToArray();
  try
  {
    switch (words[0])
    {
      case "Exit":
        panels.ForEach(p => p.Dispose());
        return;
      case "Set":
        // Labels may hold spaces: the longest run of words that names a row is the label.
        var labels = panels.SelectMany(p => PanelDriver.Rows(p)).Select(r => r.Label).ToHashSet();
        var count = Enumerable.Range(1, rest.Length).Reverse().First(n => labels.Contains(string.Join(" ", rest.Take(n))));
        var label = string.Join(" ", rest.Take(count));
        panels.ForEach(p => PanelDriver.Set(p, label, rest.Skip(count).ToArray()));
        panels.ForEach(p => Console.WriteLine(label + ": " + PanelDriver.Value(PanelDriver.Row(p, label))));
        break;
      case "Click":
        panels.ForEach(p => PanelDriver.Click(p, string.Join(" ", rest)));
        PrintPanels();
        break;
      case "Panel":
        PrintPanels();
        break;
      case "List":
        foreach (var obj in doc.Objects) Console.WriteLine(Describe(obj));
        break;
      case "Select":
        foreach (var obj in doc.Objects.Where(o => rest[0] == "all" || o.Id.ToString() == rest[0])) obj.Select(true);
        Console.WriteLine($"{doc.Objects.GetSelectedObjects(false, false).Count()} selected");
        break;
      case "SelNone":
        foreach (var obj in doc.Objects) obj.Select(false);
        Console.WriteLine("0 selected");
        break;
      case "Move":
        var d = rest.Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
        HostServices.TransformSelected(Transform.Translation(d[0], d[1], d[2]));
        Console.WriteLine("Moved " + string.Join(" ", d));
        break;
      default:
        Console.WriteLine(words[0] + ": " + HostServices.RunCommand(words[0]));
        break;
    }
  }
  catch (Exception exception)
  {
    Console.WriteLine("Error: " + (exception.InnerException ?? exception).Message);
  }
}
panels.ForEach(p => p.Dispose());

void PrintPanels() => panels.ForEach(p => Console.WriteLine(PanelDriver.Describe(p)));

string Describe(RhinoObject obj)
{
  var layer = doc.Layers.FirstOrDefault(l => l.Index == obj.Attributes.LayerIndex)?.Name;
  var color = obj.Attributes.ObjectColor;
  var text = $"{obj.Id} layer={layer} color={color.R},{color.G},{color.B}";
  if (obj is InstanceObject instance)
  {
    var plane = Plane.WorldXY;
    plane.Transform(instance.InstanceXform);
    var box = instance.InstanceDefinition.GetObjects()[0].Geometry.GetBoundingBox(true);
    text += $" origin={Format((Vector3d)plane.Origin)} x={Format(plane.XAxis)} y={Format(plane.YAxis)} z={Format(plane.ZAxis)} size={Format(box.Diagonal)}";
  }
  return text;
}

static string Format(Vector3d v) => string.Join(",", new[] { v.X, v.Y, v.Z }.Select(c => Math.Round(c, 3).ToString(CultureInfo.InvariantCulture)));
