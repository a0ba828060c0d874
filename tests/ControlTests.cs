using System;
using System.Diagnostics;
using System.Drawing;
using CNCSim.Milling;
using ISLib.Drawing.RenderSystem;
using ISLib.Math;
using Xunit;

namespace CNCSim.Tests
{
    /// <summary>
    /// Setting up the control on the OpenGL render system, its view, mouse and picking. Mouse and
    /// keys are sent to the X display by xdotool, as a user's would be.
    /// </summary>
    public class ControlTests
    {
        /// <summary>
        /// A render system that can't start.
        /// </summary>
        public class FailingRenderSystem : TestRenderSystem
        {
            public override bool Initialize(RenderSystemCreateArgs createArgs)
            {
                return false;
            }
        }

        [Fact]
        public void InitializeStartsTheRenderSystemAndDrawsTheBlock()
        {
            using (SimHost host = new SimHost())
            {
                Assert.True(host.Initialized);
                Assert.Contains("Info: Created render system of a type " + typeof(TestRenderSystem), host.Lines);

                // The block's top fills the middle of the view from above, in its goldenrod.
                Color pixel;
                using (Bitmap screen = host.Screenshot())
                    pixel = screen.GetPixel(200, 150);
                Assert.True(pixel.R > 150 && pixel.G > 100 && pixel.B < 80, pixel.ToString());
            }
        }

        [Fact]
        public void InitializeReportsARenderSystemThatFails()
        {
            using (SimHost host = new SimHost(typeof(FailingRenderSystem)))
            {
                Assert.False(host.Initialized);
                Assert.Contains("Error: Error creating render system of a type " + typeof(FailingRenderSystem), host.Lines);
            }
        }

        [Fact]
        public void ViewPlanesLookAtTheBlockCentreAlongTheirAxis()
        {
            using (SimHost host = new SimHost())
            {
                host.Sim.SetViewPlane(ViewPlane.XY);
                assertCentreRayAlong(new Vector3(0, 0, -1));
                host.Sim.SetViewPlane(ViewPlane.YZ);
                assertCentreRayAlong(new Vector3(1, 0, 0));
                host.Sim.SetViewPlane(ViewPlane.XZ);
                assertCentreRayAlong(new Vector3(0, 1, 0));
            }
        }

        [Fact]
        public void WheelAndDragsMoveTheCamera()
        {
            using (SimHost host = new SimHost())
            {
                Vector3 centre = new Vector3(75, 75, 30);
                Vector3 from, to;
                centreRay(out from, out to);
                float distance = (from - centre).Length;
                Point middle = host.Sim.PointToScreen(new Point(200, 150));
                string at = middle.X + " " + middle.Y;

                xdotool("mousemove " + at + " click 4 click 4");
                centreRay(out from, out to);
                Assert.True((from - centre).Length < distance - 10);

                // A left drag turns the view about its centre.
                xdotool("mousemove " + at + " mousedown 1 mousemove " + (middle.X + 60) + " " + middle.Y + " mouseup 1");
                centreRay(out from, out to);
                Assert.True(Math.Abs(from.x - to.x) > 100);
                Assert.True(distanceToLine(centre, from, to) < 1);

                // A right drag moves the scene across the view.
                xdotool("mousemove " + at + " mousedown 3 mousemove " + middle.X + " " + (middle.Y + 60) + " mouseup 3");
                centreRay(out from, out to);
                Assert.True(distanceToLine(centre, from, to) > 10);
            }
        }

        [Fact]
        public void CtrlClickOnAPathSegmentSelectsItsLine()
        {
            using (SimHost host = new SimHost())
            {
                int selected = -1;
                host.Sim.PathSelected += delegate(int line) { selected = line; };
                Point middle = host.Sim.PointToScreen(new Point(200, 150));
                string click = "mousemove " + middle.X + " " + middle.Y + " keydown ctrl click 1 keyup ctrl";

                xdotool(click);
                Assert.Equal(-1, selected);

                // The first segment runs under the view's centre.
                host.Load(SimHost.Record(20, 75, 0, 7), SimHost.Record(130, 75, 0, 8), SimHost.Record(130, 140, 0, 9));
                xdotool(click);
                Assert.Equal(7, selected);
                Assert.Equal(7, host.Sim.SelectToolPathIndex);
            }
        }

        private static void centreRay(out Vector3 from, out Vector3 to)
        {
            from = new Vector3();
            to = new Vector3();
            TestRenderSystem.Current.UnprojectRay(200, 150, ref from, ref to);
        }

        /// <summary>
        /// The ray under the view's centre passes through the block's centre in the direction.
        /// </summary>
        private static void assertCentreRayAlong(Vector3 direction)
        {
            SimHost.Settle();
            Vector3 from, to;
            centreRay(out from, out to);
            Vector3 ray = to - from;
            ray.Normalize();
            Assert.True(distanceToLine(new Vector3(75, 75, 30), from, to) < 1);
            Assert.True((ray - direction).Length < 0.01f, ray.x + " " + ray.y + " " + ray.z);
        }

        private static float distanceToLine(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 direction = b - a;
            return Vector3.Cross(point - a, direction).Length / direction.Length;
        }

        /// <summary>
        /// Runs xdotool with the arguments while the control handles what it sends.
        /// </summary>
        private static void xdotool(string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false });
            Assert.True(SimHost.PumpUntil(() => process.HasExited));
            SimHost.Settle();
        }
    }
}
