// Stand-in for Nancy 1.x (Nancy.DefaultNancyBootstrapper and the request engine behind it, Nancy.Bootstrapper.IPipelines and
// ModuleRegistration, BeforePipeline/AfterPipeline, Nancy.TinyIoc.TinyIoCContainer, Nancy.Conventions): only the members
// the repository's files call. A request is answered by the first static content convention that has the file, else
// BeforeRequest items, the route (a string result is 200 text/html; no route 404; an exception 500), then AfterRequest.
namespace Nancy
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Nancy.Bootstrapper;
    using Nancy.Conventions;
    using Nancy.Responses;
    using Nancy.TinyIoc;

    /// <summary>
    /// Sets up an application: its root path, container, pipelines, conventions and modules.
    /// </summary>
    public class DefaultNancyBootstrapper
    {
        private readonly TinyIoCContainer mContainer = new TinyIoCContainer();
        private readonly Pipelines mPipelines = new Pipelines();
        private readonly NancyConventions mConventions = new NancyConventions();
        private string mRootPath;
        private List<Type> mModuleTypes;

        /// <summary>Gets the root path provider; the application's base directory by default.</summary>
        protected virtual IRootPathProvider RootPathProvider { get; } = new BaseDirectoryRootPathProvider();

        /// <summary>Gets the modules; by default every module type of the bootstrapper's assembly.</summary>
        protected virtual IEnumerable<ModuleRegistration> Modules =>
            GetType().Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(NancyModule).IsAssignableFrom(t)).Select(t => new ModuleRegistration(t));

        /// <summary>Called once at start: register instances, add pipeline items.</summary>
        /// <param name="container">The container module constructor parameters are resolved from.</param>
        /// <param name="pipelines">The request pipelines.</param>
        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        /// <summary>Called once at start: add static content conventions.</summary>
        /// <param name="nancyConventions">The conventions.</param>
        protected virtual void ConfigureConventions(NancyConventions nancyConventions)
        {
        }

        /// <summary>Runs the start-up calls once.</summary>
        internal void Initialise()
        {
            if (mModuleTypes != null)
            {
                return;
            }

            mRootPath = RootPathProvider.GetRootPath();
            lock (GenericFileResponse.SafePaths)
            {
                GenericFileResponse.SafePaths.Add(mRootPath);
            }

            ConfigureConventions(mConventions);
            ApplicationStartup(mContainer, mPipelines);
            mModuleTypes = Modules.Select(m => m.ModuleType).ToList();
        }

        /// <summary>Handles one request and returns the response to send.</summary>
        internal Response Handle(Request request)
        {
            var context = new NancyContext { Request = request, RootPath = mRootPath };
            try
            {
                foreach (var convention in mConventions.StaticContentsConventions)
                {
                    var staticResponse = convention(context, mRootPath);
                    if (staticResponse != null)
                    {
                        return staticResponse;
                    }
                }

                context.Response = mPipelines.BeforeRequest.Items.Select(item => item(context)).FirstOrDefault(r => r != null) ?? Route(context);
                foreach (var item in mPipelines.AfterRequest.Items)
                {
                    item(context);
                }

                return context.Response;
            }
            catch (Exception ex)
            {
                return Response.FromText(StaticConfiguration.DisableErrorTraces ? "Internal Server Error" : ex.ToString(), "text/plain", HttpStatusCode.InternalServerError);
            }
        }

        private Response Route(NancyContext context)
        {
            Func<dynamic, dynamic> action = null;
            dynamic parameters = null;
            int best = -1;
            foreach (var module in mModuleTypes.Select(t => (NancyModule)mContainer.Construct(t)))
            {
                var candidate = module.Match(context.Request.Method, context.Request.Path, out dynamic values, out int literals);
                if (candidate != null && literals > best)
                {
                    module.Context = context;
                    action = candidate;
                    parameters = values;
                    best = literals;
                }
            }

            if (action == null)
            {
                return HttpStatusCode.NotFound;
            }

            object result = action(parameters);
            switch (result)
            {
                case Response response: return response;
                case HttpStatusCode code: return code;
                default: return Response.FromText(Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture), "text/html");
            }
        }

        private sealed class BaseDirectoryRootPathProvider : IRootPathProvider
        {
            public string GetRootPath() => AppDomain.CurrentDomain.BaseDirectory;
        }

        private sealed class Pipelines : IPipelines
        {
            public BeforePipeline BeforeRequest { get; } = new BeforePipeline();

            public AfterPipeline AfterRequest { get; } = new AfterPipeline();
        }
    }

    /// <summary>
    /// Items run before the route; the first that returns a response answers the request in place of the route.
    /// </summary>
    public class BeforePipeline
    {
        internal List<Func<NancyContext, Response>> Items { get; } = new List<Func<NancyContext, Response>>();

        /// <summary>Adds an item that runs first.</summary>
        /// <param name="item">The item.</param>
        public void AddItemToStartOfPipeline(Func<NancyContext, Response> item) => Items.Insert(0, item);
    }

    /// <summary>
    /// Items run after the response is made (they may change it).
    /// </summary>
    public class AfterPipeline
    {
        internal List<Action<NancyContext>> Items { get; } = new List<Action<NancyContext>>();

        /// <summary>Adds an item that runs last.</summary>
        /// <param name="item">The item.</param>
        public void AddItemToEndOfPipeline(Action<NancyContext> item) => Items.Add(item);
    }
}

