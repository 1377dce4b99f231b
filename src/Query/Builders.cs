/*
 * Turns request parameters into MongoDB query parts in two stages. QueryParser reads raw
 * query-string values (fq, fl, sort, start, limit, search, fqType, hardRefresh) into a
 * CommcellEntityListReq. QueryBuilder<T>.BuildQuery then turns that request into a
 * QueryDefinition<T> holding filter, sort, projection, offset and limit, with field names mapped
 * through a field map picked from T. CustomPayloadBuilder<T> works apart from that path: it turns
 * the custom payload items of a change-tracking event into one combined update definition.
 * QueryParser keeps the request it is building in a field, so Build has to run before its private
 * helpers touch it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALLANIX.Util.CommcellEntityCache.Model;
using GALLANIX.WebServer.Services;
using System.Text.Json;
using ApiMsg;
using MongoDB.Driver;
using System.Text.RegularExpressions;
using AppMsg;
using MongoDB.Bson;
using SortDirection = AppMsg.SortDirection;

namespace GALLANIX.Util.CommcellEntityCache.Query
{
    /// <summary>
    /// Builds a MongoDB update from the custom payload items of a change-tracking event; it only
    /// has the static method, so the instance constructor is never needed.
    /// </summary>
    class CustomPayloadBuilder<T>
    {
         public CustomPayloadBuilder()
        {

        }


        /// <summary>
        /// Each payload item's payloadType is mapped to a stored field through fieldMap, and items
        /// with no mapped field are skipped. Item operations other than the five handled here add
        /// nothing. updateCount reports how many update parts were built, and null is returned when
        /// there are none. For example, one SET item mapped to "a" plus one item whose type maps to
        /// nothing gives updateCount 1 and a single $set on "a".
        /// </summary>
        public static UpdateDefinition<T>? BuildUpdateDefinition(ApiMsg.EntityChangeTrackingEventPayLoad payload, EntityFieldMap fieldMap, out int updateCount)
        {
            var updateDefList = new List<UpdateDefinition<T>>();
           
            // A null payload, or a null or empty customPayload list, leaves the list empty, so the
            // method returns null with updateCount 0.
            if(payload?.customPayload?.Count>0)
            {
                foreach(var p in payload.customPayload)
                {
                    var dbField = fieldMap.GetAttributeForPayloadType(p.payloadType);
                    if(!string.IsNullOrEmpty(dbField))
                    {
                        // When isoperationSet is false the operation was not supplied, and the
                        // item is treated as a plain SET.
                        if (!p.isoperationSet || p.operation == CTEventCustomPayloadOperation.SET)
                        {
                            updateDefList.Add(Builders<T>.Update.Set(dbField, p.val));
                        }
                        else if (p.operation == CTEventCustomPayloadOperation.UNSET)
                        {
                            updateDefList.Add(Builders<T>.Update.Unset(dbField));
                        }
                        else if (p.operation == CTEventCustomPayloadOperation.PUSH)
                        {
                            updateDefList.Add(Builders<T>.Update.Push(dbField, p.val));
                        }
                        else if (p.operation == CTEventCustomPayloadOperation.PULL)
                        {
                            updateDefList.Add(Builders<T>.Update.Pull(dbField, p.val));
                        }
                        else if (p.operation == CTEventCustomPayloadOperation.INCREMENT)
                        {
                            updateDefList.Add(Builders<T>.Update.Inc(dbField, p.val));
                        }
                    }
                }
            }
            // The out value is assigned before either return, so callers get the count even when
            // null is returned.
            updateCount = updateDefList.Count;
            if (updateCount > 0)
                return Builders<T>.Update.Combine(updateDefList);
            return null;
        }
    }

    public class QueryBuilder<T>
    {
        public QueryBuilder()
        {
            
        }

        /// <summary>
        /// Picks the field map for T, then maps each request attribute path to its stored field
        /// name while building the filter, sort and projection. A null request still gets a
        /// definition with offset 0, limit 0, no filter or sort, and the primary projection.
        /// </summary>
        public static QueryDefinition<T>? BuildQuery(CommcellEntityListReq req)
        {
           // The map is chosen by exact type equality, so a type derived from one of these models
           // does not match it and gets a null map.
           EntityFieldMap fieldMap;
           System.Type type = typeof(T);
            if (type == typeof(VMGroup))
            {
                fieldMap = new VMGroupFieldMap();
            }
            else if (type == typeof(GALLANIX.Util.CommcellEntityCache.Model.Server))
            {
                fieldMap = new ServerFieldMap();
            }

            else if (type == typeof(GALLANIX.Util.CommcellEntityCache.Model.Device))
            {
                fieldMap = new DeviceFieldMap();
            }
            else if (type == typeof(GALLANIX.Util.CommcellEntityCache.Model.VM))
            {
                fieldMap = new VMFieldMap();
            }
            else if (type == typeof(GALLANIX.Util.CommcellEntityCache.Model.User))
            {
                fieldMap = new UserFieldMap();
            }
            else if (type == typeof(GALLANIX.Util.CommcellEntityCache.Model.UserGroup))
            {
                fieldMap = new UserGroupFieldMap();
            }
            else if (type == typeof(GALLANIX.Util.CommcellEntityCache.Model.Role))
            {
                fieldMap = new RoleFieldMap();
            }
            else if (type == typeof(GALLANIX.Util.CommcellEntityCache.Model.VirtualServer))
            {
                fieldMap = new VirtualServerFieldMap();
            }
            else if (type == typeof(GALLANIX.Util.CommcellEntityCache.Model.ServerGroup))
            {
                fieldMap = new ServerGroupFieldMap();
            }
            else if (type == typeof(GALLANIX.Util.CommcellEntityCache.Model.Plan))
            {
                fieldMap = new PlanFieldMap();
            }
            else if (type == typeof(GALLANIX.Util.CommcellEntityCache.Model.Company))
            {
                fieldMap = new CompanyFieldMap();
            }else
            {
                fieldMap = null;
            }

            QueryDefinition<T> queryDef = new QueryDefinition<T>();

            var sortDefList = new List<SortDefinition<T>>();

            if(req != null)
            {
                // Only positive values are copied, so zero or negative offset and limit leave the
                // defaults of 0.
                if (req.offset > 0)
                {
                    queryDef.offset= req.offset;
                }
                if (req.limit > 0)
                {
                    queryDef.limit = req.limit;
                }
                if (req.rowFilter != null && req.rowFilter.attrFilter!=null && req.rowFilter.attrFilter.Count>0)
                {

                    // Each attribute filter adds one entry here, and the entries are later joined
                    // with AND or OR depending on opType.
                    var andDefList = new List<FilterDefinition<T>>();
                    //iterate through the row filter list
                    foreach(CommcellEntityAttributeFilter attrFilter in req.rowFilter.attrFilter)
                    {
                        // The operator clause and the regex clause of a single attribute filter
                        // are ORed together. A filter carrying EQ "x" and regEx "^a" therefore
                        // matches documents whose field equals "x" or starts with "a".
                        var orDefList =  new List<FilterDefinition<T>>();
                        

                        //process only if filter val is set
                        if(attrFilter?.filterValue!=null && attrFilter.filterValue.Count>0)
                        {
                            // Comparison operators use only the first value; IN and NIN use the
                            // whole list.
                            string val = attrFilter.filterValue.FirstOrDefault();
                            switch (attrFilter.filterOp)
                            {
                                case FilterOperator.EQ:
                                    // For EQ the text "null", in any letter case, means the field
                                    // must be absent. A value such as "Null" therefore never tests
                                    // for equality with the word itself.
                                    if(string.Compare(val, "null", true) == 0)
                                    {
                                        orDefList.Add( Builders<T>.Filter.Exists(fieldMap.GetMapValForField(attrFilter.attrPath), false));
                                    }else
                                    {
                                        orDefList.Add(Builders<T>.Filter.Eq(fieldMap.GetMapValForField(attrFilter.attrPath), val));
                                    }

                                    break;
                                case FilterOperator.NEQ:
                                    // For NEQ, "null" means the field must exist. QueryParser
                                    // produces this case for an fq value like "!status".
                                    if (string.Compare(val, "null", true) == 0)
                                    {
                                        orDefList.Add(Builders<T>.Filter.Exists(fieldMap.GetMapValForField(attrFilter.attrPath), true));
                                    }
                                    else
                                    {
                                        orDefList.Add(Builders<T>.Filter.Ne(fieldMap.GetMapValForField(attrFilter.attrPath), val));
                                    }
                                    break;
                                // The value goes in as the string taken from the request; no
                                // conversion to a number or date is done here.
                                case FilterOperator.GT:
                                    orDefList.Add(Builders<T>.Filter.Gt(fieldMap.GetMapValForField(attrFilter.attrPath), val));
                                    break;
                                case FilterOperator.GTEQ:
                                    orDefList.Add(Builders<T>.Filter.Gte(fieldMap.GetMapValForField(attrFilter.attrPath), val));
                                    break;
                                case FilterOperator.LT:
                                    orDefList.Add(Builders<T>.Filter.Lt(fieldMap.GetMapValForField(attrFilter.attrPath), val));
                                    break;
                                case FilterOperator.LTEQ:
                                    orDefList.Add(Builders<T>.Filter.Lte(fieldMap.GetMapValForField(attrFilter.attrPath), val));
                                    break;
                                case FilterOperator.IN:
                                    // IN and NIN pass the full value list, e.g. ["1","2","3"] from
                                    // "type:in:1,2,3".
                                    orDefList.Add(Builders<T>.Filter.In(fieldMap.GetMapValForField(attrFilter.attrPath), attrFilter.filterValue));
                                    break;
                                case FilterOperator.NIN:
                                    orDefList.Add(Builders<T>.Filter.Nin(fieldMap.GetMapValForField(attrFilter.attrPath), attrFilter.filterValue));
                                    break;
                            }
                        }
                        //process only if regEx is set
                        if (!string.IsNullOrEmpty(attrFilter.regEx))
                        {
                            // Matching is case-insensitive whatever case the pattern was written
                            // in.
                            BsonRegularExpression regEx = new BsonRegularExpression(new Regex(attrFilter.regEx, RegexOptions.IgnoreCase));
                            orDefList.Add(Builders<T>.Filter.Regex(fieldMap.GetMapValForField(attrFilter.attrPath), regEx));
                        }


                        andDefList.Add(Builders<T>.Filter.Or(orDefList.ToArray()));
                    }
                    //build filter
                    if(!string.IsNullOrEmpty(req.rowFilter.opType) && string.Compare(req.rowFilter.opType,"or",true) == 0)
                    {
                        queryDef.filter = Builders<T>.Filter.Or(andDefList.ToArray());
                    }else
                    {
                        queryDef.filter = Builders<T>.Filter.And(andDefList.ToArray());
                    }

                }
                //if full search
                if(req.fullSearchFilter!=null && req.fullSearchFilter.attrPath!=null && req.fullSearchFilter.attrPath.Count>0 )
                {

                    // Full search applies one regex to every listed path and ORs the results. For
                    // "name,email" with pattern "bob" this gives (name ~ /bob/i OR email ~
                    // /bob/i).
                    var orDefList = new List<FilterDefinition<T>>();
                    //process only if regEx is set
                        if (req.fullSearchFilter.attrPath != null && req.fullSearchFilter.attrPath.Count > 0 && !string.IsNullOrEmpty(req.fullSearchFilter.searchStrRegEx))
                        {
                            BsonRegularExpression regEx = new BsonRegularExpression(new Regex(req.fullSearchFilter.searchStrRegEx, RegexOptions.IgnoreCase));
                                foreach (string fieldPath in req.fullSearchFilter.attrPath)
                                {
                                    orDefList.Add(Builders<T>.Filter.Regex(fieldMap.GetMapValForField(fieldPath), regEx));
                                }
                        }
                    //build filter
                    //OR all the attributes
                    FilterDefinition<T> orDef = Builders<T>.Filter.Or(orDefList.ToArray());
                    //And with other filters
                    if(queryDef.filter!=null)
                    {
                        // A full-search OR is ANDed with any row filter built above, so both must
                        // match.
                        queryDef.filter = Builders<T>.Filter.And(new FilterDefinition<T>[] {queryDef.filter, orDef});
                    }else
                    {
                        queryDef.filter = orDef;
                    }
                }

                //build sort
                if(req.sortCriteria!=null && req.sortCriteria.criteria!=null && req.sortCriteria.criteria.Count>0)
                {
                    // Criteria keep the request's order; in the combined sort the first criterion
                    // ranks highest and later ones break ties.
                    foreach(var sortCriterion in req.sortCriteria.criteria)
                    {
                        // A direction that is neither ASC nor DESC adds no sort key for that
                        // attribute.
                        if(sortCriterion.sortDir == SortDirection.ASC)
                        {
                            sortDefList.Add(Builders<T>.Sort.Ascending(fieldMap.GetMapValForField(sortCriterion.attrPath)));
                        }
                        if (sortCriterion.sortDir == SortDirection.DESC)
                        {
                            sortDefList.Add(Builders<T>.Sort.Descending(fieldMap.GetMapValForField(sortCriterion.attrPath)));
                        }
                    }
                }
                //build projection
                if(req.colFilter!=null && req.colFilter.attrPath!=null && req.colFilter.attrPath.Count>0)
                {
                    // Every requested column becomes an inclusion on its mapped field name.
                    var colDefList =  new List<ProjectionDefinition<T>>();

                    foreach(var path in req.colFilter.attrPath)
                    {
                        colDefList.Add(Builders<T>.Projection.Include(fieldMap.GetMapValForField(path)));
                    }
                    if(colDefList!=null && colDefList.Count>0)
                    {
                        queryDef.projectDef = Builders<T>.Projection.Combine(colDefList);
                    }
                }

            }
            // The sort list can only be filled inside the request branch, so a null request leaves
            // sortDef null.
            if (sortDefList != null && sortDefList.Count > 0)
            {
                queryDef.sortDef = Builders<T>.Sort.Combine(sortDefList);
            }
            // With no column filter, the result is limited to the field map's primary projection
            // rather than whole documents.
            if(queryDef.projectDef == null)
            {
                 queryDef.projectDef = Builders<T>.Projection.Include(fieldMap.GetPrimaryProjection());

            }

            return queryDef;
        }
    
    }
    /// <summary>
    /// Holds what BuildQuery produced. Filter, sort and projection are null when no part was built,
    /// and offset and limit stay 0 unless the request supplied positive values.
    /// </summary>
    public class QueryDefinition<T>
    {
        public FilterDefinition<T>? filter { get; set; }
        
        public SortDefinition<T>? sortDef { get; set; }
        public ProjectionDefinition<T>? projectDef { get; set; }

        public Int32 offset;
        public Int32 limit;
        public QueryDefinition()
        {
            offset = 0;
        }


    }
    /// <summary>
    /// Converts raw request parameters into a CommcellEntityListReq. The CacheLogger it writes to
    /// comes from the base class.
    /// </summary>
    public class QueryParser : CacheBase
    {
        /// <summary>
        /// Holds every fq value given; each one is parsed as a separate filter expression.
        /// </summary>
        private Microsoft.Extensions.Primitives.StringValues filterQParam;
        private string? fqOpType;
        private string? fieldListParam;
        private string? sortParam;
        private string? startParam;
        private string? limitParam;
        private string? searchParam;
        private string? hardRefreshParam;

        private CommcellEntityListReq? cacheReq;

        public QueryParser(Microsoft.Extensions.Primitives.StringValues _filterQParam, 
                            string? _fqOpType,
                            string? _fieldListParam,
                            string? _sortParam,
                            string? _startParam,
                            string? _limitParam,
                            string? _searchParam,
                            string? hardRefreshParam
            )
        {
            filterQParam = _filterQParam;
            fqOpType = _fqOpType;
            fieldListParam = _fieldListParam;
            sortParam = _sortParam;
            startParam = _startParam;
            limitParam = _limitParam;
            searchParam = _searchParam;
            this.hardRefreshParam = hardRefreshParam;
        }
        /// <summary>
        /// Reads the same parameters from a dictionary under the keys fq, fl, sort, start, limit,
        /// search, fqType and hardRefresh. A missing key sets value to null and leaves the field
        /// unset. The casts expect "fq" to hold StringValues and every other key a string; any
        /// other type throws InvalidCastException.
        /// </summary>
        public QueryParser(Dictionary<string, object> args)
        {
            object value;

            args.TryGetValue("fq", out value);
            if (value != null)
            {
                filterQParam = (Microsoft.Extensions.Primitives.StringValues)value;
            }

            args.TryGetValue("fl", out value);
            if (value != null)
            {
                fieldListParam = (string)value;
            }

            args.TryGetValue("sort", out value);
            if (value != null)
            {
                sortParam = (string)value;
            }
            args.TryGetValue("start", out value);
            if (value != null)
            {
                startParam = (string)value;
            }

            args.TryGetValue("limit", out value);
            if (value != null)
            {
                limitParam = (string)value;
            }

            args.TryGetValue("search", out value);
            if (value != null)
            {
                searchParam = (string)value;
            }

            args.TryGetValue("fqType", out value);
            if (value != null)
            {
                fqOpType = (string)value;
            }

            args.TryGetValue("hardRefresh", out value);
            if (value != null)
            {
                hardRefreshParam = (string)value;
            }
        }

        /// <summary>
        /// Each call replaces the request with a new one whose lists start empty, then fills it in
        /// a fixed order: row filter (which also reads search and sets opType), columns, sort,
        /// start, limit and hard refresh. The request is returned whether or not anything was set;
        /// the defaults case only adds a debug log line.
        /// </summary>
        public CommcellEntityListReq Build()
        {
            cacheReq = new CommcellEntityListReq()
            {
                rowFilter = new CommcellEntityRowFilter()
                {
                    attrFilter = new List<CommcellEntityAttributeFilter>()
                },
                colFilter = new CommcellEntityColumnFilter()
                {
                    attrPath = new List<string>()
                },
                fullSearchFilter = new CommcellEntityFullSearchCriteria()
                {
                    attrPath = new List<string>()
                },
                groupByCriteria = new CommcellEntityGropyByCriteria()
                {
                    groupByAttrList = new List<string>()
                }

            };
            BuildRowFilter();
            BuildColFilter();
            BuildSort();
            BuildStart();
            BuildLimit();
            BuildHardRefresh();
            if (!cacheReq.isrowFilterSet && !cacheReq.iscolFilterSet && !cacheReq.issortCriteriaSet && !cacheReq.islimitSet && !cacheReq.isoffsetSet && !cacheReq.isfullSearchFilterSet)
            {
                CacheLogger!.Write(Severity.DEBUG, "Building Cache Query with defaults");
            }
            return cacheReq;
        }

        /// <summary>
        /// Each fq value is URL-decoded and split on ':'. Three parts mean field:op:value, and a
        /// single part starting with '!' means the field must exist. Known ops become operator
        /// filters, and any other op becomes a regex filter. The search parameter is then read into
        /// the full-search criteria.
        /// </summary>
        private void BuildRowFilter()
        {
            if (filterQParam.Count > 0)
            {
                // The row filter is replaced only when fq values exist; otherwise the empty one
                // made in Build stays.
                cacheReq!.rowFilter = new CommcellEntityRowFilter()
                {
                    attrFilter = new List<CommcellEntityAttributeFilter>()
                };
                var queryParamCount = 0;
                string valAfterUrlDecoding = string.Empty;

                CacheLogger!.Write(Severity.DEBUG, $"FQ Param size : {filterQParam.Count}");
                foreach (var queryParam in filterQParam)
                {
                    valAfterUrlDecoding = System.Net.WebUtility.UrlDecode(queryParam);
                    CacheLogger!.Write(Severity.DEBUG, $"FQ Param [{queryParamCount++}] : {queryParam}. url decoded : [{valAfterUrlDecoding}]");

                    if (!string.IsNullOrWhiteSpace(valAfterUrlDecoding))
                    {
                        // A value containing ':' splits into more than three parts, matches
                        // neither branch below, and is dropped.
                        string[] querySegments = valAfterUrlDecoding.Split(':');
                        if (querySegments != null && querySegments.Length > 0)
                        {
                            if (querySegments.Length == 3)
                            {
                                if (!(string.IsNullOrWhiteSpace(querySegments[0]) || string.IsNullOrWhiteSpace(querySegments[1]) || string.IsNullOrWhiteSpace(querySegments[2])))
                                {
                                    // Lowercasing lets "EQ", "Eq" and "eq" all reach GetFilterOp's
                                    // lowercase cases.
                                    var filterOp = querySegments[1].ToLower();
                                    var filterValue = querySegments[2];
                                    var opEnumVal = GetFilterOp(filterOp);
                                    if (opEnumVal != FilterOperator.NONE)
                                    {
                                        var attrRowFilter = new CommcellEntityAttributeFilter()
                                        {
                                            attrPath = querySegments[0],
                                            filterOp = opEnumVal,
                                            filterValue = new List<string>(),

                                        };
                                        switch (opEnumVal)
                                        {
                                            case FilterOperator.EQ:
                                            case FilterOperator.NEQ:
                                            case FilterOperator.GT:
                                            case FilterOperator.GTEQ:
                                            case FilterOperator.LT:
                                            case FilterOperator.LTEQ:
                                                attrRowFilter.filterValue.Add(filterValue);
                                                break;
                                            case FilterOperator.IN:
                                            case FilterOperator.NIN:
                                                // For IN and NIN the value is split on ',', e.g.
                                                // "1,2,3" gives three entries. Empty pieces such as
                                                // those in "1,,2" are kept.
                                                string[] valsArray = querySegments[2].Split(',');
                                                if (valsArray != null && valsArray.Length > 0)
                                                {
                                                    foreach (var val in valsArray)
                                                    {
                                                        attrRowFilter.filterValue.Add(val);
                                                    }
                                                }
                                                break;
                                        }

                                        cacheReq!.rowFilter.attrFilter.Add(attrRowFilter);
                                    }
                                    else
                                    {
                                        // Escaping makes the value match literally, e.g. "a.b"
                                        // becomes "a\.b". Without one of the two ops below the
                                        // pattern matches the value anywhere in the field, so any
                                        // unknown op works as "contains".
                                        var regEx = Regex.Escape(querySegments[2]);
                                        // filterOp is already lowercased, so the case-insensitive
                                        // comparison is what lets "startsWith" match.
                                        if (string.Compare(filterOp, "startsWith", true) == 0)
                                        {
                                            regEx = "^" + regEx;
                                        }
                                        else if (string.Compare(filterOp, "notContains", true) == 0)
                                        {
                                            // This pattern accepts only strings in which no
                                            // position begins the value. With "bob" it matches
                                            // "alice" but not "bobby".
                                            regEx = "^((?!" + regEx + ").)*$";
                                        }

                                        var attrRowFilter = new CommcellEntityAttributeFilter()
                                        {
                                            attrPath = querySegments[0],
                                            regEx = regEx

                                        };
                                        cacheReq!.rowFilter.attrFilter.Add(attrRowFilter);
                                    }

                                }
                            }
                            else if (querySegments.Length == 1)
                            {
                                if (!string.IsNullOrWhiteSpace(querySegments[0]))
                                {

                                    // "!status" becomes NEQ "null" on "status", which BuildQuery
                                    // turns into a check that the field exists. A single part
                                    // without '!' adds nothing.
                                    if (querySegments[0].StartsWith('!'))
                                    {
                                        var fieldPath = querySegments[0].Substring(1);
                                        var filterOp = FilterOperator.NEQ;
                                        var filterVal = new List<string>();
                                        filterVal.Add("null");

                                        var attrRowFilter = new CommcellEntityAttributeFilter()
                                        {
                                            attrPath = fieldPath,
                                            filterOp = filterOp,
                                            filterValue = filterVal
                                        };
                                        cacheReq!.rowFilter.attrFilter.Add(attrRowFilter);
                                    }

                                }

                            }
                            // opType is set for every non-blank fq value, always from fqOpType or
                            // "and", so every filter shares one join.
                            BuildOpType();
                        }
                    }
                }
            }

            // search has the form paths:op:value, e.g. "name,email:startsWith:bo". The op is
            // handled as for regex row filters, and the result replaces the full-search criteria.
            if (!string.IsNullOrEmpty(searchParam))
            {
                var searchValue = System.Net.WebUtility.UrlDecode(searchParam);
                string[] segments = searchValue.Split(':');
                if (segments != null)
                {
                    if (segments.Length == 3)
                    {
                        if (!(string.IsNullOrWhiteSpace(segments[0]) || string.IsNullOrWhiteSpace(segments[1]) || string.IsNullOrWhiteSpace(segments[2])))
                        {
                            var paths = segments[0].Split(",");// We encode comma "," for multivalue 
                            if (paths != null && paths.Length > 0)
                            {
                                var predicate = Regex.Escape(segments[2]);
                                var filterOp = segments[1].ToLower();
                                if (string.Compare(filterOp, "startsWith", true) == 0)
                                {
                                    predicate = "^" + predicate;
                                }
                                else if (string.Compare(filterOp, "notContains", true) == 0)
                                {
                                    predicate = "^((?!" + predicate + ").)*$";
                                }

                                var attrPathList = new List<string>();
                                for (var i = 0; i < paths.Length; i++)
                                {
                                    attrPathList.Add(paths[i]);
                                }
                                cacheReq!.fullSearchFilter = new CommcellEntityFullSearchCriteria()
                                {
                                    attrPath = attrPathList,
                                    searchStrRegEx= predicate
                                };
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// fl is a comma-separated list of paths, kept in order and unmodified, including empty
        /// entries such as the middle one in "a,,b".
        /// </summary>
        private void BuildColFilter()
        {
            if (!string.IsNullOrEmpty(fieldListParam))
            {
                var fields = fieldListParam.Split(',');
                if (fields != null && fields.Length > 0)
                {
                    cacheReq!.colFilter = new CommcellEntityColumnFilter()
                    {
                        attrPath = new List<string>()
                    };
                    foreach (var field in fields)
                    {
                        cacheReq!.colFilter.attrPath.Add(field);
                    }

                }
            }
        }
        /// <summary>
        /// Each comma-separated entry is "field:1" for ascending or "field:-1" for descending, e.g.
        /// "name:1,age:-1". Entries with any other direction text, or with a blank part, are
        /// skipped. The criteria list is created even if every entry is skipped.
        /// </summary>
        private void BuildSort()
        {
            if (!string.IsNullOrEmpty(sortParam))
            {

                var sorts = sortParam.Split(',');

                if (sorts != null && sorts.Length > 0)
                {
                    cacheReq!.sortCriteria = new CommcellEntitySortCriteria() { criteria = new List<CommcellEntitySortCriterion>() };
                    foreach (var sort in sorts)
                    {
                        var criteria = sort.Split(':');
                        if (criteria != null && criteria.Length > 1)
                        {
                            if (!string.IsNullOrWhiteSpace(criteria[0]) && !string.IsNullOrWhiteSpace(criteria[1]))
                            {
                                if (string.Equals(criteria[1], "-1"))
                                {
                                    cacheReq.sortCriteria.criteria.Add(new CommcellEntitySortCriterion() { attrPath = criteria[0],
                                        sortDir = AppMsg.SortDirection.DESC });
                                }
                                else if (string.Equals(criteria[1], "1"))
                                {
                                    cacheReq.sortCriteria.criteria.Add(new CommcellEntitySortCriterion() { attrPath = criteria[0],
                                        sortDir = AppMsg.SortDirection.ASC });
                                }
                            }
                        }
                    }
                }
            }
        }
        private void BuildStart()
        {
            if (!string.IsNullOrEmpty(startParam))
            {
                // int.Parse throws FormatException on non-numeric text and OverflowException on
                // values outside the int range, and so does BuildLimit.
                cacheReq!.offset = int.Parse(startParam);
            }
        }
        private void BuildOpType()
        {
            cacheReq!.rowFilter.opType = string.IsNullOrEmpty(fqOpType) ? "and" : fqOpType;
        }
        private void BuildLimit()
        {
            if (!string.IsNullOrEmpty(limitParam))
            {
                cacheReq!.limit = int.Parse(limitParam);
            }
        }
        private void BuildHardRefresh()
        {
            if (!string.IsNullOrEmpty(hardRefreshParam))
            {
                // Only "true", in any letter case, sets hardRefresh; any other non-empty value
                // sets it to false.
                cacheReq!.hardRefresh = hardRefreshParam.ToLower().CompareTo("true") == 0;
            }
        }
        /// <summary>
        /// Matches only lowercase op names. Anything else, including "startsWith", returns NONE,
        /// which BuildRowFilter treats as a regex op.
        /// </summary>
        private FilterOperator GetFilterOp(string op)
        {
            if (!string.IsNullOrEmpty(op))
            {
                switch (op)
                {
                    case "eq":
                        return FilterOperator.EQ;
                    case "neq":
                        return FilterOperator.NEQ;
                    case "in":
                        return FilterOperator.IN;
                    case "nin":
                        return FilterOperator.NIN;
                    case "gt":
                        return FilterOperator.GT;
                    case "gteq":
                        return FilterOperator.GTEQ;
                    case "lt":
                        return FilterOperator.LT;
                    case "lteq":
                        return FilterOperator.LTEQ;
                }
            }
            return FilterOperator.NONE;
        }
    }
}
