namespace RFC
{
    public static class ColourManagement
    {
        /// <summary>The System.Drawing.Color of the same ARGB.</summary>
        public static System.Drawing.Color ConvertColour(System.Windows.Media.Color c)
        {
            return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
    }
}
