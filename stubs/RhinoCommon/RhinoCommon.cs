// STAND-IN for Rhino 8's RhinoCommon API, which can't be had here (Rhino is a CAD system that no
// registry serves). It holds only the members that CollabFab and CollabFabRH call, written from those
// callers; geometry, Layer, ObjectAttributes and ObjectColorSource come from the Rhino3dm package.
// What stubs/RhinoHost needs to play Rhino's part is in Hosting.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino
{
  public static class RhinoApp
  {
    private static readonly object UiThread = new();

    public static void WriteLine(string message) => Console.WriteLine(message);

    /// <summary>
    /// There is no UI thread here: the delegate runs at once, one at a time.
    /// </summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
      lock (UiThread) method.DynamicInvoke(args);
    }

    /// <summary>
    /// Runs each handler on its own; one that throws is printed and the rest still run, as in Rhino.
    /// </summary>
    internal static void RaiseEach<T>(EventHandler<T> handlers, object sender, T args)
    {
      foreach (EventHandler<T> handler in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
      {
        try { handler(sender, args); }
        catch (Exception exception) { WriteLine("Exception in a plug-in's event handler: " + exception); }
      }
    }
  }

  public sealed class RhinoDoc
  {
    private static uint _lastTransformEventId;

    private RhinoDoc()
    {
      Objects = new ObjectTable(this);
      InstanceDefinitions = new InstanceDefinitionTable(this);
    }

    public static RhinoDoc ActiveDoc { get; set; }

    /// <summary>
    /// Makes a new empty document and makes it the active one.
    /// </summary>
    public static RhinoDoc Create(string modelTemplateFileName) => ActiveDoc = new RhinoDoc();

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; } = new();
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public ViewTable Views { get; } = new();

    public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
    public static event EventHandler<RhinoAfterTransformObjectsEventArgs> AfterTransformObjects;

    /// <summary>
    /// Rhino's transform path: BeforeTransformObjects, the objects moved in place, then
    /// AfterTransformObjects with the same event id.
    /// </summary>
    internal void TransformObjects(IEnumerable<RhinoObject> objects, Transform xform)
    {
      var list = objects.ToArray();
      var id = Interlocked.Increment(ref _lastTransformEventId);
      RhinoApp.RaiseEach(BeforeTransformObjects, this, new RhinoTransformObjectsEventArgs(list, xform, id));
      foreach (var obj in list)
      {
        Objects.Transform(obj, xform, true);
      }
      RhinoApp.RaiseEach(AfterTransformObjects, this, new RhinoAfterTransformObjectsEventArgs(id));
    }
  }
}

namespace Rhino.DocObjects
{
  public class RhinoObject
  {
    private bool _selected;

    internal RhinoObject(ObjectAttributes attributes, GeometryBase geometry)
    {
      Attributes = attributes;
      Geometry = geometry;
    }

    public Guid Id => Attributes.ObjectId;
    public ObjectAttributes Attributes { get; internal set; }
    public GeometryBase Geometry { get; internal set; }

    public int Select(bool on)
    {
      _selected = on;
      return 1;
    }

    public int IsSelected(bool checkSubObjects) => _selected ? 1 : 0;
  }

  public sealed class InstanceObject : RhinoObject
  {
    internal InstanceObject(ObjectAttributes attributes, InstanceDefinition definition, Transform xform)
      : base(attributes, null)
    {
      InstanceDefinition = definition;
      InstanceXform = xform;
    }

    public Transform InstanceXform { get; internal set; }
    public InstanceDefinition InstanceDefinition { get; }
  }

  public sealed class InstanceDefinition
  {
    internal InstanceDefinition(string name, int index)
    {
      Name = name;
      Index = index;
    }

    public string Name { get; }
    public int Index { get; }
    internal GeometryBase Geometry { get; set; }
    internal ObjectAttributes GeometryAttributes { get; set; }
    internal bool IsDeleted { get; set; }

    /// <summary>
    /// The objects the definition is made of, each carrying the definition's own geometry.
    /// </summary>
    public RhinoObject[] GetObjects() => new[] { new RhinoObject(GeometryAttributes, Geometry) };
  }

  public sealed class RhinoTransformObjectsEventArgs : EventArgs
  {
    internal RhinoTransformObjectsEventArgs(RhinoObject[] objects, Transform transform, uint transformEventId)
    {
      Objects = objects;
      Transform = transform;
      TransformEventId = transformEventId;
    }

    public RhinoObject[] Objects { get; }
    public Transform Transform { get; }
    public uint TransformEventId { get; }
  }

