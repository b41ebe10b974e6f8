namespace Quatezo.Emulator
{
    /// <summary>
    /// The edition this build emulates. It is fixed at build time by the compilation symbol that
    /// the project's Flavor property sets (EDAQXR, EDAQXRLITE, else QuatezoXR).
    /// </summary>
    public static class Flavor
    {
        public enum Types
        {
            QuatezoXR,
            EDAQXR,
            EDAQXRLite
        }

#if EDAQXR
        public static Types Type => Types.EDAQXR;
#elif EDAQXRLITE
        public static Types Type => Types.EDAQXRLite;
#else
        public static Types Type => Types.QuatezoXR;
#endif

        /// <summary>
        /// The edition's display name; it also names the settings folder and WebRoot\&lt;PrettyName&gt;.
        /// </summary>
        public static string PrettyName
        {
            get
            {
                switch (Type)
                {
                    case Types.EDAQXR: return "eDAQ XR";
                    case Types.EDAQXRLite: return "eDAQ XR Lite";
                    default: return "CX23-R";
                }
            }
        }

        /// <summary>
        /// The device's own short name: it names the edition's resources and forms the host name.
        /// </summary>
        public static string InternalName
        {
            get
            {
                switch (Type)
                {
                    case Types.EDAQXR: return "edaqxr";
                    case Types.EDAQXRLite: return "edaqxrlite";
                    default: return "cx23r";
                }
            }
        }

        /// <summary>
        /// The help file shipped next to the executable.
        /// </summary>
        public static string HelpFileName => "Help.html";

        /// <summary>
        /// The template that a new or reset setup database is copied from.
        /// </summary>
        public static byte[] SetupDatabase
        {
            get
            {
                switch (Type)
                {
                    case Types.EDAQXR: return Properties.Resources.setup_edaqxr;
                    case Types.EDAQXRLite: return Properties.Resources.setup_edaqxr_lite;
                    default: return Properties.Resources.setup_cx23r;
                }
            }
        }
    }
}
