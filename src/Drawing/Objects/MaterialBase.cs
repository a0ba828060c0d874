/*
 * Builds and draws an OpenGL mesh of a milled block: a grid of surface vertices whose heights come
 * from a height map, plus wall strips at z = 0 joined to the grid edges. createBuffers sizes the
 * buffers, through RecreateMesh or a MaterialSettingsChanged event. UpdateMesh then refills
 * positions and normals from the material's deformation and rebuilds the indices, either as the
 * full grid or as an optimized set that merges coplanar regions and drops triangles lying entirely
 * at height zero. Render draws only _optimizedIndicesCount indices, and context events keep
 * colour, texture and buffers in step with the settings.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using CNCSim.Milling;
using CNCSim.Milling.Controllers;
using CNCSim.Milling.Objects;
using ISLib.Drawing.OpenGL.RenderSystem;
using ISLib.Drawing.RenderSystem;
using ISLib.Drawing.RenderSystem.Vertex;
using ISLib.Math;
using Tao.OpenGl;

namespace CNCSim.Drawing.Objects
{
    /// <summary>
    /// All methods share one vertex layout. Surface vertex (i, j) sits at index i * (NumCellsY + 1)
    /// + j, with i along X and j along Y. After the grid come numCellsY + 1 vertices on the x =
    /// -SizeX/2 wall, the same count on the x = +SizeX/2 wall, then numCellsX + 1 on the y =
    /// -SizeY/2 wall and numCellsX + 1 on the y = +SizeY/2 wall. For 2 x 3 cells the grid is
    /// indices 0..11, the X walls 12..19 and the Y walls 20..25.
    /// </summary>
    public unsafe abstract class MaterialBase : VBORenderable<PositionNormalColoredTextured>
    {
        #region Constants

        /// <summary>
        /// Slot in _textures holding the diffuse texture name; loadTexture, bindTextures and
        /// unbindTextures all read this slot.
        /// </summary>
        protected const int DiffuseTextureIndex = 0;

        #endregion

        #region Fields

        protected ISimulationContext _context;

        /// <summary>
        /// OpenGL texture names, filled by the subclass's generateTextures; deleteTextures sets
        /// this to null, after which loadTexture generates them again.
        /// </summary>
        protected int[] _textures;
        /// <summary>
        /// Number of indices Render actually draws; equals _indicesCount after a full index rebuild
        /// and is smaller or equal after optimizeIndexBuffer.
        /// </summary>
        protected int _optimizedIndicesCount;

        // flags
        protected bool _diffuseTextureLoaded;

        #endregion

        #region Properties

        protected MaterialSettings _materialSettings
        {
            get { return _context.MaterialSettings; }
        }

        protected MaterialViewSettings _meshSettings
        {
            get { return _context.MaterialViewSettings; }
        }

        /// <summary>
        /// Every buffer method reads the grid dimensions through these virtual properties. An
        /// override must keep returning the values createBuffers used until the next rebuild,
        /// because all index arithmetic assumes the buffers were sized with them.
        /// </summary>
        protected virtual int _meshNumCellsX
        {
            get
            {
                return _materialSettings.NumCellsX;
            }
        }

        protected virtual int _meshNumCellsY
        {
            get
            {
                return _materialSettings.NumCellsY;
            }
        }

        /// <summary>
        /// Only the partial vertex update uses this, as the neighbour spacing on both axes; the
        /// full update derives separate X and Y spacing from the material size.
        /// </summary>
        protected virtual float _meshCellSize
        {
            get
            {
                return _materialSettings.CellSize;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Only texture names are created here; vertex and index buffers are first made by
        /// createBuffers, through RecreateMesh or a MaterialSettingsChanged event.
        /// </summary>
        public MaterialBase(ISimulationContext context)
        {
            _context = context;

            // generateTextures is virtual and runs before a derived constructor body, so an
            // override cannot rely on fields that constructor sets.
            generateTextures();

            // Settings changes rebuild the buffers, colour changes rewrite vertex colours in
            // place, and texture changes reload the bitmap; releaseHandlers must detach these same
            // three handlers.
            context.MaterialSettingsChanged += context_MaterialSettingsChanged;
            context.MaterialViewColorChanged += context_MaterialViewColorChanged;
            context.MaterialViewTextureChanged += context_MaterialViewTextureChanged;
        }

        #endregion

        #region Methods

        protected abstract void generateTextures();

        protected virtual void releaseHandlers()
        {
            _context.MaterialSettingsChanged -= context_MaterialSettingsChanged;
            _context.MaterialViewColorChanged -= context_MaterialViewColorChanged;
            _context.MaterialViewTextureChanged -= context_MaterialViewTextureChanged;
        }

        void context_MaterialViewTextureChanged(MaterialViewSettings viewSettings)
        {
            loadTexture();
        }

        void context_MaterialViewColorChanged(System.Drawing.Color col)
        {
            updateMeshColor();
        }

        /// <summary>
        /// Rebuilds the buffers and resets indices to the full grid, but does not fill vertex
        /// positions; the next UpdateMesh or RecreateMesh supplies them.
        /// </summary>
        void context_MaterialSettingsChanged(MaterialSettings materialSettings)
        {
            createBuffers();
        }

        /// <summary>
        /// Reallocates both buffers before filling them, so this is the entry point to use whenever
        /// the grid dimensions may have changed.
        /// </summary>
        public virtual void RecreateMesh(Material material, BaseController controller, IndicesUpdateMode indicesUpdateMode)
        {
            createBuffers();
            UpdateMesh(material, controller, indicesUpdateMode);
        }

        public virtual void UpdateMesh(Material material, BaseController controller, IndicesUpdateMode indicesUpdateMode)
        {
            // Nothing is written to the vertices when the deformation info reports no change, yet
            // indices are still handled according to indicesUpdateMode.
            updateVertexBuffer(material.HeightMap, material.CurrentDeformation);
            UpdateIndices(material, indicesUpdateMode);
        }

        /// <summary>
        /// ResetMesh restores all grid triangles and OptimizeMesh replaces them with merged ones.
        /// Any other mode leaves the current index buffer and _optimizedIndicesCount as they are.
        /// </summary>
        public virtual void UpdateIndices(Material material, IndicesUpdateMode indicesUpdateMode)
        {
            if (indicesUpdateMode == IndicesUpdateMode.ResetMesh)
            {
                updateIndexBuffer();
            }
            else if (indicesUpdateMode == IndicesUpdateMode.OptimizeMesh)
            {
                optimizeIndexBuffer(material.HeightMap);
            }
        }

        public override void Render(RenderSystemDrawArgs drawArgs)
        {
            // A hidden mesh skips all GL state changes as well as the draw.
            if (!_meshSettings.MeshVisible) return;

            int[] polyMode = null;

            // The current polygon mode is saved so the explicit restore below puts back whatever
            // mode was active before.
            if (_meshSettings.Wireframe)
            {
                polyMode = new int[1];
                Gl.glGetIntegerv(Gl.GL_POLYGON_MODE, polyMode);
                Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_LINE);
            }

            bindTextures();

            // base.Render draws _indicesCount indices, so the optimized count is swapped in for
            // the draw and the full count restored afterwards. createBuffers and updateIndexBuffer
            // rely on _indicesCount holding the full buffer size.
            int tmp = _indicesCount;
            _indicesCount = _optimizedIndicesCount;

            // Cull-face state belongs to these attribute groups, so the front-face culling set
            // here does not leak into later draws.
            Gl.glPushAttrib(Gl.GL_ENABLE_BIT | Gl.GL_POLYGON_BIT);

            // Front faces are the ones culled, which decides which winding of the surface and wall
            // triangles stays visible.
            Gl.glCullFace(Gl.GL_FRONT);
            Gl.glEnable(Gl.GL_CULL_FACE);

            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPushMatrix();

            // Vertices are centred on the origin, so adding half the material size moves the
            // block's minimum corner to Position. With size 100 x 50 and Position (10, 0, 0), X
            // spans 10..110 and Y spans 0..50.
            Gl.glTranslatef(_materialSettings.MaterialSizeX / 2 + _materialSettings.Position.x, _materialSettings.MaterialSizeY / 2 + _materialSettings.Position.y, _materialSettings.Position.z);

            base.Render(drawArgs);

            Gl.glPopMatrix();

            Gl.glPopAttrib();

            _indicesCount = tmp;

            if (_meshSettings.Wireframe)
            {
                Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, polyMode[0]);
            }

            unbindTextures();
        }

        /// <summary>
        /// Estimates buffer sizes in whole megabytes for a trial cell size, using the count
        /// formulas of createBuffers but cell counts from MaterialSize / cellSize. Integer division
        /// truncates: 200 x 100 cells give 123606 indices, or 494424 bytes, which is reported as 0.
        /// </summary>
        public void GetBuffersSizes(float cellSize, out uint vertexBufferSize, out uint indexBufferSize)
        {
            int numCellsX = (int)(_materialSettings.MaterialSizeX / cellSize);
            int numCellsY = (int)(_materialSettings.MaterialSizeY / cellSize);

            vertexBufferSize = (uint)((VertexSize * ((numCellsX + 1) * (numCellsY + 1) + 2 * (numCellsY + 1) + 4 * (numCellsX + 1))) / 1024 / 1024);
            indexBufferSize = (uint)(Marshal.SizeOf(typeof(uint)) * ((6 * numCellsX * numCellsY) + (12 * numCellsY) + (12 * numCellsX) + 6)) / 1024 / 1024;
        }

        /// <summary>
        /// Handlers are detached first so no settings event can touch the textures or buffers while
        /// or after they are released.
        /// </summary>
        public virtual void Dispose()
        {
            releaseHandlers();
            deleteTextures();
            releaseIndexBuffer();
            releaseVertexBuffer();
        }

        protected virtual void deleteTextures()
        {
            // Nulling the array lets loadTexture detect the deletion and generate new names.
            Gl.glDeleteTextures(_textures.Length, _textures);
            _textures = null;
        }

        protected void loadTexture()
        {
            // An empty path turns the texture off. A missing or unreadable file returns without
            // touching the flag, so a previously loaded texture stays in use.
            if (string.IsNullOrEmpty(_meshSettings.TexturePath))
            {
                _diffuseTextureLoaded = false;
                return;
            }

            if (!System.IO.File.Exists(_meshSettings.TexturePath))
                return;

            Bitmap bmp = null;
            try
            {
                bmp = new Bitmap(_meshSettings.TexturePath);
            }
            catch
            {
                return;
            }

            // Names are generated only when absent, for example after deleteTextures.
            if (_textures == null || _textures.Length == 0)
                generateTextures();

            // Rotate180FlipX amounts to a vertical flip, turning GDI+'s top-down rows into the
            // bottom-up row order OpenGL expects.
            bmp.RotateFlip(RotateFlipType.Rotate180FlipX);

            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // Format24bppRgb stores each pixel as blue, green, red bytes, which is why the upload
            // below names GL_BGR_EXT.
            BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            Gl.glActiveTexture(Gl.GL_TEXTURE0);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, _textures[DiffuseTextureIndex]);

            // Only minification uses mipmaps.
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_LINEAR);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_LINEAR_MIPMAP_LINEAR);

            // Builds the mipmap chain that the LINEAR_MIPMAP_LINEAR minification filter above
            // needs; gluBuild2DMipmaps also rescales images whose sizes are not powers of two.
            Glu.gluBuild2DMipmaps(Gl.GL_TEXTURE_2D, Gl.GL_RGB8, bmp.Width, bmp.Height, Gl.GL_BGR_EXT, Gl.GL_UNSIGNED_BYTE, bmpData.Scan0);

            // The texture is unbound after upload; bindTextures binds it again for each draw.
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, 0);

            bmp.UnlockBits(bmpData);
            bmp.Dispose();

            _diffuseTextureLoaded = true;
        }

        protected virtual void bindTextures()
        {
            // Binding also requires _diffuseTextureLoaded, so a cleared or never-loaded texture
            // leaves the 2D binding untouched.
            if (_textures != null && _textures.Length > 0 && _textures[DiffuseTextureIndex] > 0 && _diffuseTextureLoaded)
            {
                Gl.glBindTexture(Gl.GL_TEXTURE_2D, _textures[DiffuseTextureIndex]);
            }
        }

        protected virtual void unbindTextures()
        {
            // Unlike bindTextures, this ignores _diffuseTextureLoaded and resets the 2D binding to
            // 0 whenever a texture name exists.
            if (_textures != null && _textures.Length > 0 && _textures[DiffuseTextureIndex] > 0)
            {
                Gl.glBindTexture(Gl.GL_TEXTURE_2D, 0);
            }
        }

        /// <summary>
        /// Sizes and creates both GPU buffers, then writes the full-grid index set; vertex contents
        /// are left for updateVertexBuffer.
        /// </summary>
        void createBuffers()
        {
            int numCellsX = _meshNumCellsX;
            int numCellsY = _meshNumCellsY;

            // Counts the grid, the two X-wall strips of numCellsY + 1 each, and room for the
            // Y-wall strips; for 2 x 3 cells that is 12 + 8 + 12 = 32.
            _vertsCount = ((numCellsX + 1) * (numCellsY + 1)) + 2 * (numCellsY + 1) + 4 * (numCellsX + 1);

            createVertexBuffer();

            // The buffer is sized for the unoptimized mesh. optimizeIndexBuffer only ever writes
            // fewer or equal indices into it, so _optimizedIndicesCount can never exceed this.
            _indicesCount = (6 * numCellsX * numCellsY) + (12 * numCellsY) + (12 * numCellsX) + 6;
            // A rebuild always starts from the full index set; an optimized set has to be produced
            // again through UpdateIndices.
            _optimizedIndicesCount = _indicesCount;
            createIndexBuffer();

            updateIndexBuffer();
        }

        /// <summary>
        /// No deformation leaves the buffer untouched. A bounded deformation rewrites only grid
        /// vertices inside the bounds; otherwise the whole buffer, walls and colours included, is
        /// rewritten.
        /// </summary>
        protected virtual void updateVertexBuffer(float[,] heightMap, MaterialDeformationInfo defInfo)
        {
            if (!defInfo.WasDeformation)
                return;

            if (defInfo.BoundsSet)
            {
                updateVertexBuffer(heightMap, defInfo.LowerLeftX, defInfo.LowerLeftY, defInfo.UpperRightX, defInfo.UpperRightY);
                return;
            }

            updateVertexBuffer(heightMap);
        }

        /// <summary>
        /// Writes every vertex (position, texture coordinate, colour and normal) in the i-major
        /// order that the index formulas assume.
        /// </summary>
        protected virtual void updateVertexBuffer(float[,] heightMap)
        {
            PositionNormalColoredTextured* vertexBuffer = (PositionNormalColoredTextured*)mapVertexBuffer();
            Vector3 n1, n2, n3, n4, n5, n6, n7, n8;
            Vector3 vx1, vx2, vx3, vx4, vx5, vx6, vx7, vx8;

            Vector3 col = new Vector3(_meshSettings.MeshColor.R / 255.0f, _meshSettings.MeshColor.G / 255.0f, _meshSettings.MeshColor.B / 255.0f);

            float curTexX = 0.0f;

            float curTexY = 0.0f;

            int numCellsX = _meshNumCellsX;
            int numCellsY = _meshNumCellsY;

            // Texture steps divide by the vertex count, not the cell count, so with 4 cells the X
            // coordinates run 0, 0.2, 0.4, 0.6, 0.8.
            float texDeltaX = 1.0f / (numCellsX + 1);
            float texDeltaY = 1.0f / (numCellsY + 1);

            float curX = -_materialSettings.MaterialSizeX / 2;

            float curY = 0.0f;

            int ind = 0;

            float cellSizeX = _materialSettings.MaterialSizeX / numCellsX;
            float cellSizeY = _materialSettings.MaterialSizeY / numCellsY;

            for (int i = 0; i < numCellsX + 1; i++)
            {
                curTexY = 0.0f;
                curY = -_materialSettings.MaterialSizeY / 2;

                for (int j = 0; j < numCellsY + 1; j++)
                {
                    vx1 = new Vector3(curX, curY, heightMap[i, j]);
                    vertexBuffer[ind].Position = vx1;
                    vertexBuffer[ind].Texture = new Vector2(curTexX, curTexY);
                    vertexBuffer[ind].Color = col;

                    // Only interior vertices get a computed normal, since all eight neighbours
                    // must exist in the height map; border vertices of the grid get +Z.
                    if (i > 0 && j > 0 && i < numCellsX && j < numCellsY)
                    {
                        vx2 = new Vector3(curX, curY + cellSizeY, heightMap[i, j + 1
                        ]);
                        n1 = vx2 - vx1;

                        vx3 = new Vector3(curX, curY - cellSizeY, heightMap[i, j - 1]);
                        n2 = vx3 - vx1;

                        vx4 = new Vector3(curX - cellSizeX, curY, heightMap[i - 1, j]);
                        n3 = vx4 - vx1;

                        vx5 = new Vector3(curX + cellSizeX, curY, heightMap[i + 1, j]);
                        n4 = vx5 - vx1;

                        vx6 = new Vector3(curX - cellSizeX, curY + cellSizeY, heightMap[i - 1, j + 1]);
                        n5 = vx6 - vx1;

                        vx7 = new Vector3(curX - cellSizeX, curY - cellSizeY, heightMap[i - 1, j - 1]);
                        n6 = vx7 - vx1;

                        vx8 = new Vector3(curX + cellSizeX, curY + cellSizeY, heightMap[i + 1, j + 1]);
                        n7 = vx8 - vx1;

                        Vector3 vx9 = new Vector3(curX + cellSizeX, curY - cellSizeY, heightMap[i + 1, j - 1]);
                        n8 = vx9 - vx1;

                        // Neighbour vectors are taken in turn around the vertex: left, upper-left,
                        // up, upper-right, right, lower-right, down, lower-left. Summing the cross
                        // products of consecutive pairs gives an area-weighted average of the
                        // eight fan triangles' normals.
                        Vector3 normal = Vector3.Cross(n3, n5) + Vector3.Cross(n5, n1) + Vector3.Cross(n1, n7) +
                            Vector3.Cross(n7, n4) + Vector3.Cross(n4, n8) +
                            Vector3.Cross(n8, n2) + Vector3.Cross(n2, n6) + Vector3.Cross(n6, n3);

                        normal.Normalize();
                        // The clockwise order makes the sum point down on a flat surface, so
                        // negating it yields +Z, matching the border vertices.
                        normal = -normal;

                        vertexBuffer[ind].Normal = normal;
                    }
                    else
                    {
                        vertexBuffer[ind].Normal = Vector3.UnitZ;
                    }

                    ind += 1;
                    curY += cellSizeY;
                    curTexY += texDeltaY;
                }

                curX += cellSizeX;
                curTexX += texDeltaX;
            }

            // back face
            curTexX = 0.0f;
            curTexY = 0.0f;
            curX = -_materialSettings.MaterialSizeX / 2;
            curY = -_materialSettings.MaterialSizeY / 2;
            // Each pass writes a pair at z = 0: a vertex on the x = -SizeX/2 wall at ind, and its
            // mirror on the x = +SizeX/2 wall numCellsY + 1 slots later.
            for (int j = 0; j < numCellsY + 1; j++)
            {
                vertexBuffer[ind].Position = new Vector3(curX, curY, 0);
                vertexBuffer[ind].Normal = new Vector3(1, 0, 0);
                vertexBuffer[ind].Color = col;
                vertexBuffer[ind].Texture = new Vector2(0.0f, curTexY);

                vertexBuffer[ind + numCellsY + 1].Position = new Vector3(curX + _materialSettings.MaterialSizeX, curY, 0);
                vertexBuffer[ind + numCellsY + 1].Normal = new Vector3(-1, 0, 0);
                vertexBuffer[ind + numCellsY + 1].Color = col;
                vertexBuffer[ind + numCellsY + 1].Texture = new Vector2(1.0f, curTexY);

                ind += 1;
                curY += cellSizeY;
                curTexY += texDeltaY;
            }

            // Skips past the second wall's vertices, which the loop above filled through the
            // offset.
            ind += numCellsY + 1;

            // left face
            curX = -_materialSettings.MaterialSizeX / 2;
            curY = -_materialSettings.MaterialSizeY / 2;
            // Same pairing along X: the y = -SizeY/2 wall at ind and the y = +SizeY/2 wall
            // numCellsX + 1 slots later.
            for (int i = 0; i < numCellsX + 1; i++)
            {
                vertexBuffer[ind].Position = new Vector3(curX, curY, 0);
                vertexBuffer[ind].Normal = new Vector3(0, 1, 0);
                vertexBuffer[ind].Color = col;
                vertexBuffer[ind].Texture = new Vector2(curTexX, 0);

                vertexBuffer[ind + numCellsX + 1].Position = new Vector3(curX, curY + _materialSettings.MaterialSizeY, 0);
                vertexBuffer[ind + numCellsX + 1].Normal = new Vector3(0, -1, 0);
                vertexBuffer[ind + numCellsX + 1].Color = col;
                vertexBuffer[ind + numCellsX + 1].Texture = new Vector2(curTexX, 1.0f);

                ind += 1;
                curX += cellSizeX;
                curTexX += texDeltaX;

            }

            unmapVertexBuffer();
        }

        /// <summary>
        /// Rewrites heights and normals only for grid vertices with llX &lt;= i &lt;= urX and llY
        /// &lt;= j &lt;= urY. X and Y are read back from the buffer, so a full updateVertexBuffer
        /// must have laid them out since the last createBuffers. Walls, colours, texture
        /// coordinates and border normals keep their previous values.
        /// </summary>
        protected void updateVertexBuffer(float[,] heightMap, int llX, int llY, int urX, int urY)
        {
            PositionNormalColoredTextured* vertexBuffer = (PositionNormalColoredTextured*)mapVertexBuffer();
            Vector3 n1, n2, n3, n4, n5, n6, n7, n8;
            Vector3 vx1, vx2, vx3, vx4, vx5, vx6, vx7, vx8;

            int numCellsX = _meshNumCellsX;
            int numCellsY = _meshNumCellsY;

            float cellSize = _meshCellSize;

            for (int i = llX; i <= urX; i++)
            {
                for (int j = llY; j <= urY; j++)
                {
                    // Same i-major index as the full update; the bounds are grid vertex indices,
                    // not cells.
                    int ind = i * (numCellsY + 1) + j;

                    float curX = vertexBuffer[ind].Position.x;
                    float curY = vertexBuffer[ind].Position.y;

                    vx1 = new Vector3(curX, curY, heightMap[i, j]);
                    vertexBuffer[ind].Position = vx1;

                    if (i > 0 && j > 0 && i < numCellsX && j < numCellsY)
                    {
                        vx2 = new Vector3(curX, curY + cellSize, heightMap[i, j + 1]);
                        n1 = vx2 - vx1;

                        vx3 = new Vector3(curX, curY - cellSize, heightMap[i, j - 1]);
                        n2 = vx3 - vx1;

                        vx4 = new Vector3(curX - cellSize, curY, heightMap[i - 1, j]);
                        n3 = vx4 - vx1;

                        vx5 = new Vector3(curX + cellSize, curY, heightMap[i + 1, j]);
                        n4 = vx5 - vx1;

                        vx6 = new Vector3(curX - cellSize, curY + cellSize, heightMap[i - 1, j + 1]);
                        n5 = vx6 - vx1;

                        vx7 = new Vector3(curX - cellSize, curY - cellSize, heightMap[i - 1, j - 1]);
                        n6 = vx7 - vx1;

                        vx8 = new Vector3(curX + cellSize, curY + cellSize, heightMap[i + 1, j + 1]);
                        n7 = vx8 - vx1;

                        Vector3 vx9 = new Vector3(curX + cellSize, curY - cellSize, heightMap[i + 1, j - 1]);
                        n8 = vx9 - vx1;

                        Vector3 normal = Vector3.Cross(n3, n5) + Vector3.Cross(n5, n1) + Vector3.Cross(n1, n7) +
                            Vector3.Cross(n7, n4) + Vector3.Cross(n4, n8) + Vector3.Cross(n8, n2) + Vector3.Cross(n2, n6) +
                            Vector3.Cross(n6, n3);

                        normal.Normalize();

                        normal = -normal;

                        vertexBuffer[ind].Normal = normal;
                    }
                }
            }

            unmapVertexBuffer();
        }

        /// <summary>
        /// Rewrites only the colour of every vertex, walking the same layout as the full update, so
        /// it must stay in step with the wall ordering there.
        /// </summary>
        unsafe void updateMeshColor()
        {
            PositionNormalColoredTextured* vertexBuffer = (PositionNormalColoredTextured*)mapVertexBuffer();

            int numCellsX = _meshNumCellsX;
            int numCellsY = _meshNumCellsY;


            Vector3 col = new Vector3(_meshSettings.MeshColor.R / 255.0f, _meshSettings.MeshColor.G / 255.0f, _meshSettings.MeshColor.B / 255.0f);
            int ind = 0;
            for (int i = 0; i < numCellsX + 1; i++)
            {
                for (int j = 0; j < numCellsY + 1; j++)
                {
                    vertexBuffer[ind].Color = col;
                    ind += 1;
                }
            }

            for (int j = 0; j < numCellsY + 1; j++)
            {

                vertexBuffer[ind].Color = col;
                vertexBuffer[ind + numCellsY + 1].Color = col;
                ind += 1;
            }

            ind += numCellsY + 1;

            for (int i = 0; i < numCellsX + 1; i++)
            {

                vertexBuffer[ind].Color = col;
                vertexBuffer[ind + numCellsX + 1].Color = col;
                ind += 1;
            }

            unmapVertexBuffer();
        }

        /// <summary>
        /// Replaces the grid triangles with a merged set built by recursive splitting over the
        /// whole grid, then appends the same wall triangles as the full rebuild. It records how
        /// many indices were written, so Render draws nothing beyond them.
        /// </summary>
        protected unsafe void optimizeIndexBuffer(float[,] heightMap)
        {
            uint* indices = mapIndexBuffer();

            int numCellsX = _meshNumCellsX;
            int numCellsY = _meshNumCellsY;
            int curInd = 0;

            optimizeIndexBuffer(indices, ref curInd, heightMap, 0, 0, numCellsX, numCellsY);

            setSideTriangleIndices(indices, ref curInd, numCellsX, numCellsY);

            _optimizedIndicesCount = curInd;

            unmapIndexBuffer();
        }

        /// <summary>
        /// Region bounds are grid vertex indices, left..right along X and top..bottom along Y,
        /// inclusive. A region with zero width or height writes nothing. Halving a 1 x 4 region
        /// gives quadrants 0 wide, which return here, and quadrants 1 wide, which continue.
        /// </summary>
        unsafe void optimizeIndexBuffer(uint* inds, ref int curInd, float[,] heightMap, int left, int top, int right, int bottom)
        {
            int width = Math.Abs(left - right);
            int height = Math.Abs(bottom - top);

            if (width <= 0 || height <= 0) return;

            int numCellsX = _meshNumCellsX;
            int numCellsY = _meshNumCellsY;

            // Single cells are emitted directly, with no flatness test.
            if (width <= 1 && height <= 1)
            {
                setTriangleIndicesWithCheck(left, top, inds, ref curInd, numCellsX, numCellsY, heightMap);

                return;
            }
            // The plane passes through three corners in grid units (x = i, y = j, z = height), so
            // flatness is judged on index spacing, not world size.
            Vector3 v1 = new Vector3(left, top, heightMap[left, top]);
            Vector3 v2 = new Vector3(left, bottom, heightMap[left, bottom]);
            Vector3 v3 = new Vector3(right, top, heightMap[right, top]);

            Plane pl = new Plane(v1, v2, v3);
            
            bool added = false;
            // Any vertex of the region lying off the plane splits it into four quadrants.
            for (int k = left; k <= right; k++)
            {
                for (int l = top; l <= bottom; l++)
                {
                    if (!Utility.PointOnPlane(pl, new Vector3(k, l, heightMap[k, l])))
                    {
                        subdivide(inds, ref curInd, heightMap, left, top, right, bottom);
                        added = true;
                        break;
                    }
                }

                if (added)
                    break;
            }

            // A flat region is still split if any vertex in the one-vertex ring just outside it
            // leaves the plane. The ring covers its four sides and four diagonal corners, and the
            // bounds checks keep it inside the grid.
            if (!added)
            {
                bool norm = false;

                if (left > 0)
                {
                    norm = checkZValues(left - 1, top, left, bottom, heightMap, pl);
                }

                if (!norm && top > 0)
                {
                    norm = checkZValues(left, top - 1, right, top, heightMap, pl);
                }

                if (!norm && right < numCellsX)
                {
                    norm = checkZValues(right, top, right + 1, bottom, heightMap, pl);
                }

                if (!norm && bottom < numCellsY)
                {
                    norm = checkZValues(left, bottom, right, bottom + 1, heightMap, pl);
                }

                if (!norm && left > 0 && top > 0)
                {
                    norm = !Utility.PointOnPlane(pl, new Vector3(left - 1, top - 1, heightMap[left - 1, top - 1]));
                }

                if (!norm && right < numCellsX && top > 0)
                {
                    norm = !Utility.PointOnPlane(pl, new Vector3(right + 1, top - 1, heightMap[right + 1, top - 1]));
                }

                if (!norm && right < numCellsX && bottom < numCellsY)
                {
                    norm = !Utility.PointOnPlane(pl, new Vector3(right + 1, bottom + 1, heightMap[right + 1, bottom + 1]));
                }

                if (!norm && left > 0 && bottom < numCellsY)
                {
                    norm = !Utility.PointOnPlane(pl, new Vector3(left - 1, bottom + 1, heightMap[left - 1, bottom + 1]));
                }

                if (norm)
                {
                    subdivide(inds, ref curInd, heightMap, left, top, right, bottom);
                    return;
                }

                // Only a region that is flat together with its surrounding ring becomes two
                // triangles spanning its corners.
                setTriangleIndicesWithCheck(left, top, right, bottom, inds, ref curInd, numCellsX, numCellsY, heightMap);
            }
        }

        /// <summary>
        /// Returns true when any height-map vertex in the inclusive rectangle lies off the plane;
        /// the strips passed in include the region's own edge, which is already known to be on it.
        /// </summary>
        bool checkZValues(int left, int top, int right, int bottom, float[,] heightMap, Plane pl)
        {
            for (int i = left; i <= right; i++)
            {
                for (int j = top; j <= bottom; j++)
                {
                    if (!Utility.PointOnPlane(pl, new Vector3(i, j, heightMap[i, j])))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Halves at integer midpoints, so quadrants share their middle row and column. Width 3,
        /// height 2 from (0, 0) gives [0,1]x[0,1], [1,3]x[0,1], [0,1]x[1,2] and [1,3]x[1,2].
        /// </summary>
        unsafe void subdivide(uint* inds, ref int curInd, float[,] heightMap, int left, int top, int right, int bottom)
        {
            int width = right - left;
            int height = bottom - top;

            optimizeIndexBuffer(inds, ref curInd, heightMap, left, top, left + width / 2, top + height / 2);
            optimizeIndexBuffer(inds, ref curInd, heightMap, left + width / 2, top, right, top + height / 2);
            optimizeIndexBuffer(inds, ref curInd, heightMap, left, top + height / 2, left + width / 2, bottom);
            optimizeIndexBuffer(inds, ref curInd, heightMap, left + width / 2, top + height / 2, right, bottom);
        }

        void setTriangleIndices(int i, int j, uint* inds, ref int curInd, int numCellsX, int numCellsY)
        {
            setTriangleIndices(i, j, i + 1, j + 1, inds, ref curInd, numCellsX, numCellsY);
        }

        void setTriangleIndicesWithCheck(int i, int j, uint* inds, ref int curInd, int numCellsX, int numCellsY, float[,] heightMap)
        {
            setTriangleIndicesWithCheck(i, j, i + 1, j + 1, inds, ref curInd, numCellsX, numCellsY, heightMap);
        }

        /// <summary>
        /// Two triangles over the rectangle's corners, (x1,y1),(x1,y2),(x2,y2) and
        /// (x1,y1),(x2,y2),(x2,y1), with vertex (x, y) at x * (numCellsY + 1) + y.
        /// </summary>
        void setTriangleIndices(int x1, int y1, int x2, int y2, uint* inds, ref int curInd, int numCellsX, int numCellsY)
        {
            inds[curInd++] = (uint)((x1) * (numCellsY + 1) + y1);
            inds[curInd++] = (uint)((x1) * (numCellsY + 1) + y2);
            inds[curInd++] = (uint)((x2) * (numCellsY + 1) + y2);

            inds[curInd++] = (uint)((x1) * (numCellsY + 1) + y1);
            inds[curInd++] = (uint)((x2) * (numCellsY + 1) + y2);
            inds[curInd++] = (uint)((x2) * (numCellsY + 1) + y1);
        }

        /// <summary>
        /// Same two triangles, but each is dropped when Utility.FloatEqual finds all three of its
        /// corners at height 0, so fully flattened parts of the grid draw nothing and the index
        /// count shrinks.
        /// </summary>
        void setTriangleIndicesWithCheck(int x1, int y1, int x2, int y2, uint* inds, ref int curInd, int numCellsX, int numCellsY, float[,] heightMap)
        {
            if (!Utility.FloatEqual(heightMap[x1, y1], 0) || !Utility.FloatEqual(heightMap[x1, y2], 0) || !Utility.FloatEqual(heightMap[x2, y2], 0))
            {
                inds[curInd++] = (uint)((x1) * (numCellsY + 1) + y1);
                inds[curInd++] = (uint)((x1) * (numCellsY + 1) + y2);
                inds[curInd++] = (uint)((x2) * (numCellsY + 1) + y2);
            }
            if (!Utility.FloatEqual(heightMap[x1, y1], 0) || !Utility.FloatEqual(heightMap[x2, y2], 0) || !Utility.FloatEqual(heightMap[x2, y1], 0))
            {
                inds[curInd++] = (uint)((x1) * (numCellsY + 1) + y1);
                inds[curInd++] = (uint)((x2) * (numCellsY + 1) + y2);
                inds[curInd++] = (uint)((x2) * (numCellsY + 1) + y1);
            }
        }

        /// <summary>
        /// Two triangles covering the z = 0 rectangle between the first and last vertices of both
        /// X-wall strips.
        /// </summary>
        void setBackTriangleIndices(uint* inds, ref int curInd, int numCellsX, int numCellsY)
        {
            int backStart = (numCellsX + 1) * (numCellsY + 1);


            inds[curInd++] = (uint)(backStart);
            inds[curInd++] = (uint)(backStart + numCellsY + 1);
            inds[curInd++] = (uint)(backStart + 2 * (numCellsY + 1) - 1);

            inds[curInd++] = (uint)(backStart);
            inds[curInd++] = (uint)(backStart + 2 * (numCellsY + 1) - 1);
            inds[curInd++] = (uint)(backStart + numCellsY);
        }

        /// <summary>
        /// Stitches each grid edge to its wall strip. Per cell along Y it writes two triangles
        /// between grid column 0 and the x = -SizeX/2 strip, and two between column numCellsX and
        /// the x = +SizeX/2 strip. Per cell along X it does the same for rows 0 and numCellsY with
        /// the Y strips. That makes 12 indices per cell on each axis.
        /// </summary>
        void setSideTriangleIndices(uint* inds, ref int curInd, int numCellsX, int numCellsY)
        {
            int backStart = (numCellsX + 1) * (numCellsY + 1);

            int i = 0, j;

            for (j = 0; j < numCellsY; j++)
            {
                i = 0;

                // front
                inds[curInd++] = (uint)(backStart + j);
                inds[curInd++] = (uint)(i * (numCellsY + 1) + j + 1);
                inds[curInd++] = (uint)(i * (numCellsY + 1) + j);

                inds[curInd++] = (uint)(backStart + j);
                inds[curInd++] = (uint)(backStart + j + 1);
                inds[curInd++] = (uint)(i * (numCellsY + 1) + j + 1);

                // The opposite wall lists its vertices in reverse order relative to the i = 0
                // wall, mirroring its winding.
                i = numCellsX;

                // back
                inds[curInd++] = (uint)(i * (numCellsY + 1) + j);
                inds[curInd++] = (uint)(i * (numCellsY + 1) + j + 1);
                inds[curInd++] = (uint)(backStart + j + numCellsY + 1);

                inds[curInd++] = (uint)(i * (numCellsY + 1) + j + 1);
                inds[curInd++] = (uint)(backStart + j + 1 + numCellsY + 1);
                inds[curInd++] = (uint)(backStart + j + numCellsY + 1);


            }

            // Moves past both X-wall strips to the first Y-wall strip.
            backStart += 2 * (numCellsY + 1);

            for (i = 0; i < numCellsX; i++)
            {
                j = 0;

                // left
                inds[curInd++] = (uint)(backStart + i);
                inds[curInd++] = (uint)(i * (numCellsY + 1) + j);
                inds[curInd++] = (uint)((i + 1) * (numCellsY + 1) + j);

                inds[curInd++] = (uint)(backStart + i);
                inds[curInd++] = (uint)((i + 1) * (numCellsY + 1) + j);
                inds[curInd++] = (uint)(backStart + i + 1);

                // right
                j = numCellsY;
                inds[curInd++] = (uint)(backStart + i + numCellsX + 1);
                inds[curInd++] = (uint)((i + 1) * (numCellsY + 1) + j);
                inds[curInd++] = (uint)(i * (numCellsY + 1) + j);

                inds[curInd++] = (uint)(backStart + i + numCellsX + 1);
                inds[curInd++] = (uint)(backStart + i + 1 + numCellsX + 1);
                inds[curInd++] = (uint)((i + 1) * (numCellsY + 1) + j);
            }
        }

        /// <summary>
        /// Full rebuild with no height checks: two triangles for every grid cell, then the wall
        /// triangles; afterwards Render again draws _indicesCount indices.
        /// </summary>
        protected unsafe void updateIndexBuffer()
        {
            uint* indices = mapIndexBuffer();

            int numCellsX = _meshNumCellsX;
            int numCellsY = _meshNumCellsY;
            int curInd = 0;

            for (int i = 0; i < numCellsX; i++)
            {
                for (int j = 0; j < numCellsY; j++)
                {
                    setTriangleIndices(i, j, indices, ref curInd, numCellsX, numCellsY);
                }
            }

            setSideTriangleIndices(indices, ref curInd, numCellsX, numCellsY);

            unmapIndexBuffer();

            _optimizedIndicesCount = _indicesCount;
        }


        #endregion
    }
}
