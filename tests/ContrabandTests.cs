/*
 * Checks how carried items turn into a contraband scent score, and how the scent table file is
 * written, edited, upgraded and protected. Carrying builds a fresh world with a local player,
 * fills the hotbar and, if asked, a backpack storage parented to the player, then runs the host
 * until the publisher has scanned; scores are read back from K9ContrabandRegistry. Restart
 * rewrites or deletes K9Scents.cfg and reloads the table, which acts as the mod's next start.
 * Tests that edit the file call Restart(null) in finally, so later tests, which share the mod
 * folder and the static table, begin from the default file.
 */
using System.IO;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.Utils;
using UnityEngine;
using Xunit;

namespace K9_Patrol.Tests;

public class ContrabandTests : GameTest
{
    private static readonly string ScentFile = Path.Combine(Game.ModFolder, "K9Scents.cfg");

    /// <summary>A local player carrying the given hotbar (and backpack), after the publisher has scanned it.</summary>
    private static (World, Player) Carrying(ItemSlotsFor hotbar, ItemSlotsFor backpack = null)
    {
        var world = new World();
        var player = world.AddPlayer(Game.Me.m_SteamID.ToString(), new Vector3(50f, 0f, 50f), local: true);
        PlayerInventory.Instance.hotbarSlots.AddRange(hotbar(world));
        if (backpack != null)
        {
            // Parenting the storage to the player makes its slots count as the player's backpack,
            // and they are scored with the backpack weight.
            var bag = new GameObject("Backpack").AddComponent<StorageEntity>();
            bag.transform.SetParent(player.transform);
            bag.ItemSlots.AddRange(backpack(world));
        }
        // Running 5.5 seconds gives the publisher time to scan the inventory before a test reads
        // the scores.
        Game.Run(5.5f);
        return (world, player);
    }

    private delegate Il2CppScheduleOne.ItemFramework.ItemSlot[] ItemSlotsFor(World world);

    private static void Restart(string fileText)
    {
        // Passing null deletes the file, so the reload falls back to the defaults and the next
        // scan writes them out again.
        if (fileText == null) File.Delete(ScentFile);
        else File.WriteAllText(ScentFile, fileText);
        K9ScentTable.Reload();
    }

    [Fact]
    public void The_local_players_carried_product_is_scored_into_the_registry()
    {
        var (_, player) = Carrying(w => new[] { w.Product(5, w.Baggie) });
        Assert.True(K9ContrabandRegistry.HasContraband(player, null));
        // Five units in baggies at the default baggie weight of 0.6 give 5 * 0.6 = 3.
        Assert.Equal(3f, K9ContrabandRegistry.ScentOf(player), 3);
    }

    [Fact]
    public void The_scent_file_gets_a_row_per_kind_and_packaging_and_an_edit_is_used_at_the_next_start()
    {
        Carrying(w => new[] { w.Product(1, null) });
        string text = File.ReadAllText(ScentFile);
        // Covers both kind rows (Weed from the product's drug type, Growing from the coca leaf's
        // category), packaging rows including "(none)" for unpackaged product, and the backpack
        // weight.
        foreach (string row in new[] { "Weed = 1", "Growing = 0.5", "(none) = 1", "baggie = 0.6", "jar = 0.4", "backpack = 1" })
            Assert.Contains(row, text);
        try
        {
            // Lowers the baggie and backpack weights to 0.5 and reloads, which stands for the next
            // start.
            Restart(text.Replace("baggie = 0.6", "baggie = 0.5").Replace("backpack = 1", "backpack = 0.5"));
            var (_, player) = Carrying(w => new[] { w.Product(4, w.Baggie) }, w => new[] { World.Item(w.CocaLeaf, 2) });
            // Four baggie units at 0.5 give 2, and two backpack coca leaves at Growing 0.5 times
            // backpack 0.5 give 0.5, for a total of 2.5.
            Assert.Equal(4 * 0.5f + 2 * 0.5f * 0.5f, K9ContrabandRegistry.ScentOf(player), 3);
            // The edited row is still in the file afterwards, so loading it does not reset it to
            // the default.
            Assert.Contains("baggie = 0.5", File.ReadAllText(ScentFile));
        }
        finally { Restart(null); }
    }

    [Fact]
    public void Scoring_counts_packaging_units_per_pack_loose_illegal_items_and_containers_but_not_legal_items()
    {
        var (_, player) = Carrying(
            w => new[] { w.Product(5, w.Baggie), w.Product(2, w.Jar), World.Item(w.Banana, 9), World.Item(w.CocaLeaf, 3) },
            w => new[] { World.Item(w.CocaLeaf, 2), World.Item(w.Banana, 4) });
        // Baggies 5 * 0.6 = 3; a jar packs 5 units, so 2 * 5 * 0.4 = 4; loose coca 3 * 0.5 = 1.5;
        // backpack coca 2 * 0.5 * 1 = 1; bananas add nothing; total 9.5.
        Assert.Equal(5 * 0.6f + 2 * 5 * 0.4f + 3 * 0.5f + 2 * 0.5f, K9ContrabandRegistry.ScentOf(player), 3);

        var (_, clean) = Carrying(w => new[] { World.Item(w.Banana, 9) });
        Assert.False(K9ContrabandRegistry.HasContraband(clean, null));
        Assert.Equal(0f, K9ContrabandRegistry.ScentOf(clean));
    }

    [Fact]
    public void Scent_file_formats_1_and_3_are_upgraded_and_an_unreadable_file_is_never_overwritten()
    {
        try
        {
            // A file with no format line counts as format 1; after the scan it has been rewritten
            // with the format 4 marker and a baggie = 0.6 row.
            Restart("[packaging]\nbaggie = 40\n");
            Carrying(w => new[] { w.Product(1, w.Baggie) });
            string upgraded = File.ReadAllText(ScentFile);
            Assert.Contains("# format = 4", upgraded);
            Assert.Contains("baggie = 0.6", upgraded);

            // Format 3 keyed smell rows by item ID; the upgrade rekeys them by drug kind, drops
            // the ogkush row and keeps the packaging edit, so one baggie unit scores 1 * 0.3.
            Restart("# format = 3\n[smell]\nogkush = 5\n[packaging]\nbaggie = 0.3\n");
            var (_, player) = Carrying(w => new[] { w.Product(1, w.Baggie) });
            string rekeyed = File.ReadAllText(ScentFile);
            Assert.Contains("Weed = 1", rekeyed);
            Assert.DoesNotContain("ogkush = 5", rekeyed);
            Assert.Contains("baggie = 0.3", rekeyed);
            Assert.Equal(0.3f, K9ContrabandRegistry.ScentOf(player), 3);

            string mine = "# format = 4\n[packaging]\nbaggie = 0.2\n";
            File.WriteAllText(ScentFile, mine);
            // FileShare.None holds an exclusive lock for the whole using block, so the reload and
            // the scan can neither read nor write the file.
            using (new FileStream(ScentFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                K9ScentTable.Reload();
                Carrying(w => new[] { w.Product(1, w.Baggie) });
            }
            // The locked file still holds exactly the text the user wrote.
            Assert.Equal(mine, File.ReadAllText(ScentFile));
        }
        finally { Restart(null); }
    }
}
