using System;
using TalveLia;
using Xunit;

// MainDll is static: its tests share one state, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalveLia.Tests
{
    public class MainDllTests
    {
        const string JsonConvertName = "Newtonsoft.Json.JsonConvert, Newtonsoft.Json";

        [Fact]
        public void InitekLoadsJsonNetFromTheEmbeddedResource()
        {
            // A fresh domain, so that no other test has loaded Json.NET yet.
            AppDomain domain = AppDomain.CreateDomain("initek", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(LoadJsonNetAroundInitek);
                Assert.False((bool)domain.GetData("before"));
                // An assembly loaded from bytes has no file location.
                Assert.Equal("", domain.GetData("after"));
            }
            finally { AppDomain.Unload(domain); }
        }

        static void LoadJsonNetAroundInitek()
        {
            AppDomain.CurrentDomain.SetData("before", Type.GetType(JsonConvertName) != null);
            MainDll.initek();
            Type type = Type.GetType(JsonConvertName);
            AppDomain.CurrentDomain.SetData("after", type == null ? null : type.Assembly.Location);
        }

        [Fact]
        public void GetValueIsZeroWhileUnlicensed()
        {
            Assert.Equal(0.0, MainDll.getValue(5, 2.5, 1.5, 2.0, 2.25));
        }

        [Fact]
        public void NoStatusNorKeyBeforeAnyLicence()
        {
            Assert.False(MainDll.getStatus());
            Assert.Equal("", MainDll.getAccessKey());
        }

        [Fact]
        public void RemoveWhitespaceDropsSpacesTabsAndLineEnds()
        {
            Assert.Equal("ABC123", MainDll.RemoveWhitespace(" AB\tC\r\n12 3 "));
        }
    }
}
