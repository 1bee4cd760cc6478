/*
 * Location documents: a stock location with its area, floor, roadway and note, plus a mapping from
 * a location code and AGV type to an integer AGV location number. That number is an int like the
 * AGV bit fields on subtasks.
 */
using MongoDB.Bson;

namespace Bridedex.iWCS.Model
{
    /// <summary>
    /// 货位
    /// </summary>
    public class MongoTN_AB_STOCK_LOCATION
    {
        public ObjectId _id { get; set; }
        public string CN_S_LOCATION_CODE { get; set; }
        public int CN_N_AGV_LOCATION { get; set; }
        public string CN_S_AREA_CODE { get; set; }
        public string CN_S_FLOOR { get; set; }
        public string CN_S_ROADWAY { get; set; }
        public string CN_S_NOTE { get; set; }
    }

    /// <summary>
    /// 货位对应的AGV编号（入口、出口等）
    /// </summary>
    public class TN_AB_B_LOCATION_AGVCODE
    {
        public ObjectId _id { get; set; }
        public string CN_S_LOCATION_CODE { get; set; }
        public string CN_S_AGVTYPE { get; set; }
        public int CN_N_AGV_LOCATION { get; set; }
    }
}
