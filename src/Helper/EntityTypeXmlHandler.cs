/*
 * Visitor, used while traversing an XML message tree, that attaches company information to
 * messages of a single entity type. For each visited message, it reads the "_type_" field. When
 * that matches the configured type, it reads the entity id from the field named for that type in
 * entityTypeNameMap. It then sets the message's "entityInfo" field from entityInfoMap, or to a
 * blank info with zero company and commcell ids when the id is not in the map. Both maps are held
 * by reference from the constructor's caller.
 */
using System;
using System.Collections.Generic;
using GALLANIX.WebServer.Services;
using CvEntitiesMsg;
using XmlManagedMsg;
using GALLANIX.Util.CommcellEntityCache.Constants;

namespace GALLANIX.Util.CommcellEntityCache.Helper
{
    class EntityTypeXmlHandler : CacheBase, XMLTraverseHandler
    {
        /// <summary>
        /// Keyed by entity id, giving the company info to attach.
        /// </summary>
        private Dictionary<int, EntityBaseInfo> entityInfoMap;
        /// <summary>
        /// Keyed by entity type, giving the name of the message field that holds that type's id.
        /// </summary>
        private Dictionary<int, string> entityTypeNameMap;
        private int entityType;

        public EntityTypeXmlHandler(Dictionary<int, EntityBaseInfo> entityInfoMap,
            Dictionary<int, string> entityTypeNameMap, 
            int entityType)
        {
            this.entityInfoMap = entityInfoMap;
            this.entityType = entityType;
            this.entityTypeNameMap = entityTypeNameMap;
        }

        private void PopulateEntityInfo(CSMessageBase baseMessage, int entityType, int entityId)
        {
            CacheLogger.Write(CommcellEntityCacheConst.TRACE_DEBUG, $"Updating company information in XML. EntityId : [{Enum.GetName(typeof(EntityType), entityType)}]; EntityId : [{ entityId}]");
            // A missing id is not an error: the else branch still sets entityInfo, so every
            // matched message gets the field.
            if (this.entityInfoMap.ContainsKey(entityId))
            {
                EntityBaseInfo entityInfo = this.entityInfoMap[entityId];
                CacheLogger.Write(CommcellEntityCacheConst.TRACE_INFO, $"Company Info => name : [{entityInfo.companyName}]; commcellId : [{entityInfo.multiCommcellId}]");
                baseMessage.setFieldValue(baseMessage.getNameToFieldId("entityInfo"), entityInfo);
            }
            else
            {
                // A new blank object is made for each miss, so no two messages share one instance.
                EntityBaseInfo entityInfo = new EntityBaseInfo() { companyId = 0, companyName = "", multiCommcellId = 0};
                CacheLogger.Write(CommcellEntityCacheConst.TRACE_INFO, $"Company Info => name : [{entityInfo.companyName}]; commcellId : [{entityInfo.multiCommcellId}]");
                baseMessage.setFieldValue(baseMessage.getNameToFieldId("entityInfo"), entityInfo);
            }
        }
        public void Visit(object objectVal, Fdef field, object fieldObject)
        {
            // Every visited object must be a CSMessageBase, or the cast throws
            // InvalidCastException.
            CSMessageBase csMessageBase = (CSMessageBase)objectVal;

            if (field.Name.Equals("_type_"))
            {
                object fieldVal = null;
                csMessageBase.getFieldValue((int)field.HashId, ref fieldVal);

                if (fieldVal != null)
                {
                    // The type value is converted to int so that it can be compared with the int
                    // entityType given at construction.
                    int valType = Convert.ToInt32(fieldVal);
                    int entityId;
                    if (valType == this.entityType && this.TryGetEntityId(csMessageBase, valType, out entityId))
                    {
                        CacheLogger.Write(CommcellEntityCacheConst.TRACE_DEBUG, $"Updating company information in XML. EntityId : [{Enum.GetName(typeof(EntityType), valType)}]; EntityId : [{ entityId}]");
                        this.PopulateEntityInfo(csMessageBase, valType, entityId);
                    }
                }
            }
        }

        private bool TryGetEntityId(CSMessageBase obj, int entityType, out int entityId)
        {
            string entityIdFieldName;
            if(this.entityTypeNameMap.TryGetValue(entityType, out entityIdFieldName))
            {
                int fieldId = obj.getNameToFieldId(entityIdFieldName);
                object fieldValue = null;
                obj.getFieldValue(fieldId, ref fieldValue);
                // Convert.ToInt32 returns 0 for a null value. So if the named field is unset, the
                // id is 0 and the method still returns true.
                entityId = Convert.ToInt32(fieldValue);

                return true;
            }

            // -1 only marks that no id field is mapped. Callers rely on the false return value
            // instead.
            entityId = -1;
            return false;
        }
    }
}
