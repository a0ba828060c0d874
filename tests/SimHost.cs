using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CNCSim.Drawing;
using CNCSim.Drawing.Objects;
using CNCSim.Milling;
using CNCSim.Milling.Objects;
using ISLib.Drawing.OpenGL.RenderSystem;
using ISLib.Drawing.RenderSystem;
using ISLib.Math;
using Xunit;

namespace CNCSim.Tests
{
    /// <summary>
    /// The OpenGL render system, kept where the tests can reach the one that the control made.
    /// </summary>
    public class TestRenderSystem : OpenGLRenderSystem
    {
        public static TestRenderSystem Current;

        public TestRenderSystem()
        {
            Current = this;
        }
    }

    /// <summary>
    /// A shown form with a CNCSimControl set up as a host does it, and a logger that keeps the
    /// lines. The tool starts 10 mm above the default 150 x 150 x 60 block, so that a record's
    /// X and Y are block coordinates and its Z the depth below the top.
    /// </summary>
    public sealed class SimHost : IDisposable, ILogger
    {
        public readonly Form Form = new Form();
        public readonly CNCSimControl Sim = new CNCSimControl();
        public readonly List<string> Lines = new List<string>();
        public readonly bool Initialized;

        public SimHost() : this(typeof(TestRenderSystem))
        {
        }

        public SimHost(Type renderSystemType)
        {
            Form.ClientSize = new System.Drawing.Size(400, 300);
            Sim.Dock = DockStyle.Fill;
            Form.Controls.Add(Sim);
            Form.Show();
            Application.DoEvents();
            RenderSystemCreateArgs createArgs = new RenderSystemCreateArgs();
            createArgs.RenderTarget = Sim;
            Initialized = Sim.Initialize(renderSystemType, createArgs, this);
            if (Initialized)
                Sim.StartToolPosition = new Vector3(0, 0, 70);
        }

        /// <summary>
        /// The control's own block, as its simulation cuts it.
        /// </summary>
        public Material Material
        {
            get { return ((Simulation)controlField("_simulation")).Material; }
        }

        /// <summary>
        /// The control's own mesh of the block.
        /// </summary>
        public MaterialBase Mesh
        {
            get { return ((Scene)controlField("_scene")).Mesh; }
        }

        private object controlField(string name)
        {
            return typeof(CNCSimControl).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Sim);
        }

        /// <summary>
        /// The block's height at the grid node nearest to (x, y).
        /// </summary>
        public float Height(float x, float y)
        {
            float cell = Sim.MaterialCellSize;
            return Material.HeightMap[(int)(x / cell + 0.5f), (int)(y / cell + 0.5f)];
        }

        /// <summary>
        /// What the control shows on the screen once it has been drawn again.
        /// </summary>
        public Bitmap Screenshot()
        {
            Sim.Refresh();
            Settle();
            Bitmap screen = new Bitmap(Sim.ClientSize.Width, Sim.ClientSize.Height);
            using (Graphics graphics = Graphics.FromImage(screen))
                graphics.CopyFromScreen(Sim.PointToScreen(Point.Empty), Point.Empty, screen.Size);
            return screen;
        }

        /// <summary>
        /// A record in the layout the README gives; without a line it has 12 bytes.
        /// </summary>
        public static byte[] Record(float x, float y, float z, int? line = null)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(x));
            bytes.AddRange(BitConverter.GetBytes(y));
            bytes.AddRange(BitConverter.GetBytes(z));
            if (line != null)
                bytes.AddRange(BitConverter.GetBytes(line.Value));
            return bytes.ToArray();
        }

        public void Load(params byte[][] records)
        {
            Sim.Positions = new List<byte[]>(records);
        }

        /// <summary>
        /// Handles window messages until done says so; false after ten seconds.
        /// </summary>
        public static bool PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > 10000)
                    return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>
        /// Handles window messages for a while, so that what they draw has been drawn.
        /// </summary>
        public static void Settle()
        {
            Stopwatch watch = Stopwatch.StartNew();
            PumpUntil(() => watch.ElapsedMilliseconds > 200);
        }

        /// <summary>
        /// Starts playback from the beginning and waits for SimulationEnded; returns its percent.
        /// </summary>
        public float Play(PlayMode mode, int endIndex = -1)
        {
            float? ended = null;
            UpdateDelegate handler = delegate(float percent) { ended = percent; };
            Sim.SimulationEnded += handler;
            Sim.StartSimulation(mode, StartMode.FromBegining, endIndex);
            Assert.True(PumpUntil(() => ended != null), "playback did not end");
            Sim.SimulationEnded -= handler;
            return ended.Value;
        }

        public void Log(LogLevel level, string text)
        {
            Lines.Add(text);
        }

        public void LogLine(LogLevel level, string text)
        {
            Lines.Add(level + ": " + text);
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
