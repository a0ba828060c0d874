/*
 * Models the workpiece as a height map and lowers it where the tool passes. The map is rebuilt to
 * full material height whenever the context reports new material settings or Reset is called.
 * Deform sweeps each cell of the tool's own height map from its place at the previous tool
 * position to its place at the current one, interpolating depth along the way. It can also record
 * a bounding rectangle of the changed area in CurrentDeformation. Cells are only ever lowered and
 * never drop below zero.
 */
using CNCSim.Milling.Tools;
using ISLib.Math;
using System;

namespace CNCSim.Milling.Objects
{
    // This class represents a material.
    // The material has holes in it, when it was deformed by a tool.
    //
    public class Material
    {
        #region Private members

        private ISimulationContext _context;

        private MaterialSettings _settings
        {
            get { return _context.MaterialSettings; }
        }

        /// <summary>
        /// Heights indexed [x, y], with one more entry than the cell count on each axis so that
        /// grid corners on both edges are included.
        /// </summary>
        private float[,] _heightMap;

        // flag to discard material deformations when an error occured while
        // drawing the trace.
        private bool _error;

        /// <summary>
        /// Changed-area record reused across calls; WasDeformation tells consumers whether anything
        /// changed.
        /// </summary>
        private MaterialDeformationInfo _deformationInfo;

        #endregion Private members

        #region Properties

        public float[,] HeightMap
        {
            get { return _heightMap; }
        }

        public MaterialDeformationInfo CurrentDeformation
        {
            get { return _deformationInfo; }
        }

        #endregion Properties

        #region Construction

        public Material(ISimulationContext context)
        {
            _context = context;
            _error = false;
            _deformationInfo = new MaterialDeformationInfo();
            context.MaterialSettingsChanged += context_MaterialSettingsChanged;
        }

        private void context_MaterialSettingsChanged(MaterialSettings materialSettings)
        {
            initHeightMap();
        }

        #endregion Construction

        #region Private methods

        /// <summary>
        /// Allocates a fresh map, fills it with MaterialSizeZ, then marks it deformed so the whole
        /// surface counts as changed. Example: a 100 by 50 block with cell size 1 gives a 101 by 51
        /// map.
        /// </summary>
        private void initHeightMap()
        {
            _heightMap = new float[_settings.NumCellsX + 1, _settings.NumCellsY + 1];
            _error = false;
            _deformationInfo.Reset();
            _deformationInfo.WasDeformation = false;
            for (int x = 0; x < _settings.NumCellsX + 1; ++x)
                for (int y = 0; y < _settings.NumCellsY + 1; ++y)
                    _heightMap[x, y] = _settings.MaterialSizeZ;

            _deformationInfo.WasDeformation = true;
        }



        /// <summary>
        /// Rounds a world point to the nearest cell index relative to the material origin. Example:
        /// origin x 0, cell size 0.5 and point x 1.2 give 2.4 + 0.5, floored to 2. Results can be
        /// negative or beyond the map; deformAtPoint discards those.
        /// </summary>
        private void calcMapCoords(Vector3 pt, out int cx, out int cy)
        {
            float x = _settings.Position.x;

            float lx = pt.x - x;
            cx = (int)Math.Floor(lx / _settings.CellSize + 0.5f);

            float y = _settings.Position.y;

            float ly = pt.y - y;
            cy = (int)Math.Floor(ly / _settings.CellSize + 0.5f);
        }

        #endregion Private methods

        #region Public methods

