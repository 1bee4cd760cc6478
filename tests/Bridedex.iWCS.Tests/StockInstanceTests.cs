using System;
using Bridedex.iWCS.Business;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;
using Xunit;

namespace Bridedex.iWCS.Tests
{
    [Collection("StandIns")]
    public class StockInstanceTests
    {
        /// <summary>
        /// StockInstance.Instance is shared across tests, and LocationList is read through the
        /// class, so state loaded by one test is visible to the others.
        /// </summary>
        private readonly StockInstance stock = StockInstance.Instance;

        /// <summary>
        /// Stores a location with the given AGV code and area, a fixed floor "2F" and roadway "R3",
        /// and returns its random code, for example "L" plus 8 hex digits.
        /// </summary>
        private static string NewLocation(int agvCode, string area = "A1")
        {
            string code = "L" + Guid.NewGuid().ToString("N").Substring(0, 8);
            MongoDBSingleton.Instance.Insert(new MongoTN_AB_STOCK_LOCATION { CN_S_LOCATION_CODE = code, CN_N_AGV_LOCATION = agvCode, CN_S_AREA_CODE = area, CN_S_FLOOR = "2F", CN_S_ROADWAY = "R3" });
            return code;
        }

        [Fact]
        public void InitializeLoadsLocationsForTheLookUps()
        {
            // A GUID area makes the count of 2 below include only the two locations inserted here.
            string area = Guid.NewGuid().ToString();
            string code = NewLocation(101, area);
            NewLocation(102, area);
            // Initialize runs after both inserts because the assertions below expect to find them
            // in StockInstance.LocationList.
            stock.Initialize();
            Assert.Contains(StockInstance.LocationList, l => l.CN_S_LOCATION_CODE == code);
            Assert.Equal(area, stock.GetLocationInfo(code).CN_S_AREA_CODE);
            Assert.Equal(101, stock.GetLocationInfoTwo(code).CN_N_AGV_LOCATION);
            Assert.Equal("2F", stock.GetLocationFloor(code));
            Assert.Equal("R3", stock.GetLocationRoadWay(code));
            Assert.Equal(2, stock.GetLocationListForAreaCode(area).Count);
            // An unknown location code yields an empty string rather than null.
            Assert.Equal("", stock.GetLocationFloor("none"));
        }

        [Fact]
        public void AGVCodeAndLocationCodeConvertBothWays()
        {
            string code = NewLocation(201);
            Assert.Equal(201, stock.GetAGVCodeForBitCode(code));
            Assert.Equal(code, stock.GetBitCodeForAGVCode("201"));
            // An unknown code maps to 0 one way and to "" the other way.
            Assert.Equal(0, stock.GetAGVCodeForBitCode("none"));
            Assert.Equal("", stock.GetBitCodeForAGVCode("999999"));
        }

        [Fact]
        public void ExternalSystemCodesConvert()
        {
            string sys = Guid.NewGuid().ToString();
            MongoDBSingleton.Instance.Insert(new TN_SYS_EXTERN { CN_S_EXTERN_SYSTEM = sys, CN_S_EXTERN_SYSTEM_CODE = "W-01", CN_S_CODE_TYPE = "货位", CN_S_CONVERT_CODE = "L-01" });
            MongoDBSingleton.Instance.Insert(new TN_SYS_EXTERN { CN_S_EXTERN_SYSTEM = sys, CN_S_EXTERN_SYSTEM_CODE = "M-01", CN_S_CODE_TYPE = "物料", CN_S_CONVERT_CODE = "ITEM-01" });
            Assert.Equal("L-01", stock.GetSystemConvertCode(sys, "W-01"));
            Assert.Equal("ITEM-01", stock.GetSystemConvertCode(sys, "M-01", "物料"));
            // Without a type argument "M-01" is not found, while "W-01" is, so the default type is
            // expected to match the "货位" row.
            Assert.Equal("", stock.GetSystemConvertCode(sys, "M-01"));
            Assert.Single(stock.GetSystemConvertCodeList(sys, "W-01"));
            // Filtering by system alone returns both rows, whatever their code type.
            Assert.Equal(2, stock.GetSystemConvertCodeList(sys).Count);
        }

        [Fact]
        public void LocationStateIsUpdatedAndRead()
        {
            string code = NewLocation(301);
            Assert.True(stock.UpdateLocationState(code, "Y"));
            Assert.Equal("Y", stock.GetLocationState(code));
            // Updating an unknown code reports false.
            Assert.False(stock.UpdateLocationState("none", "Y"));
        }

        /// <summary>
        /// The expected points cross over: "入库" takes the row typed "出口" (11), "出库" the row typed
        /// "入口" (12), and "移库" its own type (13).
        /// </summary>
        [Theory]
        [InlineData("入库", 11)]
        [InlineData("出库", 12)]
        [InlineData("移库", 13)]
        public void AGVCodeForBusinessTypeUsesTheMatchingPoint(string bussType, int expected)
        {
            string code = "L" + Guid.NewGuid().ToString("N").Substring(0, 8);
            MongoDBSingleton.Instance.Insert(new TN_AB_B_LOCATION_AGVCODE { CN_S_LOCATION_CODE = code, CN_S_AGVTYPE = "出口", CN_N_AGV_LOCATION = 11 });
            MongoDBSingleton.Instance.Insert(new TN_AB_B_LOCATION_AGVCODE { CN_S_LOCATION_CODE = code, CN_S_AGVTYPE = "入口", CN_N_AGV_LOCATION = 12 });
            MongoDBSingleton.Instance.Insert(new TN_AB_B_LOCATION_AGVCODE { CN_S_LOCATION_CODE = code, CN_S_AGVTYPE = "移库", CN_N_AGV_LOCATION = 13 });
            Assert.Equal(expected, stock.GetAGVCodeForBussType(bussType, code));
        }
    }
}
