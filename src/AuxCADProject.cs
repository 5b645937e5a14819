using System;
using System.Collections.Generic;
using System.Linq;

using System.Drawing;

using RFC;
using Tooler;

namespace DFN3DModel
{
    public class AuxCADProject
    {
        public static List<InterfaceData> GetDFNProperties(ICAD3DProject proj)
        {
            return proj.PropertyLibrary.Where(p => p is InterfaceData).Cast<InterfaceData>().ToList();
        }

        /// <summary>
        /// Returns false when no property has the ID. jprop then holds the first property, or null
        /// if the library has none.
        /// </summary>
        public static bool GetDFNPropertyFromID(ICAD3DProject proj, string id, out InterfaceData jprop)
        {
            var iprops = GetDFNProperties(proj);
            jprop = iprops.Find(m => m.ID == id);
            if (jprop == null)
            {
                jprop = iprops.FirstOrDefault();
                return false;
            }

            return true;
        }

        public static Color GetDFNPropertyColorFromID(ICAD3DProject proj, string id)
        {
            GetDFNPropertyFromID(proj, id, out InterfaceData jprop);

            // With no property in the library there is no colour to take, so the models' default
            // colour is given.
            if (jprop == null)
                return ColourManagement.ConvertColour(System.Windows.Media.Colors.Magenta);

            return ColourManagement.ConvertColour(jprop.Colour); 
        }

        public static double EPSILON_15 = 1E-15;

        /// <summary>
        /// Exact halves round up, not to even. For example, 0.125 with n = 2 gives 0.13 rather than
        /// 0.12. The 1e-15 nudge lifts decimals stored just below a half, such as 0.285.
        /// </summary>
        public static double RoundToDecimalPlaces(double d, int n)
        {
            double de = Math.Pow(10, n);
            double rounded = Math.Floor((d + EPSILON_15) * de + 0.5) / de;

            return rounded;
        }

        public static System.Drawing.Color DefaultTransparency(System.Drawing.Color c)
        {
            // Alpha 168 of 255 (about 66% opaque); the RGB channels are kept.
            return System.Drawing.Color.FromArgb(168, c);
        }

        public static System.Drawing.Color DefaultTransparency(System.Windows.Media.Color c)
        {
            return AuxCADProject.DefaultTransparency(RFC.ColourManagement.ConvertColour(c));
        }
    }
}
