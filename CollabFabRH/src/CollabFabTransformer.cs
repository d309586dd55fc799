using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace CollabFabRH
{
  /// <summary>
  /// Command whose only job is to expose TransformObjects, so code can move objects through Rhino's
  /// normal transform path and its change events.
  /// </summary>
  public class CollabFabTransformer : TransformCommand
  {
    /// <summary>
    /// The only instance of this command.
    /// </summary>
    public static CollabFabTransformer Instance { get; private set; }
    public CollabFabTransformer()
    {
      Instance = this;
    }
    /// <summary>
    /// The command name as it appears on the Rhino command line.
    /// </summary>
    public override string EnglishName => "CollabFabTransformer";

    /// <summary>
    /// Running the command by name does nothing; moves go through TransformWithEvents.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      return Result.Success;
    }

    public void TransformWithEvents(RhinoObject obj, Rhino.Geometry.Transform xform)
    {

      using var objects = new Rhino.Collections.TransformObjectList();
      objects.Add(obj);
      // Wraps the single object in a list because TransformObjects works on lists; both flags are
      // passed as false.
      TransformObjects(objects, xform, false, false);
    }
  }
}
