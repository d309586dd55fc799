/*
 * Keeps a Rhino document in step with a shared set of box-shaped units over a WebSocket
 * connection. Connect prepares three layers and opens the socket. OnMessage moves each incoming
 * message to the UI thread, and HandleIncomingMessage sends it by type to handlers. Those handlers
 * update the _unitsByGuid map and draw each unit as a block instance whose definition is named
 * after the unit's Guid. User moves of those instances are caught in two steps:
 * OnBeforeTransformObjects builds updated units keyed by the transform event id, and
 * OnAfterTransformObjects sends them and drops the pending entries. An unexpected close starts a
 * background loop of up to ten reconnect attempts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Authentication;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using CollabFab;
using WebSocketSharp;
using MessageEventArgs = WebSocketSharp.MessageEventArgs;
using CloseEventArgs = WebSocketSharp.CloseEventArgs;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;
using WsMessage = CollabFab.Message;
using Box = Rhino.Geometry.Box;

namespace CollabFabRH
{
    /// <summary>
    /// Holds one WebSocket at a time together with the client's map of tracked units. Dispose only
    /// calls Disconnect, which clears the map and deletes the objects on the boxes, removed and
    /// previews layers.
    /// </summary>
    internal sealed class CollabFabWebSocketClient : IDisposable
    {
        /// <summary>
        /// Raised with true from OnOpen, and with false from OnClose and from Disconnect.
        /// </summary>
        public event EventHandler<bool> ConnectionChanged;
        /// <summary>
        /// Supplies the designer identity, the ShowRemoved switch and the Curobo communicator. The
        /// class copes with a null Panel: there is then no identity snapshot, removed units are
        /// deleted rather than shown, and no Curobo call is made.
        /// </summary>
        public CollabFabPanel Panel;
        public bool IsConnected => _socket is not null && _socket.IsAlive;

        /// <summary>
        /// Filled only by RobotMotion and AxesSet messages. Entries are merged by key and never
        /// removed here.
        /// </summary>
        public IReadOnlyDictionary<int, CuroboCall> RobotMotion => _robotMotion;
        public IReadOnlyDictionary<int, List<double>> RobotCurrentAxes => _robotCurrentAxes;

        /// <summary>
        /// Lazy filter of the given Guids through the unit map, read at the moment the result is
        /// enumerated. Duplicate Guids yield their unit once, and unknown Guids are skipped.
        /// Removed units are left out unless includeRemoved is set.
        /// </summary>
        public IEnumerable<Unit> GetTrackedUnits(IEnumerable<Guid> unitGuids, bool includeRemoved = false)
        {
            foreach (var unitGuid in unitGuids.Distinct())
            {
                if (_unitsByGuid.TryGetValue(unitGuid, out var unit) && (includeRemoved || !unit.Removed))
                {
                    yield return unit;
                }
            }
        }

        /// <summary>
        /// Drops the message without notice when there is no live socket.
        /// </summary>
        public void Send(string message)
        {
            if (_socket is not null && _socket.IsAlive)
            {
                _socket.Send(message);
            }
        }

        /// <summary>
        /// Sends a confirmed copy of the last reachable preview. The clone carries a fresh Guid, so
        /// each call submits a new unit. LastPreview is not cleared, so calling this again submits
        /// another copy.
        /// </summary>
        public void SubmitLastPreview()
        {
            if (_socket is null || !_socket.IsAlive || LastPreview is null) return;

            var approvedUnit = ClonePreviewForSubmission(LastPreview);
            approvedUnit.CreatedDate = DateTimeOffset.Now;
            approvedUnit.InstanceType = InstanceType.Executed;
            approvedUnit.Status = Status.Confirmed;
            // The submitted unit records the current Rhino view as the designer's view, replacing
            // the one copied from the preview.
            approvedUnit.DesignerViewPose = Unit.GetDesignerViewFromRhinoView();

            var message = new WsMessage
            {
                Type = MessageType.Submit,
                Units = new[] { approvedUnit }
            };

            _socket.Send(message.ToJson(false));
        }

        /// <summary>
        /// Set by OnAfterTransformObjects when a moved preview is reported Reachable. It already
        /// holds a clone with its own Guid.
        /// </summary>
        public Unit LastPreview;

        /// <summary>
        /// Returns at once on a blank URL, so no flag or socket changes. If the socket is already
        /// alive on the same URL, only the layer preparation runs.
        /// </summary>
        public void Connect(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                RhinoApp.WriteLine("CollabFab WebSocket URL is empty.");
                return;
            }

            _url = url;
            // Set before any socket work, so a close during connection setup is seen by OnClose as
            // unexpected and starts a reconnect.
            _userConnectRequested = true;
            // Stops a running reconnect loop so it cannot replace the socket that is being set up
            // here.
            CancelReconnect();

            // The layers exist and are unlocked before any message draws into them.
            // OnBeforeTransformObjects reads the boxes layer index without a null check, so it
            // needs that layer to exist.
            string[] layerNames = { "boxes", "previews", "removed" };
            foreach (string layerName in layerNames)
            {
                var layer = RhinoDoc.ActiveDoc.Layers.FindName(layerName);
                if (layer == null)
                {
                    RhinoDoc.ActiveDoc.Layers.Add(layerName, Color.Black);
                    layer = RhinoDoc.ActiveDoc.Layers.FindName(layerName);
                }
                layer.IsLocked = false;
            }

            // A different URL needs a new socket. Disconnect clears the connect flag, removes all
            // unit objects and drops the socket, so the flag is set again afterwards.
            if (_socket is not null && _socket.Url.ToString() != url)
            {
                Disconnect();
                _userConnectRequested = true;
            }

            // Reached with a null socket on the first call and after a URL change. ReplaceSocket
            // creates the socket and attaches the handlers.
            if (_socket is null)
            {
                ReplaceSocket();
            }

            if (!_socket.IsAlive)
            {
                _socket.Connect();
            }
        }

        /// <summary>
        /// The flag is cleared and the loop cancelled first, so nothing reconnects. Handlers are
        /// detached before Close, so OnClose does not run for this close; the false notification is
        /// raised directly at the end instead.
        /// </summary>
        public void Disconnect()
        {
            _userConnectRequested = false;
            CancelReconnect();

            if (_socket is null) return;

            UnsubscribeTransformEvents();
            DetachHandlers();
            // Clears the unit map and the objects on all three unit layers, previews included.
            RemoveAllUnits(RhinoDoc.ActiveDoc);

            if (_socket.IsAlive)
            {
                _socket.Close();
            }
            _socket = null;
            // Reset so the next open draws the identity preview and asks for all units again.
            _firstConnect = true;
            _handlersAttached = false;

            ConnectionChanged?.Invoke(this, false);
        }

        /// <summary>
        /// Asks the server to restore those selected units that are tracked and marked removed.
        /// Each outgoing unit carries only its Guid, the restorer, a UTC restore date and Removed
        /// set to false. The local map is not changed here; HandleUnitRestore changes it when a
        /// Restore message arrives.
        /// </summary>
        public void RestoreSelected(IEnumerable<Guid> selectedIds, string restorer)
        {
            if (_socket is null || !_socket.IsAlive) return;
            var units = new List<Unit>();
            foreach (var unit in GetTrackedUnits(selectedIds, includeRemoved: true).Where(o => o.Removed))
            {
                units.Add(new Unit
                {
                    Guid = unit.Guid,
                    Removed = false,
                    Restorer = restorer,
                    RestoreDate = DateTimeOffset.UtcNow,
                });
            }

            // Nothing is sent when no selected unit is a tracked removed unit.
            if (units.Count == 0) return;

            var message = new WsMessage
            {
                Type = MessageType.Restore,
                Units = units,
            };
            _socket.Send(message.ToJson(false));
        }

        /// <summary>
        /// Rebuilds the boxes and removed layers from the map and keeps previews.
        /// CreateOrUpdateUnitObject reads Panel.ShowRemoved again, so removed units come back gray
        /// on the removed layer or are deleted.
        /// </summary>
        public void RefreshUnitDisplay()
        {
            RhinoDoc rhDoc = RhinoDoc.ActiveDoc;
            var trackedUnits = _unitsByGuid.Values.ToArray();

            RemoveAllUnitObjects(rhDoc, includePreviews: false);
            foreach (var unit in trackedUnits)
            {
                CreateOrUpdateUnitObject(unit, rhDoc, layerName: "boxes", locked: false);
            }

            rhDoc.Views.Redraw();
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Transform events are subscribed on every open. The identity preview and the full unit
        /// request run only while _firstConnect is true, so an open made by the reconnect loop
        /// after a successful first open does not fetch all units again.
        /// </summary>
        void OnOpen(object sender, EventArgs e)
        {
            RhinoApp.WriteLine("CollabFab WebSocket connected.");
            SubscribeTransformEvents();
            ConnectionChanged?.Invoke(this, true);
            if (!_firstConnect) return;

            try
            {
                // When the panel has a designer identity, a sample unit with that identity's size,
                // plane and color is drawn on the previews layer. Passing the previews layer
                // clears the old previews, keeps the sample out of the unit map and skips the
                // extra preview copy.
                var identity = GetPreviewIdentitySnapshot();
                if (identity is not null && identity.HasDesignerIdentity)
                {
                    var pose = Unit.PlaneToPose(identity.Plane);

                    var sample = new Unit
                    {
                        Guid = Guid.NewGuid(),
                        Designer = identity.DesignerName,
                        Dimensions = identity.Dimensions,
                        Plane = identity.Plane,
                        Pose = pose,
                        Color = identity.DesignerColor,
                    };
                    HandleUnitPreviewUpdate(
                        new WsMessage { Type = MessageType.PreviewModification, Units = new[] { sample } },
                        RhinoDoc.ActiveDoc,
                        "previews");
                }

                var message = new WsMessage { Type = MessageType.GetAllUnits, Units = Array.Empty<Unit>() };
                _socket.Send(message.ToJson(false));
                // Cleared only after the request is sent. A failure in this block leaves it set,
                // so the next open tries again.
                _firstConnect = false;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error sending CollabFab connection message: " + ex.Message);
            }
        }

        void OnMessage(object sender, MessageEventArgs e)
        {
            // Messages come in on the socket's thread. They are handled on the UI thread, where the
            // user's transforms run too, so the unit map and the document never change on two
            // threads at once.
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    var message = WsMessage.FromJson(e.Data);
                    // A message that parses to null is logged and skipped. Any exception from
                    // parsing or handling is logged, so one bad message does not stop later ones.
                    if (message is null)
                    {
                        RhinoApp.WriteLine("CollabFab WebSocket received an empty or invalid message.");
                        return;
                    }

                    HandleIncomingMessage(message);
                    RhinoApp.WriteLine("CollabFab WebSocket message type: " + message.Type);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Error reading CollabFab WebSocket message: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Transform events are off while a message is applied, so moves that the handlers make to
        /// existing instances are not reported back as user edits. The finally block subscribes
        /// them again even when a handler throws. Message types without a case are ignored.
        /// </summary>
        private void HandleIncomingMessage(WsMessage message)
        {
            UnsubscribeTransformEvents();
            try
            {
                RhinoDoc rhDoc = RhinoDoc.ActiveDoc;

                switch (message.Type)
                {
                // Created units and finalized edits go through the same path: each one replaces
                // the tracked unit with its Guid and is redrawn on the boxes layer.
                case MessageType.FinalizationModification:
                case MessageType.InstantiationCreate:
                case MessageType.FinalizationCreate:
                    HandleUnitCreationOrUpdate(message, rhDoc, "boxes");
                    break;
                case MessageType.PreviewModification:
                    HandleUnitPreviewUpdate(
                        message,
                        rhDoc,
                        layerName: "previews");
                    break;

                case MessageType.FinalizationDeletion:
                    HandleUnitDeletion(message, rhDoc);
                    break;

                case MessageType.Restore:
                    HandleUnitRestore(message, rhDoc);
                    break;
                    
                case MessageType.GetAllUnits:
                    HandleGetAllUnits(message, rhDoc);
                    break;

                case MessageType.RobotMotion:
                    HandleRobotMotion(message);
                    break;

                case MessageType.AxesSet:
                    HandleRobotAxes(message);
                    break;
                }
            }
            finally
            {
                SubscribeTransformEvents();
            }
        }

        /// <summary>
        /// Clears the map before the objects, so no tracked unit is left without its drawing.
        /// </summary>
        private void RemoveAllUnits(RhinoDoc rhDoc)
        {
            _unitsByGuid.Clear();
            RemoveAllUnitObjects(rhDoc, includePreviews: true);
        }

        /// <summary>
        /// Deletes every object on the boxes and removed layers, and on previews when asked. Layers
        /// are matched by name. The objects are copied to an array before deleting, so the object
        /// table is not changed while it is being enumerated.
        /// </summary>
        private void RemoveAllUnitObjects(RhinoDoc rhDoc, bool includePreviews)
        {
            var layerNames = new List<string> { "boxes", "removed" };
            if (includePreviews)
            {
                layerNames.Add("previews");
            }

            IEnumerable<int> layerIndices = rhDoc.Layers
                .Where(o => layerNames.Contains(o.Name))
                .Select(o => o.Index);

            IEnumerable<RhinoObject> objs = rhDoc.Objects
                .Where(o => layerIndices.Contains(o.Attributes.LayerIndex)).ToArray();

            foreach (var item in objs)
            {
                // The Delete overload with ignoreModes set to true also removes locked and hidden
                // objects.
                rhDoc.Objects.Delete(item, false, true);
                rhDoc.Views.Redraw();
            }
            // Deletes only the definitions of the objects deleted above, so the user's own blocks
            // and the previews that are kept stay with their definitions.
            foreach (var idef in objs.OfType<InstanceObject>().Select(o => o.InstanceDefinition).Distinct())
            {
                rhDoc.InstanceDefinitions.Delete(idef);
            }
        }

        /// <summary>
        /// A soft delete: a tracked unit stays in the map with Removed set. The message's Remover
        /// is used only when present, while RemovalDate is always taken from the message. An
        /// unknown Guid is added from the message itself. The redraw then moves the unit to the
        /// removed layer or deletes its object, depending on ShowRemoved.
        /// </summary>
        private void HandleUnitDeletion(WsMessage message, RhinoDoc rhDoc)
        {
            var deletedUnits = message.Units ?? Enumerable.Empty<Unit>();
            foreach (var deletedUnit in deletedUnits.ToArray())
            {
                if (deletedUnit is null) continue;

                if (_unitsByGuid.TryGetValue(deletedUnit.Guid, out var unit))
                {
                    unit.Removed = true;
                    unit.Remover = deletedUnit.Remover ?? unit.Remover;
                    unit.RemovalDate = deletedUnit.RemovalDate;
                    CreateOrUpdateUnitObject(unit, rhDoc, layerName: "boxes", locked:false);
                }
                else
                {
                    deletedUnit.Removed = true;
                    _unitsByGuid[deletedUnit.Guid] = deletedUnit;
                    CreateOrUpdateUnitObject(deletedUnit, rhDoc, layerName: "boxes", locked:false);
                }
            }

            rhDoc.Views.ActiveView.Redraw();
        }

        /// <summary>
        /// Mirrors HandleUnitDeletion. A tracked unit gets Removed cleared and the message's
        /// Restorer when present, and a restore date that is always taken from the message. An
        /// unknown unit is stored as received; if it has no Dimensions it stays in the map but
        /// CreateOrUpdateUnitObject does not draw it.
        /// </summary>
        private void HandleUnitRestore(WsMessage message, RhinoDoc rhDoc)
        {
            var restoredUnits = message.Units ?? Enumerable.Empty<Unit>();
            foreach (var restoredUnit in restoredUnits.ToArray())
            {
                if (restoredUnit is null) continue;

                if (_unitsByGuid.TryGetValue(restoredUnit.Guid, out var unit))
                {
                    unit.Removed = false;
                    unit.Restorer = restoredUnit.Restorer ?? unit.Restorer;
                    unit.RestoreDate = restoredUnit.RestoreDate;
                    CreateOrUpdateUnitObject(unit, rhDoc, layerName: "boxes", locked:false);
                }
                else
                {
                    restoredUnit.Removed = false;
                    _unitsByGuid[restoredUnit.Guid] = restoredUnit;
                    CreateOrUpdateUnitObject(restoredUnit, rhDoc, layerName: "boxes", locked:false);
                }
            }
            rhDoc.Views.ActiveView.Redraw();
        }

        /// <summary>
        /// Replaces the whole local state with the server's list while keeping previews. Null units
        /// are skipped. With duplicate Guids the later unit wins. Units without Dimensions are
        /// stored but not drawn.
        /// </summary>
        private void HandleGetAllUnits(WsMessage message, RhinoDoc rhDoc)
        {
            _unitsByGuid.Clear();
            RemoveAllUnitObjects(rhDoc, includePreviews: false);
            foreach (var unit in message.Units ?? Enumerable.Empty<Unit>())
            {
                if (unit is null) continue;

                _unitsByGuid[unit.Guid] = unit;
                CreateOrUpdateUnitObject(unit, rhDoc, layerName: "boxes", locked: false);
            }

            rhDoc.Views.Redraw();
        }
        
        /// <summary>
        /// Draws each unit as a block instance on layerName, adding the unit to the map unless the
        /// layer is previews. After drawing, a designer-colored copy with a new Guid may be placed
        /// on the previews layer, but only when the layer is not previews, the unit's InstanceType
        /// is not ModelInstance and _previewInitiated is still false.
        /// </summary>
        private void HandleUnitPreviewUpdate(
            WsMessage message,
            RhinoDoc rhDoc,
            string layerName = "boxes",
            System.Drawing.Color? layerColor = null,
            bool locked = false)
        {
            var updatedUnits = message.Units ?? Enumerable.Empty<Unit>();
            var unitArray = updatedUnits.ToArray();
            var identity = GetPreviewIdentitySnapshot();
            ClearPreviewsLayer(message, rhDoc, layerName);
            foreach (var updatedUnit in unitArray)
            {
                // Units without Dimensions are skipped. Dimensions needs at least three entries,
                // because dims[0] to dims[2] are read below.
                if (updatedUnit is null || updatedUnit.Dimensions is null) continue;
                // Units drawn as previews are not tracked, so a redraw never puts them on the boxes
                // layer and a move of one never goes out as a finalized edit.
                if (layerName != "previews")
                {
                    _unitsByGuid[updatedUnit.Guid] = updatedUnit;
                }

                // Create a box
                var plane = updatedUnit.Plane ?? Unit.PoseToPlane(updatedUnit.Pose).Value;
                // Each size becomes an interval centred on zero, so the box is centred on the
                // plane's origin. For Dimensions {2, 4, 6} the intervals are [-1,1], [-2,2] and
                // [-3,3].
                var dims = updatedUnit.Dimensions.Select(o => new Interval(-o / 2, o / 2)).ToArray();
                var box = new Box(plane, dims[0], dims[1], dims[2]);

                var layer = rhDoc.Layers.FindName(layerName);
                if (layer is null)
                {
                    rhDoc.Layers.Add(layerName, layerColor ?? Color.Black);
                    layer = rhDoc.Layers.FindName(layerName);
                }
                layer.IsLocked = locked;
                // ObjectId asks Rhino to use the unit's Guid as the object's id, which lets
                // FindUnitObject find it with FindId.
                var attr = new ObjectAttributes
                {
                    LayerIndex = layer.Index,
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = updatedUnit.Color,
                    ObjectId = updatedUnit.Guid,
                };
                var existingObj = FindUnitObject(rhDoc, updatedUnit.Guid, layer.Index);
                var instanceDefinitionName = updatedUnit.Guid.ToString();
                // The block holds the box at BaseTransformPlane, and the instance transform maps
                // BaseTransformPlane onto the unit's plane. The unit's placement therefore lives
                // entirely in the instance transform, which OnBeforeTransformObjects reads back.
                var baseBox = new Box(CollabFabPanel.BaseTransformPlane, dims[0], dims[1], dims[2]);
                var baseBrep = baseBox.ToBrep();
                var instanceDefinition = rhDoc.InstanceDefinitions.Find(instanceDefinitionName);
                // The definition named after the Guid is reused across redraws. Its geometry is
                // replaced so a change of Dimensions shows up. If adding it fails with a negative
                // index, the unit is skipped.
                if (instanceDefinition is null)
                {
                    var instanceDefinitionIndex = rhDoc.InstanceDefinitions.Add(
                        instanceDefinitionName,
                        string.Empty,
                        Point3d.Origin,
                        baseBrep,
                        new ObjectAttributes
                        {
                            ColorSource = ObjectColorSource.ColorFromParent,
                        });
                    if (instanceDefinitionIndex < 0) continue;
                    instanceDefinition = rhDoc.InstanceDefinitions[instanceDefinitionIndex];
                }
                else
                {
                    rhDoc.InstanceDefinitions.ModifyGeometry(
                        instanceDefinition.Index,
                        baseBrep,
                        new ObjectAttributes
                        {
                            ColorSource = ObjectColorSource.ColorFromParent,
                        });
                }

                var transform = Transform.PlaneToPlane(CollabFabPanel.BaseTransformPlane, plane);
                if (existingObj is null)
                {
                    rhDoc.Objects.AddInstanceObject(instanceDefinition.Index, transform, attr);
                }
                else
                {
                    if (existingObj is InstanceObject existingInstance &&
                        existingInstance.InstanceXform.TryGetInverse(out var inverseExistingXform))
                    {
                        // Moves the instance by the difference between the old and new placement.
                        // With old transform X and new transform T, the change D = T·X⁻¹ turns X
                        // into D·X = T.
                        var deltaTransform = transform * inverseExistingXform;
                        rhDoc.Objects.Transform(existingObj.Id, deltaTransform, false);
                    }

                    // Also moves an existing object to the target layer and recolors it.
                    rhDoc.Objects.ModifyAttributes(existingObj.Id, attr, quiet: true);
                }

                // Leaves the loop body unless the layer is not previews, the InstanceType is not
                // ModelInstance and no preview copy has been made yet.
                if (!(!updatedUnit.InstanceType.Equals(InstanceType.ModelInstance) && !_previewInitiated) || layerName == "previews") continue;
                if (identity is null || !identity.HasDesignerIdentity)
                {
                    RhinoApp.WriteLine("CollabFab designer name is required before sending previews.");
                    continue;
                }

                var previewLayer = rhDoc.Layers.FindName("previews");
                if (previewLayer is null)
                {
                    rhDoc.Layers.Add("previews", Color.Black);
                    previewLayer = rhDoc.Layers.FindName("previews");
                }
                previewLayer.IsLocked = false;
                // The copy takes the designer's name and color and a fresh Guid, with the drawn
                // unit's plane and size.
                var previewUnit = new Unit
                {
                    Guid = Guid.NewGuid(),
                    Designer = identity.DesignerName,
                    Dimensions = updatedUnit.Dimensions?.ToArray(),
                    Plane = plane,
                    Pose = Unit.PlaneToPose(plane),
                    Color = identity.DesignerColor,
                };
                var previewAttr = new ObjectAttributes
                {
                    LayerIndex = previewLayer.Index,
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = previewUnit.Color,
                    ObjectId = previewUnit.Guid,
                };
                var previewInstanceDefinitionName = previewUnit.Guid.ToString();
                var previewInstanceDefinition = rhDoc.InstanceDefinitions.Find(previewInstanceDefinitionName);
                if (previewInstanceDefinition is null)
                {
                    var previewInstanceDefinitionIndex = rhDoc.InstanceDefinitions.Add(
                        previewInstanceDefinitionName,
                        string.Empty,
                        Point3d.Origin,
                        baseBrep,
                        new ObjectAttributes
                        {
                            ColorSource = ObjectColorSource.ColorFromParent,
                        });
                    if (previewInstanceDefinitionIndex < 0) continue;
                    previewInstanceDefinition = rhDoc.InstanceDefinitions[previewInstanceDefinitionIndex];
                }
                rhDoc.Objects.AddInstanceObject(previewInstanceDefinition.Index, transform, previewAttr);
                // Never reset in this class, so the copy is made at most once for the client's
                // lifetime.
                _previewInitiated = true;
            }
            rhDoc.Views.ActiveView.Redraw();
        }

        /// <summary>
        /// Every unit with Dimensions replaces the tracked unit with its Guid as a whole, with no
        /// merge of members, and is then drawn. ClearPreviewsLayer acts only when layerName is
        /// previews; the dispatch passes boxes.
        /// </summary>
        private void HandleUnitCreationOrUpdate(
            WsMessage message,
            RhinoDoc rhDoc,
            string layerName = "boxes",
            System.Drawing.Color? layerColor = null,
            bool locked = false)
        {
            var createdUnits = message.Units ?? Enumerable.Empty<Unit>();
            var unitArray = createdUnits.ToArray();
            ClearPreviewsLayer(message, rhDoc, layerName);
            foreach (var createdUnit in unitArray)
            {
                if (createdUnit is null || createdUnit.Dimensions is null) continue;
                _unitsByGuid[createdUnit.Guid] = createdUnit;
                CreateOrUpdateUnitObject(createdUnit, rhDoc, layerName, layerColor, locked);
            }
            rhDoc.Views.ActiveView.Redraw();
        }

        /// <summary>
        /// Deletes all objects on the layer only when the layer is previews, and unlocks it first;
        /// for any other layer it does nothing. Block definitions are left in place.
        /// </summary>
        private void ClearPreviewsLayer(WsMessage message, RhinoDoc rhDoc, string layerName)
        {
            if (layerName == "previews")
            {
                var objLayer = rhDoc.Layers.FindName(layerName);
                if (objLayer != null)
                {
                    objLayer.IsLocked = false;
                    var objs = rhDoc.Objects.FindByLayer(objLayer);
                    
                    foreach (var item in objs)
                    {
                        rhDoc.Objects.Delete(item, true);
                    }
                }
            }
        }

        /// <summary>
        /// Transform events are dropped on close, so moves made while offline are neither queued
        /// nor sent.
        /// </summary>
        private void OnClose(object sender, CloseEventArgs e)
        {
            RhinoApp.WriteLine("CollabFab WebSocket closed: " + e.Reason);
            UnsubscribeTransformEvents();
            ConnectionChanged?.Invoke(this, false);
            // Reconnects only after an unexpected close. Disconnect clears the flag first, so a
            // close the user asks for stays closed. A failed attempt of a running loop closes its
            // socket too; that loop goes on counting rather than starting again.
            if (_userConnectRequested && (_reconnectCts is null || _reconnectTask.IsCompleted))
            {
                StartReconnectLoop();
            }
        }

        /// <summary>
        /// The old socket's handlers are detached before it is closed, so that close does not reach
        /// OnClose and start another loop. The new socket uses _url, so Connect must have stored it
        /// first.
        /// </summary>
        private void ReplaceSocket()
        {
            if (_socket is not null)
            {
                DetachHandlers();
                if (_socket.IsAlive)
                {
                    _socket.Close();
                }
            }

            _socket = new WebSocket(_url);
            if (_url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            {
                // wss URLs get TLS 1.2 and a callback that accepts a server certificate only when
                // SslPolicyErrors is None.
                _socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                _socket.SslConfiguration.ServerCertificateValidationCallback = (sender, cert, chain, errors) => errors == SslPolicyErrors.None;
            }

            AttachHandlers();
        }

        /// <summary>
        /// The flag keeps each handler from being added twice. ReplaceSocket detaches from the old
        /// socket first, so the flag is false when the new socket is wired.
        /// </summary>
        private void AttachHandlers()
        {
            if (_handlersAttached || _socket is null) return;

            _socket.OnOpen += OnOpen;
            _socket.OnMessage += OnMessage;
            _socket.OnClose += OnClose;
            _socket.OnError += OnError;
            _handlersAttached = true;
        }

        private void DetachHandlers()
        {
            if (!_handlersAttached || _socket is null) return;

            _socket.OnOpen -= OnOpen;
            _socket.OnMessage -= OnMessage;
            _socket.OnClose -= OnClose;
            _socket.OnError -= OnError;
            _handlersAttached = false;
        }

        /// <summary>
        /// Any earlier loop is cancelled first, so at most one source can cancel a running loop.
        /// Passing the token to Task.Run also keeps the task from starting if it is cancelled
        /// before it is scheduled.
        /// </summary>
        private void StartReconnectLoop()
        {
            CancelReconnect();
            _reconnectCts = new CancellationTokenSource();
            var token = _reconnectCts.Token;

            _reconnectTask = Task.Run(() => TryReconnect(token), token);
        }

        /// <summary>
        /// A running loop holds the token, not the source, so it sees the cancellation at its next
        /// check. Thread.Sleep is not interrupted, so it may take up to two seconds to notice.
        /// </summary>
        private void CancelReconnect()
        {
            if (_reconnectCts is null) return;

            _reconnectCts.Cancel();
            _reconnectCts.Dispose();
            _reconnectCts = null;
        }

        /// <summary>
        /// Runs on a thread-pool thread. It makes at most ten attempts, each after a two-second
        /// sleep, so about twenty seconds of waiting plus connect time. It stops early when
        /// cancelled, when the connect flag is cleared or when a socket is alive. Each attempt
        /// builds a fresh socket with ReplaceSocket and connects synchronously.
        /// </summary>
        private void TryReconnect(CancellationToken token)
        {
            for (int attempt = 0; attempt < 10 && (_socket is null || !_socket.IsAlive); attempt++)
            {
                if (token.IsCancellationRequested || !_userConnectRequested) return;

                try
                {
                    Thread.Sleep(2000);

                    if (token.IsCancellationRequested || !_userConnectRequested) return;

                    RhinoApp.WriteLine($"CollabFab reconnecting attempt {attempt + 1}...");

                    ReplaceSocket();
                    // A connection made here runs OnOpen on the new socket. Because _firstConnect
                    // is usually false by then, OnOpen only resubscribes and notifies.
                    _socket.Connect();

                    if (_socket.IsAlive) return;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("CollabFab reconnect failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The flag prevents subscribing twice to RhinoDoc's static transform events, which would
        /// report each move twice.
        /// </summary>
        private void SubscribeTransformEvents()
        {
            if (_transformEventsSubscribed) return;
            RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
            RhinoDoc.AfterTransformObjects += OnAfterTransformObjects;
            _transformEventsSubscribed = true;
        }

        private void UnsubscribeTransformEvents()
        {
            if (!_transformEventsSubscribed) return;
            RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
            RhinoDoc.AfterTransformObjects -= OnAfterTransformObjects;
            _transformEventsSubscribed = false;
        }
        

        /// <summary>
        /// Runs before a move is applied. It picks instances off the removed layer whose definition
        /// name parses as a Guid and predicts each one's plane after the move. BaseTransformPlane
        /// is mapped first by the current instance transform and then by the pending e.Transform.
        /// </summary>
        private void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
        {
            var identity = GetPreviewIdentitySnapshot();
            var units = new List<Unit>();
            // The boxes layer must exist, because this index is read without a null check; Connect
            // creates it. A missing removed layer gives -1, which matches no object.
            var boxesLayerIndex = RhinoDoc.ActiveDoc.Layers.FindName("boxes").Index;
            var removedLayerIndex = RhinoDoc.ActiveDoc.Layers.FindName("removed")?.Index ?? -1;
            MessageType? messageType = null;

            foreach (var obj in e.Objects)
            {
                if (obj.Attributes.LayerIndex == removedLayerIndex)
                {
                    continue;
                }

                if (obj is not InstanceObject instanceObj)
                {
                    continue;
                }

                if (!Guid.TryParse(instanceObj.InstanceDefinition?.Name, out var unitGuid))
                {
                    continue;
                }

                var basePlane = CollabFabPanel.BaseTransformPlane;
                basePlane.Transform(instanceObj.InstanceXform);

                var representativeObject = instanceObj.InstanceDefinition?.GetObjects().FirstOrDefault();
                // Sizes are measured in definition space, so rotating the instance does not change
                // them. An instance whose definition has no valid geometry is skipped.
                var localBox = representativeObject?.Geometry?.GetBoundingBox(accurate: true) ?? BoundingBox.Empty;
                if (!localBox.IsValid)
                {
                    continue;
                }

                basePlane.Transform(e.Transform);

                var stagedMessageType = obj.Attributes.LayerIndex == boxesLayerIndex
                    ? MessageType.FinalizationModification
                    : MessageType.PreviewModification;

                // A tracked unit is cloned so the map entry stays unchanged until a finalized
                // send. An untracked Guid starts from a unit that carries only its Guid.
                var modifiedUnit = _unitsByGuid.TryGetValue(unitGuid, out var trackedUnit) ? CloneUnitForUpdate(trackedUnit) : new Unit{Guid = unitGuid};
                if (stagedMessageType == MessageType.PreviewModification)
                {
                    modifiedUnit.Designer = identity?.DesignerName ?? modifiedUnit.Designer;
                }
                modifiedUnit.Modifier = identity?.DesignerName ?? modifiedUnit.Modifier;
                modifiedUnit.ModifiedDate = DateTimeOffset.UtcNow;
                modifiedUnit.ModifierViewPose = GetCameraPose();
                modifiedUnit.Dimensions = new[]
                {
                    localBox.Max.X - localBox.Min.X,
                    localBox.Max.Y - localBox.Min.Y,
                    localBox.Max.Z - localBox.Min.Z,
                };
                modifiedUnit.Plane = basePlane;
                modifiedUnit.Pose = Unit.PlaneToPose(basePlane);
                // The designer's color wins when there is an identity; otherwise the object's own
                // color is used.
                modifiedUnit.Color = identity?.DesignerColor ?? obj.Attributes.ObjectColor;
                units.Add(modifiedUnit);

                // The first unit decides the message type for the whole batch. If the first moved
                // object sits on boxes, the batch is sent as a finalized edit; on any other layer
                // it is sent as a preview.
                messageType ??= stagedMessageType;
            }

            if (units.Count > 0)
            {
                // Keyed by the transform event id so OnAfterTransformObjects picks up the same
                // batch.
                _pendingTransformPreviews[e.TransformEventId] = units;
                _pendingTransformTypes[e.TransformEventId] = messageType ?? MessageType.PreviewModification;
            }
        }

        /// <summary>
        /// Sends the batch staged for this transform event. Previews need a designer identity while
        /// finalized edits do not. Every path that finds a staged batch removes it from both
        /// dictionaries. When the socket is not alive the batch is dropped without being sent.
        /// </summary>
        private void OnAfterTransformObjects(object sender, RhinoAfterTransformObjectsEventArgs e)
        {
            if (!_pendingTransformPreviews.TryGetValue(e.TransformEventId, out var updatedUnits))
            {
                return;
            }

            var messageType = _pendingTransformTypes.TryGetValue(e.TransformEventId, out var storedType)
                ? storedType
                : MessageType.PreviewModification;

            var identity = GetPreviewIdentitySnapshot();
            if (messageType == MessageType.PreviewModification && (identity is null || !identity.HasDesignerIdentity))
            {
                RhinoApp.WriteLine("CollabFab designer name is required before sending previews.");
                _pendingTransformPreviews.Remove(e.TransformEventId);
                _pendingTransformTypes.Remove(e.TransformEventId);
                return;
            }

            var message = new WsMessage
            {
                Type = messageType,
                Units = updatedUnits.ToArray(),
            };

            if (_socket is not null && _socket.IsAlive)
            {
                _socket.Send(message.ToJson(false));
                // Only finalized edits are written into the local map. Previews stay out of it,
                // their server echo included.
                if (messageType == MessageType.FinalizationModification)
                {
                    foreach (var unit in updatedUnits)
                    {
                        _unitsByGuid[unit.Guid] = unit;
                    }
                    // After a finalized edit the Curobo call is made but its result is not used.
                    Panel?.CuroboCommunicator?.CallCurobo(updatedUnits);
                }
                else if (Panel?.CuroboCommunicator?.CallCurobo(updatedUnits) == Reachability.Reachable)
                {
                    // Only the last unit of a reachable preview batch becomes LastPreview, as a
                    // clone with a new Guid.
                    LastPreview = ClonePreviewForSubmission(updatedUnits.LastOrDefault());
                }
            }

            _pendingTransformPreviews.Remove(e.TransformEventId);
            _pendingTransformTypes.Remove(e.TransformEventId);
        }

        /// <summary>
        /// Returns null when Panel is null; callers treat that the same as having no designer
        /// identity.
        /// </summary>
        private CollabFabPanel.PreviewIdentitySnapshot GetPreviewIdentitySnapshot()
        {
            return Panel?.GetPreviewIdentitySnapshot();
        }

        /// <summary>
        /// Draws a tracked unit with the same block-and-instance scheme as HandleUnitPreviewUpdate.
        /// Removed units are routed first: they are deleted unless ShowRemoved is true, and
        /// otherwise go to the removed layer in gray and unlocked. Units without Dimensions are
        /// ignored.
        /// </summary>
        private void CreateOrUpdateUnitObject(
            Unit unit,
            RhinoDoc rhDoc,
            string layerName = "boxes",
            System.Drawing.Color? layerColor = null,
            bool locked = false
            )
        {
            if (unit is null || unit.Dimensions is null) return;
            if (unit.Removed)
            {
                if (Panel?.ShowRemoved != true)
                {
                    // Deletes only the object whose id equals the unit's Guid; the block
                    // definition stays and is reused if the unit is shown again.
                    rhDoc.Objects.Delete(unit.Guid, false);
                    return;
                }
                layerName = "removed";
                layerColor ??= System.Drawing.Color.Gray;
                locked = false;
            }

            // Same rule as in HandleUnitPreviewUpdate: Plane when set, otherwise the converted
            // Pose, with .Value throwing when there is none.
            var plane = unit.Plane ?? Unit.PoseToPlane(unit.Pose).Value;
            var dims = unit.Dimensions.Select(o => new Interval(-o / 2, o / 2)).ToArray();

            var layer = rhDoc.Layers.FindName(layerName);
            if (layer is null)
            {
                rhDoc.Layers.Add(layerName, layerColor ?? Color.Black);
                layer = rhDoc.Layers.FindName(layerName);
            }
            layer.IsLocked = locked;

            var attr = new ObjectAttributes
            {
                LayerIndex = layer.Index,
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = unit.Removed ? Color.Gray : unit.Color,
                ObjectId = unit.Guid,
            };

            // The object may sit on a different layer. ModifyAttributes below then moves it to
            // this layer, which is how a unit passes between the boxes and removed layers.
            var existingObj = FindUnitObject(rhDoc, unit.Guid, layer.Index);
            var instanceDefinitionName = unit.Guid.ToString();
            var baseBox = new Box(CollabFabPanel.BaseTransformPlane, dims[0], dims[1], dims[2]);
            var baseBrep = baseBox.ToBrep();
            var instanceDefinition = rhDoc.InstanceDefinitions.Find(instanceDefinitionName);
            if (instanceDefinition is null)
            {
                var instanceDefinitionIndex = rhDoc.InstanceDefinitions.Add(
                    instanceDefinitionName,
                    string.Empty,
                    Point3d.Origin,
                    baseBrep,
                    new ObjectAttributes
                    {
                        ColorSource = ObjectColorSource.ColorFromParent,
                    });
                // If the definition cannot be added, the unit is left undrawn.
                if (instanceDefinitionIndex < 0) return;
                instanceDefinition = rhDoc.InstanceDefinitions[instanceDefinitionIndex];
            }
            else
            {
                rhDoc.InstanceDefinitions.ModifyGeometry(
                    instanceDefinition.Index,
                    baseBrep,
                    new ObjectAttributes
                    {
                        ColorSource = ObjectColorSource.ColorFromParent,
                    });
            }

            var transform = Transform.PlaneToPlane(CollabFabPanel.BaseTransformPlane, plane);
            if (existingObj is null)
            {
                rhDoc.Objects.AddInstanceObject(instanceDefinition.Index, transform, attr);
            }
            else
            {
                if (existingObj is InstanceObject existingInstance &&
                    existingInstance.InstanceXform.TryGetInverse(out var inverseExistingXform))
                {
                    var deltaTransform = transform * inverseExistingXform;
                    rhDoc.Objects.Transform(existingObj.Id, deltaTransform, false);
                }

                rhDoc.Objects.ModifyAttributes(existingObj.Id, attr, quiet: true);
            }
        }

        /// <summary>
        /// Finds the object for a unit and removes duplicates. An object whose id equals the Guid
        /// is preferred wherever it is, and the other instances of that unit's definition on the
        /// given layer are deleted. Otherwise the first instance on the layer is kept and the rest
        /// are deleted. Afterwards at most one instance of the unit remains on that layer, apart
        /// from the id match itself. The result is null when nothing matches.
        /// </summary>
        private static RhinoObject FindUnitObject(RhinoDoc rhDoc, Guid unitGuid, int layerIndex)
        {
            var exactObject = rhDoc.Objects.FindId(unitGuid);

            var instanceDefinitionName = unitGuid.ToString();
            var matchingObjects = rhDoc.Objects
                .Where(o => o.Attributes.LayerIndex == layerIndex &&
                            o is InstanceObject instanceObject &&
                            instanceObject.InstanceDefinition?.Name == instanceDefinitionName)
                .ToArray();

            if (exactObject is not null)
            {
                foreach (var obj in matchingObjects.Where(o => o.Id != exactObject.Id))
                {
                    rhDoc.Objects.Delete(obj, false, true);
                }
                return exactObject;
            }

            var existingObject = matchingObjects.FirstOrDefault();
            foreach (var obj in matchingObjects.Skip(1))
            {
                rhDoc.Objects.Delete(obj, false, true);
            }

            return existingObject;
        }

        /// <summary>
        /// Merges the received motions by key; a missing dictionary adds nothing.
        /// </summary>
        private void HandleRobotMotion(WsMessage message)
        {
            foreach (var kv in message.RobotMotion ?? new Dictionary<int, CuroboCall>())
            {
                _robotMotion[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Merges the received axis values by key; the lists are stored as received.
        /// </summary>
        private void HandleRobotAxes(WsMessage message)
        {
            foreach (var kv in message.RobotCurrentAxes ?? new Dictionary<int, List<double>>())
            {
                _robotCurrentAxes[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Describes the active viewport's camera frame as a pose. It is stamped on each moved unit
        /// as the modifier's view.
        /// </summary>
        private static double[] GetCameraPose()
        {
            var viewport = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            viewport.GetCameraFrame(out var cameraFrame);
            return Unit.PlaneToPose(cameraFrame);
        }

        /// <summary>
        /// Copies Dimensions and Pose into new arrays, so changes to the copy's arrays do not reach
        /// the tracked unit. The other members are assigned as they are.
        /// </summary>
        private static Unit CloneUnitForUpdate(Unit unit)
        {
            return new Unit
            {
                Guid = unit.Guid,
                Designer = unit.Designer,
                Modifier = unit.Modifier,
                Dimensions = unit.Dimensions?.ToArray(),
                Plane = unit.Plane,
                Pose = unit.Pose?.ToArray(),
                Color = unit.Color,
                InstanceType = unit.InstanceType,
                Builder = unit.Builder,
                BuiltDate = unit.BuiltDate,
                CommentMessages = unit.CommentMessages,
                ConfirmedDate = unit.ConfirmedDate,
                Connections = unit.Connections,
                Cost = unit.Cost,
                CreatedDate = unit.CreatedDate,
                DesignerViewPose = unit.DesignerViewPose,
                InspectedDate = unit.InspectedDate,
                Inspector = unit.Inspector,
                Materials = unit.Materials,
                ModifiedDate = unit.ModifiedDate,
                ModifierViewPose = unit.ModifierViewPose,
                Priority = unit.Priority,
                Reachability = unit.Reachability,
                RemovalDate = unit.RemovalDate,
                Removed = unit.Removed,
                Remover = unit.Remover,
                RestoreDate = unit.RestoreDate,
                Restorer = unit.Restorer,
                Status = unit.Status,
                Tags = unit.Tags,
                Weight = unit.Weight,
            };
        }

        /// <summary>
        /// Returns null for null input. Each call gets a fresh Guid. The plane is taken from Plane
        /// or else from Pose, and Pose is rebuilt from that plane so the two agree. Modifier,
        /// ModifiedDate, ModifierViewPose and RestoreDate are not copied and keep their defaults.
        /// </summary>
        private static Unit ClonePreviewForSubmission(Unit previewUnit)
        {
            if (previewUnit is null) return null;

            var plane = previewUnit.Plane ?? Unit.PoseToPlane(previewUnit.Pose).Value;
            return new Unit
            {
                Guid = Guid.NewGuid(),
                Designer = previewUnit.Designer,
                Dimensions = previewUnit.Dimensions?.ToArray(),
                Plane = plane,
                Pose = Unit.PlaneToPose(plane),
                Color = previewUnit.Color,
                InstanceType = previewUnit.InstanceType,
                Builder = previewUnit.Builder,
                BuiltDate = previewUnit.BuiltDate,
                CommentMessages = previewUnit.CommentMessages,
                ConfirmedDate = previewUnit.ConfirmedDate,
                Connections = previewUnit.Connections,
                Cost = previewUnit.Cost,
                CreatedDate = previewUnit.CreatedDate,
                DesignerViewPose = previewUnit.DesignerViewPose,
                InspectedDate = previewUnit.InspectedDate,
                Inspector = previewUnit.Inspector,
                Materials = previewUnit.Materials,
                Priority = previewUnit.Priority,
                Reachability = previewUnit.Reachability,
                RemovalDate = previewUnit.RemovalDate,
                Removed = previewUnit.Removed,
                Remover = previewUnit.Remover,
                Restorer = previewUnit.Restorer,
                Status = previewUnit.Status,
                Tags = previewUnit.Tags,
                Weight = previewUnit.Weight,
            };
        }

        /// <summary>
        /// Only logs the error. Reconnecting is driven by OnClose.
        /// </summary>
        void OnError(object sender, ErrorEventArgs e)
        {
            RhinoApp.WriteLine("CollabFab WebSocket error: " + e.Message);
        }


        private WebSocket _socket;
        /// <summary>
        /// True from Connect until Disconnect. OnClose and TryReconnect read it to decide whether
        /// to keep reconnecting.
        /// </summary>
        private bool _userConnectRequested;
        private bool _transformEventsSubscribed;
        private bool _previewInitiated;
        private bool _handlersAttached;
        private string _url;
        private CancellationTokenSource _reconnectCts;
        /// <summary>
        /// Starts as a completed task so OnClose can read IsCompleted before any loop has run.
        /// </summary>
        private Task _reconnectTask = Task.CompletedTask;
        /// <summary>
        /// True until the first open after Connect or Disconnect sends its full-unit request.
        /// </summary>
        private bool _firstConnect = true;
        /// <summary>
        /// Units drawn on the boxes and removed layers, removed ones included. Units drawn only as
        /// previews are not in it.
        /// </summary>
        private readonly Dictionary<Guid, Unit> _unitsByGuid = new Dictionary<Guid, Unit>();
        /// <summary>
        /// Written and removed together with _pendingTransformTypes, both keyed by transform event
        /// id.
        /// </summary>
        private readonly Dictionary<uint, List<Unit>> _pendingTransformPreviews = new Dictionary<uint, List<Unit>>();
        private readonly Dictionary<uint, MessageType> _pendingTransformTypes = new Dictionary<uint, MessageType>();
        /// <summary>
        /// Exposed read-only through RobotMotion.
        /// </summary>
        private readonly Dictionary<int, CuroboCall> _robotMotion = new Dictionary<int, CuroboCall>();
        private readonly Dictionary<int, List<double>> _robotCurrentAxes = new Dictionary<int, List<double>>();
    }
}
