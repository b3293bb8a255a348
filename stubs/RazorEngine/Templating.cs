// Stand-in for RazorEngine's templating service, which NuGet does not serve here. It turns a
// template into C# with System.Web.Razor, compiles it with the CodeDom C# compiler against the
// files that the configured reference resolver gives, and runs it, with its layout when it sets
// one. It holds only the members that domain.theme calls.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Web.Razor;
using System.Web.Razor.Generator;
using System.Web.WebPages;
using System.Web.WebPages.Instrumentation;
using RazorEngine.Compilation.ReferenceResolver;
using RazorEngine.Configuration;
using RazorEngine.Text;

namespace RazorEngine.Templating
{
    public interface IRazorEngineService
    {
        void AddTemplate(string name, string templateSource);
        void Compile(string name, Type modelType);
        string Run(string name, Type modelType, object model, DynamicViewBag viewBag);
    }

    public class RazorEngineService : IRazorEngineService
    {
        private readonly TemplateServiceConfiguration config;
        private readonly Dictionary<string, string> templates = new Dictionary<string, string>();

        private RazorEngineService(TemplateServiceConfiguration config) { this.config = config; }

        public static IRazorEngineService Create(TemplateServiceConfiguration config) { return new RazorEngineService(config); }

        /// <summary>
        /// A name added again silently replaces its source here, whereas RazorEngine's default
        /// template manager throws when a name already holds a different source.
        /// </summary>
        public void AddTemplate(string name, string templateSource) { templates[name] = templateSource; }

        public void Compile(string name, Type modelType) { GetType(name, modelType); }

        /// <summary>
        /// Runs the template, then each layout it names with the output so far as its body.
        /// </summary>
        public string Run(string name, Type modelType, object model, DynamicViewBag viewBag)
        {
            TemplateBase template = null;
            string output = null;
            while (name != null)
            {
                var next = (TemplateBase)Activator.CreateInstance(GetType(name, modelType));
                next.SetModel(model);
                next.ViewBag = viewBag;
                next.EncodedStringFactory = config.EncodedStringFactory;
                output = next.Render(template, output);
                template = next;
                name = template.Layout;
            }
            return output;
        }

        private Type GetType(string name, Type modelType)
        {
            string key = name + "|" + modelType;
            Type type;
            if (config.CachingProvider.TryRetrieveTemplate(key, out type)) return type;

            Type baseType = config.BaseTemplateType;
            string className = "Template_" + Guid.NewGuid().ToString("N");
            var host = new RazorEngineHost(new CSharpRazorCodeLanguage())
            {
                DefaultBaseClass = "global::" + baseType.FullName.Split('`')[0] + "<" + (modelType == null ? "dynamic" : "global::" + modelType.FullName.Replace('+', '.')) + ">",
                DefaultClassName = className,
                DefaultNamespace = "RazorEngine.Compiled",
                GeneratedClassContext = new GeneratedClassContext("Execute", "Write", "WriteLiteral", "WriteTo", "WriteLiteralTo",
                    typeof(TemplateWriter).FullName, "DefineSection") { LayoutPropertyName = "Layout" }
            };
            var required = baseType.GetCustomAttributes(typeof(RequireNamespacesAttribute), true).Cast<RequireNamespacesAttribute>();
            foreach (string ns in config.Namespaces.Concat(required.SelectMany(a => a.Namespaces)).Distinct())
                host.NamespaceImports.Add(ns);

            GeneratorResults generated;
            using (var reader = new StringReader(templates[name]))
                generated = new RazorTemplateEngine(host).GenerateCode(reader);
            if (!generated.Success)
                throw new InvalidOperationException("Template '" + name + "' could not be parsed: " + string.Join("; ", generated.ParserErrors.Select(e => e.ToString())));

            var include = new[] { typeof(Enumerable), typeof(Microsoft.CSharp.RuntimeBinder.Binder), typeof(AttributeValue), baseType }.Select(t => CompilerReference.From(t.Assembly));
            var parameters = new CompilerParameters { GenerateInMemory = true };
            // The resolver gets an empty TypeContext here, whereas RazorEngine's carries the class
            // name, model type, base type and namespaces being compiled.
            parameters.ReferencedAssemblies.AddRange(config.ReferenceResolver.GetReferences(new TypeContext(), include)
                .Select(r => r.GetFile()).Distinct().ToArray());
            CompilerResults results;
            using (var provider = new Microsoft.CSharp.CSharpCodeProvider())
                results = provider.CompileAssemblyFromDom(parameters, generated.GeneratedCode);
            if (results.Errors.HasErrors)
                throw new InvalidOperationException("Template '" + name + "' could not be compiled: " + string.Join("; ",
                    results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ErrorText)));

