// Stand-in for the RazorEngine library, which NuGet does not serve here. It holds only the
// members that domain.theme calls: the configuration, the encoded strings and the reference
// resolvers. The templating service itself is in Templating.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using RazorEngine.Compilation.ReferenceResolver;
using RazorEngine.Templating;
using RazorEngine.Text;

namespace RazorEngine
{
    public enum Language { CSharp }

    public static class Engine
    {
        /// <summary>
        /// Null in this stub until assigned, whereas RazorEngine's Engine.Razor creates a default
        /// service the first time it is read.
        /// </summary>
        public static IRazorEngineService Razor { get; set; }
    }
}

namespace RazorEngine.Configuration
{
    public class TemplateServiceConfiguration
    {
        /// <summary>
        /// This stub's service never reads this flag, Language, DisableTempFileLocking or Debug,
        /// whereas RazorEngine uses them when compiling and running templates.
        /// </summary>
        public bool AllowMissingPropertiesOnDynamic { get; set; }
        public Language Language { get; set; }
        public IEncodedStringFactory EncodedStringFactory { get; set; } = new HtmlEncodedStringFactory();
        public IReferenceResolver ReferenceResolver { get; set; } = new UseCurrentAssembliesReferenceResolver();
        public bool DisableTempFileLocking { get; set; }
        public DefaultCachingProvider CachingProvider { get; set; } = new DefaultCachingProvider(t => { });
        public Type BaseTemplateType { get; set; } = typeof(HtmlTemplateBase<>);
        public ISet<string> Namespaces { get; set; } = new HashSet<string> { "System", "System.Collections.Generic", "System.Linq" };
        public bool Debug { get; set; }
    }
}

namespace RazorEngine.Text
{
    /// <summary>A value that is written to the output as it is.</summary>
    public interface IEncodedString
    {
        string ToEncodedString();
    }

    public interface IEncodedStringFactory
    {
        IEncodedString CreateEncodedString(object value);
    }

    internal class EncodedString : IEncodedString
    {
        private readonly string value;
        public EncodedString(string value) { this.value = value ?? ""; }
        public string ToEncodedString() { return value; }
        public override string ToString() { return value; }
    }

    public class RawStringFactory : IEncodedStringFactory
    {
        public IEncodedString CreateEncodedString(object value) { return new EncodedString(Convert.ToString(value)); }
    }

    public class HtmlEncodedStringFactory : IEncodedStringFactory
    {
        public IEncodedString CreateEncodedString(object value) { return new EncodedString(WebUtility.HtmlEncode(Convert.ToString(value))); }
    }
}

namespace RazorEngine.Compilation.ReferenceResolver
{
    public class CompilerReference
    {
        private readonly string file;
        private CompilerReference(string file) { this.file = file; }
        public static CompilerReference From(string file) { return new CompilerReference(file); }
        public static CompilerReference From(Assembly assembly) { return new CompilerReference(assembly.Location); }
        public string GetFile() { return file; }
    }

    public interface IReferenceResolver
    {
        IEnumerable<CompilerReference> GetReferences(TypeContext context, IEnumerable<CompilerReference> includeAssemblies);
    }

    /// <summary>Every assembly loaded in the application domain from a file, and the given ones.</summary>
    public class UseCurrentAssembliesReferenceResolver : IReferenceResolver
    {
        public IEnumerable<CompilerReference> GetReferences(TypeContext context, IEnumerable<CompilerReference> includeAssemblies)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.Location.Length > 0)
                .Select(CompilerReference.From)
                .Concat(includeAssemblies ?? Enumerable.Empty<CompilerReference>());
        }
    }
}
