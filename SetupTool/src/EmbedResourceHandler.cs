/*
 * Serves files embedded in the assembly to the browser under the "embed" scheme. A request URL is
 * mapped to a manifest resource name, and the resource is returned as a stream with a MIME type
 * taken from its file extension. GetValue reads a JSON dictionary resource and looks up one key.
 */
using CefSharp;
using System.IO;
using System.Reflection;
using SetupTool;
using SetupTool.Helpers;
using System.Collections.Generic;

public class EmbedResourceHandler : ISchemeHandlerFactory
{
    public const string SchemeName = "embed";
    public const string Headphones = "embed://embed/assets/static/translate/en_US/headphones.json";

    public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
    {
        string resourceName;
        Stream resourceStream = GetStreamFromUrl(request.Url, out resourceName);
        return ResourceHandler.FromStream(resourceStream,ResourceHandler.GetMimeType(Path.GetExtension(resourceName)));
    }

    public static Stream GetStreamFromUrl(string url, out string resourceName)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string path = url.Split('?')[0];
        resourceName = typeof(Program).Namespace + "." + path.Replace("embed://", "").Replace(SchemeName, "Embed").Replace("/", ".");
        if (resourceName.Contains("#"))
        {
            resourceName = resourceName.Split('#')[0];
        }
        return assembly.GetManifestResourceStream(resourceName);
    }

    /// <summary>
    /// Returns default(T) when the resource is missing or the key is absent.
    /// </summary>
    public static T GetValue<T, U>(string url, U key)
    {
        string resourceName;
        Stream stream = GetStreamFromUrl(url, out resourceName);
        if (stream != null)
        {
            Dictionary<U, T> dict = JsonHelper.FromJson<Dictionary<U, T>>(stream);
            if (dict.ContainsKey(key))
            {
                return dict[key];
            }
        }

        return default(T);
    }


    public class DeviceLocalization
    {
        public string displayName { get; set; }

        public string description { get; set; }
    }
}