  public sealed class RhinoAfterTransformObjectsEventArgs : EventArgs
  {
    internal RhinoAfterTransformObjectsEventArgs(uint transformEventId) => TransformEventId = transformEventId;

    public uint TransformEventId { get; }
  }
}

namespace Rhino.DocObjects.Tables
{
  /// <summary>
  /// Enumerating gives a copy, so callers may delete while they enumerate, and the socket's thread
  /// and the host may use the table at once.
  /// </summary>
  public sealed class ObjectTable : IEnumerable<RhinoObject>
  {
    private readonly RhinoDoc _doc;
    private readonly List<RhinoObject> _objects = new();

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    public IEnumerator<RhinoObject> GetEnumerator() => Snapshot().AsEnumerable().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
      Snapshot().Where(o => o.IsSelected(false) > 0);

    public RhinoObject FindId(Guid id) => Snapshot().FirstOrDefault(o => o.Id == id);

    public RhinoObject[] FindByLayer(Layer layer) => Snapshot().Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

    /// <summary>
    /// Keeps the id given in the attributes unless it is empty or taken.
    /// </summary>
    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
    {
      var definition = _doc.InstanceDefinitions[instanceDefinitionIndex];
      lock (_objects)
      {
        if (attributes.ObjectId == Guid.Empty || _objects.Any(o => o.Id == attributes.ObjectId))
        {
          attributes.ObjectId = Guid.NewGuid();
        }
        _objects.Add(new InstanceObject(attributes, definition, instanceXform));
      }
      return attributes.ObjectId;
    }

    public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal) =>
      FindId(objectId) is { } obj ? Transform(obj, xform, deleteOriginal) : Guid.Empty;

    /// <summary>
    /// Moves the object in place and keeps its id.
    /// </summary>
    public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
    {
      if (obj is InstanceObject instance)
      {
        instance.InstanceXform = xform * instance.InstanceXform;
      }
      else
      {
        obj.Geometry?.Transform(xform);
      }
      return obj.Id;
    }

    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
    {
      var obj = FindId(objectId);
      if (obj is null) return false;
      newAttributes.ObjectId = obj.Id;
      obj.Attributes = newAttributes;
      return true;
    }

    public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
    {
      lock (_objects) return _objects.Remove(obj);
    }

    public bool Delete(RhinoObject obj, bool quiet) => Delete(obj, quiet, false);

    public bool Delete(Guid objectId, bool quiet) => FindId(objectId) is { } obj && Delete(obj, quiet, false);

    private RhinoObject[] Snapshot()
    {
      lock (_objects) return _objects.ToArray();
    }
  }

  public sealed class LayerTable : IEnumerable<Layer>
  {
    private readonly List<Layer> _layers = new();

    public IEnumerator<Layer> GetEnumerator() => Snapshot().AsEnumerable().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public Layer FindName(string layerName) => Snapshot().FirstOrDefault(l => l.Name == layerName);

    /// <summary>
    /// Returns the new layer's index, or -1 when the name is taken.
    /// </summary>
    public int Add(string layerName, System.Drawing.Color layerColor)
    {
      lock (_layers)
      {
        if (_layers.Any(l => l.Name == layerName)) return -1;
        _layers.Add(new Layer { Name = layerName, Color = layerColor, Index = _layers.Count });
        return _layers.Count - 1;
      }
    }

    private Layer[] Snapshot()
    {
      lock (_layers) return _layers.ToArray();
    }
  }

  public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
  {
    private readonly RhinoDoc _doc;
    private readonly List<InstanceDefinition> _definitions = new();

    internal InstanceDefinitionTable(RhinoDoc doc) => _doc = doc;

    public InstanceDefinition this[int index]
    {
      get { lock (_definitions) return _definitions[index]; }
    }

    public IEnumerator<InstanceDefinition> GetEnumerator() => Snapshot().AsEnumerable().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public InstanceDefinition Find(string instanceDefinitionName) => Snapshot().FirstOrDefault(d => d.Name == instanceDefinitionName);

    /// <summary>
    /// Returns the new definition's index, or -1 when the name is taken.
    /// </summary>
    public int Add(string name, string description, Point3d basePoint, GeometryBase geometry, ObjectAttributes attributes)
    {
      lock (_definitions)
      {
        if (_definitions.Any(d => !d.IsDeleted && d.Name == name)) return -1;
        _definitions.Add(new InstanceDefinition(name, _definitions.Count) { Geometry = geometry, GeometryAttributes = attributes });
        return _definitions.Count - 1;
      }
    }

    public bool ModifyGeometry(int idefIndex, GeometryBase newGeometry, ObjectAttributes newAttributes)
    {
      var definition = this[idefIndex];
      definition.Geometry = newGeometry;
      definition.GeometryAttributes = newAttributes;
      return true;
    }

    /// <summary>
    /// As in Rhino, the objects that use the definition are deleted with it.
    /// </summary>
    public bool Delete(InstanceDefinition idef)
    {
      foreach (var obj in _doc.Objects.Where(o => o is InstanceObject instance && instance.InstanceDefinition == idef)) _doc.Objects.Delete(obj, true, true);
      idef.IsDeleted = true;
      return true;
    }

    private InstanceDefinition[] Snapshot()
    {
      lock (_definitions) return _definitions.Where(d => !d.IsDeleted).ToArray();
    }
  }

  public sealed class ViewTable
  {
    public RhinoView ActiveView { get; } = new();

    public void Redraw()
    {
    }
  }
}

