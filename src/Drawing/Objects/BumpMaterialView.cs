using System;
using System.Text;
using CNCSim.Milling;
using ISLib.Drawing.RenderSystem;
using ISLib.Math;
using System.Reflection;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using Tao.OpenGl;
using CNCSim.Milling.Objects;

namespace CNCSim.Drawing.Objects
{
    /// <summary>
    /// Version of material representation that creates normal map and uses its
    /// heightmap together with material's heightmap for rendering.
    /// It uses actual shader mechanism to render objects. Background working in
    /// Tao Framework. Supports two textures (diffuse texture and normal map).
    /// </summary>
    public class BumpMaterialView : MaterialBase
    {
        #region fields
        /// <summary>
        /// Index in texture array of buffers allocated in video memory for normal map.
        /// </summary>
        protected const int NormalMapTextureIndex = 1;
        /// <summary>
        /// Number of available textures.
        /// </summary>
        private const int TexturesCount = 2;
        /// <summary>
        /// Integer value of allocated buffer in video memory for shader programs.
        /// </summary>
        private int _shaderProgramObject;
        /// <summary>
        /// Numeric value of allocated handle in video memory for fragment shader.
        /// </summary>
        private int _fragmentHandle;
        /// <summary>
        /// Numeric value of allocated handle in video memory for vertex shader.
        /// </summary>
        private int _vertexHandle;
        /// <summary>
        /// Heightmap of approximated mesh.
        /// </summary>
        private float[,] _meshHeightMap;
        /// <summary>
        /// Size of uploaded normal map.
        /// </summary>
        private Size _normalMapSize;
        /// <summary>
        /// Normal map uploaded to video memory which is used to render shadows.
        /// </summary>
        private Bitmap _normalMap;
        #endregion

        #region properties
        /// <summary>
        /// Number of material's mesh cells in X direction.
        /// </summary>
        protected override int _meshNumCellsX
        {
            get
            {
                // Without bump settings the mesh keeps the full material resolution.
                BumpMaterialViewSettings bmvs = _meshSettings as BumpMaterialViewSettings;
                if (bmvs == null)
                {
                    return _materialSettings.NumCellsX;
                }
                return bmvs.GetMeshNumCellsX(_materialSettings);
            }
        }
        /// <summary>
        /// Number of material's mesh cells in Y direction.
        /// </summary>
        protected override int _meshNumCellsY
        {
            get
            {
                BumpMaterialViewSettings bmvs = _meshSettings as BumpMaterialViewSettings;
                if (bmvs == null)
                {
                    return _materialSettings.NumCellsY;
                }
                return bmvs.GetMeshNumCellsY(_materialSettings);
            }
        }
        /// <summary>
        /// Size of cell in material's mesh.
        /// </summary>
        protected override float _meshCellSize
        {
            get
            {
                BumpMaterialViewSettings bmvs = _meshSettings as BumpMaterialViewSettings;
                if (bmvs == null)
                {
                    return _materialSettings.CellSize;
                }
                return bmvs.GetMeshCellSize(_materialSettings);
            }
        }
        #endregion

        #region constructors
        /// <summary>
        /// Creates an instance of the class supplying context to be used.
        /// </summary>
        /// <param name="context">see <see cref="ISimulationContext"/></param>
        public BumpMaterialView(ISimulationContext context)
            : base(context)
        {
            // Order matters: the program object must exist before the shaders attach to it, and
            // linking needs both shaders attached.
            createProgramObject();
            createFragmentShader();
            createVertexShader();
            linkProgramObject();
        }
        #endregion

        #region base
        /// <summary>
        /// Updates indices of material in video memory.
        /// See also <see cref="IndicesUpdateMode"/> enum.
        /// </summary>
        /// <param name="material">material to update</param>
        /// <param name="indicesUpdateMode">mode of update</param>
        public override void UpdateIndices(Material material, IndicesUpdateMode indicesUpdateMode)
        {
            // ResetMesh rebuilds the index buffer and returns at once, so it never touches the
            // normal map.
            if (indicesUpdateMode == IndicesUpdateMode.ResetMesh)
            {
                updateIndexBuffer();
                return;
            }
            if (indicesUpdateMode == IndicesUpdateMode.OptimizeMesh)
            {
                // Optimizing needs the approximated heightmap, so it is built here on first use.
                if (_meshHeightMap == null || _normalMap == null)
                {
                    recreateNormalMap(material.HeightMap);
                }
                optimizeIndexBuffer(_meshHeightMap);
            }
        }