namespace Nancy.Bootstrapper
{
    using System;

    /// <summary>
    /// The request pipelines of an application.
    /// </summary>
    public interface IPipelines
    {
        /// <summary>Gets the items run before the route.</summary>
        BeforePipeline BeforeRequest { get; }

        /// <summary>Gets the items run after the route.</summary>
        AfterPipeline AfterRequest { get; }
    }

    /// <summary>
    /// A module type of an application.
    /// </summary>
    public class ModuleRegistration
    {
        /// <summary>Initializes a new instance of the <see cref="ModuleRegistration"/> class.</summary>
        /// <param name="moduleType">The module type.</param>
        public ModuleRegistration(Type moduleType)
        {
            ModuleType = moduleType;
        }

        /// <summary>Gets the module type.</summary>
        public Type ModuleType { get; }
    }
}

namespace Nancy.TinyIoc
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Holds registered instances; modules are constructed with them as constructor arguments.
    /// </summary>
    public class TinyIoCContainer
    {
        private readonly Dictionary<Type, object> mInstances = new Dictionary<Type, object>();

        /// <summary>Registers an instance under its declared type.</summary>
        /// <typeparam name="TRegister">The type it is resolved as.</typeparam>
        /// <param name="instance">The instance.</param>
        public void Register<TRegister>(TRegister instance)
            where TRegister : class
        {
            lock (mInstances)
            {
                mInstances[typeof(TRegister)] = instance;
            }
        }

        /// <summary>Constructs the type with the constructor whose parameters are all registered (the longest such).</summary>
        internal object Construct(Type type)
        {
            lock (mInstances)
            {
                var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length)
                    .FirstOrDefault(c => c.GetParameters().All(p => mInstances.ContainsKey(p.ParameterType)))
                    ?? throw new InvalidOperationException($"No constructor of {type.FullName} can be resolved.");
                return constructor.Invoke(constructor.GetParameters().Select(p => mInstances[p.ParameterType]).ToArray());
            }
        }
    }
}

namespace Nancy.Conventions
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// The conventions of an application.
    /// </summary>
    public class NancyConventions
    {
        /// <summary>Gets the static content conventions: (context, root path) to a response, or null when not theirs.</summary>
        public IList<Func<NancyContext, string, Response>> StaticContentsConventions { get; } = new List<Func<NancyContext, string, Response>>();
    }

    /// <summary>
    /// Builds static content conventions.
    /// </summary>
    public static class StaticContentConventionBuilder
    {
        /// <summary>
        /// Serves the files of a folder under the root path for the requests below a path.
        /// </summary>
        /// <param name="requestedPath">The request path, e.g. "css".</param>
        /// <param name="contentPath">The folder under the root path; the requested path when null.</param>
        /// <returns>The convention: a file response, or null when the request is not below the path or the file is missing.</returns>
        public static Func<NancyContext, string, Response> AddDirectory(string requestedPath, string contentPath = null)
        {
            string prefix = "/" + requestedPath.Trim('/') + "/";
            return (context, root) =>
            {
                string path = context.Request.Path;
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                string folder = Path.GetFullPath(Path.Combine(root, contentPath ?? requestedPath)) + Path.DirectorySeparatorChar;
                string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(path.Substring(prefix.Length))));
                if (!file.StartsWith(folder, StringComparison.Ordinal) || !File.Exists(file))
                {
                    return null;
                }

                return new Response
                {
                    ContentType = MimeTypes.For(file),
                    Contents = stream =>
                    {
                        using (var content = File.OpenRead(file))
                        {
                            content.CopyTo(stream);
                        }
                    },
                };
            };
        }
    }
}
