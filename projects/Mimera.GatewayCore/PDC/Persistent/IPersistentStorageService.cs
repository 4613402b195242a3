namespace Mimera.GatewayCore.PDC.Persistent
{
    /// <summary>
    /// The gateway's persistent storage service; callers use it as the plug-ins' <see cref="Api.PersistentStorage.IPersistentStorage"/>.
    /// </summary>
    public interface IPersistentStorageService : Api.PersistentStorage.IPersistentStorage, IService
    {
    }
}
