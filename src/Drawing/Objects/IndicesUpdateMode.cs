/*
 * Declares three choices for mesh indices: no update, reset the mesh, or optimize it.
 */
using ISLib.Drawing.RenderSystem;
using ISLib.Drawing.RenderSystem.Cameras;
using CNCSim.Milling.Objects;
using Tao.OpenGl;

namespace CNCSim.Drawing.Objects
{
    public enum IndicesUpdateMode 
    { 
        DontUpdate, 
        ResetMesh, 
        OptimizeMesh 
    }
    
}
