/*
 * Builds a closed cylinder for the tool as a vertex buffer and an index buffer. The vertices are a
 * bottom centre, the bottom rim, a top centre and the top rim. The indices list triangles for both
 * caps and the side. A change to the view settings or the colour rebuilds both buffers. A change
 * to the tool settings only rewrites the vertices, because the radius moves positions but leaves
 * the counts alone.
 */
using System;
using CNCSim.Milling;
using ISLib.Drawing.RenderSystem;
using Tao.OpenGl;
using ISLib.Drawing.RenderSystem.Vertex;
using ISLib.Math;
using ISLib.Drawing.OpenGL.RenderSystem;
using System.Drawing;

namespace CNCSim.Drawing.Tools
{
    public class FlatToolView : BaseToolView
    {
        public FlatToolView(ISimulationContext context) : base(context)
        {
            context.ToolViewColorChanged += context_ToolViewColorChanged;
        }

        void context_ToolViewColorChanged(Color col)
        {
            createMeshes();
        }

        public override void Dispose()
        {
            // A disposed view must not rebuild its buffers on a later colour change.
            _context.ToolViewColorChanged -= context_ToolViewColorChanged;
            base.Dispose();
        }

        protected override void context_ToolSettingsChanged(CNCSim.Milling.Tools.ToolSettings toolSettings)
        {
            base.context_ToolSettingsChanged(toolSettings);

            updateVertexBuffer();
        }

        protected override void createMeshes()
        {
            // One rim vertex per slice plus one centre per cap; for 4 slices that is 10 vertices,
            // 0 to 4 at the bottom and 5 to 9 at the top.
            _vertsCount = _settings.Slices * 2 + 2;
            createVertexBuffer();
            updateVertexBuffer();

            // Three indices per cap triangle and six per side quad, so 12 per slice in all; 4
            // slices give 48.
            _indicesCount = 6 * _settings.Slices + _settings.Slices * 3 * 2;
            createIndexBuffer();
            updateIndexBuffer();
        }

        private unsafe void updateIndexBuffer()
        {       
            uint* inds = (uint*)mapIndexBuffer();

            int slices = _settings.Slices;

            uint offsetDown = 0;
            // Top-ring indices sit slices + 1 above the bottom ones, so adding offsetSide moves
            // from a bottom vertex to the top vertex directly above it.
            uint offsetUp = (uint)(slices + 1);
            uint offsetSide = offsetUp - offsetDown;
                       
            uint curIndexDown;
            uint curIndexUp;
            uint curIndexSide;
            int ip;

            int lastI = slices - 1;

            // vrchne a spodne veko valca                   
            curIndexDown = offsetDown + 1;
            ip = 0;
            for (int i = 0; i < slices; ++i)
            {
                inds[ip++] = offsetDown;
                inds[ip++] = curIndexDown++;
                // The last triangle closes the fan back to the first rim vertex; with 4 slices the
                // bottom fan is (0,1,2), (0,2,3), (0,3,4), (0,4,1).
                inds[ip++] = (i < lastI) ? curIndexDown : offsetDown + 1;
            }

            curIndexUp = offsetUp + 1;      
            for (int i = 0; i < slices; ++i)
            {
                inds[ip++] = offsetUp;                   
                inds[ip++] = curIndexUp++;
                inds[ip++] = (i < lastI) ? curIndexUp : offsetUp + 1;
            }

            // plast

            curIndexDown = offsetDown + 1;
            for (int j = 0; j < slices;++j)
            {
                curIndexSide = curIndexDown;        

                // Each slice is a quad split into two triangles; for 4 slices the last one, j = 3,
                // gives (4,1,9) and (9,6,1), wrapping round to the first rim vertices.
                inds[ip++] = curIndexSide;
                inds[ip++] = (j < lastI) ? curIndexSide + 1 : offsetDown + 1;
                inds[ip++] = curIndexSide + offsetSide;

                inds[ip++] =  curIndexSide + offsetSide;
                inds[ip++] = (j < lastI) ? curIndexSide + offsetSide + 1 : offsetUp + 1;
                inds[ip++] = (j < lastI) ? curIndexSide + 1 : offsetDown + 1;

                curIndexDown++;           
            }
            
            unmapIndexBuffer();
        }

        private unsafe void updateVertexBuffer()
        {
            PositionNormalColored* verts = (PositionNormalColored*)mapVertexBuffer();

            int ip = 0;

            int slices = _settings.Slices;
            float height = _settings.Height;            
            double dAlpha = (2.0 * System.Math.PI) / slices;
            // Starting half a step in puts the rim vertices at 45, 135, 225 and 315 degrees for 4
            // slices, rather than on the axes.
            double alpha = dAlpha / 2;

            float radius = _toolSettings.Radius;

            // spodne veko
            Color col = _settings.ToolColor;
            Vector3 color = new Vector3(col.R / 255.0f, col.G / 255.0f, col.B / 255.0f);

            verts[ip].Position = new Vector3(0, 0, 0);
            verts[ip].Normal = Vector3.NegativeUnitZ;
            verts[ip++].Color = color;                   

            for (int i = 0; i < slices; ++i)
            {
                float x = radius * (float)System.Math.Cos(alpha);
                float y = radius * (float)System.Math.Sin(alpha);

                verts[ip].Position = new Vector3(x, y, 0.0f);                
                verts[ip].Color = color;

                // Rim vertices carry a radial normal even though the cap triangles also use them;
                // only the two centres get the axis normals.
                Vector3 normal = new Vector3(x, y, 0);
                normal.Normalize();
                verts[ip].Normal = normal;

                ip++;
                alpha += dAlpha;                
            }

            // horne veko                     
            verts[ip].Position = new Vector3(0, 0, height);
            verts[ip].Normal = Vector3.UnitZ;
            verts[ip++].Color = color;

            // Reset so the top rim lines up vertex for vertex with the bottom rim, which the side
            // indices rely on.
            alpha = dAlpha /2;

            for (int i = 0; i < slices; ++i)
            {
                float x = radius * (float)System.Math.Cos(alpha);
                float y = radius * (float)System.Math.Sin(alpha);

                verts[ip].Position = new Vector3(x, y, height);                
                verts[ip].Color = color;
                
                Vector3 normal = new Vector3(x, y, 0);
                normal.Normalize();
                verts[ip].Normal = normal;
                
                ip++;
                alpha += dAlpha;
            }

            unmapVertexBuffer();
        }
    }
}
