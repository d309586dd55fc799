/*
 * Rhino plug-in that stores its instance statically and registers the CollabFab panel as a system
 * panel when loaded.
 */
using Rhino.PlugIns;
using Rhino.UI;

namespace CollabFabRH;

public class CollabFabRH : PlugIn
{
    public CollabFabRH()
    {
        // Instance stays null until this constructor runs.
        Instance = this;
    }
    public static CollabFabRH Instance { get; private set; }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        Panels.RegisterPanel(this, typeof(CollabFabPanel), "CollabFab", System.Drawing.SystemIcons.Information, PanelType.System);
        return LoadReturnCode.Success;
    }
}
