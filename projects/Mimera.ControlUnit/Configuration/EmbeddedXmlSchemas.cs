/*
 * Each value names an embedded schema resource, Mimera.ExecutableHelper.<value>.xsd.
 */
namespace Mimera.ExecutableHelper.Configuration
{
    internal enum EmbeddedXmlSchemas
    {
        ControlUnitManifest,
    }
}
