using System;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Reflection;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Component;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Mimera.GatewayCore.PDC;

namespace GatewayCore.Tests
{
    /// <summary>
    /// Tests begin behind the plug-in check (PLAN, Decisions). While an instance lives, the real gateway's loaders (AdapterManager for
    /// data-source, client and admin adapters, ComponentManager for components) compose the given parts where their code continues
    /// after a passed check, and take them through loading, LOADED, READY and GO as they take a checked library.
    /// The check stays in force: the libraries a deployment names are still checked (and refused here, the refusal logged); the parts
    /// are held in private fields of the loaders that nothing in the program sets (set here by reflection).
    /// <code>
    /// using (BehindTheCheck.Enter(typeof(MyAdapter)))   // or Enter(new AssemblyCatalog(pathOfDataLinkAdapterDll))
    /// using (var gateway = Gateway.Start(BehindTheCheck.Deployment(BehindTheCheck.Item("DataSourceAdapter", "MyAdapter", "MyFactory", typeof(MyAdapter).Assembly.Location)), routing))
    /// </code>
    /// </summary>
    internal sealed class BehindTheCheck : IDisposable
    {
        /// <summary>
        /// Each closed generic loader type has its own static field, hence one entry per adapter
        /// kind. The component loader's field has another name. If a field is renamed, GetField
        /// gives null and Enter throws on SetValue.
        /// </summary>
        private static readonly FieldInfo[] mParts =
        {
            typeof(AdapterManager<IDataSourceAdapter>).GetField("_partsBehindTheCheck", BindingFlags.NonPublic | BindingFlags.Static),
            typeof(AdapterManager<IClientAdapter>).GetField("_partsBehindTheCheck", BindingFlags.NonPublic | BindingFlags.Static),
            typeof(AdapterManager<IAdminAdapter>).GetField("_partsBehindTheCheck", BindingFlags.NonPublic | BindingFlags.Static),
            typeof(ComponentManager<IManagedComponent>).GetField("mPartsBehindTheCheck", BindingFlags.NonPublic | BindingFlags.Static)
        };

        /// <summary>Hands the exported plug-in classes to the loaders until disposed.</summary>
        public static BehindTheCheck Enter(params Type[] plugIns) => Enter(new TypeCatalog(plugIns));

        /// <summary>Hands the exported parts of a catalog (e.g. an AssemblyCatalog of an adapter library) to the loaders until disposed.</summary>
        public static BehindTheCheck Enter(ComposablePartCatalog parts)
        {
            // The fields are static, so the value is set with no instance. Every loader gets the
            // same catalog.
            foreach (var field in mParts)
            {
                field.SetValue(null, parts);
            }
            // The state is process-wide. A second Enter replaces the first, and the first Dispose
            // clears it for all, which is one reason tests do not run in parallel.
            return new BehindTheCheck();
        }

        public void Dispose()
        {
            foreach (var field in mParts)
            {
                // The fields are cleared so no later gateway composes parts left by an earlier
                // test.
                field.SetValue(null, null);
            }
        }

        /// <summary>A DeployItems document with the given items.</summary>
        public static string Deployment(params string[] items)
            => $"<ControlUnitDeployItems><Format version=\"2.0.0.0\"/><DeploymentItems>{string.Concat(items)}</DeploymentItems></ControlUnitDeployItems>";

        /// <summary>A deployment item (type DataSourceAdapter, ClientAdapter, AdminAdapter or Component) that names its library as a deployment names a plug-in.</summary>
        public static string Item(string itemType, string name, string apiFactory, string library)
            => $"<DeployItem><ItemType>{itemType}</ItemType><ItemName>{name}</ItemName><ItemApiFactory>{apiFactory}</ItemApiFactory>"
               + $"<LibraryName>{Path.GetFileName(library)}</LibraryName><LibraryPath>{Path.GetDirectoryName(library)}</LibraryPath><LibraryPattern>{Path.GetFileName(library)}</LibraryPattern></DeployItem>";

        /// <summary>An API of the running gateway from one of its factories (GatewayDataSourceAPIFactory, GatewayClientAPIFactory, GatewayComponentAPIFactory ...).</summary>
        public static T Api<T>(string factory) where T : class, IGatewayCoreGeneralApi
            => GatewayCoreAbstractApiFactory.UniqueInstance.GetApiFactory(factory).GetApiImplementation<T>();
    }
}
