/*
 * Keeps a cache of companies, stored as Company models that wrap UMDSProvider records, and keeps
 * company data in other entity caches in step with it. UpdateEntities keeps only the requested
 * company ids already in the cache and snapshots their providers. It passes them to AddEntities,
 * re-reads them, and sends each company whose domain name or connect name changed to
 * UpdateDependentEntities. That method rewrites the company name in dependent collections and asks
 * the user and user group caches to update the affected entries. DeleteDependantEntities removes
 * records in dependent collections whose companyId matches deleted companies, running one parallel
 * task per model shape. The remaining overrides tell the base class how to query the CommServe for
 * companies, read the list and ids back, and build a GET response.
 */
using System.Collections.Generic;

using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;

using CvEntitiesMsg;
using ApiMsg;
using AppMsg;
using EVGuiMsg;

using CacheModel = GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.Util.CommcellEntityCache.Helper;
using GALLANIX.Util.CommcellEntityCache.Security;
using GALLANIX.WebServer.Services;
using GALLANIX.Util.CommcellEntityCache.Model;

namespace GALLANIX.Util.CommcellEntityCache.Company
{
	/// <summary>
	/// Cache manager for companies, with UMDSProvider as the entity type and CacheModel.Company as
	/// the stored model; the constructor is private, so the only instance is the one handed out by
	/// Instance.
	/// </summary>
	class CompanyCacheMgr : CacheMgrBase<UMDSProvider, CacheModel.Company>
	{
		#region Singleton implementation

		/// <summary>
		/// Lock object used only to serialise the first creation of the singleton.
		/// </summary>
		private static object lockObj = new object();
		private static CompanyCacheMgr _companyCacheMgr = null;
		/// <summary>
		/// CompanyCache Singleton object
		/// </summary>
		public static CompanyCacheMgr Instance
		{
			get
			{
				// Double-checked creation: the outer check lets calls after the first skip the
				// lock, and the inner check stops a second construction when two threads pass the
				// outer check together.
				if (_companyCacheMgr == null)
				{
					lock (lockObj)
					{
						if (_companyCacheMgr == null)
						{
							_companyCacheMgr = new CompanyCacheMgr();
						}
					}
				}
				return _companyCacheMgr;
			}
		}

		#endregion

		#region Constructor
		/// <summary>
		/// Passes the cache name "Company", its cache type and its entity type to the base;
		/// cacheName is what appears in this class's log messages.
		/// </summary>
		private CompanyCacheMgr() : base("Company", CacheType.COMPANY, EntityType.company)
		{
			// Sets the inherited fieldMap to the company-specific field map.
			fieldMap = new CompanyFieldMap();
		}

		#endregion