namespace Rhino.Display
{
  /// <summary>
  /// Nothing is drawn here; the host prints the document instead.
  /// </summary>
  public sealed class RhinoView
  {
    public RhinoViewport ActiveViewport { get; } = new();

    public void Redraw()
    {
    }
  }

  public sealed class RhinoViewport
  {
    /// <summary>
    /// A perspective camera looking at the world origin.
    /// </summary>
    private static readonly Point3d CameraLocation = new(-1000, -1000, 800);

    /// <summary>
    /// Origin at the camera, X to the right, Y up, Z back toward the viewer.
    /// </summary>
    public bool GetCameraFrame(out Plane frame)
    {
      var back = CameraLocation - Point3d.Origin;
      var right = Vector3d.CrossProduct(Vector3d.ZAxis, back);
      frame = new Plane(CameraLocation, right, Vector3d.CrossProduct(back, right));
      return true;
    }
  }
}

namespace Rhino.Collections
{
  public sealed class TransformObjectList : IEnumerable<RhinoObject>, IDisposable
  {
    private readonly List<RhinoObject> _objects = new();

    public void Add(RhinoObject rhinoObject) => _objects.Add(rhinoObject);

    public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() => _objects.Clear();
  }
}

namespace Rhino.Commands
{
  public enum Result
  {
    Success,
    Cancel,
    Nothing,
    Failure
  }

  public enum RunMode
  {
    Interactive,
    Scripted
  }

  public abstract class Command
  {
    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Scripted);
  }

  public abstract class TransformCommand : Command
  {
    /// <summary>
    /// Moves the objects through the transform events; copies are not made here.
    /// </summary>
    protected void TransformObjects(TransformObjectList list, Transform xform, bool copy, bool autoHistory)
    {
      RhinoDoc.ActiveDoc.TransformObjects(list, xform);
    }
  }
}

namespace Rhino.PlugIns
{
  public enum LoadReturnCode
  {
    Success,
    ErrorShowDialog,
    ErrorNoDialog
  }

  public abstract class PlugIn
  {
    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
  }
}

namespace Rhino.UI
{
  public enum PanelType
  {
    PerDoc,
    System
  }

  public static class Panels
  {
    internal static readonly Dictionary<Guid, Type> Registered = new();

    /// <summary>
    /// The panel is known by its class's Guid attribute.
    /// </summary>
    public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, System.Drawing.Icon icon, PanelType panelKind)
    {
      lock (Registered) Registered[panelType.GUID] = panelType;
    }
  }

  public sealed class MouseCallbackEventArgs : EventArgs
  {
  }

  /// <summary>
  /// Gets the host's mouse events while Enabled.
  /// </summary>
  public abstract class MouseCallback
  {
    private static readonly List<MouseCallback> EnabledCallbacks = new();

    public bool Enabled
    {
      get { lock (EnabledCallbacks) return EnabledCallbacks.Contains(this); }
      set
      {
        lock (EnabledCallbacks)
        {
          EnabledCallbacks.Remove(this);
          if (value) EnabledCallbacks.Add(this);
        }
      }
    }

    protected virtual void OnMouseDown(MouseCallbackEventArgs e)
    {
    }

    protected virtual void OnMouseUp(MouseCallbackEventArgs e)
    {
    }

    protected virtual void OnMouseDoubleClick(MouseCallbackEventArgs e)
    {
    }

    internal enum Kind
    {
      Down,
      Up,
      DoubleClick
    }

    internal static void Raise(Kind kind, MouseCallbackEventArgs e)
    {
      MouseCallback[] callbacks;
      lock (EnabledCallbacks) callbacks = EnabledCallbacks.ToArray();
      foreach (var callback in callbacks)
      {
        if (kind == Kind.Down) callback.OnMouseDown(e);
        else if (kind == Kind.Up) callback.OnMouseUp(e);
        else callback.OnMouseDoubleClick(e);
      }
    }
  }
}
