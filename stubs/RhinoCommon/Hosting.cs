// STAND-IN, part of the RhinoCommon stand-in: what stubs/RhinoHost (and the tests, which start the
// plug-in the same way) need to play Rhino's part, and a headless Eto platform in place of Rhino's,
// which gives the Eto controls a body that keeps their values and raises their change events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Rhino.Commands;
using Command = Rhino.Commands.Command;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino.Hosting
{
  public static class HostServices
  {
    private static readonly List<Command> Commands = new();

    /// <summary>
    /// Creates the assembly's PlugIn class and its Command classes, then calls OnLoad.
    /// </summary>
    public static PlugIn LoadPlugIn(Assembly assembly)
    {
      var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToArray();
      var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => t.IsSubclassOf(typeof(PlugIn))));
      lock (Commands)
      {
        Commands.RemoveAll(c => c.GetType().Assembly == assembly);
        Commands.AddRange(types.Where(t => t.IsSubclassOf(typeof(Command))).Select(t => (Command)Activator.CreateInstance(t)));
      }
      string errorMessage = null;
      if (plugIn.Load(ref errorMessage) != LoadReturnCode.Success)
      {
        throw new InvalidOperationException("The plug-in did not load: " + errorMessage);
      }
      return plugIn;
    }

    public static Guid[] RegisteredPanels
    {
      get { lock (Panels.Registered) return Panels.Registered.Keys.ToArray(); }
    }

    public static Panel OpenPanel(Guid panelId)
    {
      HeadlessPlatform.Initialize();
      Type panelType;
      lock (Panels.Registered) panelType = Panels.Registered[panelId];
      return (Panel)Activator.CreateInstance(panelType);
    }

    public static Result RunCommand(string englishName)
    {
      Command command;
      lock (Commands) command = Commands.FirstOrDefault(c => c.EnglishName == englishName);
      if (command is null) throw new InvalidOperationException("Unknown command: " + englishName);
      return command.Run(RhinoDoc.ActiveDoc);
    }

    /// <summary>
    /// What Rhino's Move does to the selected objects: the transform path with its events.
    /// </summary>
    public static void TransformSelected(Transform xform)
    {
      var doc = RhinoDoc.ActiveDoc;
      doc.TransformObjects(doc.Objects.GetSelectedObjects(false, false), xform);
    }

    public static void RaiseMouseDown(MouseCallbackEventArgs e) => MouseCallback.Raise(MouseCallback.Kind.Down, e);
    public static void RaiseMouseUp(MouseCallbackEventArgs e) => MouseCallback.Raise(MouseCallback.Kind.Up, e);
    public static void RaiseMouseDoubleClick(MouseCallbackEventArgs e) => MouseCallback.Raise(MouseCallback.Kind.DoubleClick, e);
  }

  /// <summary>
  /// Uses a panel as a person would: rows are found by their label, buttons by their text.
  /// </summary>
  public static class PanelDriver
  {
    public static IEnumerable<(string Label, Control Control)> Rows(Control control)
    {
      switch (control)
      {
        case TableLayout table:
          foreach (var row in table.Rows)
          {
            yield return ((row.Cells[0].Control as Label)?.Text ?? string.Empty, row.Cells[1].Control);
          }
          break;
        case StackLayout stack:
          foreach (var row in stack.Items.SelectMany(item => Rows(item.Control))) yield return row;
          break;
        case Panel panel:
          foreach (var row in Rows(panel.Content)) yield return row;
          break;
      }
    }

    /// <summary>
    /// The control of the row with that label.
    /// </summary>
    public static Control Row(Panel panel, string label) =>
      Rows(panel).FirstOrDefault(r => r.Label == label).Control ?? throw new InvalidOperationException("No row labelled " + label);

    /// <summary>
    /// A text box takes all the values as one text; a row of several controls takes one each.
    /// </summary>
    public static void Set(Panel panel, string label, params string[] values)
    {
      var control = Row(panel, label);
      if (control is TextBox textBox)
      {
        textBox.Text = string.Join(" ", values);
        return;
      }
      var targets = control is StackLayout stack ? stack.Items.Select(i => i.Control).ToArray() : new[] { control };
      for (var i = 0; i < targets.Length && i < values.Length; i++)
      {
        var value = values[i];
        switch (targets[i])
        {
          case NumericStepper stepper:
            stepper.Value = double.Parse(value, CultureInfo.InvariantCulture);
            break;
          case CheckBox checkBox:
            checkBox.Checked = bool.Parse(value);
            break;
          case DropDown dropDown:
            dropDown.SelectedIndex = dropDown.Items.Select(item => item.Text).ToList().IndexOf(string.Join(" ", values));
            break;
          case ColorPicker picker:
            var rgb = value.Split(',').Select(int.Parse).ToArray();
            picker.Value = Eto.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]);
            break;
          default:
            throw new InvalidOperationException(label + " can't be set");
        }
      }
    }

    public static void Click(Panel panel, string buttonText)
    {
      var button = Rows(panel).Select(r => r.Control).OfType<Button>().FirstOrDefault(b => b.Text == buttonText)
        ?? throw new InvalidOperationException("No button " + buttonText);
      if (!button.Enabled) throw new InvalidOperationException(buttonText + " is disabled");
      button.PerformClick();
    }

    public static string Value(Control control) => control switch
    {
      TextBox textBox => textBox.Text,
      Label label => label.Text,
      NumericStepper stepper => stepper.Value.ToString(CultureInfo.InvariantCulture),
      CheckBox checkBox => checkBox.Checked?.ToString() ?? "unset",
      DropDown dropDown => dropDown.SelectedIndex >= 0 ? dropDown.Items[dropDown.SelectedIndex].Text : string.Empty,
      ColorPicker picker => Rgb(picker.Value),
      Button button => "[" + button.Text + "]" + (button.Enabled ? " enabled" : " disabled"),
      StackLayout stack => string.Join(" ", stack.Items.Select(i => Value(i.Control))),
      _ => string.Empty
    };

    /// <summary>
    /// Every row as "label: value", then the panel's background colour.
    /// </summary>
    public static string Describe(Panel panel)
    {
      var lines = Rows(panel).Select(r => r.Label + ": " + Value(r.Control)).ToList();
      lines.Add("Background: " + (panel.BackgroundColor.A == 0 ? "none" : Rgb(panel.BackgroundColor)));
      return string.Join(Environment.NewLine, lines);
    }

    private static string Rgb(Eto.Drawing.Color color) => $"{color.Rb},{color.Gb},{color.Bb}";
  }

  /// <summary>
  /// One handler for every Eto handler interface: it keeps each property's value and, when a value
  /// changes, calls the widget's On[Property]Changed, as a real platform raises TextChanged,
  /// ValueChanged, CheckedChanged and SelectedIndexChanged.
  /// </summary>
  internal sealed class HeadlessPlatform : Eto.Platform
  {
    private HeadlessPlatform()
    {
      foreach (var type in typeof(Eto.Widget).Assembly.GetTypes().Where(t => t.IsInterface && typeof(Eto.Widget.IHandler).IsAssignableFrom(t)))
      {
        Add(type, () => DispatchProxy.Create(type, typeof(HeadlessHandler)));
      }
    }

    public override string ID => "headless";

    public static void Initialize()
    {
      if (Instance is not HeadlessPlatform) Eto.Platform.Initialize(new HeadlessPlatform());
    }
  }

  internal class HeadlessHandler : DispatchProxy
  {
    /// <summary>
    /// A control starts enabled and visible, as on a real platform.
    /// </summary>
    private readonly Dictionary<string, object> _values = new() { ["Enabled"] = true, ["Visible"] = true };

    protected override object Invoke(MethodInfo method, object[] args)
    {
      var name = method.Name.Length > 4 ? method.Name.Substring(4) : string.Empty;
      if (method.Name.StartsWith("set_") && args.Length == 1)
      {
        bool changed;
        object widget;
        lock (_values)
        {
          changed = !_values.TryGetValue(name, out var old) || !Equals(old, args[0]);
          _values[name] = args[0];
          _values.TryGetValue("Widget", out widget);
        }
        if (changed && widget is not null)
        {
          widget.GetType()
            .GetMethod("On" + name + "Changed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, new[] { typeof(EventArgs) })
            ?.Invoke(widget, new object[] { EventArgs.Empty });
        }
        return null;
      }
      lock (_values)
      {
        if (method.Name.StartsWith("get_") && _values.TryGetValue(name, out var value)) return value;
      }
      return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
  }
}
