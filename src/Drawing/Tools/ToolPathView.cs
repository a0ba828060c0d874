/*
 * Shows the loaded tool path as a coloured line strip in a vertex buffer and lets the user pick
 * one path line with a ray. Each raw byte[] position from the context is decoded through a
 * StructConverter built from ToolPathViewSettings, both when filling the buffer and when selecting
 * or picking. PositionsChanged rebuilds the buffer and resets progress, and UpdateCurrentPathIndex
 * sets how much is drawn in ProcessedOnly mode. SelectFromRay finds the segment nearest a ray and
 * hands its line index to SelectedPathStructIndex. That setter computes the vertex range that
 * drawSelectedPath draws as thin cylinders.
 */
using System;
using System.Collections.Generic;
using CNCSim.Milling;
using De.Selmerex.Source;
using ISLib.Drawing.OpenGL.RenderSystem;
using ISLib.Drawing.RenderSystem;
using ISLib.Drawing.RenderSystem.Vertex;
using ISLib.Math;
using Tao.OpenGl;
using Gl = Tao.OpenGl.Gl;

namespace CNCSim.Drawing.Tools
{

    public class ToolPathView : VBORenderable<PositionColored>
    {
        #region Private members

        private ISimulationContext _context;
        /// <summary>
        /// Read through the context on each access, so changes to the shared settings take effect
        /// on the next render without any notification.
        /// </summary>
        private ToolPathViewSettings _settings
        {
            get { return _context.ToolPathViewSettings; }
        }
        private ToolViewSettings _toolViewSettings
        {
            get { return _context.ToolViewSettings; }
        }

        /// <summary>
        /// Number of vertices the tool has already travelled; Render uses it as the end of the
        /// drawn range in ProcessedOnly mode.
        /// </summary>
        private int _curPathIndex;
        private int _selectedPathStructIndex;
        /// <summary>
        /// Half-open vertex range [begin, end) of the selection, with both set to -1 when nothing
        /// is selected.
        /// </summary>
        private int _selectedPathIndexBegin;
        private int _selectedPathIndexEnd;
        private Glu.GLUquadric _selectedCylinder;
        /// <summary>
        /// Last picking ray and the closest points found on it and on the nearest segment, kept for
        /// drawRay.
        /// </summary>
        private Vector3 _rayBegin, _rayEnd, _pa, _pb;

        #endregion Private members

        #region Properties

        public int SelectedPathStructIndex
        {
            get { return _selectedPathStructIndex; }
            // Clears the selection first, so a value with no matching vertex leaves nothing
            // selected. The scan then finds the first run of consecutive vertices whose decoded
            // line index equals value. Begin is the first match, and end is the first non-matching
            // vertex after it, or Count if the run reaches the end. Example: line indices
            // 3,3,4,4,4,5 with value 4 give begin 2 and end 5.
            set
            {
                _selectedPathStructIndex = -1;
                _selectedPathIndexBegin = -1;
                _selectedPathIndexEnd = -1;

                if (_context.Positions == null || _context.Positions.Count == 0)
                    return;

                var conv = new StructConverter(_context.ToolPathViewSettings.StartPosition.x, _context.ToolPathViewSettings.StartPosition.y, _context.ToolPathViewSettings.StartPosition.z, _context.ToolPathViewSettings.ZMatSize, _context.ToolPathViewSettings.ZMatPos);
                for (int i = 0; i < _context.Positions.Count; ++i)
                {
                    Position p = conv.GetStruct(_context.Positions[i]);
                    // When a vertex has no line index, value is taken as a vertex index instead,
                    // selecting vertex value up to value + 1, capped at Count.
                    if (p.IndexOfLine == null)
                    {
                        _selectedPathStructIndex = value;
                        _selectedPathIndexBegin = _selectedPathStructIndex;
                        _selectedPathIndexEnd = Math.Min(_selectedPathStructIndex + 1,
                                                                _context.Positions.Count);
                        return;
                    }
                    if (p.IndexOfLine.Value == value)
                    {
                        _selectedPathStructIndex = value;

                        if (_selectedPathIndexBegin < 0)
                            _selectedPathIndexBegin = i;
                        
                        continue;
                    }
                    // Reached only after a non-match: before the run starts, non-matching vertices
                    // are skipped.
                    if (p.IndexOfLine.Value != value && _selectedPathIndexBegin >= 0)
                    {
                        _selectedPathIndexEnd = i;
 
                        break;
                    }
                }

                if (_selectedPathIndexBegin >= 0 && _selectedPathIndexEnd < 0)
                    _selectedPathIndexEnd = _context.Positions.Count;
            }
        }

        #endregion Properties

        #region Construction

        public ToolPathView(ISimulationContext context)
        {
            _context = context;
            _curPathIndex = 0;
            _selectedPathStructIndex = -1;
            context.PositionsChanged += context_PositionsChanged;
            context.ToolViewColorChanged += context_ToolViewColorChanged;
            // Smooth outward normals and filled faces give the selection cylinders solid shading.
            _selectedCylinder = Glu.gluNewQuadric();
            Glu.gluQuadricNormals(_selectedCylinder, Glu.GLU_SMOOTH);
            Glu.gluQuadricOrientation(_selectedCylinder, Glu.GLU_OUTSIDE);
            Glu.gluQuadricDrawStyle(_selectedCylinder, Glu.GLU_FILL);
        }

