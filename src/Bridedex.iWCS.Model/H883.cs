/*
 * Nested DTO classes. TN_AGV has the same keys as the AGV status report JSON built in the example,
 * with every value a string. TN_Storage and TN_Call_Storage each pair a storage number with a
 * status.
 */
namespace Bridedex.iWCS.Model
{
    public class H883
    {
        /// <summary>
        /// AGV反馈
        /// </summary>
        public class TN_AGV
        {
            /// <summary>
            /// In the example report this holds the subtask number, such as taskNo_1.
            /// </summary>
            public string TN_S_AGV_TASKNO { get; set; }
            public string TN_S_AGV_SUBFLOWNO { get; set; }
            public string TN_S_AGV_STATUS { get; set; }
            public string ForkliftNo { get; set; }
            public string LockNo { get; set; }
            public string Ext1 { get; set; }
            public string Ext2 { get; set; }
            public string Ext3 { get; set; }
        }

        /// <summary>
        /// 线边库位
        /// </summary>
        public class TN_Storage
        {
            public string Number { get; set; }
            public string Status { get; set; }
        }

        public class TN_Call_Storage
        {
            public string StorageNO { get; set; }
            public string Status { get; set; }
        }
    }
}
