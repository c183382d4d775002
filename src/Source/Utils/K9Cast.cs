/*
 * Wraps TryCast for the item, NPC and renderer types the mod inspects. It turns item instances and
 * definitions into product or packaging types, NPCs into officers and renderers into skinned
 * meshes, so callers test for null instead of checking types.
 */
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using UnityEngine;

namespace K9_Patrol.Source.Utils;

/// <summary>
/// Safe IL2CPP down-casts: each returns null when the input is null or of another type.
/// </summary>
internal static class K9Cast
{
    internal static ProductItemInstance AsProduct(ItemInstance item)
    {
        // The null check runs before TryCast, so a null input returns null without ever touching
        // an IL2CPP object.
        if (item == null) return null;
        return item.TryCast<ProductItemInstance>();
    }

    internal static ProductDefinition AsProductDefinition(ItemDefinition definition)
    {
        if (definition == null) return null;
        return definition.TryCast<ProductDefinition>();
    }

    internal static PackagingDefinition AsPackaging(ItemDefinition definition)
    {
        if (definition == null) return null;
        return definition.TryCast<PackagingDefinition>();
    }

    internal static PoliceOfficer AsOfficer(NPC npc)
    {
        if (npc == null) return null;
        return npc.TryCast<PoliceOfficer>();
    }

    internal static SkinnedMeshRenderer AsSkinnedMesh(Renderer renderer)
    {
        if (renderer == null) return null;
        return renderer.TryCast<SkinnedMeshRenderer>();
    }
}
