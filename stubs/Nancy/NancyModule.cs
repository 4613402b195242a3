// Stand-in for Nancy 1.x (Nancy.NancyModule with its Get/Post route builders, View and Response): only the members the
// repository's files call. Routes match case-insensitively; "{name}" segments arrive as members of the dynamic parameter.
namespace Nancy
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// A module: the routes of one part of an application, under its module path.
    /// </summary>
    public abstract class NancyModule
    {
        private readonly List<Tuple<string, string[], Func<dynamic, dynamic>>> mRoutes = new List<Tuple<string, string[], Func<dynamic, dynamic>>>();
        private readonly string mModulePath;

        /// <summary>Initializes a new instance of the <see cref="NancyModule"/> class at the root.</summary>
        protected NancyModule()
            : this(string.Empty)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="NancyModule"/> class.</summary>
        /// <param name="modulePath">The path all routes of the module start with.</param>
        protected NancyModule(string modulePath)
        {
            mModulePath = modulePath ?? string.Empty;
            Get = new RouteBuilder(this, "GET");
            Post = new RouteBuilder(this, "POST");
            View = new ViewRenderer(this);
        }

        /// <summary>Gets the GET routes.</summary>
        public RouteBuilder Get { get; }

        /// <summary>Gets the POST routes.</summary>
        public RouteBuilder Post { get; }

        /// <summary>Gets the views of the application (<c>View["name.html"]</c>).</summary>
        public ViewRenderer View { get; }

        /// <summary>Gets the response helpers (<c>Response.AsText(...)</c>).</summary>
        public ResponseFormatter Response { get; } = new ResponseFormatter();

        /// <summary>Gets the current request.</summary>
        public Request Request => Context?.Request;

        /// <summary>Gets or sets the context of the current request.</summary>
        internal NancyContext Context { get; set; }

        /// <summary>
        /// Finds the route for the method and path; the best match has the most literal segments.
        /// </summary>
        internal Func<dynamic, dynamic> Match(string method, string path, out dynamic parameters, out int literals)
        {
            parameters = null;
            literals = -1;
            Func<dynamic, dynamic> found = null;
            string[] requested = Segments(path);
            foreach (var route in mRoutes.Where(r => r.Item1 == method && r.Item2.Length == requested.Length))
            {
                var values = new RouteParameters();
                int count = 0;
                bool matches = true;
                for (int i = 0; i < requested.Length && matches; i++)
                {
                    string segment = route.Item2[i];
                    if (segment.StartsWith("{", StringComparison.Ordinal) && segment.EndsWith("}", StringComparison.Ordinal))
                    {
                        values[segment.Substring(1, segment.Length - 2)] = Uri.UnescapeDataString(requested[i]);
                    }
                    else if (string.Equals(segment, requested[i], StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                    else
                    {
                        matches = false;
                    }
                }

                if (matches && count > literals)
                {
                    found = route.Item3;
                    parameters = values;
                    literals = count;
                }
            }

            return found;
        }

        private static string[] Segments(string path) => (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// The routes of one HTTP method: <c>Get["/path/{id}"] = p => ...</c>.
        /// </summary>
        public class RouteBuilder
        {
            private readonly NancyModule mModule;
            private readonly string mMethod;

            internal RouteBuilder(NancyModule module, string method)
            {
                mModule = module;
                mMethod = method;
            }

            /// <summary>Sets the action of a route below the module path.</summary>
            /// <param name="path">The route path.</param>
            public Func<dynamic, dynamic> this[string path]
            {
                set => mModule.mRoutes.Add(Tuple.Create(mMethod, Segments(mModule.mModulePath + "/" + path), value));
            }
        }

        /// <summary>
        /// Renders views: HTML files from the root folder's "views" folder or the root folder itself, served as they are.
        /// </summary>
        public class ViewRenderer
        {
            private readonly NancyModule mModule;

            internal ViewRenderer(NancyModule module)
            {
                mModule = module;
            }

            /// <summary>Gets the named view.</summary>
            /// <param name="viewName">The view's file name, relative to the views folder.</param>
            public Response this[string viewName]
            {
                get
                {
                    string root = mModule.Context.RootPath;
                    string file = new[] { Path.Combine(root, "views", viewName), Path.Combine(root, viewName) }.FirstOrDefault(File.Exists)
                        ?? throw new FileNotFoundException($"View '{viewName}' was not found under {root}.");
                    return Nancy.Response.FromText(File.ReadAllText(file), MimeTypes.For(file));
                }
            }
        }

        /// <summary>
        /// The route parameters, read as dynamic members by name (case-insensitive).
        /// </summary>
        private sealed class RouteParameters : DynamicObject
        {
            private readonly Dictionary<string, object> mValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public object this[string name]
            {
                set => mValues[name] = value;
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result) => mValues.TryGetValue(binder.Name, out result);
        }
    }

    /// <summary>
    /// Makes responses inside a module.
    /// </summary>
    public class ResponseFormatter
    {
        /// <summary>A 200 response with the text as text/plain.</summary>
        /// <param name="contents">The text.</param>
        public Response AsText(string contents) => Response.FromText(contents, "text/plain");
    }
}
