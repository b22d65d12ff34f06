// Stands in for RazorEngine's Engine and IRazorEngineService (RazorEngine is not served):
// templates are parsed by Microsoft's Razor parser (System.Web.Razor), compiled with the C#
// compiler and run against the model.
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Web.Razor;
using Microsoft.CSharp;
using RazorEngine.Templating;

namespace RazorEngine
{
    public static class Engine
    {
        private static readonly IRazorEngineService razor = new RazorEngineService();

        public static IRazorEngineService Razor { get { return razor; } }
    }
}

namespace RazorEngine.Templating
{
    public interface IRazorEngineService
    {
        /// <summary>
        /// Compiles the template under the key unless the key was compiled before, then runs it
        /// with the model (reached dynamically, so anonymous objects work) and returns the text.
        /// </summary>
        string RunCompile(string templateSource, string key, Type modelType = null, object model = null);
    }

    public class RazorEngineService : IRazorEngineService
    {
        private const string TemplateNamespace = "RazorEngine.Compiled";

        private readonly ConcurrentDictionary<string, Lazy<Type>> templates = new ConcurrentDictionary<string, Lazy<Type>>();

        /// <summary>
        /// The modelType argument is ignored here, so the model is always wrapped for dynamic
        /// access, whereas RazorEngine compiles the template against modelType when one is given
        /// and uses dynamic only when it is null.
        /// </summary>
        public string RunCompile(string templateSource, string key, Type modelType = null, object model = null)
        {
            if (key == null) { throw new ArgumentNullException("key"); }
            var templateType = templates.GetOrAdd(key, k => new Lazy<Type>(() => Compile(templateSource))).Value;

            var template = (TemplateBase)Activator.CreateInstance(templateType);
            template.Model = DynamicModel.Wrap(model);
            return template.Run();
        }

        private static Type Compile(string templateSource)
        {
            if (templateSource == null) { throw new ArgumentNullException("templateSource"); }
            var className = "Template_" + Guid.NewGuid().ToString("N");

            var host = new RazorEngineHost(new CSharpRazorCodeLanguage())
            {
                DefaultBaseClass = typeof(TemplateBase).FullName,
                DefaultClassName = className,
                DefaultNamespace = TemplateNamespace
            };
            host.NamespaceImports.Add("System");
            host.NamespaceImports.Add("System.Linq");
            host.NamespaceImports.Add("System.Collections.Generic");

            GeneratorResults generated;
            using (var reader = new StringReader(templateSource))
            {
                generated = new RazorTemplateEngine(host).GenerateCode(reader);
            }
            if (!generated.Success)
            {
                throw new TemplateCompilationException(string.Join("; ", generated.ParserErrors.Select(e => e.ToString())));
            }

            var parameters = new CompilerParameters { GenerateInMemory = true, GenerateExecutable = false };
            parameters.ReferencedAssemblies.Add(typeof(object).Assembly.Location);
            parameters.ReferencedAssemblies.Add(typeof(Uri).Assembly.Location);
            parameters.ReferencedAssemblies.Add(typeof(Enumerable).Assembly.Location);
            parameters.ReferencedAssemblies.Add(typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly.Location);
            parameters.ReferencedAssemblies.Add(typeof(TemplateBase).Assembly.Location);

            using (var provider = new CSharpCodeProvider())
            {
                var results = provider.CompileAssemblyFromDom(parameters, generated.GeneratedCode);
                var errors = results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).ToList();
                if (errors.Count > 0)
                {
                    throw new TemplateCompilationException(string.Join("; ", errors.Select(e => e.ErrorText)));
                }
                return results.CompiledAssembly.GetType(TemplateNamespace + "." + className, true);
            }
        }
    }

    public class TemplateCompilationException : Exception
    {
        public TemplateCompilationException(string message)
            : base(message)
        {
        }
    }
}
