using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace Reprise.Launcher
{
    /// <summary>
    /// One installed build's package record: the version of its data package and its SHA-256 hash.
    /// </summary>
    public class InstalledPackage
    {
        /// <summary>
        /// The version of this build's data package.
        /// </summary>
        public int Version { get; set; }
        public string Sha256 { get; set; }
    }
}
