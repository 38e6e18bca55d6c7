using System.IO;
using Ellevo.Windows.Controls;
using QuadeRex;
using Xunit;

namespace Storm.Tests.EllevoWindowsControls
{
    public class PersistentStoreTests
    {
        [Fact]
        public void ValuesAreKeptByKeyPathAndNameInTheAssemblyStoreFile()
        {
            var path = MvEnvironment.GetAssemblyStorePath(typeof(PersistentStoreTests).Assembly.GetName().Name);
            if (File.Exists(path)) File.Delete(path);
            try
            {
                var store = PersistentStore.ForThis(this);
                store["Quote", "FieldSelectionWindow"].SetValue("ShowFieldTypes", false);
                store["SidebarWidths"].SetValue("Window", "120.5,True");

                var key = PersistentStore.ForAssembly(typeof(PersistentStoreTests).Assembly)["Quote", "FieldSelectionWindow"];
                Assert.False(key.GetValue("ShowFieldTypes", true));
                Assert.Equal("120.5,True", store["SidebarWidths"].GetValue<string>("Window"));
                Assert.True(key.GetValue("Missing", true));
                Assert.Null(store["Quote"].GetValue<string>("ShowFieldTypes"));
                Assert.Equal(7, store["SidebarWidths"].GetValue("Window", 7));
                Assert.Contains("ShowFieldTypes", File.ReadAllText(path));
            }
            finally
            {
                if (File.Exists(path)) File.Delete(path);
            }
        }
    }
}
