/*
 * Three update choices: none, update everything, or a minimal update.
 */
using CNCSim.Milling;
using ISLib.Math;
using ISLib.Drawing.RenderSystem;

namespace CNCSim.Milling.Controllers
{    
    public enum UpdateModeType
    {
        DontUpdate,
        UpdateAll,
        UpdateMinimal
    }
}
