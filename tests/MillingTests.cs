/*
 * Checks the stock block and the cutters by setting them on the control and then reading its
 * height map through SimHost. Most cutter tests share one path, built by cut: two records over the
 * block's centre, from 5 mm above the top to 5 mm into it, played to the end. Heights are then
 * read at grid nodes close to and away from that centre. One test reads a private event field by
 * reflection to count the handlers it holds.
 */
using System;
using System.Reflection;
using CNCSim.Drawing.Tools;
using CNCSim.Milling;
using CNCSim.Milling.Controllers;
using CNCSim.Milling.Tools;
using Xunit;

namespace CNCSim.Tests
{
    /// <summary>
    /// The stock block and the cutters, through the control that they are built on.
    /// </summary>
    public class MillingTests
    {
        [Fact]
        public void BlockSizeAndCellSizeRebuildTheHeightMapAtFullHeight()
        {
            using (SimHost host = new SimHost())
            {
                int changes = 0;
                // Counts MaterialSettingsChanged events so the test can show that the four changes
                // below raise just one.
                host.Sim.MaterialSettingsChanged += delegate { changes++; };

                // The sizes and cell size are set between Begin and End so the control gets all of
                // them together before it acts on them.
                host.Sim.BeginMaterialSettingsChange();
                host.Sim.MaterialSizeX = 100;
                host.Sim.MaterialSizeY = 50;
                host.Sim.MaterialSizeZ = 20;
                host.Sim.MaterialCellSize = 1;
                host.Sim.EndMaterialSettingsChange();

                Assert.Equal(1, changes);
                float[,] map = host.Material.HeightMap;
                // A 100 mm side with 1 mm cells has 100 / 1 + 1 = 101 nodes; the 50 mm side has
                // 51.
                Assert.Equal(101, map.GetLength(0));
                Assert.Equal(51, map.GetLength(1));
                foreach (float h in map)
                    Assert.Equal(20f, h);
            }
        }

        [Fact]
        public void MaterialResetBringsACutBlockBackToFullHeight()
        {
            using (SimHost host = new SimHost())
            {
                // Record Z is measured from the 60 mm top, so -5 puts the tool point at 55.
                host.Load(SimHost.Record(75, 75, 5), SimHost.Record(75, 75, -5));
                host.Play(PlayMode.ToEnd);
                Assert.Equal(55f, host.Height(75, 75));

                host.Sim.MaterialReset();

                Assert.Equal(60f, host.Height(75, 75));
            }
        }

        [Fact]
        public void OptimizeCellSizeAppliesTheSmallestDoubledSizeThatFits()
        {
            using (SimHost host = new SimHost())
            {
                // 8 is the buffer budget; the asserts below read GetBuffersSizes as reporting
                // megabytes.
                float cellSize = host.Sim.OptimizeCellSize(8);

                uint vertexMb, indexMb;
                host.Mesh.GetBuffersSizes(cellSize, out vertexMb, out indexMb);
                // The returned size must fit the budget, and half of it must not; that is what
                // makes it the smallest size that fits.
                Assert.True(vertexMb + indexMb < 8);
                host.Mesh.GetBuffersSizes(cellSize / 2, out vertexMb, out indexMb);
                Assert.False(vertexMb + indexMb < 8);
                Assert.Equal(cellSize, host.Sim.MaterialCellSize);
                // Shows the size was applied to the block: for example, a 0.5 cell size gives 150
                // / 0.5 + 1 = 301 nodes.
                Assert.Equal((int)(150 / cellSize) + 1, host.Material.HeightMap.GetLength(0));
            }
        }

        [Fact]
        public void FlatToolLeavesAFlatBottom()
        {
            using (SimHost host = plunge(typeof(FlatTool)))
            {
                // The tool radius is 5 here: (71, 77) is about 4.47 mm from the centre, so it is
                // cut, while (81, 75) is 6 mm away and stays at 60.
                Assert.Equal(55f, host.Height(75, 75));
                Assert.Equal(55f, host.Height(71, 77));
                Assert.Equal(60f, host.Height(81, 75));
                Assert.Equal(60f, host.Height(20, 20));
            }
        }

