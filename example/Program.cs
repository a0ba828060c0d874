using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using ISLib.Drawing.OpenGL.RenderSystem;
using ISLib.Drawing.RenderSystem;
using ISLib.Math;
using CNCSim.Milling;

namespace CNCSim.Example
{
    /// <summary>
    /// Writes the control's log lines to the console.
    /// </summary>
    class ConsoleLogger : ILogger
    {
        public void Log(LogLevel level, string text)
        {
            Console.Write(text);
        }

        public void LogLine(LogLevel level, string text)
        {
            Console.WriteLine(level + ": " + text);
        }
    }

    /// <summary>
    /// Hosts CNCSimControl in a window and plays the path file named on the command line.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Form form = new Form();
            form.Text = "CNCSim example";
            form.ClientSize = new System.Drawing.Size(800, 600);
            CNCSimControl sim = new CNCSimControl();
            sim.Dock = DockStyle.Fill;
            form.Controls.Add(sim);
            form.Shown += delegate { play(sim, args[0]); };
            Application.Run(form);
        }

        private static void play(CNCSimControl sim, string pathFile)
        {
            RenderSystemCreateArgs createArgs = new RenderSystemCreateArgs();
            createArgs.RenderTarget = sim;
            if (!sim.Initialize(typeof(OpenGLRenderSystem), createArgs, new ConsoleLogger()))
                return;

            sim.ToolMinX = 0;
            sim.ToolMinY = 0;
            sim.ToolMaxX = sim.MaterialSizeX;
            sim.ToolMaxY = sim.MaterialSizeY;
            sim.StartToolPosition = new Vector3(0, 0, sim.MaterialSizeZ + 10);
            sim.Positions = readRecords(pathFile);
            sim.SimulationEnded += delegate(float percent) { Console.WriteLine(percent); };
            sim.StartSimulation(PlayMode.Normal, StartMode.FromBegining);
        }

        /// <summary>
        /// Packs each line, "X Y Z" or "X Y Z line" in millimetres, into a position record:
        /// little-endian 32-bit floats, then the line as a 32-bit integer.
        /// </summary>
        private static List<byte[]> readRecords(string pathFile)
        {
            List<byte[]> records = new List<byte[]>();
            foreach (string line in File.ReadAllLines(pathFile))
            {
                string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;

                MemoryStream record = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(record);
                for (int i = 0; i < 3; i++)
                    writer.Write(float.Parse(parts[i], CultureInfo.InvariantCulture));
                if (parts.Length > 3)
                    writer.Write(int.Parse(parts[3], CultureInfo.InvariantCulture));
                records.Add(record.ToArray());
            }
            return records;
        }
    }
}
