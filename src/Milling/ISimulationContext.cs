/*
 * Sets the contract for shared simulation state: play mode, material and tool settings, view
 * settings and position data, with a change event for each, plus ILogger. Simulation and the tool
 * views take a context, read its current settings and subscribe to its events. The event delegates
 * each pass along the new value or type. Play and start mode enums sit alongside.
 */
using System;
using System.Collections.Generic;
using CNCSim.Milling.Tools;
using CNCSim.Milling.Objects;
using CNCSim.Milling.Controllers;
using System.Drawing;
using ISLib.Drawing.RenderSystem;
using CNCSim.Drawing.Tools;
using CNCSim.Drawing.Objects;

namespace CNCSim.Milling
{    
    public interface ISimulationContext : ILogger
    {        

        #region Properties

        PlayMode PlayMode { get;}
        bool BumpMappingSupported { get; }                
        MaterialSettings MaterialSettings { get; }
        ToolSettings ToolSettings { get; }
        ToolViewSettings ToolViewSettings { get; }
        ToolPathViewSettings ToolPathViewSettings { get; }
        MaterialViewSettings MaterialViewSettings { get; }
        /// <summary>
        /// Each position is held as a raw byte array, and a replacement of the list is announced
        /// through PositionsChanged.
        /// </summary>
        IList<byte[]> Positions { get; }        
        #endregion
        
        #region Events

        event MaterialEventHandler MaterialSettingsChanged;
        /// <summary>
        /// Passes a Type rather than an instance. Simulation builds the tool with Activator,
        /// handing it this context, so the type needs a constructor that accepts it.
        /// </summary>
        event ToolTypeEventHandler ToolTypeChanged;
        event ToolSettingEventHandler ToolSettingsChanged;
        event ToolViewSettingEventHandler ToolViewSettingsChanged;
        event ColorEventHandler ToolViewColorChanged;
        event MaterialViewEventHandler MaterialViewSettingsChanged;
        event ColorEventHandler MaterialViewColorChanged;
        event MaterialViewEventHandler MaterialViewTextureChanged;        
        /// <summary>
        /// Same pattern as ToolTypeChanged: the receiver constructs the controller from the type
        /// using the context.
        /// </summary>
        event ControllerTypeEventHandler ControllerTypeChanged;
        event PositionsEventHandler PositionsChanged;
        #endregion

    }

    public enum PlayMode
    {
        Normal,
        Fast,
        ToEnd,
        ToIndex
    }

    public enum StartMode
    {
        FromBegining,
        FromCurrent
    }

    public delegate void ColorEventHandler(Color col);
    public delegate void MaterialEventHandler(MaterialSettings materialSettings);
    public delegate void MaterialViewEventHandler(MaterialViewSettings viewSettings);
    public delegate void ToolTypeEventHandler(Type toolType);
    public delegate void ToolSettingEventHandler(ToolSettings toolSettings);
    public delegate void ToolViewSettingEventHandler(ToolViewSettings toolViewSettings);
    public delegate void ControllerTypeEventHandler(Type controllerType);
    public delegate void PositionsEventHandler(IList<byte[]> positions);
}
