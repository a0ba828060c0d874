/*
 * Checks how the control looks, driving it through SimHost: the bump-mapping shaders reported at
 * start-up, the tool colour and path visibility, and the plain textured view. Most checks take
 * screenshots and count pixels by colour. The bump test instead reads vertices straight out of the
 * mesh's private vertex buffer. Each test makes its own host, and the host is disposed when the
 * test ends.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using CNCSim.Drawing.Tools;
using CNCSim.Milling;
using CNCSim.Milling.Tools;
using ISLib.Drawing.OpenGL.RenderSystem;
using ISLib.Drawing.RenderSystem.Vertex;
using ISLib.Math;
using Xunit;

namespace CNCSim.Tests
{
    /// <summary>
    /// The stock's bump-mapped look and the colours a host sets.
    /// </summary>
    public class AppearanceTests
    {
        [Fact]
        public void InitializeBuildsTheBumpMappingShaders()
        {
            using (SimHost host = new SimHost())
            {
                Assert.True(host.Sim.BumpMappingSupported);
                // SimHost.LogLine prefixes each line with its level and ": ", so these prefixes
                // match the level the control logged at.
                Assert.Contains(host.Lines, line => line.StartsWith("Info: Vertex shader compiled"));
                Assert.Contains(host.Lines, line => line.StartsWith("Info: Fragment shader compiled"));
                Assert.Contains(host.Lines, line => line.StartsWith("Info: Program object link success"));
                Assert.DoesNotContain(host.Lines, line => line.StartsWith("Error"));
            }
        }

        [Fact]
        public void ToolViewColorCanBeSetBeforeAPathIsLoaded()
        {
            using (SimHost host = new SimHost())
            {
                // Has no assertion: it passes as long as setting the colour with no path loaded,
                // and again after Load, throws nothing.
                host.Sim.ToolViewColor = Color.Red;

                host.Load(SimHost.Record(20, 20, 5), SimHost.Record(20, 20, -3));
                host.Sim.ToolViewColor = Color.Blue;
            }
        }

        [Fact]
        public void PlainViewShowsTheMaterialTextureAndTheCutterKeepsItsColour()
        {
            string file = Path.GetTempFileName();
            using (Bitmap checkers = new Bitmap(64, 64))
            {
                // Draws a checkerboard of 8-pixel squares; for example, pixel (9, 0) gives 1 + 0 =
                // 1, which is odd, so it is lime.
                for (int x = 0; x < 64; x++)
                    for (int y = 0; y < 64; y++)
                        checkers.SetPixel(x, y, (x / 8 + y / 8) % 2 == 0 ? Color.Red : Color.Lime);
                checkers.Save(file, ImageFormat.Bmp);
            }

            using (SimHost host = new SimHost())
            {
                // With bump mapping off, the plain view is expected to show the texture's red and
                // lime squares, with the material colour set to white.
                host.Sim.EnableMaterialBumpMapping = false;
                host.Sim.MaterialColor = Color.White;
                host.Sim.MaterialTexture = file;
                host.Sim.ToolViewColor = Color.Blue;
                // Puts the cutter 5 mm above the centre of the 60 mm high block top, so it lands
                // under pixel (200, 150), the middle of the 400 x 300 view.
                host.Sim.ToolPosition = new Vector3(75, 75, 65);

                using (Bitmap screen = host.Screenshot())
                {
                    // Over 1000 pixels of each checker colour means the texture covers a large
                    // area, not a few stray pixels.
                    Assert.True(count(screen, pixel => pixel.R > 120 && pixel.G < 60 && pixel.B < 60) > 1000);
                    Assert.True(count(screen, pixel => pixel.G > 120 && pixel.R < 60 && pixel.B < 60) > 1000);
                    Color cutter = screen.GetPixel(200, 150);
                    Assert.True(cutter.B > 100 && cutter.R < 40 && cutter.G < 40, cutter.ToString());
                }
            }
            File.Delete(file);
        }

        [Fact]
        public void ToolPathVisibilityDrawsThePlayedPartTheWholePathOrNone()
        {
            using (SimHost host = new SimHost())
            {
                // Magenta is exactly (255, 0, 255), the colour pathPixels matches.
                host.Sim.ToolViewColor = Color.Magenta;
                host.Sim.ToolPathVisibility = ToolPathVisibility.ProcessedOnly;
                // Each record's Z of 2 keeps the path 2 mm above the 60 mm top, so nothing is cut
                // and only the drawn path adds magenta.
                host.Load(SimHost.Record(20, 75, 2, 1), SimHost.Record(75, 75, 2, 2), SimHost.Record(130, 75, 2, 3),
                    SimHost.Record(130, 130, 2, 4), SimHost.Record(20, 130, 2, 5));
                // Plays up to the record whose line is 2, so only the start of the path counts as
                // processed.
                host.Play(PlayMode.ToIndex, 2);
                // The lit cutter can take the path's colour: it is moved out of the view.
                host.Sim.ToolPosition = new Vector3(-5000, 75, 70);
                int played = pathPixels(host);

                host.Sim.ToolPathVisibility = ToolPathVisibility.Whole;
                int whole = pathPixels(host);
                host.Sim.ToolPathVisibility = ToolPathVisibility.Hide;

                // Each count is taken right after its visibility setting, and the last one after
                // Hide.
                Assert.True(played > 20);
                Assert.True(whole > played + 100, played + " " + whole);
                Assert.Equal(0, pathPixels(host));
            }
        }

        [Fact]
        public void BumpMeshAfterTimerPlaybackMatchesAFullRebuild()
        {
            using (SimHost host = new SimHost())
            {
                // A 20 mm sphere cuts a bowl wide enough to change many mesh vertices around it.
                host.Sim.ToolType = typeof(SphereTool);
                host.Sim.ToolRadius = 20;
                // The updated cells start at 102 (-1 for the border) on each axis, in the middle of
                // a mesh cell of 4 material cells.
                host.Load(SimHost.Record(71.5f, 71.5f, 5), SimHost.Record(71.5f, 71.5f, -10));
                // Fast mode plays on the control's timer, so the mesh is updated piece by piece as
                // the bowl is cut.
                host.Play(PlayMode.Fast);
                PositionNormalColoredTextured[] played = topGrid(host);

                // The test takes this call to rebuild the whole mesh from the height map, which
                // gives the values to compare against.
                host.Sim.SetBumpMapCellSize(4);
                PositionNormalColoredTextured[] rebuilt = topGrid(host);

                // Heights must match exactly; normals are compared only at one sample vertex, to 3
                // decimals.
                for (int i = 0; i < rebuilt.Length; i++)
                    Assert.Equal(rebuilt[i].Position.z, played[i].Position.z);
                // Mesh vertices are 2 mm apart: this one, at (82, 72), is on the bowl's side.
                int side = 41 * 76 + 36;
                // (82, 72) lies 10.5 mm on the +X side of the bowl's centre at 71.5, inside the 20
                // mm radius, so the wall there tilts its normal toward -X.
                Assert.True(rebuilt[side].Normal.x < -0.2f);
                Assert.Equal(rebuilt[side].Normal.x, played[side].Normal.x, 3);
                Assert.Equal(rebuilt[side].Normal.z, played[side].Normal.z, 3);
            }
        }

        /// <summary>
        /// The 76 x 76 vertices of the block's top in the bump view's default mesh.
        /// </summary>
        private static PositionNormalColoredTextured[] topGrid(SimHost host)
        {
            // Reads the mesh's private _vertexBuffer by reflection and treats it as a pointer to
            // the vertex data.
            IntPtr buffer = (IntPtr)typeof(VBORenderable<PositionNormalColoredTextured>)
                .GetField("_vertexBuffer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Mesh);
            // 76 x 76 is 150 / 2 + 1 vertices per side at 2 mm spacing, and the grid is indexed as
            // x * 76 + y.
            PositionNormalColoredTextured[] vertices = new PositionNormalColoredTextured[76 * 76];
            int size = Marshal.SizeOf(typeof(PositionNormalColoredTextured));
            // Each vertex starts size bytes after the one before it, so vertex i is read from
            // buffer + i * size.
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = (PositionNormalColoredTextured)Marshal.PtrToStructure(buffer + i * size, typeof(PositionNormalColoredTextured));
            return vertices;
        }

        private static int pathPixels(SimHost host)
        {
            // Only exact magenta counts, so shaded or blended path pixels are not included.
            using (Bitmap screen = host.Screenshot())
                return count(screen, pixel => pixel.R == 255 && pixel.G == 0 && pixel.B == 255);
        }

        /// <summary>
        /// Calls GetPixel on every pixel; for the 400 x 300 view that is 120000 calls.
        /// </summary>
        private static int count(Bitmap screen, Func<Color, bool> matches)
        {
            int found = 0;
            for (int x = 0; x < screen.Width; x++)
                for (int y = 0; y < screen.Height; y++)
                    if (matches(screen.GetPixel(x, y)))
                        found++;
            return found;
        }
    }
}
