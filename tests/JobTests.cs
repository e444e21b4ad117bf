// One test per job of the plugin, each on a freshly loaded plugin in a stand-in world.
using System.IO;
using System.Linq;
using CraftFromStorage;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class JobTests
    {
        [Fact]
        public void Load_binds_settings_patches_and_adds_the_runner()
        {
            var output = new StringWriter();
            System.Console.SetOut(output);
            Scene scene = Host.Load(muc: true);
            System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });

            Assert.Contains("CraftFromStorage 1.0.1 loaded", output.ToString());
            Assert.True(scene.Plugin.GetComponent<Runner>());
            Assert.True(File.Exists(scene.Plugin.Config.ConfigFilePath));
            Assert.Equal(MucState.Healthy, MucHealth.State);
            Assert.True(MucInternals.Available);
        }

        [Fact]
        public void Crafting_counts_and_takes_from_nearby_chests()
        {
            Scene scene = Host.Load();
            Container chest = scene.AddChest(ZNet.LocalPlayer, 10);
            scene.Put(chest.GetInventory(), "Wood", 20);
            scene.Put(scene.Player.GetInventory(), "Wood", 2);
            scene.Select("Club");
            scene.Frames(1);
            Assert.Equal("22/6", InventoryGui.instance.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMPro.TMP_Text>().text);

            scene.Craft(2);

            Assert.Contains("TopLeft: Crafted Club", scene.TakeMessages());
            Assert.Equal(0, scene.Player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(10, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(2, scene.Player.GetInventory().CountItems("$item_club"));

            scene.Select("Club", upgrade: true);
            scene.Craft();
            Assert.Equal(7, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(2, scene.Player.GetInventory().GetItem("$item_club").m_quality);
        }
    }
}
