namespace GALLANIX.Util.CommcellEntityCache
{
    /// <summary>
    /// Commcell Entity Types considered by the Cache. 
    /// The value list will be evoloeved futher as and when required
    /// </summary>
    public enum CacheType
    {
        /// <summary>
        /// Commcell Entity None
        /// </summary>
        NONE = 0,
        /// <summary>
        /// Commcell Entity VM Group
        /// </summary>
        VMGROUP,
        /// <summary>
        /// Commcell Entity Client/Server
        /// </summary>
        SERVER,
        /// <summary>
        /// Commcell Entity File System Client/Server
        /// </summary>
        FSSERVER,
        /// <summary>
        /// Commcell Entity Media Agent
        /// </summary>
        DEVICE,
        /// <summary>
        /// Commcell Entity Virtual Machine
        /// </summary>
        VM,
        /// <summary>
        /// Commcell Entity Archive client
        /// </summary>
        ARCHIVESERVER,
        /// <summary>
        /// Commcell Entity User
        /// </summary>
        USER,
        /// <summary>
        /// Commcell Entity User Group
        /// </summary>
        USERGROUP,
        /// <summary>
        /// Commcell Entity Role
        /// </summary>
        ROLE,
        /// <summary>
        /// Commcell Entity EPIC Client/Server
        /// </summary>
        EPICCLIENT,
        /// <summary>
        /// Commcell Entity Kubernetes App
        /// </summary>
        K8_APP,
        /// <summary>
        /// Commcell Entity Kubernetes AppGroup
        /// </summary>
        K8_APPGROUP,
        /// <summary>
        /// Commcell Entity Hypervisor
        /// </summary>
        HYPERVISOR,
        /// <summary>
        /// Commcell Entity Kubernetes Cluster
        /// </summary>
        K8_CLUSTER,
        /// <summary>
        /// Commcell Entity Company
        /// </summary>
        COMPANY,
        /// <summary>
        /// Commcell Entity Plan
        /// </summary>
        PLAN,
        /// <summary>
        /// Commcell Entity Server Group
        /// </summary>
        SERVERGROUP
    }
}
