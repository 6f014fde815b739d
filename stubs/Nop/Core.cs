// Stand-in for nopCommerce's Nop.Core: base entity, helpers, paged lists, engine context and file provider.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    public static class CommonHelper
    {
        public static string EnsureMaximumLength(string str, int maxLength)
        {
            return str == null || str.Length <= maxLength ? str : str[..maxLength];
        }

        public static string GenerateRandomDigitCode(int length)
        {
            return string.Concat(Enumerable.Range(0, length).Select(_ => Random.Shared.Next(10)));
        }

        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }

    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> items, int pageIndex, int pageSize, int totalCount) : base(items)
        {
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalCount = totalCount;
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings { }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
    }

    /// <summary>Maps "~/" paths below one root folder (the host's content root).</summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(string root) => _root = root;

        public string MapPath(string path)
        {
            return Path.Combine(_root, path.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
        }
    }

    /// <summary>
    /// Resolve uses GetRequiredService, so an unregistered type throws InvalidOperationException
    /// here; nopCommerce's Resolve uses GetService and returns null for it.
    /// </summary>
    public class NopEngine
    {
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>Resolves from the current request's scope, else from the root container.</summary>
        public T Resolve<T>() =>
            (ServiceProvider.GetService<Microsoft.AspNetCore.Http.IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider).GetRequiredService<T>();
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }
}