		/// <summary>
		/// Delete all dependant entities of companies
		/// </summary>
		/// <param name="primaryEntities">list of companies to be deleted</param>
		/// <returns>None</returns>
		protected override void DeleteDependantEntities(List<GenericEntity> primaryEntities, EntityChangeTrackingEventPayLoad payload = null)
		{
			// A null list makes the left side null, and the comparison with 0 is then false, so
			// both null and empty input return without touching any collection.
			if (primaryEntities?.Count > 0)
			{
				List<Task> clearCacheTasks = new List<Task>();

				// Ids are deduplicated, so ids 5, 5 and 7 give [5, 7]; the final log then reports
				// 2, while the per-collection logs report primaryEntities.Count, which is 3.
				List<int> primaryEntityIds = primaryEntities.Select(p => p.entityId).Distinct().ToList();

				// Server, FSServer, EpicClient and ArchiveServer all hold the Server model, so one
				// filter serves all four; the deletes inside this task run one after another,
				// while other tasks run in parallel with it.
				clearCacheTasks.Add(Task.Factory.StartNew(() =>
				{
					// The Contains call in the expression becomes a match of the nested companyId
					// against the list of ids, so one DeleteMany covers every deleted company.
					var serverClearCacheFilter = 	Builders<Server>.Filter.Where(x => 
																	primaryEntityIds.Contains(x.clientProperties.client.clientEntity.entityInfo.companyId));

					DeleteResult serverCacheDelRes = cacheDbAccess.Server.DeleteMany(serverClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{serverCacheDelRes.DeletedCount}]" +
                                                    		$" servers associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.Server.CollectionNamespace.CollectionName} cache");
				
					DeleteResult fsServerCacheDelRes = cacheDbAccess.FSServer.DeleteMany(serverClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{fsServerCacheDelRes.DeletedCount}]" +
																	$" file servers associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.FSServer.CollectionNamespace.CollectionName} cache");
					DeleteResult epicClientCacheDelRes = cacheDbAccess.EpicClient.DeleteMany(serverClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{epicClientCacheDelRes.DeletedCount}]" +
																	$" epic servers associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.EpicClient.CollectionNamespace.CollectionName} cache");
					DeleteResult archiveServerCacheDelRes = cacheDbAccess.ArchiveServer.DeleteMany(serverClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{archiveServerCacheDelRes.DeletedCount}]" +
                                                    		$" archive servers associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.ArchiveServer.CollectionNamespace.CollectionName} cache");
				}));

				// Devices are matched through the company of their client file system's client.
				clearCacheTasks.Add(Task.Factory.StartNew(() =>
				{
					var deviceClearCacheFilter = 	Builders<CacheModel.Device>.Filter.Where(x => 
																	primaryEntityIds.Contains(x.clientsFileSystem.client.entityInfo.companyId));

					DeleteResult deviceCacheDelRes = cacheDbAccess.Device.DeleteMany(deviceClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{deviceCacheDelRes.DeletedCount}]" +
                                                    		$" devices associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.Device.CollectionNamespace.CollectionName} cache");
				}));

				// K8ApplicationGrp holds the same VMGroup model, so the VM group filter on the
				// subclient's companyId is reused for it.
				clearCacheTasks.Add(Task.Factory.StartNew(() =>
				{
					var vmGroupClearCacheFilter = 	Builders<CacheModel.VMGroup>.Filter.Where(x => 
																	primaryEntityIds.Contains(x.subClientProperties.subClientEntity.entityInfo.companyId));

					DeleteResult vmGroupCacheDelRes = cacheDbAccess.VMGroup.DeleteMany(vmGroupClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{vmGroupCacheDelRes.DeletedCount}]" +
                                                    		$" VM Groups associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.VMGroup.CollectionNamespace.CollectionName} cache");
					DeleteResult k8GroupCacheDelRes = cacheDbAccess.K8ApplicationGrp.DeleteMany(vmGroupClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{k8GroupCacheDelRes.DeletedCount}]" +
                                                    		$" K8 App Groups associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.K8ApplicationGrp.CollectionNamespace.CollectionName} cache");
				}));

				// VM and K8Application share the VM model and are both matched on the companyId of
				// the VM status client.
				clearCacheTasks.Add(Task.Factory.StartNew(() =>
				{
					var vmClearCacheFilter = 	Builders<CacheModel.VM>.Filter.Where(x => 
																	primaryEntityIds.Contains(x.vmStatusInfoList.client.entityInfo.companyId));

					DeleteResult vmCacheDelRes = cacheDbAccess.VM.DeleteMany(vmClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{vmCacheDelRes.DeletedCount}]" +
                                                    		$" VMs associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.VM.CollectionNamespace.CollectionName} cache");
					DeleteResult k8ApplicationCacheDelRes = cacheDbAccess.K8Application.DeleteMany(vmClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{k8ApplicationCacheDelRes.DeletedCount}]" +
                                                    		$" K8 Apps associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.K8Application.CollectionNamespace.CollectionName} cache");
				}));

				// companies -> hypervisor
				clearCacheTasks.Add(Task.Factory.StartNew(() =>
				{
					// Hypervisor and K8Cluster share the VirtualServer model, matched on the
					// pseudo-client's companyId.
					var hypervisorClearCacheFilter = 	Builders<CacheModel.VirtualServer>.Filter.Where(x => 
																	primaryEntityIds.Contains(x.VSPseudoClientsList.client.entityInfo.companyId));

					DeleteResult hypervisorCacheDelRes = cacheDbAccess.Hypervisor.DeleteMany(hypervisorClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{hypervisorCacheDelRes.DeletedCount}]" +
                                                    		$" Hypervisors associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.Hypervisor.CollectionNamespace.CollectionName} cache");
					DeleteResult k8ClusterCacheDelRes = cacheDbAccess.K8Cluster.DeleteMany(hypervisorClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{k8ClusterCacheDelRes.DeletedCount}]" +
                                                    		$" K8 Cluster associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.K8Cluster.CollectionNamespace.CollectionName} cache");
				}));

				clearCacheTasks.Add(Task.Factory.StartNew(() =>
				{
					// Users are deleted straight from the cache collection here, unlike
					// UpdateDependentEntities, which hands users to UserCacheMgr.
					var userClearCacheFilter = Builders<CacheModel.User>.Filter.Where(u => primaryEntityIds.Contains(u.users.userEntity.entityInfo.companyId));
					DeleteResult userCacheDelRes = cacheDbAccess.User.DeleteMany(userClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{userCacheDelRes.DeletedCount}]" +
                                                    		$" users associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.User.CollectionNamespace.CollectionName} cache");
				}));

				clearCacheTasks.Add(Task.Factory.StartNew(() =>
				{
					var userGroupClearCacheFilter = Builders<CacheModel.UserGroup>.Filter.Where(u => primaryEntityIds.Contains(u.userGroups.userGroupEntity.entityInfo.companyId));
					DeleteResult userGroupCacheDelRes = cacheDbAccess.UserGroup.DeleteMany(userGroupClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{userGroupCacheDelRes.DeletedCount}]" +
                                                    		$" user groups associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.UserGroup.CollectionNamespace.CollectionName} cache");
				}));

				clearCacheTasks.Add(Task.Factory.StartNew(() =>
				{
					// Roles are matched on the companyId in the role's entity info.
					var roleClearCacheFilter = Builders<CacheModel.Role>.Filter.Where(x => 
																	primaryEntityIds.Contains(x.roleProperties.role.entityInfo.companyId));

					DeleteResult roleCacheDelRes = cacheDbAccess.Role.DeleteMany(roleClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{roleCacheDelRes.DeletedCount}]" +
                                                    		$" roles associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.Role.CollectionNamespace.CollectionName} cache");
				}));

				clearCacheTasks.Add(Task.Factory.StartNew(() =>
				{
					// Server groups are matched on the client group's companyId.
					var serverGrpClearCacheFilter = 	Builders<CacheModel.ServerGroup>.Filter.Where(x => 
																	primaryEntityIds.Contains(x.groups.clientGroup.entityInfo.companyId));
					DeleteResult serverGrpCacheDelRes = cacheDbAccess.ServerGroup.DeleteMany(serverGrpClearCacheFilter);
					CacheLogger.Write(Severity.Trace, $"[{serverGrpCacheDelRes.DeletedCount}]" +
                                                    		$" server groups associated to [{primaryEntities.Count}] companies removed from" +
																	$" {cacheDbAccess.ServerGroup.CollectionNamespace.CollectionName} cache");
				}));

				// Blocks until all nine tasks finish; if any DeleteMany throws, WaitAll throws an
				// AggregateException once the others finish, and the success message below is not
				// written.
				Task.WaitAll(clearCacheTasks.ToArray());

				CacheLogger.Write(Severity.Information, $"Successfully deleted all dependant entities for [{primaryEntityIds.Count}] {cacheName}s");
			}
		}

		/// <summary>
		/// This method updates company entity in dependant caches.
		/// </summary>
		/// <param name="inputCompanyList"></param>
		private void UpdateDependentEntities(List<UMDSProvider> inputCompanyList)
		{
			// Companies are handled one at a time; for each, nine tasks run in parallel, and the
			// next company starts only after all nine finish.
			foreach (var inputCompany in inputCompanyList)
			{
				// A null company gives an empty connect name and fails the first test, so it
				// reaches the else branch. A company named "X" with id 0 also goes there; it needs
				// a non-empty connect name and an id above 0.
				if (!string.IsNullOrEmpty(inputCompany?.connectName ?? string.Empty) && inputCompany?.shortName.id > 0)
				{
					Task.WaitAll(new List<Task>(){
						Task.Factory.StartNew( () => 
						{
							// The four server-shaped collections share one update definition and
							// one filter, applied to each in turn.
							List<IMongoCollection<CacheModel.Server>> serverCollectionList = new List<IMongoCollection<CacheModel.Server>>(){
						
								cacheDbAccess.Server,
								cacheDbAccess.FSServer,
								cacheDbAccess.ArchiveServer,
								cacheDbAccess.EpicClient
							};
							// Only companyName is rewritten; documents are matched on companyId,
							// with the unsigned provider id cast to int to match that field.
							var serverDependentCacheUpdate = Builders<CacheModel.Server>.Update.Set(x => x.clientProperties.client.clientEntity.entityInfo.companyName, inputCompany.connectName);
							var serverDependentCacheFilter = Builders<CacheModel.Server>.Filter.Eq(x => x.clientProperties.client.clientEntity.entityInfo.companyId, (int)inputCompany.shortName.id);

							serverCollectionList.ForEach(_serverColl => 
							{
								UpdateResult serverCacheUpdateRes = _serverColl.UpdateMany(serverDependentCacheFilter, serverDependentCacheUpdate);
								// ModifiedCount can be below MatchedCount when matched documents
								// already hold the new name.
								CacheLogger.Write(Severity.Debug, $"Updated [{serverCacheUpdateRes.ModifiedCount}]" +
													$" out of [{serverCacheUpdateRes.MatchedCount}] matching records in [{_serverColl.CollectionNamespace.CollectionName}]" +
													$" cache associated with company entity Id : [{inputCompany.shortName.id}]; name : [{inputCompany.connectName}]");
							});
						}),
						Task.Factory.StartNew(() => 
						{
							// VMGroup and K8ApplicationGrp share the VMGroup model, so one update
							// definition and one filter serve both.
							List<IMongoCollection<CacheModel.VMGroup>> vmGroupCollectionList = new List<IMongoCollection<CacheModel.VMGroup>>(){
						
								cacheDbAccess.VMGroup,
								cacheDbAccess.K8ApplicationGrp
							};
							var vmGrpDependantCacheUpdate = Builders<CacheModel.VMGroup>.Update.Set(x => x.subClientProperties.subClientEntity.entityInfo.companyName, inputCompany.connectName);
							var vmGrpDependantCacheFilter = Builders<CacheModel.VMGroup>.Filter.Eq(x => x.subClientProperties.subClientEntity.entityInfo.companyId, (int)inputCompany.shortName.id);
						
							vmGroupCollectionList.ForEach(_vmGrpColl => 
							{
								UpdateResult vmGrpCacheUpdateRes = _vmGrpColl.UpdateMany(vmGrpDependantCacheFilter, vmGrpDependantCacheUpdate);
								CacheLogger.Write(Severity.Debug, $"Updated [{vmGrpCacheUpdateRes.ModifiedCount}]" +
													$" out of [{vmGrpCacheUpdateRes.MatchedCount}] matching records in [{_vmGrpColl.CollectionNamespace.CollectionName}]" +
													$" cache associated with company entity Id : [{inputCompany.shortName.id}]; name : [{inputCompany.connectName}]");
							});
						}),
						Task.Factory.StartNew(() => 
						{
							// VM and K8Application records are updated through the VM status
							// client's company fields.
							List<IMongoCollection<CacheModel.VM>> vmCollectionList = new List<IMongoCollection<CacheModel.VM>>(){
						
								cacheDbAccess.VM,
								cacheDbAccess.K8Application
							};
							var vmDependantCacheUpdate = Builders<CacheModel.VM>.Update.Set(x => x.vmStatusInfoList.client.entityInfo.companyName, inputCompany.connectName);
							var vmDependantCacheFilter = Builders<CacheModel.VM>.Filter.Eq(x => x.vmStatusInfoList.client.entityInfo.companyId, (int)inputCompany.shortName.id);
						
							vmCollectionList.ForEach(_vmColl => 
							{
								UpdateResult vmCacheUpdateRes = _vmColl.UpdateMany(vmDependantCacheFilter, vmDependantCacheUpdate);
								CacheLogger.Write(Severity.Debug, $"Updated [{vmCacheUpdateRes.ModifiedCount}]" +
													$" out of [{vmCacheUpdateRes.MatchedCount}] matching records in [{_vmColl.CollectionNamespace.CollectionName}]" +
													$" cache associated with company entity Id : [{inputCompany.shortName.id}]; name : [{inputCompany.connectName}]");
							});
						}),
						Task.Factory.StartNew(() => 
						{
							// Hypervisor and K8Cluster records are updated through the
							// pseudo-client's company fields.
							List<IMongoCollection<CacheModel.VirtualServer>> hypervisorCollectionList = new List<IMongoCollection<CacheModel.VirtualServer>>(){
						
								cacheDbAccess.Hypervisor,
								cacheDbAccess.K8Cluster
							};
							var hypervisorDependantCacheUpdate = Builders<CacheModel.VirtualServer>.Update.Set(x => x.VSPseudoClientsList.client.entityInfo.companyName, inputCompany.connectName);
							var hypervisorDependentCacheFilter = Builders<CacheModel.VirtualServer>.Filter.Eq(x => x.VSPseudoClientsList.client.entityInfo.companyId, (int)inputCompany.shortName.id);
						
							hypervisorCollectionList.ForEach(_hypervisorColl => 
							{
								UpdateResult hypervisorCacheUpdateRes = _hypervisorColl.UpdateMany(hypervisorDependentCacheFilter, hypervisorDependantCacheUpdate);
								CacheLogger.Write(Severity.Debug, $"Updated [{hypervisorCacheUpdateRes.ModifiedCount}]" +
													$" out of [{hypervisorCacheUpdateRes.MatchedCount}] matching records in [{_hypervisorColl.CollectionNamespace.CollectionName}]" +
													$" cache associated with company entity Id : [{inputCompany.shortName.id}]; name : [{inputCompany.connectName}]");
							});
						}),
						Task.Factory.StartNew(() => 
						{
							// Devices are the only client-side collection here updated on its own,
							// without a shared list.
							var deviceDependantCacheUpdate = Builders<CacheModel.Device>.Update.Set(x => x.clientsFileSystem.client.entityInfo.companyName, inputCompany.connectName);
							var deviceDependentCacheFilter = Builders<CacheModel.Device>.Filter.Eq(x => x.clientsFileSystem.client.entityInfo.companyId, (int)inputCompany.shortName.id);

							UpdateResult deviceCacheUpdateRes = cacheDbAccess.Device.UpdateMany(deviceDependentCacheFilter, deviceDependantCacheUpdate);
							CacheLogger.Write(Severity.Debug, $"Updated [{deviceCacheUpdateRes.ModifiedCount}]" +
												$" out of [{deviceCacheUpdateRes.MatchedCount}] matching records in [{cacheDbAccess.Device.CollectionNamespace.CollectionName}]" +
												$" cache associated with company entity Id : [{inputCompany.shortName.id}]; name : [{inputCompany.connectName}]");
						}),
						Task.Factory.StartNew(() => 
						{
							// Users are not edited in place; the distinct user ids under this
							// company become GenericEntity entries, with entityId and userId set
							// to the same id, and are passed to UserCacheMgr.UpdateEntities as the
							// admin user.
							List<GenericEntity> userEntities = new List<GenericEntity>();
							var userDependentCacheFilter = Builders<CacheModel.User>.Filter.Eq(x => x.users.userEntity.entityInfo.companyId, (int)inputCompany.shortName.id);
							cacheDbAccess.User.Find(userDependentCacheFilter).ToList()
													.Select(x => x.users.userEntity.userId)
													.Distinct().ToList()
													.ForEach(_id => 
														userEntities.Add(new GenericEntity(){entityId = _id, userId = _id, entityType = (int)EntityType.user}));
							
							// Invalidate entries in CSDB cache, next GET for user will refilll the appropriate cache
							UserCacheMgr.Instance.UpdateEntities(AuthDBRef.GetAdminUserId(), userEntities);
						}),

						Task.Factory.StartNew(() => 
						{
							// Same approach as for users: distinct user group ids become entries
							// of type group, with entityId and userGroupId equal, and are passed
							// to UserGroupCacheMgr as the admin user.
							List<GenericEntity> userGroupEntities = new List<GenericEntity>();
							var userGroupDependentCacheFilter = Builders<CacheModel.UserGroup>.Filter.Eq(x => x.userGroups.userGroupEntity.entityInfo.companyId, (int)inputCompany.shortName.id);
							cacheDbAccess.UserGroup.Find(userGroupDependentCacheFilter).ToList()
													.Select(x => x.userGroups.userGroupEntity.userGroupId)
													.Distinct().ToList()
													.ForEach(_id => 
														userGroupEntities.Add(new GenericEntity(){entityId = _id, userGroupId = _id, entityType = (int)EntityType.group}));

							// Invalidate entries in CSDB cache, next GET for user will refilll the appropriate cache
							UserGroupCacheMgr.Instance.UpdateEntities(AuthDBRef.GetAdminUserId(), userGroupEntities);
						}),

						Task.Factory.StartNew(() => 
						{
							// Roles are rewritten in place, matched on the role's companyId.
							var roleDependantCacheUpdate = Builders<CacheModel.Role>.Update.Set(x => x.roleProperties.role.entityInfo.companyName, inputCompany.connectName);
							var roleDependentCacheFilter = Builders<CacheModel.Role>.Filter.Eq(x => x.roleProperties.role.entityInfo.companyId, (int)inputCompany.shortName.id);

							UpdateResult roleCacheUpdateRes = cacheDbAccess.Role.UpdateMany(roleDependentCacheFilter, roleDependantCacheUpdate);
							CacheLogger.Write(Severity.Debug, $"Updated [{roleCacheUpdateRes.ModifiedCount}]" +
												$" out of [{roleCacheUpdateRes.MatchedCount}] matching records in [{cacheDbAccess.Role.CollectionNamespace.CollectionName}]" +
												$" cache associated with company entity Id : [{inputCompany.shortName.id}]; name : [{inputCompany.connectName}]");
						}),

						Task.Factory.StartNew(() => 
						{
							// Server groups are rewritten in place, matched on the client group's
							// companyId.
							var serverGrpDependantCacheUpdate = Builders<CacheModel.ServerGroup>.Update.Set(x => x.groups.clientGroup.entityInfo.companyName, inputCompany.connectName);
							var serverGrpDependantCacheFilter = Builders<CacheModel.ServerGroup>.Filter.Eq(x => x.groups.clientGroup.entityInfo.companyId, (int)inputCompany.shortName.id);

							UpdateResult serverGrpCacheUpdateRes = cacheDbAccess.ServerGroup.UpdateMany(serverGrpDependantCacheFilter, serverGrpDependantCacheUpdate);
							CacheLogger.Write(Severity.Debug, $"Updated [{serverGrpCacheUpdateRes.ModifiedCount}]" +
												$" out of [{serverGrpCacheUpdateRes.MatchedCount}] matching records in [{cacheDbAccess.ServerGroup.CollectionNamespace.CollectionName}]" +
												$" cache associated with company entity Id : [{inputCompany.shortName.id}]; name : [{inputCompany.connectName}]");
						})
					}.ToArray());

					// Written only after every task for this company has finished without
					// throwing.
					CacheLogger.Write(Severity.Information, $"Successfully updated all dependant entities for {cacheName}." +
						$" Company Id : [{(int)inputCompany.shortName.id}]; name : [{inputCompany.connectName}]");
				}
				else
				{
					CacheLogger.Write(Severity.Information, $"Unable to find {cacheName} information to update dependent entities");
				}
			}
		}

		#region implement abstracts

		/// <summary>
		/// Process UpdateEntities request for companies
		/// </summary>
		/// <param name="userId">userId to get clients associated with company</param>
		/// <param name="entities">list of companies to be updated</param>
		/// <returns>status of update operation</returns>
		internal override void UpdateEntities(int userId, List<GenericEntity> entities, EntityChangeTrackingEventPayLoad payload = null)
		{
			// Null or empty input skips all work and only logs.
			if (entities?.Count > 0)
			{
				// Keeps only company-typed entries and converts ids to uint to match shortName.id;
				// Convert.ToUInt32 throws OverflowException on a negative id. Entries (company,
				// 3), (user, 3), (company, 3) and (company, 8) give [3, 8].
				List<uint> entityIds = entities.Where(s => s.entityType == (int)primaryEntityType)
													.Select(x => x.entityId)
													.ToList()
													.Select(Convert.ToUInt32)
													.Distinct().ToList();

				var companyCacheFilter = Builders<CacheModel.Company>.Filter.Where(x => entityIds.Contains(x.providers.shortName.id));

				// Narrows the ids to companies already in the cache; if only company 3 is cached,
				// the list becomes [3] and 8 is dropped.
				List<uint> filteredIds = cacheDbAccess.Company.Find(companyCacheFilter).ToList()
																			.Select(x => x.providers.shortName.id).ToList()
																			.Distinct().ToList();

				List<GenericEntity> companyEntities = new List<GenericEntity>();
				// Each cached id becomes a company GenericEntity, with providerId set equal to
				// entityId.
				filteredIds.ForEach(
								companyId => 
								{
									companyEntities.Add(new GenericEntity(){_type_ = primaryEntityType, entityType = (int)primaryEntityType,
										entityId = (int)companyId, providerId = (int)companyId});
								});

				// companyEntities is never null at this point, so this test only checks the count.
				if (companyEntities?.Count > 0)
				{
					// Any non-null payload ends the call here, so neither AddEntities nor the
					// dependent updates run.
					if (payload != null)
					{
						CacheLogger.Write(Severity.Debug, $"{cacheName} cache will not process any custom payload. No updates will happen.");
						return;
					}

					var updatedCompanyFilter = Builders<CacheModel.Company>.Filter.Where(u => filteredIds.Contains(u.providers.shortName.id));

					// Snapshot of the cached providers taken before AddEntities, so the changes
					// can be found afterwards; ToDictionary throws if two cached documents share
					// one id.
					Dictionary<uint, UMDSProvider> oldProviders = cacheDbAccess.Company.Find(updatedCompanyFilter).ToList()
																			.Select(x => x.providers)
																			.ToDictionary(x => x.shortName.id, x => x);

					CacheLogger.Write(Severity.Information, $"Updating [{companyEntities.Count}] {cacheName} in {cacheName} cache");
					// The snapshot must be taken before this call and the re-read after it.
					AddEntities(userId, companyEntities, null);

					// Re-reads with the same filter and keeps companies whose domain name or
					// connect name differs from the snapshot. If the old name "Acme" is now "Acme
					// Corp", that company is kept; an unchanged company is dropped, so it triggers
					// no dependent writes. A change to the domain name alone still rewrites
					// companyName with the same connect name.
					List<UMDSProvider> changedCompanies = cacheDbAccess.Company.Find(updatedCompanyFilter).ToList()
																			.Select(x => x.providers)
																			.Where(x => oldProviders.ContainsKey(x.shortName.id) &&
																				(!string.Equals(oldProviders[x.shortName.id].shortName.domainName, x.shortName.domainName) ||
																				 !string.Equals(oldProviders[x.shortName.id].connectName, x.connectName)))
																			.ToList();

					UpdateDependentEntities(changedCompanies);
				}
				else
				{
					// Reached when none of the requested company ids are present in the cache.
					CacheLogger.Write(Severity.Debug, "No matching " + cacheName + "s found in cache for update operation");
				}
			}
			else
			{
				// Reached when the request holds no entities at all.
				CacheLogger.Write(Severity.Information, "Unable to find " + cacheName + " information in request.");
			}
		}
		

		/// <summary>
		/// Generate management commserver request message for ListCompaniesInfo
		/// </summary>
		/// <param name="cacheType">CacheType for which CSDB has to be pinged</param>
		/// <param name="_userId">user on whose behalf the request is made</param>
		/// <param name="_entityIds">Entity ID for which CSDB has to be queryed</param>
		/// <returns>EVGuiMgmtRequest</returns>
		internal override CSMessageBase GetResponseFromCSDB(CacheType cacheType, int _userId, List<int> _entityIds = null)
		{
			// The cacheType and _userId arguments are not used; the request always uses
			// primaryCacheType and the admin user id.
			return CommservReqHelper.Instance.GetCompaniesFromCommserver(primaryCacheType, AuthDBRef.GetAdminUserId(), _entityIds);
		}

		/// <summary>
		/// Get CompanyList from EVGuiMgmtResponse
		/// </summary>
		/// <param name="response">EVGuiMgmtReq</param>
		/// <returns>CompanyList</returns>
		internal override List<UMDSProvider> GetEntityListFromResponse(CSMessageBase response)
		{
			// The as cast gives null when the response is not a UMDSProviderListResp, and reading
			// providers then throws NullReferenceException.
			return (response as UMDSProviderListResp).providers;
		}

		/// <summary>
		/// Get Id from Company entity
		/// </summary>
		/// <param name="entity">Company instance</param>
		/// <returns>Unique Id of the company</returns>
		internal override int GetIDFromEntity(UMDSProvider entity)
		{
			// Casts the unsigned provider id to int, the same cast used in the companyId filters.
			return (int)entity.shortName.id;
		}

		/// <summary>
		/// Get Entity Object from Model Object
		/// </summary>
		/// <param name="model">accepts CompanyModel object</param>
		/// <returns>CompanyRequest object that maps the details in companyModel</returns>
		internal override UMDSProvider GetEntityFromModel(CacheModel.Company model)
		{
			// The stored model keeps the provider record in its providers property, which is
			// returned as is.
			return model.providers;
		}

		/// <summary>
		/// Generate GETResponse
		/// </summary>
		/// <param name="cacheResponse">list of entities</param>
		/// <param name="cacheRetCount">total count of matching entities</param>
		/// <returns>GETResponse</returns>
		internal override ProcessingInfoBase CreateGETResponse(List<UMDSProvider> cacheResponse, int cacheRetCount)
		{
			// filterQueryCount carries the total match count the caller passes in, kept apart from
			// the list of providers returned.
			return new UMDSProviderListResp()
			{
				filterQueryCount = cacheRetCount,
				providers = cacheResponse
			};
		}
		#endregion
	}
}