        [Fact]
        public void SphereToolLeavesABowlDeepestInTheMiddle()
        {
            using (SimHost host = plunge(typeof(SphereTool)))
            {
                // The sphere's centre is at the tool point, 55, so the bottom is at 50. At x = 78,
                // 3 mm out, the surface is 55 - sqrt(25 - 9) = 51.
                Assert.Equal(50f, host.Height(75, 75), 3);
                Assert.Equal(55f - 4f, host.Height(78, 75), 3);
                // At 79, 4 mm out, the height is 55 - 3 = 52, higher than at 78.
                Assert.True(host.Height(79, 75) > host.Height(78, 75));
                Assert.Equal(60f, host.Height(81, 75));
            }
        }

        [Fact]
        public void ConeToolLeavesAConeCappedAtItsTip()
        {
            using (SimHost host = new SimHost())
            {
                host.Sim.ToolType = typeof(ConeTool);
                host.Sim.ToolRadius2 = 1;
                host.Sim.ToolAngle = (float)(Math.PI / 4);
                cut(host);

                // Radius 5 narrowing to 1 at 45 degrees: a tip 4 deep, flat within radius 1.
                Assert.Equal(51f, host.Height(75, 75), 3);
                // (75.5, 75.5) is about 0.71 mm from the centre, inside the 1 mm flat tip.
                Assert.Equal(51f, host.Height(75.5f, 75.5f), 3);
                // At 3 mm out, a 45 degree side rises 3 - 1 = 2 mm above the tip, giving 53.
                Assert.Equal(53f, host.Height(78, 75), 3);
                Assert.Equal(60f, host.Height(81, 75));
            }
            using (SimHost host = new SimHost())
            {
                host.Sim.ToolType = typeof(ConeTool);
                cut(host);

                // With no angle the tip is a flat disc, Radius below the tool's point.
                Assert.Equal(50f, host.Height(75, 75), 3);
                // The flat disc spans the full radius, so a point 3 mm out is as deep as the
                // centre.
                Assert.Equal(50f, host.Height(78, 75), 3);
            }
        }

        [Fact]
        public void ToolAndControllerTypesMustBeDerivedTypes()
        {
            using (SimHost host = new SimHost())
            {
                // Both a base type and an unrelated type are rejected.
                Assert.Throws<ArgumentException>(() => host.Sim.ToolType = typeof(BaseTool));
                Assert.Throws<ArgumentException>(() => host.Sim.ToolType = typeof(string));
                Assert.Throws<ArgumentException>(() => host.Sim.ControllerType = typeof(BaseController));
                Assert.Throws<ArgumentException>(() => host.Sim.ControllerType = typeof(string));
            }
        }

        [Fact]
        public void ReplacedFlatToolViewsStopFollowingTheToolColour()
        {
            using (SimHost host = new SimHost())
            {
                host.Sim.ToolType = typeof(SphereTool);
                host.Sim.ToolType = typeof(FlatTool);

                // A field-like event keeps its delegate in a private field of the same name;
                // reading that field gives the handlers that are subscribed.
                Delegate handlers = (Delegate)typeof(CNCSimControl).GetField("ToolViewColorChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Sim);
                // After the sphere is set and then the flat tool, just one FlatToolView handler
                // remains.
                Assert.Single(handlers.GetInvocationList(), handler => handler.Target is FlatToolView);
            }
        }

        /// <summary>
        /// The host is returned undisposed; the caller's using block disposes it.
        /// </summary>
        private static SimHost plunge(Type toolType)
        {
            SimHost host = new SimHost();
            host.Sim.ToolType = toolType;
            cut(host);
            return host;
        }

        /// <summary>
        /// Moves above the block's centre, then 5 mm down into it.
        /// </summary>
        private static void cut(SimHost host)
        {
            // The records carry no line numbers, so they take the 12-byte layout.
            host.Load(SimHost.Record(75, 75, 5), SimHost.Record(75, 75, -5));
            host.Play(PlayMode.ToEnd);
        }
    }
}
