/*
 * Serves stock-location and code-conversion lookups for the WCS business layer through one shared
 * object reached via Instance. Location records are cached in the static LocationList, which
 * Initialize fills from MongoDB only while it is empty. The per-location getters search that cache
 * first and query the MongoTN_AB_STOCK_LOCATION collection only on a miss, so they work before
 * Initialize but then cost a database round trip each. Code conversions, location notes,
 * GetLocationInfoTwo and AGV point lookups by business type go to MongoDB directly. Initialize
 * never reloads a non-empty cache, so later database changes are seen only by the methods that
 * query directly.
 */
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System.Collections.Generic;
using System.Linq;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;
using Bridedex.iWCS.Common;
using Bridedex.iWCS.DeviceDriver.Helper;
using MongoDB.Bson;

namespace Bridedex.iWCS.Business
{
    public class StockInstance
    {
        /// <summary>
        /// Created by the static initializer; the private constructor keeps callers from making
        /// another one, so every caller shares this object.
        /// </summary>
        private static readonly StockInstance instance = new StockInstance();

        public List<STOCK_LOCATION_EXT> StockList = new List<STOCK_LOCATION_EXT>();

        /// <summary>
        /// Static cache of location records shared by all callers; an empty list means not yet
        /// loaded, which is the only condition under which Initialize fills it.
        /// </summary>
        public static List<MongoTN_AB_STOCK_LOCATION> LocationList = new List<MongoTN_AB_STOCK_LOCATION>();

        private StockInstance() { }

        public static StockInstance Instance
        {
            get
            {
                return instance;
            }
        }

        public void Initialize()
        {
            // A non-empty cache is kept as it is, so repeated calls cost nothing but also never
            // pick up records added or changed in the database afterwards.
            if (LocationList.Count == 0)
            {
                LocationList = MongoDBSingleton.Instance.FindAll<MongoTN_AB_STOCK_LOCATION>();
            }
        }

        #region 外部系统编码转换

        /// <summary>
        /// WCS和外部系统的编码转换（或默认转换）
        /// </summary>
        /// <param name="sysName">外部系统名称</param>
        /// <param name="sysCode">外部系统编码</param>
        /// <param name="paramType">参数类型：货位、物料、其它</param>
        /// <returns></returns>
        public string GetSystemConvertCode(string sysName, string sysCode, string paramType = "货位")
        {
            // All three fields must match; paramType defaults to the location type, so a
            // two-argument call converts location codes.
            IMongoQuery mq = Query.And(Query.EQ("CN_S_EXTERN_SYSTEM", sysName),
                                        Query.EQ("CN_S_EXTERN_SYSTEM_CODE", sysCode),
                                        Query.EQ("CN_S_CODE_TYPE", paramType));

            var data = MongoDBSingleton.Instance.FindOne<TN_SYS_EXTERN>(mq, typeof(TN_SYS_EXTERN).Name);
            if (data != null)
            {
                return data.CN_S_CONVERT_CODE;
            }
            // An empty string, not null, is what callers get when no conversion record exists for
            // the system, code and type.
            return "";
        }

        /// <summary>
        /// WCS和外部系统的编码转换（或默认转换）
        /// </summary>
        /// <param name="sysName">外部系统名称</param>
        /// <param name="sysCode">外部系统编码</param>
        /// <param name="paramType">参数类型：货位、物料、其它</param>
        /// <returns></returns>
        public List<TN_SYS_EXTERN> GetSystemConvertCodeList(string sysName, string sysCode, string paramType = "货位")
        {
            IMongoQuery mq = Query.And(Query.EQ("CN_S_EXTERN_SYSTEM", sysName),
                                        Query.EQ("CN_S_EXTERN_SYSTEM_CODE", sysCode),
                                        Query.EQ("CN_S_CODE_TYPE", paramType));


            // Same three-field filter as GetSystemConvertCode, but returns every matching record
            // instead of one, for an external code that has several conversion records.
            return MongoDBSingleton.Instance.Find<TN_SYS_EXTERN>(mq, typeof(TN_SYS_EXTERN).Name);
        }

        /// <summary>
        /// WCS和外部系统的编码转换（或默认转换），一个系统会有无数条记录
        /// </summary>
        /// <param name="sysName">外部系统名称</param>
        /// <returns></returns>
        public List<TN_SYS_EXTERN> GetSystemConvertCodeList(string sysName)
        {
            // Filters on the system name alone, so the result is that system's whole conversion
            // table, across all code types.
            IMongoQuery mq = Query.EQ("CN_S_EXTERN_SYSTEM", sysName);
            var list = MongoDBSingleton.Instance.Find<TN_SYS_EXTERN>(mq, typeof(TN_SYS_EXTERN).Name);

            return list;
        }