        /// <summary>
        /// Rewrites only the colour of each vertex in place and keeps the positions, so a colour
        /// change needs no decoding of the path.
        /// </summary>
        private unsafe void context_ToolViewColorChanged(System.Drawing.Color col)
        {
            // With no path loaded there is nothing to recolour.
            if (_context.Positions == null)
                return;

            var verts = (PositionColored*)mapVertexBuffer();

            // Colour bytes are scaled to 0..1, so R 255 becomes 1.0 and 128 about 0.502.
            Vector3 toolColor = new Vector3(_toolViewSettings.ToolColor.R / 255.0f, _toolViewSettings.ToolColor.G / 255.0f, _toolViewSettings.ToolColor.B / 255.0f);

            for (int i = 0; i < _context.Positions.Count; ++i)
                verts[i].Color = toolColor;

            unmapVertexBuffer();
        }

        private void context_PositionsChanged(IList<byte[]> positions)
        {
            // The vertex count must be set before the buffer is created and filled, because
            // initVertexBuffer reads it and skips filling when it is zero.
            _vertsCount = positions.Count;
            _curPathIndex = 0;
            _selectedPathStructIndex = -1;
            createVertexBuffer();
            initVertexBuffer(positions);
            SelectedPathStructIndex = 10;            
        }

        /// <summary>
        /// Fills the mapped buffer with one vertex per decoded position in path order, all in the
        /// tool colour, so the line strip joins consecutive moves.
        /// </summary>
        private unsafe void initVertexBuffer(IList<byte[]> positions)
        {
            PrimitiveType = PrimitiveType.LineStrip;

            if (_vertsCount == 0)
                return;

            var verts = (PositionColored*)mapVertexBuffer();
            var toolColor = new Vector3(_toolViewSettings.ToolColor.R / 255.0f, _toolViewSettings.ToolColor.G / 255.0f, _toolViewSettings.ToolColor.B / 255.0f);

            var conv = new StructConverter(_context.ToolPathViewSettings.StartPosition.x, _context.ToolPathViewSettings.StartPosition.y, _context.ToolPathViewSettings.StartPosition.z, _context.ToolPathViewSettings.ZMatSize, _context.ToolPathViewSettings.ZMatPos);
            for (int i = 0; i < positions.Count; ++i)
            {
                Position p = conv.GetStruct(positions[i]);
                verts[i].Position = new Vector3(p.X.Value, p.Y.Value, p.Z.Value);
                verts[i].Color = toolColor;
            }
            unmapVertexBuffer();
        }

        #endregion Construction

        public override void Render(RenderSystemDrawArgs drawArgs)
        {
            // Hide skips all drawing, including the selection.
            if (_settings.PathVisibility == ToolPathVisibility.Hide)
                return;

            // Saves enable, depth and current-colour state, so that glPopAttrib undoes both the
            // disabled lighting and the selection colour set later.
            Gl.glPushAttrib(Gl.GL_ENABLE_BIT | Gl.GL_DEPTH_BUFFER_BIT | Gl.GL_CURRENT_BIT);
            Gl.glDisable(Gl.GL_LIGHTING);

            // ProcessedOnly draws vertices 0 up to the current path index, and Whole draws every
            // vertex. Any other visibility value keeps the range from the previous frame.
            if (_settings.PathVisibility == ToolPathVisibility.ProcessedOnly)
            {
                _startVertexIndex = 0;
                _endVertexIndex = _curPathIndex;
            }
            else if (_settings.PathVisibility == ToolPathVisibility.Whole)
            {
                _startVertexIndex = 0;
                _endVertexIndex = _vertsCount;
            }

            base.Render(drawArgs);

            drawSelectedPath();
            Gl.glPopAttrib();
        }

        private void drawRay()
        {
            Gl.glColor3f(1, 1, 1);
            Gl.glBegin(Gl.GL_LINES);
            Gl.glVertex3f(_rayBegin.x, _rayBegin.y, _rayBegin.z);
            Gl.glVertex3f(_rayEnd.x, _rayEnd.y, _rayEnd.z);
            Gl.glEnd();

            Gl.glLineWidth(5);
            Gl.glColor3f(0, 1, 0);
            Gl.glBegin(Gl.GL_LINES);
            Gl.glVertex3f(_pa.x, _pa.y, _pa.z);
            Gl.glVertex3f(_pb.x, _pb.y, _pb.z);
            Gl.glEnd();
            Gl.glLineWidth(1);
        }