        // This methods deforms the material map.
        // In details:
        // - Calculate bounding area (ll, ur)
        // - Clears previous deformations
        // - Iterates through the tool maps
        // - Deforms the material map line-wise from the previous tool position
        // to the actual position
        public void Deform(BaseTool tool, Vector3 toolPosition, Vector3 prevToolPos)
        {
            // Both tool positions are shifted by the radius to their lower-left corners, so tool
            // cell (i, j) maps to map cell (i + x, j + y).
            float r = _context.ToolSettings.Radius;
            Vector3 lowerLeft = toolPosition - new Vector3(r, r, 0);
            Vector3 prevLowerLeft = prevToolPos - new Vector3(r, r, 0);

            int x1, x2, y1, y2;
            calcMapCoords(prevLowerLeft, out x1, out y1);
            calcMapCoords(lowerLeft, out x2, out y2);

            _error = false;
            _deformationInfo.Reset();

            float posZ = _settings.Position.z;

            for (int i = 0; i < tool.NumCellsX; ++i)
            {
                for (int j = 0; j < tool.NumCellsY; ++j)
                    if (tool.HeightMap[i, j] >= 0)
                    {
                        // Tool heights are made relative to the material's base z so they can be
                        // compared with map heights.
                        float nz = tool.GetToolHeightLevel(toolPosition.z, i, j) - posZ;
                        float pz = tool.GetToolHeightLevel(prevToolPos.z, i, j) - posZ;
                        drawLine(
                              i + x1,
                              j + y1,
                              i + x2,
                              j + y2,
                              nz, pz, tool.HeightMap[i, j], tool);

                        // Once _error is set, both loops stop and the remaining tool cells are not
                        // swept.
                        if (_error)
                            break;
                    }

                if (_error)
                    break;
            }

            // The changed rectangle is computed only outside ToEnd play mode. It spans both the
            // previous and current footprints, is widened by one cell, and is clamped to
            // 0..NumCells on each axis.
            if (_context.PlayMode != PlayMode.ToEnd)
            {
                Vector3 upperRight = toolPosition + new Vector3(r, r, 0);
                int urX2, urY2;
                calcMapCoords(upperRight, out urX2, out urY2);

                upperRight = prevToolPos + new Vector3(r, r, 0);
                int urX1, urY1;
                calcMapCoords(upperRight, out urX1, out urY1);
                _deformationInfo.LowerLeftX = Math.Min(_settings.NumCellsX, Math.Max(0, Math.Min(x1 - 1, x2 - 1)));
                _deformationInfo.LowerLeftY = Math.Min(_settings.NumCellsY, Math.Max(0, Math.Min(y1 - 1, y2 - 1)));
                _deformationInfo.UpperRightX = Math.Max(0, Math.Min(_settings.NumCellsX, Math.Max(urX2 + 1, urX1 + 1)));
                _deformationInfo.UpperRightY = Math.Max(0, Math.Min(_settings.NumCellsY, Math.Max(urY2 + 1, urY1 + 1)));
            }

        }

        /// <summary>
        /// Ignores cells outside the map and any write after an error. A negative depth clamps the
        /// cell to zero; otherwise a cell is only lowered, so passing over material that is already
        /// cut leaves it unchanged.
        /// </summary>
        private void deformAtPoint(int x, int y, float nz, float pz, float th, BaseTool tool)
        {
            if (x < 0 || y < 0 || x >= _settings.NumCellsX + 1 || y >= _settings.NumCellsY + 1 || _error)
                return;

            if (nz < 0)
            {
                _heightMap[x, y] = 0;
                _deformationInfo.WasDeformation = true;
                return;
            }

            if (nz < _heightMap[x, y])
            {
                _heightMap[x, y] = nz;
                _deformationInfo.WasDeformation = true;
            }
        }