        /// <summary>
        /// Releases all allocates buffers and drops work of shaders.
        /// </summary>
        public override void Dispose()
        {
            releaseShaders();
            if (_normalMap != null)
            {
                _normalMap.Dispose();
            }
            _normalMap = null;
            base.Dispose();
        }

        /// <summary>
        /// Releases all allocated shader related buffers.
        /// </summary>
        protected void releaseShaders()
        {
            // Shaders are detached before deletion; a handle of 0 means it was never created or
            // was already released, so each release is done once.
            if (_fragmentHandle > 0)
            {
                Gl.glDetachObjectARB(_shaderProgramObject, _fragmentHandle);
                Gl.glDeleteObjectARB(_fragmentHandle);
                _fragmentHandle = 0;
            }
            if (_vertexHandle > 0)
            {
                Gl.glDetachObjectARB(_shaderProgramObject, _vertexHandle);
                Gl.glDeleteObjectARB(_vertexHandle);
                _vertexHandle = 0;
            }
            // The program object is deleted without a check, so it is also deleted when its handle
            // is 0.
            Gl.glDeleteObjectARB(_shaderProgramObject);
            _shaderProgramObject = 0;
        }

        /// <summary>
        /// Generates all required textures in video memory.
        /// </summary>
        protected override void generateTextures()
        {
            _textures = new int[TexturesCount];
            Gl.glGenTextures(TexturesCount, _textures);
        }

        /// <summary>
        /// Binds textures from video memory making them visible for
        /// shaders.
        /// </summary>
        protected override void bindTextures()
        {
            if (_shaderProgramObject > 0)
            {
                // A program that failed to create stays at 0 and is not bound; rendering then
                // falls back to the fixed pipeline.
                Gl.glUseProgramObjectARB(_shaderProgramObject);
            }
            if (_textures == null || _textures.Length == 0)
            {
                return;
            }
            int isDiffTextureUsed = 0;
            if (_textures[DiffuseTextureIndex] > 0 && _diffuseTextureLoaded)
            {
                Gl.glActiveTexture(Gl.GL_TEXTURE0);
                Gl.glBindTexture(Gl.GL_TEXTURE_2D, _textures[DiffuseTextureIndex]);
                if (_shaderProgramObject > 0)
                {
                    int diffuseTexId = Gl.glGetUniformLocationARB(_shaderProgramObject, "diffuseTexture");
                    Gl.glUniform1iARB(diffuseTexId, 0);
                    // The flag is only set when a program exists, so the shader is told a diffuse
                    // texture is present only when it was bound to unit 0.
                    isDiffTextureUsed = 1;
                }
            }
            // This uniform is looked up and set even when no program exists.
            int isDiffTextureUsedId = Gl.glGetUniformLocationARB(_shaderProgramObject, "isDiffTexUsed");
            Gl.glUniform1iARB(isDiffTextureUsedId, isDiffTextureUsed);
            if (_shaderProgramObject > 0 &&
                _textures[NormalMapTextureIndex] > 0)
            {
                // The normal map lives on unit 1, matching the sampler value 1 given to
                // "normalMap".
                Gl.glActiveTexture(Gl.GL_TEXTURE1);
                Gl.glBindTexture(Gl.GL_TEXTURE_2D, _textures[NormalMapTextureIndex]);
                int normalMapId = Gl.glGetUniformLocationARB(_shaderProgramObject, "normalMap");
                Gl.glUniform1iARB(normalMapId, 1);
            }
        }

