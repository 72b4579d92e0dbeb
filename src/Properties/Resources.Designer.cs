namespace PaxtonBridge.Properties
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    // Strongly typed access to Resources.resx, in the shape the resource designer writes.
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("PaxtonBridge.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static Bitmap icon25_i_enable { get { return (Bitmap)ResourceManager.GetObject("icon25_i_enable", Culture); } }
        internal static Bitmap icon20_refresh_enable { get { return (Bitmap)ResourceManager.GetObject("icon20_refresh_enable", Culture); } }
        internal static Bitmap icon20_strat_enable { get { return (Bitmap)ResourceManager.GetObject("icon20_strat_enable", Culture); } }
        internal static Bitmap icon20_stop_enable { get { return (Bitmap)ResourceManager.GetObject("icon20_stop_enable", Culture); } }
        internal static Bitmap icon20_DelAll_enable { get { return (Bitmap)ResourceManager.GetObject("icon20_DelAll_enable", Culture); } }
        internal static Bitmap icon20_SelectAll_enable { get { return (Bitmap)ResourceManager.GetObject("icon20_SelectAll_enable", Culture); } }
        internal static Bitmap icon25_connected_enable { get { return (Bitmap)ResourceManager.GetObject("icon25_connected_enable", Culture); } }
        internal static Bitmap icon25_disconnect_enable { get { return (Bitmap)ResourceManager.GetObject("icon25_disconnect_enable", Culture); } }
        internal static Icon updownIcon { get { return (Icon)ResourceManager.GetObject("updownIcon", Culture); } }
    }
}