        // zeichnet eine Linie
        // (x1/ny1) ist der Startpunkt
        // (x2/ny2) ist der Endpunkt
        // nz ist der Z-Wert am Endpunkt der Linie
        // pz ist der Z-Wert am Startpunkt der Linie
        // th ist der Rundungsfaktor des Werkzeugs am Berührungspunkt
        private void drawLine(int x1, int y1, int x2, int y2, float nz, float pz, float th, BaseTool tool)
        {
            // Walks a Bresenham line from both ends toward the middle, writing two cells per step.
            // Each cell's depth is interpolated between pz at the start and nz at the end by
            // distance along the line. Example: (0,0) to (4,0) writes cells 0 and 4, then 1 and 3,
            // then 2.
            int dx = Math.Abs(x2 - x1); // breite
            int dy = Math.Abs(y2 - y1); // hoehe

            // A zero-length move touches a single cell with the end depth.
            if (dx == 0 && dy == 0)
            {
                deformAtPoint(x1, y1, nz, pz, th, tool);
                return;
            }

            // y is negated here and negated back in each deformAtPoint call, so cells land on the
            // original y.
            y1 = -y1;
            y2 = -y2;

            // Steep lines swap axes so the loop always steps along the longer axis; the
            // deformAtPoint calls swap x and y back.
            bool steep = dy > dx;
            if (steep)
            {
                Utility.SwapInt(ref x1, ref y1);
                Utility.SwapInt(ref x2, ref y2);
                Utility.SwapInt(ref dx, ref dy);
            }
            int ystep = 1, deltastep = -1;
            float tmp;
            // Lines are walked with x rising. When the ends are swapped the two depths are swapped
            // too, so each end keeps its own z.
            if (x2 < x1)
            {
                Utility.SwapInt(ref x1, ref x2);
                Utility.SwapInt(ref y1, ref y2);
                tmp = pz;
                pz = nz;
                nz = tmp;
            }
            // ystep moves the front cursor and deltastep moves the back cursor in opposite
            // directions along y.
            if (y2 < y1)
            {
                ystep = -1;
                deltastep = 1;
            }

            // D decides whether y steps: it adds 2*dy when y stays and 2*(dy-dx) when it steps.
            int delta = 2 * dy;
            int d2 = 2 * (dy - dx);
            int D = 2 * dy - dx;

            int x = x1, y = y1;
            int x_ = x2, y_ = y2;

            int w = _settings.NumCellsY;
            int h = _settings.NumCellsX;
            float linelen = (float)Math.Sqrt(dx * dx + dy * dy);

            float newz_;
            float th_ = pz;
            float th__ = nz;
            float cur_lentoend = 0;
            // Both end cells are written before the loop, so a line whose ends are one cell apart
            // needs no loop pass.
            if (steep)
            {

                cur_lentoend = (float)Math.Sqrt((y - y1) * (y - y1) + (x - x1) * (x - x1));
                newz_ = pz + (nz - pz) * (cur_lentoend / linelen);
                deformAtPoint(y, -x, newz_, th_, th, tool);
                th_ = newz_;

                cur_lentoend = (float)Math.Sqrt((y_ - y2) * (y_ - y2) + (x_ - x2) * (x_ - x2));
                newz_ = nz + (pz - nz) * (cur_lentoend / linelen);
                deformAtPoint(y_, -x_, newz_, th__, th, tool);
                th__ = newz_;
            }
            else
            {

                cur_lentoend = (float)Math.Sqrt((x - x1) * (x - x1) + (y - y1) * (y - y1));
                newz_ = pz + (nz - pz) * (cur_lentoend / linelen);
                deformAtPoint(x, -y, newz_, th_, th, tool);
                th_ = newz_;

                cur_lentoend = (float)Math.Sqrt((x_ - x2) * (x_ - x2) + (y_ - y2) * (y_ - y2));
                newz_ = nz + (pz - nz) * (cur_lentoend / linelen);
                deformAtPoint(x_, -y_, newz_, th__, th, tool);
                th__ = newz_;
            }

            // Stops once the cursors meet or are adjacent. Clamping x to x_ makes a line with an
            // odd number of cells end on one shared middle cell.
            while (x < x_ - 1)
            {
                ++x;
                --x_;

                if (x > x_)
                    x = x_;

                if (D < 0)
                {
                    D += delta;
                }
                else
                {
                    D += d2;
                    y += ystep;
                    y_ += deltastep;
                }

                if (steep)
                {
                    cur_lentoend = (float)Math.Sqrt((y - y1) * (y - y1) + (x - x1) * (x - x1));
                    newz_ = pz + (nz - pz) * (cur_lentoend / linelen);
                    deformAtPoint(y, -x, newz_, th_, th, tool);
                    th_ = newz_;

                    cur_lentoend = (float)Math.Sqrt((y_ - y2) * (y_ - y2) + (x_ - x2) * (x_ - x2));
                    newz_ = nz + (pz - nz) * (cur_lentoend / linelen);
                    deformAtPoint(y_, -x_, newz_, th__, th, tool);
                    th__ = newz_;
                }
                else
                {
                    cur_lentoend = (float)Math.Sqrt((x - x1) * (x - x1) + (y - y1) * (y - y1));
                    newz_ = pz + (nz - pz) * (cur_lentoend / linelen);
                    deformAtPoint(x, -y, newz_, th_, th, tool);
                    th_ = newz_;

                    cur_lentoend = (float)Math.Sqrt((x_ - x2) * (x_ - x2) + (y_ - y2) * (y_ - y2));
                    newz_ = nz + (pz - nz) * (cur_lentoend / linelen);
                    deformAtPoint(x_, -y_, newz_, th__, th, tool);
                    th__ = newz_;
                }

            }
        }

        /// <summary>
        /// Restores full material height and clears the error flag and the changed area.
        /// </summary>
        public void Reset()
        {
            initHeightMap();
        }

        #endregion Public methods   
    }
}