        /// <summary>
        /// Unbinds visible textures.
        /// </summary>
        protected override void unbindTextures()
        {
            Gl.glUseProgramObjectARB(0);
            if (_textures == null || _textures.Length == 0)
            {
                return;
            }
            if (_textures[DiffuseTextureIndex] > 0)
            {
                Gl.glActiveTexture(Gl.GL_TEXTURE0);
                Gl.glBindTexture(Gl.GL_TEXTURE_2D, 0);
            }
            if (_textures[NormalMapTextureIndex] > 0)
            {
                Gl.glActiveTexture(Gl.GL_TEXTURE1);
                Gl.glBindTexture(Gl.GL_TEXTURE_2D, 0);
            }
        }

        /// <summary>
        /// Updates vertex buffers in video memory with the
        /// actual state of material.
        /// </summary>
        /// <param name="heightMap">material's heightmap</param>
        /// <param name="defInfo">
        /// Information about material deformation.
        /// If instance of <see cref="MaterialDeformationInfo"/>
        /// is set to full material heightmap, whole mesh will be updated.
        /// When deformation bounds are set, then only specified part of
        /// mesh will be updated.
        /// </param>
        protected override void updateVertexBuffer(float[,] heightMap,
            MaterialDeformationInfo defInfo)
        {
            // Nothing was carved, so the GPU buffers stay as they are.
            if (!defInfo.WasDeformation)
            {
                return;
            }
            if (defInfo.BoundsSet)
            {
                // The normal map and the material bounds use material cell coordinates, while the
                // vertex update below needs mesh coordinates.
                recreateNormalMap(heightMap, defInfo.LowerLeftX,
                    defInfo.LowerLeftY, defInfo.UpperRightX,
                    defInfo.UpperRightY);
                BumpMaterialViewSettings bumpSettings
                    = _meshSettings as BumpMaterialViewSettings;
                // The lower bounds round down to the vertex whose cells hold them: with cell size 4
                // material cell 10 is in mesh cell 2. GetMeshCoord rounds the upper bounds.
                int llX = defInfo.LowerLeftX / bumpSettings.BumpCellSize;
                int llY = defInfo.LowerLeftY / bumpSettings.BumpCellSize;
                int urX = bumpSettings.GetMeshCoord(defInfo.UpperRightX);
                int urY = bumpSettings.GetMeshCoord(defInfo.UpperRightY);
                updateVertexBuffer(_meshHeightMap, llX, llY, urX, urY);
            }
            else
            {
                recreateNormalMap(heightMap);
                updateVertexBuffer(_meshHeightMap);
            }
        }
        /// <summary>
        /// Recreates normal map if specified rectangle representing area
        /// of real material is out of specified bounds.
        /// </summary>
        /// <param name="heightMap">material heightmap</param>
        /// <param name="llX">lower left X coordinate of rectangle</param>
        /// <param name="llY">lower left Y coordinate of rectangle</param>
        /// <param name="urX">upper right X coordinate of rectangle</param>
        /// <param name="urY">upper right Y coordinate of rectangle</param>
        private void recreateNormalMap(float[,] heightMap, int llX, int llY,
            int urX, int urY)
        {
            // A size change means material settings changed, so a partial update would write
            // outside the old bitmap; the whole map is rebuilt.
            if (heightMap.GetLength(0) != _normalMapSize.Width ||
               heightMap.GetLength(1) != _normalMapSize.Height ||
               _normalMap == null)
            {
                recreateNormalMap(heightMap);
            }
            else
            {
                updateNormalMap(heightMap, llX, llY, urX, urY);
                updateMeshHeightMap(heightMap, llX, llY, urX, urY, _meshHeightMap);
            }
        }
        /// <summary>
        /// Recreates normal map (normal map is created as a full material cell
        /// based grid is required to get all possible values of material).
        /// </summary>
        /// <param name="heightMap">material heightmap</param>
        private void recreateNormalMap(float[,] heightMap)
        {
            // The normal map is built at full material resolution and the mesh heightmap at the
            // coarser mesh resolution; both are rebuilt together.
            createNormalMap(heightMap);
            _meshHeightMap = createMeshHeightMap(heightMap);
        }
        /// <summary>
        /// Creates normal map and uploads it into video memory for further
        /// rendering using shaders.
        /// </summary>
        /// <param name="heightMap">heightmap of material</param>
        private unsafe void createNormalMap(float[,] heightMap)
        {
            float xPos = 0;
            float yPos = 0;
            // These are float divisions only if MaterialSize is a float; the spacing is the world
            // distance between neighbouring samples.
            float xDiff = _materialSettings.MaterialSizeX
                / _materialSettings.NumCellsX;
            float yDiff = _materialSettings.MaterialSizeY
                / _materialSettings.NumCellsY;
            if (_normalMap != null)
            {
                _normalMap.Dispose();
            }
            // One pixel per grid vertex, hence NumCells + 1 in each direction, which matches the
            // heightmap dimensions.
            _normalMap = new Bitmap(_materialSettings.NumCellsX + 1,
                _materialSettings.NumCellsY + 1, PixelFormat.Format24bppRgb);
            _normalMapSize = _normalMap.Size;
            BitmapData bitmapData = _normalMap.LockBits(
                new Rectangle(0, 0, _normalMap.Width, _normalMap.Height),
                ImageLockMode.WriteOnly, _normalMap.PixelFormat);
            byte* memory = (byte*)bitmapData.Scan0;
            for (int j = 0; j < _materialSettings.NumCellsY + 1; j++)
            {
                // Each row starts at the Stride offset because rows may be padded past Width * 3
                // bytes.
                byte* line = memory;
                for (int k = 0; k < _materialSettings.NumCellsX + 1; k++)
                {
                    Vector3 mid = new Vector3(xPos, yPos, heightMap[k, j]);
                    Vector3 tmp;
                    // Border samples lack a full ring of eight neighbours and get a straight-up
                    // normal.
                    if (k > 0 && j > 0 && k < _materialSettings.NumCellsX &&
                        j < _materialSettings.NumCellsY)
                    {
                        Vector3 top = new Vector3(xPos, yPos + yDiff, heightMap[k, j + 1]) - mid;
                        Vector3 bottom = new Vector3(xPos, yPos - yDiff, heightMap[k, j - 1]) - mid;
                        Vector3 left = new Vector3(xPos - xDiff, yPos, heightMap[k - 1, j]) - mid;
                        Vector3 right = new Vector3(xPos + xDiff, yPos, heightMap[k + 1, j]) - mid;
                        Vector3 topLeft = new Vector3(xPos - xDiff, yPos + yDiff, heightMap[k - 1, j + 1]) - mid;
                        Vector3 bottomLeft = new Vector3(xPos - xDiff, yPos - yDiff, heightMap[k - 1, j - 1]) - mid;
                        Vector3 topRight = new Vector3(xPos + xDiff, yPos + yDiff, heightMap[k + 1, j + 1]) - mid;
                        Vector3 bottomRight = new Vector3(xPos + xDiff, yPos - yDiff, heightMap[k + 1, j - 1]) - mid;
                        // The eight face normals of the triangle fan around the vertex are summed,
                        // weighting each by the area of its triangle.
                        Vector3 n1 = Vector3.Cross(left, topLeft);
                        Vector3 n2 = Vector3.Cross(topLeft, top);
                        Vector3 n3 = Vector3.Cross(top, topRight);
                        Vector3 n4 = Vector3.Cross(topRight, right);
                        Vector3 n5 = Vector3.Cross(right, bottomRight);
                        Vector3 n6 = Vector3.Cross(bottomRight, bottom);
                        Vector3 n7 = Vector3.Cross(bottom, bottomLeft);
                        Vector3 n8 = Vector3.Cross(bottomLeft, left);
                        tmp = n1 + n2 + n3 + n4 + n5 + n6 + n7 + n8;
                        tmp.Normalize();
                        // The sum points downward with this winding, so it is negated to face away
                        // from the surface.
                        tmp = -tmp;
                    }
                    else
                    {
                        tmp = Vector3.UnitZ;
                    }
                    *line = (byte)(tmp.z * 127 + 128);
                    line++;
                    *line = (byte)(tmp.y * 127 + 128);
                    line++;
                    *line = (byte)(tmp.x * 127 + 128);
                    line++;
                }
                memory += bitmapData.Stride;
            }
            // upload data to video memory
            Gl.glActiveTexture(Gl.GL_TEXTURE1);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, _textures[NormalMapTextureIndex]);
            // Only minification uses mipmaps.
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_LINEAR);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_LINEAR_MIPMAP_LINEAR);
            // The whole bitmap is uploaded while still locked, since Scan0 is only valid until
            // UnlockBits.
            Glu.gluBuild2DMipmaps(Gl.GL_TEXTURE_2D, Gl.GL_RGB8, _normalMap.Width,
                _normalMap.Height, Gl.GL_BGR, Gl.GL_UNSIGNED_BYTE, bitmapData.Scan0);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, 0);
            // unlock the image
            _normalMap.UnlockBits(bitmapData);
        }

        /// <summary>
        /// Updates normal map which is a heightmap of material in video memory.
        /// Used when only a part of material's mesh is updated to save
        /// memory operations.
        /// </summary>
        /// <param name="heightMap">heightmap of whole material</param>
        /// <param name="llX">lower left X coordinate of deformation rectangle</param>
        /// <param name="llY">lower left Y coordinate of deformation rectangle</param>
        /// <param name="urX">upper right X coordinate of deformation rectangle</param>
        /// <param name="urY">upper right Y coordinate of deformation rectangle</param>
        private unsafe void updateNormalMap(float[,] heightMap, int llX, int llY,
            int urX, int urY)
        {
            // Uses the same spacing as createNormalMap so partial and full updates give matching
            // normals.
            float xDiff = _materialSettings.MaterialSizeX / _materialSettings.NumCellsX;
            float yDiff = _materialSettings.MaterialSizeY / _materialSettings.NumCellsY;
            float xPos = 0;
            float yPos = 0;
            BitmapData b = _normalMap.LockBits(new Rectangle(0, 0, _normalMap.Width, _normalMap.Height),
                ImageLockMode.ReadWrite, _normalMap.PixelFormat);
            for (int j = llY; j <= urY; j++)
            {
                byte* memory = (byte*)b.Scan0;
                // Rows are addressed from Scan0 directly so only pixels inside the deformation
                // rectangle are rewritten.
                byte* line = memory + b.Stride * j + llX * 3;
                for (int k = llX; k <= urX; k++)
                {
                    // xPos and yPos stay 0, as in createNormalMap; only the differences between
                    // neighbours matter for the normal.
                    Vector3 mid = new Vector3(xPos, yPos, heightMap[k, j]);
                    Vector3 tmp;
                    if (k > 0 && j > 0 && k < _materialSettings.NumCellsX && j < _materialSettings.NumCellsY)
                    {
                        Vector3 top = new Vector3(xPos, yPos + yDiff, heightMap[k, j + 1]) - mid;
                        Vector3 bottom = new Vector3(xPos, yPos - yDiff, heightMap[k, j - 1]) - mid;
                        Vector3 left = new Vector3(xPos - xDiff, yPos, heightMap[k - 1, j]) - mid;
                        Vector3 right = new Vector3(xPos + xDiff, yPos, heightMap[k + 1, j]) - mid;
                        Vector3 topLeft = new Vector3(xPos - xDiff, yPos + yDiff, heightMap[k - 1, j + 1]) - mid;
                        Vector3 bottomLeft = new Vector3(xPos - xDiff, yPos - yDiff, heightMap[k - 1, j - 1]) - mid;
                        Vector3 topRight = new Vector3(xPos + xDiff, yPos + yDiff, heightMap[k + 1, j + 1]) - mid;
                        Vector3 bottomRight = new Vector3(xPos + xDiff, yPos - yDiff, heightMap[k + 1, j - 1]) - mid;
                        Vector3 n1 = Vector3.Cross(left, topLeft);
                        Vector3 n2 = Vector3.Cross(topLeft, top);
                        Vector3 n3 = Vector3.Cross(top, topRight);
                        Vector3 n4 = Vector3.Cross(topRight, right);
                        Vector3 n5 = Vector3.Cross(right, bottomRight);
                        Vector3 n6 = Vector3.Cross(bottomRight, bottom);
                        Vector3 n7 = Vector3.Cross(bottom, bottomLeft);
                        Vector3 n8 = Vector3.Cross(bottomLeft, left);
                        tmp = n1 + n2 + n3 + n4 + n5 + n6 + n7 + n8;
                        tmp.Normalize();
                        tmp = -tmp;
                    }
                    else
                    {
                        tmp = Vector3.UnitZ;
                    }
                    *line = (byte)(tmp.z * 127 + 128);
                    line++;
                    *line = (byte)(tmp.y * 127 + 128);
                    line++;
                    *line = (byte)(tmp.x * 127 + 128);
                    line++;
                }
            }
            // upload normal map data to video memory
            Gl.glActiveTexture(Gl.GL_TEXTURE1);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, _textures[NormalMapTextureIndex]);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_LINEAR);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_LINEAR_MIPMAP_LINEAR);
            // The whole texture is re-uploaded with its mipmaps even though only a rectangle
            // changed, because the mip levels depend on all pixels.
            Glu.gluBuild2DMipmaps(Gl.GL_TEXTURE_2D, Gl.GL_RGB8, _normalMap.Width,
                _normalMap.Height, Gl.GL_BGR, Gl.GL_UNSIGNED_BYTE, b.Scan0);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, 0);
            // unlock the image
            _normalMap.UnlockBits(b);
        }

        /// <summary>
        /// Loads shader program objects.
        /// </summary>
        private void createProgramObject()
        {
            // A 0 handle is only logged; later calls still run on it.
            _shaderProgramObject = Gl.glCreateProgramObjectARB();
            if (_shaderProgramObject == 0)
            {
                _context.LogLine(LogLevel.Error,
                    "Error creating program object (no extension?)");
            }
        }
        /// <summary>
        /// Links shader program object.
        /// </summary>
        /// <returns>true if link operation was successful, false otherwise</returns>
        private bool linkProgramObject()
        {
            Gl.glLinkProgramARB(_shaderProgramObject);
            int lengthNeeded = 0;
            string res = string.Empty;
            Gl.glGetObjectParameterivARB(_shaderProgramObject, Gl.GL_OBJECT_INFO_LOG_LENGTH_ARB, out lengthNeeded);
            // A length of 1 holds only the terminating null, so there is no text to read.
            if (lengthNeeded > 1)
            {
                StringBuilder infoLog = new StringBuilder(lengthNeeded);
                int lengthGot;
                Gl.glGetInfoLogARB(_shaderProgramObject, lengthNeeded, out lengthGot, infoLog);
                res = infoLog.ToString();
            }
            int linkSucceeded;
            Gl.glGetObjectParameterivARB(_shaderProgramObject, Gl.GL_OBJECT_LINK_STATUS_ARB, out linkSucceeded);
            // Failure is logged; the constructor ignores the result, so rendering goes on with an
            // unlinked program.
            if (linkSucceeded == 1)
            {
                _context.LogLine(LogLevel.Info, "Program object link success " + res);
                return true;
            }
            _context.LogLine(LogLevel.Error, "Error linking program object: " + res);
            return false;
        }
        /// <summary>
        /// Creates and compiles fragment shader.
        /// </summary>
        /// <returns>true if operation was successful, false otherwise</returns>
        private bool createFragmentShader()
        {
            string[] strings = null;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // The resource name must match the default namespace plus folder path of the
                // embedded file, or the stream is null and the reader throws.
                System.IO.StreamReader sr = new StreamReader(assembly.GetManifestResourceStream(
                    "CNCSim.Drawing.Objects.shaders.bump_frag.txt"));
                strings = new string[1] { sr.ReadToEnd() };
                sr.Close();
            }
            catch (Exception e)
            {
                _context.LogLine(LogLevel.Error, "Error loading fragment shader: " + e.Message);
                return false;
            }
            int[] lengths = new int[1];
            lengths[0] = strings[0].Length;
            _fragmentHandle = Gl.glCreateShaderObjectARB(Gl.GL_FRAGMENT_SHADER);
            Gl.glShaderSourceARB(_fragmentHandle, 1, strings, lengths);
            Gl.glCompileShaderARB(_fragmentHandle);
            string res = "";
            int lengthNeeded;
            Gl.glGetObjectParameterivARB(_fragmentHandle, Gl.GL_OBJECT_INFO_LOG_LENGTH_ARB, out lengthNeeded);
            if (lengthNeeded > 1)
            {
                StringBuilder infoLog = new StringBuilder(lengthNeeded);
                int lengthGot;
                Gl.glGetInfoLogARB(_fragmentHandle, lengthNeeded, out lengthGot, infoLog);
                res = infoLog.ToString();
            }
            int compileStatus;
            Gl.glGetObjectParameterivARB(_fragmentHandle, Gl.GL_OBJECT_COMPILE_STATUS_ARB, out compileStatus);
            if (compileStatus == 1)
            {
                _context.LogLine(LogLevel.Info, "Fragment shader compiled " + res);
                // Only a compiled shader is attached, so a failed compile leaves the program
                // without that stage.
                Gl.glAttachObjectARB(_shaderProgramObject, _fragmentHandle);
                return true;
            }
            _context.LogLine(LogLevel.Error, "Error compiling fragment shader: " + res);
            return false;
        }
        /// <summary>
        /// Creates and compiles vertex shader.
        /// </summary>
        /// <returns>true if operation was successful, false otherwise</returns>
        private bool createVertexShader()
        {
            string [] strings = null;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                System.IO.StreamReader sr = new StreamReader(assembly.GetManifestResourceStream(
                    "CNCSim.Drawing.Objects.shaders.bump_vertex.txt"));
                strings = new string[1] { sr.ReadToEnd() };
                sr.Close();
            }
            catch (Exception e)
            {
                _context.LogLine(LogLevel.Error, "Error loading vertex shader: " + e.Message);
                return false;
            }
            int[] lengths = new int[1];
            lengths[0] = strings[0].Length;
            _vertexHandle = Gl.glCreateShaderObjectARB(Gl.GL_VERTEX_SHADER);
            Gl.glShaderSourceARB(_vertexHandle, 1, strings, lengths);
            Gl.glCompileShaderARB(_vertexHandle);
            string res = "";
            int lengthGot;
            int lengthNeeded;
            Gl.glGetObjectParameterivARB(_vertexHandle, Gl.GL_OBJECT_INFO_LOG_LENGTH_ARB, out lengthNeeded);
            if (lengthNeeded > 1)
            {
                StringBuilder infoLog = new StringBuilder(lengthNeeded);
                Gl.glGetInfoLogARB(_vertexHandle, lengthNeeded, out lengthGot, infoLog);
                res = infoLog.ToString();
            }
            int compileStatus;
            Gl.glGetObjectParameterivARB(_vertexHandle, Gl.GL_OBJECT_COMPILE_STATUS_ARB, out compileStatus);
            if (compileStatus == 1)
            {
                _context.LogLine(LogLevel.Info, "Vertex shader compiled " + res);
                Gl.glAttachObjectARB(_shaderProgramObject, _vertexHandle);
                return true;
            }
            _context.LogLine(LogLevel.Error, "Error compiling vertex shader: " + res);
            return false;
        }
        /// <summary>
        /// Perform an approximation of material's heightmap.
        /// This produces a approximation grid that can be used for mesh
        /// which contains less cells (facets) than material because of
        /// performance reasons.
        /// </summary>
        /// <param name="heightMap">material heightmap</param>
        /// <returns>approximated heightmap</returns>
        private unsafe float[,] createMeshHeightMap(float[,] heightMap)
        {
            int meshNumCellsX = _meshNumCellsX;
            int meshNumCellsY = _meshNumCellsY;
            // One entry per mesh vertex, hence mesh cells + 1 in each direction.
            float[,] result = new float[meshNumCellsX + 1, meshNumCellsY + 1];
            BumpMaterialViewSettings bumpMaterialViewSettings =
                _meshSettings as BumpMaterialViewSettings;
            // This assumes bump settings are set; with other settings the cast yields null and
            // this line throws.
            int bumpCellSize = bumpMaterialViewSettings.BumpCellSize;
            int k = 0;
            int l = 0;
            // This greyscale bitmap is filled and then disposed without being used; only result is
            // returned.
            Bitmap bitmap = new Bitmap(meshNumCellsX + 1, meshNumCellsY + 1,
                PixelFormat.Format24bppRgb);
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width,
                bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            byte* memory = (byte*)bitmapData.Scan0;
            for (int j = 0; j < meshNumCellsY + 1; j++)
            {
                byte* line = memory;
                k = 0;
                for (int i = 0; i < meshNumCellsX + 1; i++)
                {
                    // k and l step through material cells by bumpCellSize, so mesh vertex i
                    // samples from material cell i * bumpCellSize.
                    result[i, j] = getHeightApprox(bumpCellSize, heightMap, k, l);
                    byte colorValue = (byte)(result[i, j] / _materialSettings.MaterialSizeZ *
                        255);
                    *line = colorValue;
                    line++;
                    *line = colorValue;
                    line++;
                    *line = colorValue;
                    line++;
                    k += bumpCellSize;
                }
                memory += bitmapData.Stride;
                l += bumpCellSize;
            }
            bitmap.UnlockBits(bitmapData);
            bitmap.Dispose();
            return result;
        }
        /// <summary>
        /// Updates approximated mesh heightmap by given heightmap representing
        /// actual state of material.
        /// </summary>
        /// <param name="heightMap">heightmap of material</param>
        /// <param name="llX">lower left X coordinate of material cell</param>
        /// <param name="llY">lower left Y coordinate of material cell</param>
        /// <param name="urX">upper right X coordinate of material cell</param>
        /// <param name="urY">upper right Y coordinate of material cell</param>
        /// <param name="meshHeightMap">heightmap of approximated mesh</param>
        private void updateMeshHeightMap(float[,] heightMap, int llX, int llY,
            int urX, int urY, float[,] meshHeightMap)
        {
            BumpMaterialViewSettings bumpMaterialViewSettings =
                _meshSettings as BumpMaterialViewSettings;
            int bumpCellSize = bumpMaterialViewSettings.BumpCellSize;
            // The steps start at the multiples of bumpCellSize at or below llX and llY, the cells
            // that the mesh vertices sample, so each vertex over the bounds is averaged again.
            for (int j = llY - llY % bumpCellSize; j <= urY; j += bumpCellSize)
            {
                int J = bumpMaterialViewSettings.GetMeshCoord(j);
                for (int i = llX - llX % bumpCellSize; i <= urX; i += bumpCellSize)
                {
                    int I = bumpMaterialViewSettings.GetMeshCoord(i);
                    meshHeightMap[I, J] = getHeightApprox(bumpCellSize, heightMap, i, j);
                }
            }
        }
        /// <summary>
        /// Gets the approximation based on material's heightmap.
        /// </summary>
        /// <param name="logicalMaterialCellSize">logical material size (bump cell size)</param>
        /// <param name="heightMap">material heigthmap</param>
        /// <param name="i">material cell coordinate in X direction</param>
        /// <param name="j">material cell coordinate in Y direction</param>
        /// <returns>approximated value</returns>
        private float getHeightApprox(int logicalMaterialCellSize, float[,] heightMap,
            int i, int j)
        {
            // A cell size of 1 means no averaging; the material value is used directly.
            if (logicalMaterialCellSize <= 1)
            {
                return heightMap[i, j];
            }
            float approx = 0;
            int cellsCount = 0;
            for (int i_ = 0; i_ < logicalMaterialCellSize; i_++)
            {
                for (int j_ = 0; j_ < logicalMaterialCellSize; j_++)
                {
                    ++cellsCount;
                    int jj = j + j_;
                    int ii = i + i_;
                    // Samples past the last vertex are clamped to the edge, so border blocks
                    // repeat their last row or column and still divide by the full count.
                    if (ii >= _materialSettings.NumCellsX + 1)
                    {
                        ii = _materialSettings.NumCellsX;
                    }
                    if (jj >= _materialSettings.NumCellsY + 1)
                    {
                        jj = _materialSettings.NumCellsY;
                    }
                    approx += heightMap[ii, jj];
                }
            }
            // A plain box average: size 4 averages 16 samples.
            return approx / cellsCount;
        }
        #endregion
    }
}