        /// <summary>
        /// Draws one cylinder of radius 0.1 with 10 subdivisions for each segment in the selected
        /// range. The bound Count - 1 keeps i + 1 valid. With begin 2 and end 5 it draws segments
        /// 2-3, 3-4 and 4-5, so the last one ends on the first vertex after the run.
        /// </summary>
        private void drawSelectedPath()
        {
            if (_selectedPathStructIndex < 0)
                return;

            Gl.glColor4f(_settings.SelectedColor.R / 255.0f, _settings.SelectedColor.G / 255.0f, _settings.SelectedColor.B / 255.0f, 1);
            var conv = new StructConverter(_context.ToolPathViewSettings.StartPosition.x, _context.ToolPathViewSettings.StartPosition.y, _context.ToolPathViewSettings.StartPosition.z, _context.ToolPathViewSettings.ZMatSize, _context.ToolPathViewSettings.ZMatPos);
            for (int i = _selectedPathIndexBegin; i < _selectedPathIndexEnd && i < _context.Positions.Count - 1; ++i)
            {
                Position p = conv.GetStruct(_context.Positions[i]);
                Position p2 = conv.GetStruct(_context.Positions[i + 1]);
                renderCylinder(new Vector3(p.X.Value, p.Y.Value, p.Z.Value), new Vector3(p2.X.Value, p2.Y.Value, p2.Z.Value), 0.1f, 10);
            }
        }

        // Create a cylinder for a link
        private void renderCylinder(Vector3 v1, Vector3 v2, float radius, int subdivisions)
        {
            // gluCylinder builds along +Z, so the matrix turns +Z onto the segment direction. The
            // angle is the arc cosine of dz over the length. The axis (-dy*dz, dx*dz, 0) is the
            // cross product of +Z and the direction, scaled by dz, and negating the angle when dz
            // is negative cancels that sign.
            float dx = v2.x - v1.x;
            float dy = v2.y - v1.y;
            float dz = v2.z - v1.z;
            // A zero dz would make the rotation axis zero, so it is nudged. For example, v1
            // (0,0,0) and v2 (1,0,0) give about 89.99 degrees about +Y, which lays the cylinder
            // along +X.
            if (dz == 0)
                dz = 0.0001f;
            float v_length = (float)Math.Sqrt(dx * dx + dy * dy
                + dz * dz);
            float angle = 180.0f / (float)Math.PI *
                (float)Math.Acos(dz / v_length);
            if (dz < 0.0)
                angle = -angle;
            float rx = -dy * dz;
            float ry = dx * dz;
            Gl.glPushMatrix();

            // Draw the cylinder itself.
            Gl.glTranslatef(v1.x, v1.y, v1.z);
            Gl.glRotatef(angle, rx, ry, 0.0f);
            Glu.gluCylinder(_selectedCylinder, radius, radius, v_length,
                subdivisions, 1);

            Gl.glPopMatrix();
        }


        /// <summary>
        /// Only Render reads this value, and only in ProcessedOnly mode.
        /// </summary>
        public void UpdateCurrentPathIndex(int curPathIndex)
        {
            _curPathIndex = curPathIndex;
        }


        /// <summary>
        /// Stores the ray for drawRay, then tests each segment between consecutive vertices against
        /// it. With fewer than two positions the loop does not run and the method returns false.
        /// </summary>
        public bool SelectFromRay(Vector3 begin, Vector3 end)
        {
            _rayBegin = begin;
            _rayEnd = end;

            if (_context.Positions == null || _context.Positions.Count == 0)
                return false;
            float u = 0, v = 0; // we don't need these values
            float curShortestDist = Single.MaxValue;
            int curShortestIndex = -1;
            Vector3 p1 = new Vector3(), p2 = new Vector3();
            var conv = new StructConverter(_context.ToolPathViewSettings.StartPosition.x, _context.ToolPathViewSettings.StartPosition.y, _context.ToolPathViewSettings.StartPosition.z, _context.ToolPathViewSettings.ZMatSize, _context.ToolPathViewSettings.ZMatPos);
            for (int i = 0; i < _context.Positions.Count - 1; ++i)
            {
                Position p, p_;
                p = conv.GetStruct(_context.Positions[i]);
                p_ = conv.GetStruct(_context.Positions[i + 1]);
                float l = Utility.LineLineIntersect(begin, end, 
                    new Vector3(p.X.Value, p.Y.Value, p.Z.Value), new Vector3(p_.X.Value, p_.Y.Value, p_.Z.Value),
                    ref p1, ref p2, ref u, ref v);
                // A distance of -1 or less means no result for that segment. Among the rest the
                // smallest distance wins, and its closest points are kept in _pa and _pb.
                if (l > -1 && l < curShortestDist)
                {
                    curShortestDist = l;
                    curShortestIndex = i;
                    _pa = p1;
                    _pb = p2;
                }
            }
            // The winning segment is named by its start vertex. If that vertex carries a line
            // index, the line index is selected; otherwise the vertex index passes through to the
            // setter's branch for vertices without a line index.
            if (curShortestIndex >= 0)
            {
                Position p;
                p = conv.GetStruct(_context.Positions[curShortestIndex]);
                if (p.IndexOfLine != null)
                    curShortestIndex = p.IndexOfLine.Value;
            }

            if (curShortestIndex >= 0)
            {
                SelectedPathStructIndex = curShortestIndex;
                return true;
            }
            return false;
        }
    }
}
