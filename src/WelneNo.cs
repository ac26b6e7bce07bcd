using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ValvoVio.WebInstaller
{
    internal enum Phase { Running, Done, Failed }

    /// <summary>
    /// Build-time settings. The manifest address is where every update check starts.
    /// </summary>
    internal static class BuildConfig
    {
        public const string ManifestUrl = "https://valvovio.example/releases/latest.json";

        public const string PublicKey = "vgz/SNb9imlXc/FgD/jJt5qwddQk65dAYuXzbh+liXFgEvOJHQ5QX9zfXP7X0PXTefR2mW9zu/sbigXcFEfUQg==";
    }
}
