using System.Web.Script.Serialization;

namespace LicenseSystem.Core
{
    /// <summary>
    /// JSON over the framework's own JavaScriptSerializer, so the SDK needs no package on net48.
    /// </summary>
    internal static class Net48Json
    {
        public static string Serialize(object obj) => new JavaScriptSerializer().Serialize(obj);

        // Keys match properties ignoring case, so "success" fills Success; a body that is not
        // JSON throws, which LicenseApiClient turns into null.
        public static T Deserialize<T>(string json) => new JavaScriptSerializer().Deserialize<T>(json);
    }
}