        #endregion

        #region 根据货位编号查询对应信息（区域、拣选类型、温度等）

        public MongoTN_AB_STOCK_LOCATION GetLocationInfo(string bitCode)
        {
            IMongoQuery mq = null;
            // Cache first; a location missing from the cache, or a cache not yet loaded, falls
            // back to one database query, and null comes back if neither source has it.
            var data = LocationList.Where(a => a.CN_S_LOCATION_CODE == bitCode).FirstOrDefault();

            if (data == null)
            {
                mq = Query.EQ("CN_S_LOCATION_CODE", bitCode);
                data = MongoDBSingleton.Instance.FindOne<MongoTN_AB_STOCK_LOCATION>(mq,
                    typeof(MongoTN_AB_STOCK_LOCATION).Name);
            }
            return data;
        }

        public MongoTN_AB_STOCK_LOCATION GetLocationInfoTwo(string bitCode)
        {
            // Skips the cache and always reads the database, so it reflects location changes made
            // after Initialize loaded the cache.
            IMongoQuery mq = Query.EQ("CN_S_LOCATION_CODE", bitCode);
            var data = MongoDBSingleton.Instance.FindOne<MongoTN_AB_STOCK_LOCATION>(mq,
                typeof(MongoTN_AB_STOCK_LOCATION).Name);
            return data;
        }

        public string GetBitCodeForAGVCode(string num)
        {
            IMongoQuery mq = null;
            // int.Parse throws on a null or non-numeric num, whether the cache or the database
            // path is taken. Example: num "12" returns the code of the location whose
            // CN_N_AGV_LOCATION is 12, or an empty string if none exists.
            var data = LocationList.Where(a => a.CN_N_AGV_LOCATION == int.Parse(num)).FirstOrDefault();

            if (data == null)
            {
                mq = Query.EQ("CN_N_AGV_LOCATION", int.Parse(num));
                data = MongoDBSingleton.Instance.FindOne<MongoTN_AB_STOCK_LOCATION>(mq,
                    typeof(MongoTN_AB_STOCK_LOCATION).Name);
            }
            return data == null ? "" : data.CN_S_LOCATION_CODE;
        }

        public int GetAGVCodeForBitCode(string bitCode)
        {
            IMongoQuery mq = null;
            var data = LocationList.Where(a => a.CN_S_LOCATION_CODE == bitCode).FirstOrDefault();

            if (data == null)
            {
                mq = Query.EQ("CN_S_LOCATION_CODE", bitCode);
                data = MongoDBSingleton.Instance.FindOne<MongoTN_AB_STOCK_LOCATION>(mq,
                    typeof(MongoTN_AB_STOCK_LOCATION).Name);
            }
            // Returns 0 when no location matches in cache or database, so 0 is the not-found value
            // callers must check for.
            return data == null ? 0 : data.CN_N_AGV_LOCATION;
        }

        public List<MongoTN_AB_STOCK_LOCATION> GetLocationListForAreaCode(string areaCode)
        {
            IMongoQuery mq = null;
            // The database is queried only when the cache holds no location at all in this area;
            // if the cache has some, locations stored only in the database are not added to the
            // result.
            var data = LocationList.Where(a => a.CN_S_AREA_CODE == areaCode).ToList();

            if (data.Count == 0)
            {
                mq = Query.EQ("CN_S_AREA_CODE", areaCode);
                data = MongoDBSingleton.Instance.Find<MongoTN_AB_STOCK_LOCATION>(mq, typeof(MongoTN_AB_STOCK_LOCATION).Name);
            }
            return data;
        }

        /// <summary>
        /// 获取货位楼层
        /// </summary>
        /// <param name="bitCode"></param>
        /// <returns></returns>
        public string GetLocationFloor(string bitCode)
        {
            IMongoQuery mq = null;
            var data = LocationList.Where(a => a.CN_S_LOCATION_CODE == bitCode).FirstOrDefault();

            if (data == null)
            {
                mq = Query.EQ("CN_S_LOCATION_CODE", bitCode);
                data = MongoDBSingleton.Instance.FindOne<MongoTN_AB_STOCK_LOCATION>(mq,
                typeof(MongoTN_AB_STOCK_LOCATION).Name);
            }
            // Empty string when the location is found in neither the cache nor the database.
            return data == null ? "" : data.CN_S_FLOOR;
        }

