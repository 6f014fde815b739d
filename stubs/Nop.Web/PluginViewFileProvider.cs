// Part of the example host (stand-in for nopCommerce's web application).
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Nop.Web;

/// <summary>Serves a plug-in's source folder under its ~/Plugins/&lt;folder&gt;/ path, where nopCommerce keeps a plug-in's views.</summary>
public class PluginViewFileProvider : IFileProvider
{
    private readonly string _prefix;
    private readonly PhysicalFileProvider _files;

    public PluginViewFileProvider(string prefix, string folder)
    {
        _prefix = prefix;
        _files = new PhysicalFileProvider(Path.GetFullPath(folder));
    }

    private string Strip(string path) =>
        path.StartsWith(_prefix, StringComparison.OrdinalIgnoreCase) ? path[_prefix.Length..] : null;

    public IFileInfo GetFileInfo(string subpath) =>
        Strip(subpath) is { } path ? _files.GetFileInfo(path) : new NotFoundFileInfo(subpath);

    public IDirectoryContents GetDirectoryContents(string subpath) =>
        Strip(subpath) is { } path ? _files.GetDirectoryContents(path) : NotFoundDirectoryContents.Singleton;

    public IChangeToken Watch(string filter) =>
        Strip(filter) is { } path ? _files.Watch(path) : NullChangeToken.Singleton;
}
