/*
 * Defines the line-side storage slot record kept in MongoDB: an ObjectId key, goods number and
 * code, a status text and an integer lock flag.
 */
using MongoDB.Bson;

namespace Bridedex.iWCS.Model
{
    public class CY001
    {
        /// <summary>
        /// 线边库货位
        /// </summary>
        public class TN_STORAGE
        {
            public ObjectId _id { get; set; }
            public string CN_S_GOODS_NO { get; set; }
            public string CN_S_GOODS_CODE { get; set; }
            public string CN_S_STATUS { get; set; }
            public int CN_I_ISLOCK { get; set; }
        }
    }
}
