/*
 * Hosts a CNC milling simulation inside a WinForms user control. It holds the material, tool,
 * controller and view settings, and raises a change event whenever one of them is set. Initialize
 * creates the render system, then a Simulation and a Scene that both get this control as their
 * context, so nothing that touches _renderSystem, _simulation or _scene can run before it
 * succeeds. Normal and Fast playback step the simulation from a WinForms timer on the UI thread.
 * ToEnd and ToIndex run updateSimOnly on a worker through BeginInvoke and marshal progress and the
 * final mesh rebuild back with Invoke, while the worker polls the lock-guarded endSimOnly flag to
 * stop early. Mouse input on the render target drives the camera, and Ctrl plus left click selects
 * a tool path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ISLib.Drawing.RenderSystem;
using ISLib.Math;
using CNCSim.Drawing;
using CNCSim.Milling;
using CNCSim.Milling.Objects;
using CNCSim.Milling.Tools;
using CNCSim.Milling.Controllers;
using CNCSim.Drawing.Objects;
using CNCSim.Drawing.Tools;

namespace CNCSim
{
    /// <summary>
    /// Passed as ISimulationContext to Simulation and Scene in Initialize, and as ILogger it
    /// forwards to the logger given to Initialize.
    /// </summary>
    public class CNCSimControl : UserControl, ISimulationContext, ILogger
    {
        //interval of update in miliseconds
        private const int _normalTimerInterval = 100;
        /// <summary>
        /// The timer interval is also the step size: _updateTimer_Tick passes Interval to update,
        /// so Normal advances the simulation by 100 per tick and Fast by 30 per tick.
        /// </summary>
        private const int _fastTimerInterval = 30;

        /// <summary>
        /// Created by reflection in Initialize and null until then; the render target handlers
        /// return early while it is null.
        /// </summary>
        private RenderSystem _renderSystem;
        /// <summary>
        /// Reused for every paint; Initialize replaces it with one that carries the render system's
        /// camera.
        /// </summary>
        RenderSystemDrawArgs _drawArgs;
        /// <summary>
        /// One instance shared by all mouse handlers, which overwrite its fields on each event;
        /// WheelDelta is written only by the wheel handler, so it keeps its last value in the
        /// others.
        /// </summary>
        DraggingUpdateArgs _dragArgs;



        /// <summary>
        /// Both objects are built in Initialize and stay null until then, so most property setters
        /// below need Initialize to have run first.
        /// </summary>
        Simulation _simulation;
        Scene _scene;

        //types of cutters and approximation
        Type _toolType;
        /// <summary>
        /// The type must derive from BaseTool; toolChanged checks this and throws otherwise.
        /// </summary>
        ToolSettings _toolSettings;
        ToolViewSettings _toolViewSettings;
        /// <summary>
        /// The type must derive from BaseController; controllerTypeChanged checks this and throws
        /// otherwise.
        /// </summary>
        Type _controllerType;


        MaterialSettings _materialSettings;
        MaterialViewSettings _materialViewSettings;

        /// <summary>
        /// Copies the material Z size and Z position and the start tool position, which the setters
        /// below keep in step so the path view matches the material.
        /// </summary>
        ToolPathViewSettings _toolPathViewSettings;

        //parsing
        IList<byte[]> _positions;

        //position (in milimeters) of cutter before starting simulation (both d or m file).        
        Vector3 _startToolPosition;

        //timers for simulation
        private Timer _updateTimer;

        /// <summary>
        /// Set by StartSimulation and read by isOneThreadedSimulationPlaying to tell timer playback
        /// apart from the worker modes.
        /// </summary>
        private PlayMode _playMode;
        private StartMode _startMode;
		/// <summary>
		/// While true, materialSettingsChanged returns without raising its event, so several
		/// material properties can be set with only one notification, sent by
		/// EndMaterialSettingsChange.
		/// </summary>
		private bool     _beginChange;


		/// <summary>
		/// Lock object for _endSimOnly, which the worker reads while the UI thread writes it.
		/// </summary>
		private object _endSimOnlyMutex;
		private bool   _endSimOnly;
        public event MaterialEventHandler MaterialSettingsChanged;
        public event ToolTypeEventHandler ToolTypeChanged;
        public event ToolViewSettingEventHandler ToolViewSettingsChanged;
        public event ControllerTypeEventHandler ControllerTypeChanged;
        public event PositionsEventHandler PositionsChanged;

        /// <summary>
        /// Called with a completion percentage from 0 to 100, marshalled to the UI thread by
        /// simUpdate.
        /// </summary>
        public event UpdateDelegate SimulationUpdate;
        /// <summary>
        /// Called with 100 both from timer playback and from endSimInvoked after a worker run.
        /// </summary>
        public event UpdateDelegate SimulationEnded;
        
        /// <summary>
        /// Minimum tool travel that update accumulates before it moves the tool model and repaints;
        /// with 0 the do-while runs exactly one step per call.
        /// </summary>
        private float _dontUpdatePathLen;

        //for events independed of one thread simulation
        public event ToolSettingEventHandler ToolSettingsChanged;
        public event MaterialViewEventHandler MaterialViewSettingsChanged;
        public event ColorEventHandler MaterialViewColorChanged;
        public event MaterialViewEventHandler MaterialViewTextureChanged;
        public event ColorEventHandler ToolViewColorChanged;
        public event SelectPathDelegate PathSelected;

        /// <summary>
        /// Null until Initialize, so Log and LogLine calls before then are dropped.
        /// </summary>
        private ILogger _logger;

        private IContainer components = null;

        #region material and cutter settings

        public MaterialSettings MaterialSettings
        {
            get { return _materialSettings; }          
        }

        /// <summary>
        /// Replacing the whole object raises ToolViewSettingsChanged with the new instance.
        /// </summary>
        public ToolViewSettings ToolViewSettings
        {
            get { return _toolViewSettings; }
            set 
            { 
                _toolViewSettings = value;
                toolViewSettingsChanged();
            }
        }

        public ToolSettings ToolSettings
        {
            get { return _toolSettings; }
        }

        public ToolPathViewSettings ToolPathViewSettings
        {
            get { return _toolPathViewSettings; }
        }

        public MaterialViewSettings MaterialViewSettings
        {
            get { return _materialViewSettings; }
        }

        public PlayMode PlayMode
        {
            get { return _playMode; }
        }



        /// <summary>
        /// Each material size setter writes into _materialSettings and raises
        /// MaterialSettingsChanged, unless it runs between BeginMaterialSettingsChange and
        /// EndMaterialSettingsChange.
        /// </summary>
        public float MaterialSizeX
        {
            get { return _materialSettings.MaterialSizeX; }
            set 
            {
                _materialSettings.MaterialSizeX = value;
                materialSettingsChanged();
            }
        }

        public float MaterialSizeY
        {
            get { return _materialSettings.MaterialSizeY; }
            set
            {
                _materialSettings.MaterialSizeY = value;
                materialSettingsChanged();
            }
        }

        /// <summary>
        /// Also copies the height into the tool path view settings, so the path drawing follows the
        /// material height.
        /// </summary>
        public float MaterialSizeZ
        {
            get { return _materialSettings.MaterialSizeZ; }
            set
            {
                _materialSettings.MaterialSizeZ = value;
                _toolPathViewSettings.ZMatSize = value;
                materialSettingsChanged();
            }
        }

        public float MaterialCellSize
        {
            get { return _materialSettings.CellSize; }
            set
            {
                _materialSettings.CellSize = value;
                materialSettingsChanged();
            }
        }

        /// <summary>
        /// Unlike the size setters this raises no event and only repaints, after copying the Z
        /// coordinate into the tool path view settings.
        /// </summary>
        public Vector3 MaterialPosition
        {
            get { return _materialSettings.Position; }
            set
            {
                _materialSettings.Position = value;
                _toolPathViewSettings.ZMatPos = value.z;
                Refresh();
            }
        }

        public Color MaterialColor
        {
            get { return _materialViewSettings.MeshColor; }
            set
            {
                _materialViewSettings.MeshColor = value;
                materialViewColorChanged();
            }
        }

        
        public bool MaterialVisible
        {
            get { return _materialViewSettings.MeshVisible; }
            set
            {
                _materialViewSettings.MeshVisible = value;
                Refresh();
            }
        }

        public ToolPathVisibility ToolPathVisibility
        {
            get { return _toolPathViewSettings.PathVisibility; }
            set
            {
                _toolPathViewSettings.PathVisibility = value;
                Refresh();
            }
        }

        /// <summary>
        /// Assigning a type that does not derive from BaseTool makes toolChanged throw
        /// ArgumentException after the field has been written.
        /// </summary>
        public Type ToolType
        {
            get { return _toolType; }
            set
            {
                _toolType = value;
                toolChanged();
            }
        }

        /// <summary>
        /// Assigning a type that does not derive from BaseController makes controllerTypeChanged
        /// throw ArgumentException after the field has been written.
        /// </summary>
        public Type ControllerType
        {
            get { return _controllerType; }
            set
            {
                _controllerType = value;
                controllerTypeChanged();
            }
        }

        /// <summary>
        /// The three tool shape setters share toolSettingsChanged, which raises ToolSettingsChanged
        /// with the whole settings object.
        /// </summary>
        public float ToolRadius
        {
            get { return _toolSettings.Radius; }
            set
            {
                _toolSettings.Radius = value;
                toolSettingsChanged();
            }
        }

        public float ToolRadius2
        {
            get { return _toolSettings.Radius2; }
            set
            {
                _toolSettings.Radius2 = value;
                toolSettingsChanged();
            }
        }

        public float ToolAngle
        {
            get { return _toolSettings.Angle; }
            set
            {
                _toolSettings.Angle = value;
                toolSettingsChanged();
            }
        }

        public bool MaterialWireframe
        {
            get { return _materialViewSettings.Wireframe; }
            set
            {
                _materialViewSettings.Wireframe = value;
                Refresh();
            }
        }

        /// <summary>
        /// Raises MaterialViewTextureChanged with the whole view settings object, not just the path
        /// string.
        /// </summary>
        public String MaterialTexture
        {
            get { return _materialViewSettings.TexturePath; }
            set
            {
                _materialViewSettings.TexturePath = value;
                materialViewTextureChanged();
            }
        }

        /// <summary>
        /// The setter writes the controller first and then reads its ToolPosition back, so the
        /// scene's tool model shows whatever position the controller holds after the write.
        /// </summary>
        public Vector3 ToolPosition
        {
            get { return _simulation.Controller.ToolPosition; }
            set
            {
                _simulation.Controller.ToolPosition = value;
                _scene.Tool.Position = _simulation.Controller.ToolPosition;
                Refresh();
            }
        }

        /// <summary>
        /// Used as the place where Controller.Prepare puts the tool when StartSimulation is called
        /// with StartMode.FromBegining; it is also copied to the path view.
        /// </summary>
        public Vector3 StartToolPosition
        {
            get { return _startToolPosition; }
            set
            {
                _startToolPosition = value;
                _toolPathViewSettings.StartPosition = value;
                Refresh();
            }
        }

        /// <summary>
        /// The tool limit setters raise no event and only repaint.
        /// </summary>
        public float ToolMaxX
        {
            get { return _toolSettings.MaxX; }
            set 
            { 
                _toolSettings.MaxX = value;
                Refresh();
            }
        }

        public float ToolMaxY
        {
            get { return _toolSettings.MaxY; }
            set 
            { 
                _toolSettings.MaxY = value;
                Refresh();
            }
        }

        public float ToolMinX
        {
            get { return _toolSettings.MinX; }
            set 
            { 
                _toolSettings.MinX = value;
                Refresh();
            }
        }

        public float ToolMinY
        {
            get { return _toolSettings.MinY; }
            set 
            { 
                _toolSettings.MinY = value;
                Refresh();
            }
        }

        /// <summary>
        /// Reads and writes the scene's tool path selection directly; setting it does not raise
        /// PathSelected, which only the Ctrl plus left click handler raises.
        /// </summary>
        public int SelectToolPathIndex
        {
            get { return _scene.ToolPath.SelectedPathStructIndex; }
            set 
            {
                _scene.ToolPath.SelectedPathStructIndex = value;
                Refresh();
            }
        }

        public Color ToolViewColor
        {
            get { return _toolViewSettings.ToolColor; }
            set
            {
                _toolViewSettings.ToolColor = value;
                toolViewColorChanged();
            }
        }

        public float DontUpdatePathLength
        {
            get { return _dontUpdatePathLen; }
            set { _dontUpdatePathLen = value; }
        }

        /// <summary>
        /// Clears the current deformation before switching, then SetBumpMapCellSize(4) marks the
        /// whole material as deformed and recreates the mesh in the new mode.
        /// </summary>
        public bool EnableMaterialBumpMapping
        {
            get { return _scene.MaterialBumpMapping; }
            set
            {
                _simulation.Material.CurrentDeformation.Reset();
                _scene.MaterialBumpMapping = value;
                SetBumpMapCellSize(4);
            }
        }

        /// <summary>
        /// Reports whether the render system has shaders; SetBumpMapCellSize only installs bump
        /// view settings when this is true.
        /// </summary>
        public bool BumpMappingSupported
        {
            get { return _renderSystem.ShadersEnabled; }
        }
        #endregion

        #region methods and properties for control of simulation in independed thread

        /// <summary>
        /// The lock is needed because updateSimOnly reads this on the worker thread while
        /// StopSimulation and goToIndex write it on the UI thread.
        /// </summary>
        private bool endSimOnly
        {
            get 
            {
                lock (_endSimOnlyMutex)
                {
                    return _endSimOnly;
                }
            }
            set 
            {
                lock (_endSimOnlyMutex)
                {
                    _endSimOnly = value;
                }
            }
        }

        /// <summary>
        /// True only while the timer is running in Normal or Fast mode; SetBumpMapCellSize uses it
        /// to rebuild with ResetMesh during that playback and OptimizeMesh otherwise.
        /// </summary>
        private bool isOneThreadedSimulationPlaying
        {
            get
            {
                if (_updateTimer.Enabled)
                {
                    if (_playMode == PlayMode.Fast || _playMode == PlayMode.Normal)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        //sequence of instructions
        public IList<byte[]> Positions
        {
            // updateSimOnly uses Count as the progress denominator when no end index is set.
            get { return _positions; }
            set
            {
                _positions = value;
                positionsChanged();
            }
        }

        #endregion

        /// <summary>
        /// Minimum wall-clock gap between two progress events from the worker thread.
        /// </summary>
        readonly TimeSpan _simulationUpdateEventPeriod = new TimeSpan(0, 0, 1);

        /// <summary>
        /// Sets default settings only; the render system, simulation and scene are not created
        /// until Initialize.
        /// </summary>
        public CNCSimControl()
        {
            InitializeComponent();
            _endSimOnlyMutex = new object();

            
            _drawArgs = new RenderSystemDrawArgs();
            _dragArgs = new DraggingUpdateArgs();

            _materialSettings = new MaterialSettings();
            // With these defaults and a cell size of 0.5, the block is 150 by 150 by 60 units.
            _materialSettings.MaterialSizeX = 150f;
            _materialSettings.MaterialSizeY = 150f;
            _materialSettings.MaterialSizeZ = 60f;
            _materialSettings.CellSize = 0.5f;            

            _toolType = typeof(FlatTool);
            _toolSettings = new ToolSettings(5);
            _toolViewSettings = new ToolViewSettings(Color.Gray);

            _controllerType = typeof(PathController);

            // Bump view settings are the default, even before it is known whether shaders are
            // available.
            _materialViewSettings = new BumpMaterialViewSettings(Color.Goldenrod);
            _toolPathViewSettings = new ToolPathViewSettings();
            _toolPathViewSettings.ZMatSize = _materialSettings.MaterialSizeZ;
            _toolPathViewSettings.ZMatPos = _materialSettings.Position.z;

            // The timer is created here but started only by StartSimulation in Normal or Fast
            // mode.
            _updateTimer = new Timer();
            _updateTimer.Tick += new EventHandler(_updateTimer_Tick);
            _playMode = PlayMode.Normal;
            _startMode = StartMode.FromBegining;

   
			_beginChange = false;
        }

        #region events handlers

        /// <summary>
        /// The tick interval in milliseconds doubles as the simulation step, so the step size
        /// follows the play mode.
        /// </summary>
        void _updateTimer_Tick(object sender, EventArgs e)
        {
            update(_updateTimer.Interval);
        }

        /// <summary>
        /// Resets the render system after the target changes size; this is skipped before
        /// Initialize.
        /// </summary>
        void RenderTarget_Resize(object sender, System.EventArgs e)
        {
            if (_renderSystem  == null)
                return;

            _renderSystem.Reset();
        }

        /// <summary>
        /// Renders the scene between BeginRender and EndRender using the shared draw arguments.
        /// </summary>
        void RenderTarget_Paint(object sender, PaintEventArgs e)
        {
            if (_renderSystem == null)
                return;

            _renderSystem.BeginRender(_drawArgs);
            _scene.Render(_drawArgs);
            _renderSystem.EndRender();
        }

        /// <summary>
        /// Only moves with a button held count as camera drags; plain hovering does nothing.
        /// </summary>
        void RenderTarget_MouseMove(object sender, MouseEventArgs e)
        {
            if (_renderSystem == null || _renderSystem.Camera == null)
                return;

            if (e.Button != MouseButtons.None)
            {
                _dragArgs.MouseScreenPos = e.Location;
                _dragArgs.Button = getMouseButtons(e.Button);
                _dragArgs.Keys = getModifierKeys();
                _renderSystem.Camera.OnDrag(_dragArgs);
                Refresh();
            }
        }

        /// <summary>
        /// Always starts a camera drag; with the left button and Ctrl held it also casts a ray
        /// through the cursor and tries to select a tool path.
        /// </summary>
        void RenderTarget_MouseDown(object sender, MouseEventArgs e)
        {
            if (_renderSystem == null || _renderSystem.Camera == null)
                return;

            _dragArgs.MouseScreenPos = e.Location;
            _dragArgs.Button = getMouseButtons(e.Button);
            _dragArgs.Keys = getModifierKeys();
            _renderSystem.Camera.OnBeginDrag(_dragArgs);

            // Both vectors are filled by UnprojectRay through ref and hold the ray's origin and
            // direction.
            Vector3 vecFrom = new Vector3(), vecDir = new Vector3();

            if ((_dragArgs.Button & MouseButtonMask.Left) > 0 && (_dragArgs.Keys & ModifierKey.Ctrl) > 0)
            {
                _renderSystem.UnprojectRay(_dragArgs.MouseScreenPos.X, _dragArgs.MouseScreenPos.Y, ref vecFrom, ref vecDir);

                if (_scene.ToolPath != null && _scene.ToolPath.SelectFromRay(vecFrom, vecDir))
                {
                    // Raised only when the ray actually hit a path, with the newly selected index.
                    if (PathSelected != null)
                        PathSelected(_scene.ToolPath.SelectedPathStructIndex);
                }
            }

            Refresh();
        }

        void RenderTarget_MouseUp(object sender, MouseEventArgs e)
        {
            if (_renderSystem == null || _renderSystem.Camera == null)
                return;

            _dragArgs.MouseScreenPos = e.Location;
            _dragArgs.Button = getMouseButtons(e.Button);
            _dragArgs.Keys = getModifierKeys();
            _renderSystem.Camera.OnEndDrag(_dragArgs);           
            Refresh();
        }

        /// <summary>
        /// The wheel is reported to the camera as its own button kind, together with the raw delta
        /// from WinForms.
        /// </summary>
        void RenderTarget_MouseWheel(object sender, MouseEventArgs e)
        {
            if (_renderSystem == null || _renderSystem.Camera == null)
                return;

            _dragArgs.MouseScreenPos = e.Location;
            _dragArgs.Button = MouseButtonMask.MouseWheel;
            _dragArgs.WheelDelta = e.Delta;
            _dragArgs.Keys = getModifierKeys();
            _renderSystem.Camera.OnWheelRotate(_dragArgs);
            Refresh();
        }


        #endregion

        #region overrided methods

        /// <summary>
        /// Skips the default WinForms background erase for this control.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            //do nothing
        }

        /// <summary>
        /// Disposes the update timer as well as the designer container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing && _updateTimer != null)
            {
                _updateTimer.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion


        #region public methods
        /// <summary>
        /// Returns false and leaves the simulation and scene uncreated when the render system fails
        /// to initialize; on success it hooks the render target events, builds Simulation then
        /// Scene, and raises every change method so listeners receive the defaults.
        /// </summary>
        public bool Initialize(Type renderSystemType, RenderSystemCreateArgs createArgs, ILogger logger)
        {
            _logger = logger;
            // This eye point is only for the camera's creation, because SetViewPlane(ViewPlane.XY)
            // at the end replaces it with one derived from the material size.
            createArgs.CameraCreateArgs.EyePt = new Vector3(-75.0f, -75.0f, -500.0f);
            _renderSystem = (RenderSystem)Activator.CreateInstance(renderSystemType);

            if (_renderSystem.Initialize(createArgs))
            {
                logger.LogLine(LogLevel.Info, "Created render system of a type " + renderSystemType.ToString());

                // Replaced here so the draw arguments carry the camera that the render system just
                // created.
                _drawArgs = new RenderSystemDrawArgs();
                _drawArgs.Camera = _renderSystem.Camera;

                createArgs.RenderTarget.Paint += new PaintEventHandler(RenderTarget_Paint);
                createArgs.RenderTarget.Resize += new EventHandler(RenderTarget_Resize);
                createArgs.RenderTarget.MouseMove += new MouseEventHandler(RenderTarget_MouseMove);
                createArgs.RenderTarget.MouseUp += new MouseEventHandler(RenderTarget_MouseUp);
                createArgs.RenderTarget.MouseDown += new MouseEventHandler(RenderTarget_MouseDown);
                createArgs.RenderTarget.MouseWheel += new MouseEventHandler(RenderTarget_MouseWheel);                
            }
            else
            {
                logger.LogLine(LogLevel.Error,
                    "Error creating render system of a type " + renderSystemType.ToString());
                return false;
            }

            // The simulation is created before the scene, and both take this control as their
            // context.
            _simulation = new Simulation(this);
            _scene = new Scene(this);

            logger.LogLine(LogLevel.Warning, "Using VBO in mesh: " + _scene.Mesh.VBOSupported);

            // Raised only after both objects exist, then the mesh is built from the fresh material
            // with no controller.
            materialSettingsChanged();
            _scene.Mesh.UpdateMesh(_simulation.Material, null, IndicesUpdateMode.OptimizeMesh);

            toolChanged();
            toolViewSettingsChanged();
            controllerTypeChanged();


            // With the default 150 by 150 by 60 material this puts the eye at (-75, -75, -30).
            SetViewPlane(ViewPlane.XY);

            return true;
        }

        #endregion

        #region private methods
        /// <summary>
        /// Steps the simulation by dt until the tool has travelled at least _dontUpdatePathLen or
        /// the path ends. For example, with a limit of 5 and steps of 2 units, it runs three steps
        /// (2, 4, 6) before moving the tool model and repainting once.
        /// </summary>
        private void update(float dt)
        {
            float dist = 0f;
            bool end = false;
            do
            {
                end = _simulation.Update(dt);
                // The last step rebuilds with OptimizeMesh; the other steps use ResetMesh so the
                // mesh keeps up while the path is still running.
                _scene.Mesh.UpdateMesh(_simulation.Material, _simulation.Controller, end ? IndicesUpdateMode.OptimizeMesh : IndicesUpdateMode.ResetMesh);

                if (end)
                {
                    // Stops timer playback; when called from SimulationNextStep the timer is
                    // usually already stopped.
                    _updateTimer.Stop();
                    if (SimulationEnded != null)
                        SimulationEnded(100.0f);

                    break;
                }
                else
                {
                    // Travel is measured as the straight-line distance between the controller's
                    // previous and current positions for each step.
                    dist += (_simulation.Controller.ToolPosition - _simulation.Controller.PrevToolPosition).Length;
                    
                }
            }
            while (dist < _dontUpdatePathLen);
            

            //update of tool position and view of current path
            _scene.Tool.Position = _simulation.Controller.ToolPosition;
            _scene.ToolPath.UpdateCurrentPathIndex(_simulation.Controller.CurrentPathIndex);
            Refresh();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Name = "CNCSimControl";
            this.Size = new Size(412, 316);
            this.ResumeLayout(false);
        }
        #endregion

        #region public control of simulation methods
        /// <summary>
        /// An end index of -1 means the path has no end limit.
        /// </summary>
        public void StartSimulation(PlayMode pm, StartMode sm)
        {
            StartSimulation(pm, sm, -1);
        }

        /// <summary>
        /// FromBegining re-prepares the controller at the start position, while other start modes
        /// keep its state. Normal and Fast start the timer and switch the mesh indices to ResetMesh
        /// for live updates. ToEnd and ToIndex hand the work to a worker thread through goToIndex.
        /// </summary>
        public void StartSimulation(PlayMode pm, StartMode sm, int endIndex)
        {
            _playMode = pm;
            if (sm == StartMode.FromBegining)
            {
                _simulation.Controller.Prepare(_startToolPosition);                
            }           

            switch (pm)
            {
                case PlayMode.Normal:
                    _updateTimer.Interval = _normalTimerInterval;
                    _updateTimer.Start();
                    _scene.Mesh.UpdateIndices(_simulation.Material, IndicesUpdateMode.ResetMesh);
                    break;
                case PlayMode.Fast:
                    _updateTimer.Interval = _fastTimerInterval;
                    _updateTimer.Start();
                    _scene.Mesh.UpdateIndices(_simulation.Material, IndicesUpdateMode.ResetMesh);
                    break;
                case PlayMode.ToEnd:
                    goToIndex(-1);
                    break;
                case PlayMode.ToIndex:
                    goToIndex(endIndex);
                    break;
            }
        }

        /// <summary>
        /// Clears any end index left by goToIndex, runs one update with a step of 10 (which may
        /// loop for DontUpdatePathLength), then optimizes the mesh indices again.
        /// </summary>
        public void SimulationNextStep()
        {
            _simulation.Controller.LastStructIndex = -1;
            _scene.Mesh.UpdateIndices(_simulation.Material, IndicesUpdateMode.ResetMesh);
            update(10f);
            _scene.Mesh.UpdateIndices(_simulation.Material, IndicesUpdateMode.OptimizeMesh);
            Refresh();
        }

        public void StopSimulation()
        {
            // Only timer playback cuts on this thread; a worker run still cutting rebuilds the
            // mesh itself in endSimInvoked once its loop has seen endSimOnly.
            bool timerPlaying = _updateTimer.Enabled;
            _updateTimer.Stop();
            // The worker loop in updateSimOnly exits at its next check of this flag; goToIndex
            // clears it before the next worker run.
            endSimOnly = true;
            if (timerPlaying)
                _scene.Mesh.UpdateIndices(_simulation.Material, IndicesUpdateMode.OptimizeMesh);
        }
        /// <summary>
        /// Reset simulation
        /// </summary>
        public void MaterialReset()
        {
            // Rebuilds the whole mesh with no controller after the material is reset.
            _simulation.Material.Reset();
            _scene.Mesh.UpdateMesh(_simulation.Material, null, IndicesUpdateMode.OptimizeMesh);
            Refresh();
        }

        public void BeginMaterialSettingsChange()
        {
            _beginChange = true;
        }

        /// <summary>
        /// Always raises MaterialSettingsChanged and rebuilds the mesh, even if nothing was changed
        /// between the two calls.
        /// </summary>
        public void EndMaterialSettingsChange()
        {
            _beginChange = false;
            materialSettingsChanged();

            //need to update mesh
            _scene.Mesh.UpdateMesh(_simulation.Material, null, IndicesUpdateMode.OptimizeMesh);
            Refresh();
        }

        /// <summary>
        /// Searches for a cell size whose buffers, as reported by GetBuffersSizes, sum to less than
        /// maxMb. Starting at 1.0, it divides by 10 while the buffers fit, then doubles until they
        /// fit again. For example, if 1.0 fits but 0.1 does not, it tries 0.2 and returns that if
        /// it fits. If 1.0 does not fit, it doubles to 2, 4 and so on.
        /// </summary>
        public float OptimizeCellSize(int maxMb)
        {
            uint vbo = 0;
            uint ibo = 0;
            float cellSize = 1.0f;
            bool increasing = false;

            while (true)
            {
                _scene.Mesh.GetBuffersSizes(cellSize, out vbo, out ibo);

                if (vbo + ibo < maxMb)
                {
                    if (increasing)
                        break;

                    cellSize = cellSize / 10;
                }
                else
                {
                    cellSize = cellSize * 2;
                    increasing = true;
                }
            }

            // Setting the size inside the Begin/End pair sends one settings event and one mesh
            // rebuild instead of two.
            BeginMaterialSettingsChange();
            MaterialCellSize = cellSize;
            EndMaterialSettingsChange();

            return cellSize;
        }

        /// <summary>
        /// Places the camera eye from half the material sizes and rotates it to face the chosen
        /// plane.
        /// </summary>
        public void SetViewPlane(ViewPlane vp)
		{
            float matSizeX = _materialSettings.MaterialSizeX / 2;
            float matSizeY = _materialSettings.MaterialSizeY / 2;
            float matSizeZ = _materialSettings.MaterialSizeZ / 2;
            Quaternion q = new Quaternion();

            switch (vp)
            {
                case ViewPlane.XZ:
                    _renderSystem.Camera.EyePt = new Vector3(-matSizeX, -matSizeZ, matSizeY);
					// XZ turns the camera -90 degrees about X; YZ adds +90 degrees about Z on top
					// of that; XY keeps the default-constructed quaternion.
					q = Quaternion.FromAngleAxis(-(float)Math.PI / 2, Vector3.UnitX);
                    break;
                case ViewPlane.YZ:
                    _renderSystem.Camera.EyePt = new Vector3(matSizeY, -matSizeZ, matSizeX);
					q = Quaternion.FromAngleAxis( -(float)Math.PI / 2 , Vector3.UnitX );
					q *= Quaternion.FromAngleAxis( (float)Math.PI / 2 , Vector3.UnitZ );
                    break;
                case ViewPlane.XY:
                    _renderSystem.Camera.EyePt = new Vector3(-matSizeX, -matSizeY, -matSizeZ);
                    break;
                
            }

            _renderSystem.Camera.SetRotation(q);
            Refresh();
		}

        /// <summary>
        /// With shaders available, it reuses the current bump view settings or builds new ones with
        /// the same mesh color, then sets the cell size. In every case it marks the whole material
        /// as deformed and recreates the mesh.
        /// </summary>
        public void SetBumpMapCellSize(int bumpCellSize)
        {
            if (BumpMappingSupported)
            {
                BumpMaterialViewSettings newBumpMatViewSettings = _materialViewSettings as BumpMaterialViewSettings;
                if (newBumpMatViewSettings == null)
                {
                    newBumpMatViewSettings = new BumpMaterialViewSettings(_materialViewSettings.MeshColor);
                }

                newBumpMatViewSettings.BumpCellSize = bumpCellSize;
                _materialViewSettings = newBumpMatViewSettings;
            }
   
            _simulation.Material.CurrentDeformation.Reset();
            _simulation.Material.CurrentDeformation.WasDeformation = true;
            // ResetMesh is chosen during timer playback so the mesh keeps updating; otherwise the
            // indices are optimized.
            _scene.Mesh.RecreateMesh(_simulation.Material, _simulation.Controller, isOneThreadedSimulationPlaying ? IndicesUpdateMode.ResetMesh : IndicesUpdateMode.OptimizeMesh);
            Refresh();
        }
        #endregion

        #region private methods for simulation in independent thread                   

        /// <summary>
        /// Runs on the worker thread. It steps the simulation by 10 until Update reports the end or
        /// endSimOnly is set, and reports progress at most once per second. The mesh is not touched
        /// here; endSimInvoked rebuilds it afterwards.
        /// </summary>
        private void updateSimOnly()
        {
            DateTime dt = DateTime.Now;
            simUpdate(0);
            while (!_simulation.Update(10f) && !endSimOnly)
            {
                if (SimulationUpdate != null)
                {
                    if (DateTime.Now - dt > _simulationUpdateEventPeriod)
                    {
                        // Progress is CurrentStructIndex over the end index, or over the positions
                        // count when no end is set. For example, with 400 positions, no end index
                        // and struct 100, it reports 25 percent.
                        int endIndex = _simulation.Controller.LastStructIndex < 0 ? _positions.Count : _simulation.Controller.LastStructIndex;
                        simUpdate(100.0f * (_simulation.Controller.CurrentStructIndex / (float)endIndex));
                        dt = DateTime.Now;
                    }
                }
            }            
        }

        /// <summary>
        /// Marshals itself onto the UI thread with a blocking Invoke when it is called from the
        /// worker, so subscribers always run on the UI thread.
        /// </summary>
        private void simUpdate(float percent)
        {
            if (SimulationUpdate != null)
            {
                if (InvokeRequired)
                {
                    Invoke(new UpdateDelegate(simUpdate), percent);
                }
                else
                {
                    SimulationUpdate(percent);
                }
            }
        }


        /// <summary>
        /// Runs on the UI thread after a worker run. Because the worker never updated the mesh, it
        /// marks the whole material as deformed and rebuilds the mesh once with OptimizeMesh before
        /// moving the tool model.
        /// </summary>
        private void endSimInvoked(float percent)
        {
            _simulation.Material.CurrentDeformation.Reset();
            _simulation.Material.CurrentDeformation.WasDeformation = true;
            _scene.Mesh.UpdateMesh(_simulation.Material, _simulation.Controller, IndicesUpdateMode.OptimizeMesh);

            //update of tool position and view of current path
            _scene.Tool.Position = _simulation.Controller.ToolPosition;
            _scene.ToolPath.UpdateCurrentPathIndex(_simulation.Controller.CurrentPathIndex);
            if (SimulationEnded != null)
                SimulationEnded(percent);

            Refresh();
        }

        /// <summary>
        /// Async callback that runs after updateSimOnly returns. EndInvoke completes the
        /// asynchronous call and surfaces any exception thrown by updateSimOnly. The callback
        /// always reports 100, even when StopSimulation ended the loop early.
        /// </summary>
        private void endSim(IAsyncResult ar)
        {
            MethodInvoker invoker = (MethodInvoker)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate;
            invoker.EndInvoke(ar);

            if (InvokeRequired)            
                Invoke(new UpdateDelegate(endSimInvoked), 100.0f);
            else            
                endSimInvoked(100.0f);
        }

        /// <summary>
        /// Stops any timer playback and restarts from struct 0 in either start mode, with toIndex
        /// as the end (-1 for the whole path).
        /// </summary>
        private void goToIndex(int toIndex)
        {
            _updateTimer.Stop();
            _simulation.Controller.CurrentStructIndex = 0;
            _simulation.Controller.LastStructIndex = toIndex;

            // Cleared before the worker starts, so an earlier StopSimulation does not end the new
            // run at once.
            endSimOnly = false;
            MethodInvoker invoker = new MethodInvoker(updateSimOnly);
            invoker.BeginInvoke(new AsyncCallback(endSim), null);            
        }
        #endregion

        #region events trigger methods
        /// <summary>
        /// Suppressed while a Begin/End material change is open.
        /// </summary>
        private void materialSettingsChanged()
        {
			if(_beginChange)
			{
				return;
			}

            if (MaterialSettingsChanged != null)
            {
                MaterialSettingsChanged(_materialSettings);
            }
            Refresh();
        }

        private void toolChanged()
        {
            // IsSubclassOf is false for BaseTool itself, so only derived types pass.
            if (!_toolType.IsSubclassOf(typeof(BaseTool)))
                throw new ArgumentException("Given type is not valid tool type!");

            if (ToolTypeChanged != null)
            {
                ToolTypeChanged(_toolType);
            }
            Refresh();
        }

        private void toolSettingsChanged()
        {
            if (ToolSettingsChanged != null)
            {
                ToolSettingsChanged(_toolSettings);
            }
            Refresh();
        }

        private void toolViewSettingsChanged()
        {
            if (ToolViewSettingsChanged != null)
            {
                ToolViewSettingsChanged(_toolViewSettings);
            }
            Refresh();
        }

        private void materialViewColorChanged()
        {
            if (MaterialViewColorChanged != null)
            {
                MaterialViewColorChanged(_materialViewSettings.MeshColor);
            }
            Refresh();
        }

        private void controllerTypeChanged()
        {
            // IsSubclassOf is false for BaseController itself, so only derived types pass.
            if (!_controllerType.IsSubclassOf(typeof(BaseController)))
                throw new ArgumentException("Given type is not valid controller type!");

            if (ControllerTypeChanged != null)
            {
                ControllerTypeChanged(_controllerType);
            }
            Refresh();
        }

        private void positionsChanged()
        {
            if (PositionsChanged != null)
            {
                PositionsChanged(_positions);
            }
            Refresh();
        }

        private void materialViewTextureChanged()
        {
            if (MaterialViewTextureChanged != null)
            {
                MaterialViewTextureChanged(_materialViewSettings);
            }
            Refresh();
        }

        private void toolViewColorChanged()
        {
            if (ToolViewColorChanged != null)
            {
                ToolViewColorChanged(_toolViewSettings.ToolColor);
            }
            Refresh();
        }

        #endregion

        #region convertions
        /// <summary>
        /// Only the left, middle and right buttons are mapped; any other button maps to None.
        /// </summary>
        private MouseButtonMask getMouseButtons(MouseButtons buttons)
        {
            MouseButtonMask retValue = MouseButtonMask.None;
            if ((buttons & MouseButtons.Left) > 0)
            {
                retValue |= MouseButtonMask.Left;
            }
            if ((buttons & MouseButtons.Middle) > 0)
            {
                retValue |= MouseButtonMask.Middle;
            }
            if ((buttons & MouseButtons.Right) > 0)
            {
                retValue |= MouseButtonMask.Right;
            }
            return retValue;
        }

        /// <summary>
        /// Reads Control.ModifierKeys, which reflects the keyboard state when the method is called
        /// rather than when the mouse event was raised.
        /// </summary>
        private ModifierKey getModifierKeys()
        {
            ModifierKey retVal = ModifierKey.None;

            if ((ModifierKeys & Keys.Control) > 0)      retVal |= ModifierKey.Ctrl;
            if ((ModifierKeys & Keys.Alt) > 0)          retVal |= ModifierKey.Alt;
            if ((ModifierKeys & Keys.Shift) > 0)        retVal |= ModifierKey.Shift;

            return retVal;
        }
        #endregion

        #region logger
        /// <summary>
        /// Calls are dropped when no logger was given, and forwarding happens only after Initialize
        /// has stored one.
        /// </summary>
        public void Log(LogLevel level, string text)
        {
            if (_logger != null)
            {
                _logger.Log(level, text);
            }
        }

        public void LogLine(LogLevel level, string text)
        {
            if (_logger != null)
            {
                _logger.LogLine(level, text);
            }
        }
        #endregion        
    }
}