        /// <summary>
        /// 获取货位巷道
        /// </summary>
        /// <param name="bitCode"></param>
        /// <returns></returns>
        public string GetLocationRoadWay(string bitCode)
        {
            IMongoQuery mq = null;
            var data = LocationList.Where(a => a.CN_S_LOCATION_CODE == bitCode).FirstOrDefault();

            if (data == null)
            {
                mq = Query.EQ("CN_S_LOCATION_CODE", bitCode);
                data = MongoDBSingleton.Instance.FindOne<MongoTN_AB_STOCK_LOCATION>(mq,
                typeof(MongoTN_AB_STOCK_LOCATION).Name);
            }
            // Same cache-then-database lookup as GetLocationFloor, returning the roadway field or
            // an empty string for an unknown location.
            return data == null ? "" : data.CN_S_ROADWAY;
        }

        /// <summary>
        /// 更新货位备注
        /// </summary>
        /// <param name="bitCode"></param>
        /// <param name="state">Y，满，N，空，D，盘点中</param>
        /// <returns></returns>
        public bool UpdateLocationState(string bitCode, string state)
        {
            IMongoQuery mq = Query.EQ("CN_S_LOCATION_CODE", bitCode);
            // The state is written into the note field; UpdateFlags.None changes only the first
            // matching document, and the cached record in LocationList is not updated.
            UpdateBuilder update = Update.Set("CN_S_NOTE", state);
            return MongoDBSingleton.Instance.Update<MongoTN_AB_STOCK_LOCATION>(mq, update, UpdateFlags.None);
        }

        public string GetLocationState(string bitCode)
        {
            // Reads the database directly because UpdateLocationState leaves the cached records
            // unchanged, so the cache could return an older note.
            IMongoQuery mq = Query.EQ("CN_S_LOCATION_CODE", bitCode);
            var result = MongoDBSingleton.Instance.FindOne<MongoTN_AB_STOCK_LOCATION>(mq,
                typeof(MongoTN_AB_STOCK_LOCATION).Name);

            return result == null ? "" : result.CN_S_NOTE;
        }

        #endregion

        /// <summary>
        /// 根据货位和业务类型获取AGV编号
        /// </summary>
        /// <param name="bussType"></param>
        /// <param name="bitCode"></param>
        /// <returns></returns>
        public int GetAGVCodeForBussType(string bussType, string bitCode)
        {
            int result = 0;
            if (result == 0)
            {
                IMongoQuery tnmq;
                TN_AB_B_LOCATION_AGVCODE agvModel = new TN_AB_B_LOCATION_AGVCODE();

                // Inbound looks up the location's exit point and outbound its entry point; any
                // other value is used as the AGV type itself. Example: bussType 入库 with location A
                // queries the record with location A and type 出口. A missing record leaves the
                // result at 0.
                switch (bussType)
                {
                    case "入库":
                        tnmq = Query.And(Query.EQ("CN_S_LOCATION_CODE", bitCode), Query.EQ("CN_S_AGVTYPE", "出口"));
                        agvModel = MongoDBSingleton.Instance.FindOne<TN_AB_B_LOCATION_AGVCODE>(tnmq,
                            typeof(TN_AB_B_LOCATION_AGVCODE).Name);
                        if (agvModel != null)
                        {
                            result = agvModel.CN_N_AGV_LOCATION;
                        }
                        break;
                    case "出库":
                        tnmq = Query.And(Query.EQ("CN_S_LOCATION_CODE", bitCode), Query.EQ("CN_S_AGVTYPE", "入口"));
                        agvModel = MongoDBSingleton.Instance.FindOne<TN_AB_B_LOCATION_AGVCODE>(tnmq,
                            typeof(TN_AB_B_LOCATION_AGVCODE).Name);

                        if (agvModel != null)
                        {
                            result = agvModel.CN_N_AGV_LOCATION;
                        }
                        break;
                    default:
                        {
                            tnmq = Query.And(Query.EQ("CN_S_LOCATION_CODE", bitCode), Query.EQ("CN_S_AGVTYPE", bussType));
                            agvModel = MongoDBSingleton.Instance.FindOne<TN_AB_B_LOCATION_AGVCODE>(tnmq,
                                typeof(TN_AB_B_LOCATION_AGVCODE).Name);

                            if (agvModel != null)
                            {
                                result = agvModel.CN_N_AGV_LOCATION;
                            }
                            break;
                        }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Location record with added integer status and errCode fields; StockList holds objects of
    /// this type.
    /// </summary>
    public class STOCK_LOCATION_EXT : MongoTN_AB_STOCK_LOCATION
    {
        public int status { get; set; }

        public int errCode { get; set; }
    }
}
