/*
 * Declares callback signatures for progress reporting and for selecting a path line, plus three
 * viewing planes.
 */
using System.Windows.Forms;
using ISLib.Drawing.RenderSystem;
using ISLib.Drawing.RenderSystem.Cameras;
using ISLib.Math;
using CNCSim.Milling;
using CNCSim.Drawing.Objects;
using CNCSim.Drawing.Tools;

namespace CNCSim
{
    public delegate void UpdateDelegate(float progressPercent);
    public enum ViewPlane 
    {
        XY,
        YZ,
        XZ
    }

    public delegate void SelectPathDelegate(int indexOfLine);
}