            type = results.CompiledAssembly.GetType(host.DefaultNamespace + "." + className);
            config.CachingProvider.CacheTemplate(key, type, results.TempFiles.Cast<string>());
            return type;
        }
    }

    /// <summary>Keeps the compiled template types, and hands the compiler's files to the given action.</summary>
    public class DefaultCachingProvider
    {
        private readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        private readonly Action<string> registerForCleanup;

        public DefaultCachingProvider(Action<string> registerForCleanup) { this.registerForCleanup = registerForCleanup; }

        internal bool TryRetrieveTemplate(string key, out Type type) { return types.TryGetValue(key, out type); }

        internal void CacheTemplate(string key, Type type, IEnumerable<string> files)
        {
            types[key] = type;
            foreach (string file in files) registerForCleanup(file);
        }
    }

    /// <summary>The templates' ViewBag: the given values by name, null for a missing one.</summary>
    public class DynamicViewBag : DynamicObject
    {
        private readonly IDictionary<string, object> values;

        public DynamicViewBag(IDictionary<string, object> values) { this.values = values; }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            values.TryGetValue(binder.Name, out result);
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            values[binder.Name] = value;
            return true;
        }
    }

    /// <summary>Namespaces that a template base type needs imported into every template.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RequireNamespacesAttribute : Attribute
    {
        public RequireNamespacesAttribute(params string[] namespaces) { Namespaces = namespaces; }
        public string[] Namespaces { get; private set; }
    }

    /// <summary>What a template is compiled for; the resolvers here need nothing from it.</summary>
    public class TypeContext { }

    /// <summary>Output of a Razor helper or inline template, written as it is.</summary>
    public class TemplateWriter : IEncodedString
    {
        private readonly Action<TextWriter> writer;
        public TemplateWriter(Action<TextWriter> writer) { this.writer = writer; }
        public string ToEncodedString()
        {
            using (var output = new StringWriter()) { writer(output); return output.ToString(); }
        }
        public override string ToString() { return ToEncodedString(); }
    }

    /// <summary>
    /// The members that the code Razor generates calls. Values are written through WriteTo: an
    /// encoded string as it is, anything else through the configured encoded string factory.
    /// </summary>
    public abstract class TemplateBase
    {
        private TextWriter writer;
        private TemplateBase child;
        private string body;
        private readonly Dictionary<string, Action> sections = new Dictionary<string, Action>();
        internal IEncodedStringFactory EncodedStringFactory;

        public string Layout { get; set; }
        public dynamic ViewBag { get; internal set; }
        public TextWriter CurrentWriter { get { return writer; } }

        public virtual void Execute() { }
        internal abstract void SetModel(object model);

        internal string Render(TemplateBase child, string body)
        {
            this.child = child;
            this.body = body;
            using (writer = new StringWriter())
            {
                Execute();
                return writer.ToString();
            }
        }

        public void DefineSection(string name, Action action) { sections[name] = action; }

        public IEncodedString RenderBody() { return new EncodedString(body); }

        public IEncodedString RenderSection(string name, bool isRequired = true)
        {
            Action section;
            if (child == null || !child.sections.TryGetValue(name, out section))
            {
                if (isRequired) throw new InvalidOperationException("Section '" + name + "' is not defined");
                return null;
            }
            TextWriter own = child.writer;
            using (var output = new StringWriter())
            {
                child.writer = output;
                section();
                child.writer = own;
                return new EncodedString(output.ToString());
            }
        }

        public void Write(object value) { WriteTo(writer, value); }

        public void WriteLiteral(string literal) { WriteLiteralTo(writer, literal); }

        public virtual void WriteTo(TextWriter writer, object value)
        {
            if (value == null) return;
            var encoded = value as IEncodedString ?? EncodedStringFactory.CreateEncodedString(value);
            writer.Write(encoded.ToEncodedString());
        }

        public void WriteLiteralTo(TextWriter writer, string literal) { writer.Write(literal); }

        public void WriteAttribute(string name, PositionTagged<string> prefix, PositionTagged<string> suffix, params AttributeValue[] values)
        {
            WriteAttributeTo(writer, name, prefix, suffix, values);
        }

        public void WriteAttributeTo(TextWriter writer, string name, PositionTagged<string> prefix, PositionTagged<string> suffix, params AttributeValue[] values)
        {
            writer.Write(prefix.Value);
            foreach (AttributeValue value in values)
            {
                writer.Write(value.Prefix.Value);
                if (value.Literal) writer.Write(value.Value.Value);
                else WriteTo(writer, value.Value.Value);
            }
            writer.Write(suffix.Value);
        }
    }

    public class HtmlTemplateBase<T> : TemplateBase
    {
        public T Model { get; set; }
        internal override void SetModel(object model) { Model = (T)model; }
    }
}
