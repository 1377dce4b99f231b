// Stand-in for the product's generated common message library (CommonMsg): the enums the entity
// cache uses.
namespace CommonMsg
{
    public enum OperationType
    {
        NONE = 0,
        ADD,
        UPDATE,
        DELETE,
        UPDATE_ALL
    }

    /// <summary>
    /// Hypervisor vendors; the Kubernetes names are one vendor.
    /// </summary>
    public enum VSVendor
    {
        VS_NONE = 0,
        VS_MSKUBERNETES = 1, kKubernetes = VS_MSKUBERNETES, KUBERNETES = VS_MSKUBERNETES
    }

    public enum ClientType
    {
        NONE = 0,
        VIRTUAL_MACHINE
    }
}
