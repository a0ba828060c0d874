/*
 * Three display choices for a tool path: the whole path, hidden, or processed only.
 */
using ISLib.Drawing.RenderSystem;
using ISLib.Drawing.RenderSystem.Cameras;
using CNCSim.Milling;
using CNCSim.Milling.Objects;
using Tao.OpenGl;

namespace CNCSim.Drawing.Tools
{
    public enum ToolPathVisibility
    {
        Whole,
        Hide,
        ProcessedOnly
    };    
}
